/*
 * Reads the host records stored in a management database over ODBC, connects to each host to run
 * an agent, and writes HTML reports of the error codes each host ends up with. A caller first runs
 * Init, which loads localized key=value texts and prepares the decryption provider. Next comes a
 * connect method, which picks a 32-bit connection held here or a 64-bit path through DB64Bit. Then
 * GetHostList, then RunPrecheck for each host, and finally CreateResultsPage and Save. The last
 * status, time and report URL for each host name live in _lastCheckedHostList, which Load fills
 * from an XML cache in the precheck location and Save writes back. GetLatestVersion separately
 * downloads fresh copies of the description file, agent and signature, staging each under a
 * temporary name before swapping it in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using PreAgentUpgradeChecker.Data;
using PreAgentUpgradeChecker.Utils.DB;
using PreAgentUpgradeChecker.Xml;
using VirtualInfrastructure.Nfc;
using VirtualInfrastructure.Specs;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Utils.Cmd;
using IO = System.IO;
using SXU = System.Xml.Serialization;
using System.Net;
using System.Text;

namespace PreAgentUpgradeChecker
{
   /// <summary>
   /// Implemenation for EvteTo-AgentUpgradeChecker API's 
   /// </summary>
   public class PreAgentUpgradeImpl : IPrecheckApi
   {
      /// <summary>
      /// Assigned to OdbcConnection.ConnectionTimeout in ConnectToDb32 before Open, so it is a
      /// value in seconds.
      /// </summary>
      private const int DEFAULT_DB_CONNECTION_TIMEOUT = 300; //DSN connection timeout 
      /// <summary>
      /// Name of the summary page that CreateResultsPage writes into the directory given by the
      /// TEMP environment variable.
      /// </summary>
      private const string RESULTSPAGE_FILENAME      = "EvteTo-AgentUpgradeChecker-Results.html";
      private const int MAX_HOSTS                    = 1000;

      //Enviroment variable that holds the path of %TEMP%
      public const string TEMP = "TEMP";

      // VPX's modified-Base64 encoding.
      private const string cnxBase64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

      // DB password encoding key
      private const string VPX_XOR_SECRET = "XOR_KEY_PLACEHOLDER"; 

      /// <summary>
      /// Kept only for messages: GetHostList and GetHosts format it into the no-host and database
      /// error texts.
      /// </summary>
      private string _dsn                     = "";
      /// <summary>
      /// When not empty, GetHosts also uses this as the table owner prefix when the unqualified
      /// table cannot be read. The passthrough and Windows connect methods leave whatever value an
      /// earlier call set.
      /// </summary>
      private string _userName                = "";
      /// <summary>
      /// Built by the public connect methods. ConnectToDb looks in it for the 64-bit marker, and
      /// ConnectToDb32 overwrites it with the marker removed.
      /// </summary>
      private string _odbcConnString          = null;
      /// <summary>
      /// Only ConnectToDb32 creates this, so it stays null when the 64-bit path was taken; GetHosts
      /// runs every query on it.
      /// </summary>
      private OdbcConnection _odbcConn        = null;
      private OdbcCommand _odbcCommand        = null;
      /// <summary>
      /// Keyed by host name. Load fills it from the XML cache, GetHostList adds an Unknown entry
      /// for each new host, RunPrecheck updates the entry for the host it checked, and Save writes
      /// every entry back out.
      /// </summary>
      private Map<string, HostInfo> _lastCheckedHostList = new Map<string, HostInfo>(); 
      /// <summary>
      /// Replaced on every GetHostList call. GetReportHtmlBody reads it for the host total and the
      /// error rows, so GetHostList must have run before CreateResultsPage.
      /// </summary>
      private List<HostInfo> _hostList = null;
      
      /// <summary>
      /// Picks both the locale subdirectory and the file suffix: with "en_us" the description file
      /// is locale/en_us/&lt;ERROR_DES_FILENAME&gt;-en_us.txt under the base location.
      /// </summary>
      private string _locale = "en_us";
      
      //Default VPX service name
      private const string DEFAULT_VPX_SERVICE_NAME = "vpxd";

      //Default DSN registry path
      private const string DEFAULT_DSN_DETAILS_PATH = @"SOFTWARE\EvteTo, Inc.\VMware VirtualCenter\DB";

      //VPXD supports two kinds of DSN’s - 32 ODBC and 64 bit DSN. 
      //There are separate queries for 32-bit and 64-bit DSN.

      private const string HOST_INFO_QUERY = "SELECT HOST.ID, ENTITY.NAME, DNS_NAME, IP_ADDRESS, " +
                                             "USER_NAME, PASSWORD, EXPECTED_SSL_THUMBPRINT, HOST.PRODUCT_FULLNAME, ENTITY.TYPE_ID, ENTITY.PARENT_ID, SOAP_PORT, AUTHD_PORT, " +
                                             "parentEnt.NAME AS PARENT_NAME, parentEnt.TYPE_ID AS PARENT_TYPE_ID,parentEnt.PARENT_ID AS PARENT_PARENT_ID FROM " +
                                             "VPX_HOST host, VPX_ENTITY entity, VPX_ENTITY parentEnt WHERE host.id=entity.id AND entity.parent_id = parentEnt.id"; 



      /// <summary>
      /// Same columns as HOST_INFO_QUERY without SOAP_PORT and AUTHD_PORT, so the three parent
      /// columns move from indexes 12-14 down to 10-12; GetHosts reads them by those positions.
      /// </summary>
      private const string HOST_INFO_QUERY_NO_SOAP = "SELECT HOST.ID, ENTITY.NAME, DNS_NAME, IP_ADDRESS, " +
                                                     "USER_NAME, PASSWORD, EXPECTED_SSL_THUMBPRINT, HOST.PRODUCT_FULLNAME, ENTITY.TYPE_ID, ENTITY.PARENT_ID, " +
                                                     "parentEnt.NAME AS PARENT_NAME, parentEnt.TYPE_ID AS PARENT_TYPE_ID,parentEnt.PARENT_ID AS PARENT_PARENT_ID FROM " +
                                                     "VPX_HOST host, VPX_ENTITY entity, VPX_ENTITY parentEnt WHERE host.id=entity.id AND entity.parent_id = parentEnt.id"; 

      /// <summary>
      /// Used only as a probe: if it executes without an exception, GetHosts treats the port
      /// columns as present and uses the longer query.
      /// </summary>
      private const string HOST_SOAP_QUERY = "SELECT SOAP_PORT, AUTHD_PORT FROM VPX_HOST";

      //Queries in use; the table owner prefix is added when needed.
      private static string host_info_query = HOST_INFO_QUERY;
      /// <summary>
      /// These are static, so every instance shares them. GetHosts rebuilds them from the constants
      /// when it adds an owner prefix, so a repeated call never doubles the prefix, but a prefix
      /// once added stays for later calls on any instance.
      /// </summary>
      private static string host_info_query_no_soap = HOST_INFO_QUERY_NO_SOAP;
      private static string host_soap_query = HOST_SOAP_QUERY;

      //Error description file and scout agent and signature files location

      public const string ERROR_DES_FILENAME = "EvteTo-agentupgradechecker-error-descriptions";
      /// <summary>
      /// The download is written under this name and moved onto the real name only after all three
      /// downloads succeed.
      /// </summary>
      private const string ERROR_DES_TMP_FILENAME = ERROR_DES_FILENAME + "-tmp";
      /// <summary>
      /// String.Format puts the locale into both {0} places, the locale directory and the file
      /// suffix.
      /// </summary>
      private const string ERROR_DES_URL = "http://downloads.example/AUC/AU/locale/{0}/" + ERROR_DES_FILENAME + "-{0}.txt";
      private const string SCOUT_AGENT_URL = "http://downloads.example/AUC/AU/evteto-agentupgradechecker";
      private const string SCOUT_AGENT_SIGFILE_URL = "http://downloads.example/AUC/AU/evteto-agentupgradechecker.sig";
      /// <summary>
      /// Temporary download names; GetLatestVersion deletes them if a download fails, and moves
      /// them onto the two public names below once every download succeeds.
      /// </summary>
      private const string SCOUT_AGENT_TMP_FILENAME = "evteto-agentupgradechecker-tmp";
      private const string SCOUT_AGENT_SIGFILE_TMP_FILENAME = "evteto-agentupgradechecker-tmp.sig";
      public const string SCOUT_AGENT_FILENAME = "evteto-agentupgradechecker";
      public const string SCOUT_AGENT_SIGFILE_FILENAME = "evteto-agentupgradechecker.sig";
      /// <summary>
      /// Per-host report files are named host name + "-" + this, so each new check of a host
      /// overwrites its earlier page.
      /// </summary>
      private const string SCOUT_AGENT_RESULTSPAGE_FILENAME = "agentupgradechecker-results.html";

      /// <summary>
      /// This and the file names below are combined with _precheckLocation. The header builders
      /// read the two CSS templates from there, and Load and Save use the host list file there.
      /// </summary>
      public const string LOCALE_DIR = "locale";

      public const string HOSTLIST_FILENAME = "EvteTo-agentupgradechecker-hostlist.xml";

      public const string REPORT_TEMPLATE_CSSFILE = "EvteTo-agentupgradechecker-report-template.css";
      public const string HOST_REPORT_TEMPLATE_CSSFILE = "EvteTo-agentupgradechecker-host-report-template.css";

      /// <summary>
      /// Static and shared by all instances. Keys are taken from the description file, for example
      /// "Title", "Error.total" or "E2.label". Init adds or overwrites keys but never clears the
      /// map, so a key from an earlier locale that the new file lacks stays visible.
      /// </summary>
      private static Map<string, string> _errorDescriptions = new Map<string, string>();
      
      //Determines whether the DSN to connect to, it's a 64-bit DSN or 32-bit DSN
      private static bool is64BitDSN = false;

      /// <summary>
      /// Static, so one Init sets it for every instance. While it is empty, Path.Combine returns
      /// the second part unchanged, so the files are looked up relative to the current directory.
      /// </summary>
      private static string _precheckLocation = "";
      //The supported VC version.

      private string VIRTUALCENTER_VERSION = "4.0";
      /// <summary>
      /// Added at most once to host.Errors when the password cannot be decrypted or the host
      /// connection fails. Because the reports build their codes as "E" + i, this code is column 1.
      /// </summary>
      public const string CONNECTION_ERROR = "E1";
      
      /// <summary>
      /// Set only by a successful CreateResultsPage. Before that, DetailsWebPage passes an empty
      /// string to the Uri constructor, which throws UriFormatException.
      /// </summary>
      private string resultPageLocation = "";

      /// <summary>
      /// GetHostList compares an exception's Message with this exact text to choose the localized
      /// no-hosts message over the generic database error.
      /// </summary>
      private const string NOHOST = "NOHOST";

      /// A very basic implementation constructor.
      public PreAgentUpgradeImpl()
      {
      }

      /// <summary>
      /// Read all data from the precheck command file and initialize
      /// </summary>
      /// <param name="precheckLocation"></param>
      /// <param name="locale"></param>
      public void Init(string precheckLocation, string locale)
      {
         // A null or empty argument keeps the current value, so a second Init with no location
         // reuses the one set before, shared through the static field.
         if (!String.IsNullOrEmpty(precheckLocation))
            _precheckLocation = precheckLocation;

         if (!String.IsNullOrEmpty(locale))
            _locale = locale;

         //Read error descriptions
         string errorDescFile = PathCombine(_precheckLocation, PathCombine(LOCALE_DIR, PathCombine(_locale, ERROR_DES_FILENAME + "-" + _locale + ".txt")));
         // Any failure to open or read the description file is logged and rethrown, so Init stops
         // before the cryptographic context and the library load below are set up.
         try
         {
            using (IO.StreamReader sr = new IO.StreamReader(errorDescFile))
            {
               string strLine;
               // Only the first '=' splits a line, so "E1.supportUrl=a=b" gives key
               // "E1.supportUrl" and value "a=b". Lines without '=' are skipped, and a later
               // duplicate key overwrites the earlier one.
               char[] separator = { '=' };              
               while ((strLine = sr.ReadLine()) != null)
               {
                  strLine = strLine.Trim();
                  if (strLine != "")
                  {
                     string[] res = strLine.Split(separator, 2);
                     if (res.Length == 2)
                     {
                        res[0] = res[0].Trim();
                        res[1] = res[1].Trim();
                        _errorDescriptions[res[0]] = res[1];
                     }
                  }
               }
            }
         }
         catch (Exception e)
         {
            Global.Log.Trace("There was an error reading the error description file " + errorDescFile, e);
            throw e;
         }

         // Decrypter must be prepared before RunPrecheck or ConnectToDbWithVCCredentials with
         // useSSLCerts decrypt anything, and Init is where that happens.
         InitializeCryptographicContext();

         //To make sure that the nfclib get loaded.
         try
         {
            // A throwaway client built with empty arguments only forces the library to load; any
            // exception it throws is swallowed on purpose.
            new NfcClient("", "", "", 0);
         }
         catch { }
      }

      /// <summary>
      /// Download the lateset version of the tool from EvteTo website
      /// </summary>
      /// <param name="location"></param>
      /// <returns></returns>
      public bool GetLatestVersion(string location, string locale)
      {
         // Also changes the instance locale, so a later Init call without a locale reads the file
         // for this one.
         if (!String.IsNullOrEmpty(locale))
            _locale = locale;

         //Read error descriptions
         string errorDescFile = PathCombine(location, PathCombine(LOCALE_DIR, PathCombine(_locale, ERROR_DES_FILENAME + "-" + _locale + ".txt")));
         // The staged copy sits in the same locale directory as the live file, so the later Move
         // stays within one directory.
         string tmpErrorDescFile = PathCombine(location, PathCombine(LOCALE_DIR, PathCombine(_locale, ERROR_DES_TMP_FILENAME + "-" + _locale + ".txt")));
         // The locale fills both placeholders of ERROR_DES_URL, for example "en_us" in the
         // directory and in the file name.
         string errorDescFileURL = String.Format(ERROR_DES_URL, _locale);
         
         try
         {
            // The three downloads run in order. A failure in any of them lands in the catch below,
            // where all three staged names are removed and false is returned, leaving the live
            // files as they were.
            WebClient webClient = new WebClient();
            webClient.DownloadFile(errorDescFileURL, tmpErrorDescFile);
            webClient.DownloadFile(SCOUT_AGENT_URL, PathCombine(location, SCOUT_AGENT_TMP_FILENAME));
            webClient.DownloadFile(SCOUT_AGENT_SIGFILE_URL, PathCombine(location, SCOUT_AGENT_SIGFILE_TMP_FILENAME));
         }
         catch (Exception)
         {
            Global.Log.Trace("Error downloading latest version of agentupgrade check from EvteTo website.", VirtualInfrastructure.Utils.Log.TraceType.ERROR);
            //Delete the files downloaded partially
            try
            {
               // Clean-up errors are only logged; the method still returns false, so the caller
               // learns only that the update did not happen.
               IO.File.Delete(PathCombine(location, tmpErrorDescFile));
               IO.File.Delete(PathCombine(location, SCOUT_AGENT_TMP_FILENAME));
               IO.File.Delete(PathCombine(location, SCOUT_AGENT_SIGFILE_TMP_FILENAME));
            }
            catch (Exception)
            {
               Global.Log.Trace("An error in clean-up occurred.");
            }
            return false;
         }

         //Now copy the files downloaded from web to original file names

         try
         {
            // File.Move fails when the target exists, hence the Delete first; File.Delete does not
            // throw for a missing file. The pairs run in order, so a failure partway leaves the
            // earlier files already replaced and returns false.
            IO.File.Delete(errorDescFile);
            IO.File.Move(tmpErrorDescFile, errorDescFile);
            IO.File.Delete(PathCombine(location, SCOUT_AGENT_FILENAME));
            IO.File.Move(PathCombine(location, SCOUT_AGENT_TMP_FILENAME), PathCombine(location, SCOUT_AGENT_FILENAME));            
            IO.File.Delete(PathCombine(location, SCOUT_AGENT_SIGFILE_FILENAME));
            IO.File.Move(PathCombine(location, SCOUT_AGENT_SIGFILE_TMP_FILENAME), PathCombine(location, SCOUT_AGENT_SIGFILE_FILENAME));
         }
         catch (Exception e)
         {            
            Global.Log.Trace("Error copying agentupgradechecker downloaded from EvteTo website to directory " + location, e);                        
            return false;
         }
         return true;
      }
       
      /// <summary>
      /// Connect to VPX db using the given DSN,username,password.
      /// </summary>
      /// <param name="dsn"></param>
      /// <param name="userName"></param>
      /// <param name="password"></param>
      public void ConnectToDb(string dsn, string userName, string password)
      {
         // With no user name, only the DSN goes into the string and the credentials come from the
         // DSN itself. Otherwise dsn "VC", user "sa", password "p" give "DSN=VC; UID=sa; PWD=p;".
         if (String.IsNullOrEmpty(userName))
            _odbcConnString =  "DSN=" + dsn + ";";
         else
            _odbcConnString = "DSN=" + dsn + "; UID=" + userName + "; PWD=" + password + ";";
         // Both values are stored before connecting so that error messages and the table owner
         // prefix in GetHosts can use them.
         _dsn = dsn;
         _userName = userName;

         try
         {
            ConnectToDb();
         }
         catch (Exception ex)
         {
            throw ex;
         }
      }

      /// <summary>
      /// Connect to VPX hosts db with current user credentials (no username password).
      /// </summary>
      /// <param name="dsn"></param>
      /// <returns></returns>
      public void ConnectToDbWithPassthrough(string dsn)
      {
         // No UID or PWD is added. _userName keeps any value from an earlier call, and GetHosts
         // may still use it as a table owner.
         _odbcConnString = "DSN=" + dsn + "; Integrated Security=SSPI;";
         _dsn = dsn;
         ConnectToDb();
      }

      // SSO mode..
      public void ConnectToDbWithWindowsCredentials(string dsn)
      {
         // Builds the same integrated-security string as ConnectToDbWithPassthrough.
         _odbcConnString = "DSN=" + dsn + "; Integrated Security=SSPI;";
         _dsn = dsn;
         try
         {
            ConnectToDb();
         }
         catch (Exception ex)
         {
            throw ex;
         }
      }

      // VC credentials (SQLServer..) 
      public void ConnectToDbWithVCCredentials(string dsn, string userName, string sPassword, bool useSSLCerts)
      {
         string password;
         // The flag picks how the stored password is turned into plain text: with certificates it
         // goes through Decrypter, which needs Init to have run first, and the bytes are read as
         // UTF-8. Otherwise CnxUtil_UnmungePassword reverses the character encoding with the fixed
         // key.
         if (useSSLCerts)
         {
            try
            {
               byte[] dec = Decrypter.Decrypt(sPassword);
               UTF8Encoding encoder = new UTF8Encoding();
               password = encoder.GetString(dec);
               dec = null;
            }
            catch (Exception ex)
            {
               Global.Log.Trace("There was an error in decrypting password for DB ", ex);
               throw;
            }
         }
         else
            password = CnxUtil_UnmungePassword(sPassword, VPX_XOR_SECRET.ToCharArray());

         // If unmunging returned null, string concatenation treats null as empty, so the string
         // ends in "PWD=;".
         _odbcConnString = "DSN=" + dsn + "; UID=" + userName + "; PWD=" + password + ";";
         _dsn = dsn;
         _userName = userName;

         try
         {
            ConnectToDb();
         }
         catch (Exception ex)
         {
            throw ex;
         }
      }

      /// <summary>
      /// Not used in the agent upgrade tool. unlike the precheck tool
      /// which can cancel submitting hosts and wait for them to return.
      /// </summary>
      public void CancelConnect()
      {
      }

      /// <summary>
      /// Method to read the existing hostlist file and save the information
      /// in a map.
      /// 
      /// The format of the host list cache is :
      /// <EvteTo>
      /// <VirtualCenter>
      ///   <AgentUpgradeChecker> 
      ///     <hosts>
      ///       <host lastStatus="Success" lastCheckedTime="10/13/2009 14:45:00" reportUrl="file:///c:/tmp/result.html">esx-001.domain.local</host>
      ///       <host lastStatus="Error" lastCheckedTime="10/13/2009 11:38:11" reportUrl="file:///c:/tmp/result.html">esx-002.domain.local</host> 
      ///     </hosts> 
      ///   </ AgentUpgradeChecker > 
      /// </VirtualCenter>
      /// </EvteTo>
      /// 
      /// 
      /// </summary>
      public void Load()
      {
         // Comments and whitespace are skipped, so each Read or ReadStartElement lands on the next
         // element or text node, which the fixed read sequence below depends on.
         XmlReaderSettings validatingSettings = new XmlReaderSettings();
         validatingSettings.IgnoreComments = true;
         validatingSettings.IgnoreWhitespace = true;
         string hostListFile = PathCombine(_precheckLocation, HOSTLIST_FILENAME);

         // Any failure, such as a missing file, an unexpected element, a version mismatch or an
         // unparsable time, is logged and swallowed. Entries read before the failure stay in
         // _lastCheckedHostList.
         try
         {
            using (XmlReader reader = XmlReader.Create(hostListFile, validatingSettings))
            {              
               reader.MoveToContent();
               reader.ReadStartElement("EvteTo");
               // The child of the root must be the VirtualCenter element; anything else aborts the
               // load through the catch.
               if (reader.Name != "VirtualCenter")
                  throw new Exception("Xml data is malformed");

               // The version attribute must equal VIRTUALCENTER_VERSION exactly, which is the
               // value Save writes, so a cache from another version is ignored as a whole.
               reader.MoveToAttribute("version");
               if (reader.Value != VIRTUALCENTER_VERSION)
                  throw new Exception("VirtualCenter agentupgrade checker version does not match in xml file " + HOSTLIST_FILENAME);

               // Moves the reader back from the attribute to the element so the following Read
               // steps into its children.
               reader.MoveToElement();

               //Read AgentUpgradeChecker tags
               reader.Read();
               // After the Read above moves onto the first child, this and the next call consume
               // the AgentUpgradeChecker and hosts start tags in order, leaving the reader on the
               // first host element.
               reader.ReadStartElement("AgentUpgradeChecker");

               //Read hosts tags
               reader.ReadStartElement("hosts");

               reader.IsStartElement("host");

               // One pass per host element; ReadToNextSibling at the bottom ends the loop when no
               // further host sibling exists.
               do
               {                                        
                  string hostName = "";
                  string status = "";
                  string time = "";
                  string reportUrl = "";

                  // Attributes are read by name, and unknown ones are ignored. Afterwards the
                  // reader moves to the element's text, whose value becomes the host name and
                  // replaces any name attribute.
                  if (reader.HasAttributes)
                  {
                     while (reader.MoveToNextAttribute())
                     {
                        switch (reader.Name)
                        {
                           case "name":
                              hostName = reader.Value;
                              break;

                           case "lastStatus":
                              status = reader.Value;
                              break;

                           case "lastCheckedTime":
                              time = reader.Value;
                              break;

                           case "reportUrl":
                              reportUrl = reader.Value;
                              break;
                        }
                     }

                     reader.MoveToElement();
                     reader.Read();

                     hostName = reader.Value;
                  }

                  // Status stays Unknown unless the trimmed text names a HostStatus member.
                  // Enum.IsDefined compares case-sensitively, so "success" would not match even
                  // though Parse ignores case.
                  HostStatus statusVal = HostStatus.Unknown;
                  status = status.Trim();
                  try
                  {
                     if (Enum.IsDefined(typeof(HostStatus), status))
                        statusVal = (HostStatus)Enum.Parse(typeof(HostStatus), status, true);
                  }
                  catch (Exception)
                  {
                     Global.Log.Trace("Invalid status (=" + status + ") set for host " + hostName + " in file " +  hostListFile, VirtualInfrastructure.Utils.Log.TraceType.ERROR);  
                  }

                  // Existing entries are updated in place and new names get a fresh HostInfo. When
                  // the file lists a name twice, the later element wins.
                  if (_lastCheckedHostList.ContainsKey(hostName))
                  {
                     HostInfo h = _lastCheckedHostList[hostName];
                     h.Status = statusVal;
                     // DateTime.Parse uses the current culture, and Save writes with
                     // DateTime.ToString in the current culture, so the round trip holds while the
                     // culture is unchanged; a missing attribute leaves "" and aborts the load
                     // here.
                     h.LastCheckedTime = DateTime.Parse(time);
                     h.ReportUrl = reportUrl;                       
                  }
                  else
                  {
                     HostInfo h = new HostInfo();
                     h.Name = hostName;
                     h.Status = statusVal;
                     h.LastCheckedTime = DateTime.Parse(time);
                     h.ReportUrl = reportUrl;                       
                     _lastCheckedHostList[hostName] = h;  
                  }
                  // Steps off the host's text node before ReadToNextSibling looks for the next
                  // host element.
                  reader.Read();
               }while (reader.ReadToNextSibling("host"));

               //Terminating the tags one by one. Actually, only the last one is enough.
               //Just making sure that the tags are terminated properly.

               reader.ReadEndElement();
               reader.ReadEndElement();
               reader.ReadEndElement();
               reader.ReadEndElement();

               reader.Close();
               }
         }
         catch (Exception e)
         {
            Global.Log.Trace("There was an error reading the last checked host list description from xml file. Ignoring file contents.", e);            
         }
      }

      /// <summary>
      /// The results of a precheck run should have already been saved
      /// using the parameters part of RunPrecheck interface.  Save the
      /// result in a Xml.
      /// 
      /// The xml will be in the same format as that of Loading from the Xml cache file
      /// that was mentioned above.
      /// 
      /// </summary>
      public void Save()
      {
         // Indented output without an XML declaration, in the same element layout that Load
         // expects.
         XmlWriterSettings xmlSettings = new XmlWriterSettings();
         xmlSettings.Indent = true;
         xmlSettings.OmitXmlDeclaration = true;
         string hostListFile = PathCombine(_precheckLocation, HOSTLIST_FILENAME);
         IO.FileInfo fileInfo = new IO.FileInfo(hostListFile);

         try
         {
            // The old cache is deleted before writing; FileInfo.Delete does not throw for a
            // missing file. If writing then fails, the cache is gone or only partly written, and
            // the error is only logged.
            fileInfo.Delete();
            using (XmlWriter writer = XmlWriter.Create(hostListFile, xmlSettings))
            {              
               writer.WriteStartDocument();
               writer.WriteStartElement("EvteTo");
               writer.WriteStartElement("VirtualCenter");
               // Load rejects the file unless this attribute equals its own VIRTUALCENTER_VERSION.
               writer.WriteAttributeString("version", VIRTUALCENTER_VERSION);

               //Writing start of AgentUpgradeChecker
               writer.WriteStartElement("AgentUpgradeChecker");

               //Writing start of hosts
               writer.WriteStartElement("hosts");

               // One host element per map entry, in the map's enumeration order, including hosts
               // from earlier runs that GetHostList no longer returns.
               foreach (var host in _lastCheckedHostList.Values)
               {
                  
                  string name = host.Name;
                  DateTime time = host.LastCheckedTime;
                  string reportUrl = host.ReportUrl;
                  // Falls back to "Unknown" only if Enum.GetName throws.
                  string status = "Unknown";
                  try
                  {
                     status = Enum.GetName(typeof(HostStatus), host.Status);
                  }
                  catch (Exception)
                  {
                  }
                  writer.WriteStartElement("host");
                  writer.WriteAttributeString("lastStatus", status);
                  // Written with the current culture so that DateTime.Parse in Load can read it
                  // back on the same machine.
                  writer.WriteAttributeString("lastCheckedTime", time.ToString());
                  writer.WriteAttributeString("reportUrl", reportUrl);                  
                  // The name is written as element text rather than an attribute, matching where
                  // Load takes the host name from.
                  writer.WriteValue(name);                
                  writer.WriteEndElement();                  
               }
               //Writing end of hosts
               writer.WriteEndElement();
               //Writing end of AgentUpgradeChecker
               writer.WriteEndElement();

               // These close VirtualCenter and the root element, so the document ends balanced.
               writer.WriteEndElement();
               writer.WriteEndElement();
               writer.WriteEndDocument();
               writer.Flush();
               writer.Close();
            }
         }
         catch (Exception e)
         {
            // Errors are logged and swallowed, so callers get no sign that the cache was not
            // saved.
            Global.Log.Trace("There was an error writing the results of precheck run to xml file.", e);            
         }
      }

      #region Implementation of IPrecheckApi

      /// <summary>
      /// Retrieves the list of 'ESX hosts' available in vCenter.
      /// </summary>
      /// <returns>List of host names with possible status</returns>
      public IList<HostInfo> GetHostList()
      {
         // A new list on every call; the report pages read this list later, so they show only the
         // hosts from the most recent call.
         _hostList = new List<HostInfo>();
         List<Dictionary<string, object>> list = null;
         string typeId = "";
         string clusterName = "";
         //Get the latest list of ESX hosts
         try
         {
            // is64BitDSN was set by the last ConnectToDb on any instance; the 64-bit path reads
            // through DB64Bit and the 32-bit path through GetHosts on _odbcConn.
            if(is64BitDSN)
               list = DB64Bit.GetHosts();
            else
               list = GetHosts();
         }
         catch (Exception e)
         {
            // An exception whose Message is exactly NOHOST becomes the localized no-host message.
            // Every other failure is logged and wrapped in the DBError text, with the original
            // kept as the inner exception.
            if (string.Compare(e.Message, NOHOST) == 0)
            {
               throw new Exception(string.Format(Strings.NoHostError, _dsn));
            }
            Global.Log.Trace(string.Format(Strings.DBError, _dsn), e);
            throw new Exception(string.Format(Strings.DBError, _dsn), e);
         }

         // Each row dictionary becomes one HostInfo. ConvertStr turns DBNull into "", so a NULL
         // DNS_NAME gives Dns "".
         for (int i = 0; i < list.Count; i++)
         {
            Dictionary<string, object> dict = list[i];
            HostInfo host = new HostInfo();
            host.Id = ConvertStr(dict["Id"]);
            host.Name = ConvertStr(dict["Name"]);
            host.Dns = ConvertStr(dict["Dns"]);
            host.Ip = ConvertStr(dict["Ip"]);
            host.UserName = ConvertStr(dict["UserName"]);
            host.EncryptedPassword = ConvertStr(dict["EncryptedPassword"]);
            host.SslThumbprint = ConvertStr(dict["SslThumbprint"]);                       
            // In GetHosts these keys end up holding the parent entity's name, TYPE_ID and
            // PARENT_ID, because its later columns overwrite the host's own type and parent.
            clusterName = ConvertStr(dict["clusterName"]);
            typeId = ConvertStr(dict["typeId"]);
            string parentId = ConvertStr(dict["parentId"]);
            // The port keys exist only when the row source found port columns. Otherwise SoapPort
            // and AuthdPort keep their HostInfo defaults.
            if (dict.ContainsKey("SoapPort"))
               host.SoapPort = ConvertInt(dict["SoapPort"]);
            if (dict.ContainsKey("AuthdPort"))
               host.AuthdPort = ConvertInt(dict["AuthdPort"]);
                  
            // Version is missing when PRODUCT_FULLNAME was NULL, and host.Version then keeps its
            // default.
            if (dict.ContainsKey("Version"))
               host.Version = ConvertStr(dict["Version"]);

            //if the host belongs to a cluster, then we want to set the cluster name.
            if (typeId.Equals("3"))
            {
               // A typeId of "3" marks the host as clustered and copies the parent name in as
               // ClusterName, and "2" marks it unclustered. Any other value leaves IsClustered at
               // its HostInfo default.
               host.ClusterName = clusterName;
               host.IsClustered = true;
            }
            else if (typeId.Equals("2"))
            {
               host.IsClustered = false;
            }

            // Rows with an empty Id are dropped entirely: they go neither into _hostList nor into
            // _lastCheckedHostList.
            if (host.Id != null && host.Id.Length != 0)
            {
               //If already known - reuse the last status.
               if (_lastCheckedHostList.ContainsKey(host.Name))
               {
                  // A known name keeps its last status. A new name gets an Unknown entry with an
                  // empty ReportUrl, which RunPrecheck needs later because it indexes the map by
                  // host name without checking.
                  host.Status = _lastCheckedHostList[host.Name].Status;
               }
               else
               {
                  HostInfo h = new HostInfo();
                  h.Name = host.Name;
                  h.Status = HostStatus.Unknown;                              
                  h.ReportUrl = "";
                  _lastCheckedHostList[h.Name] = h;
               }

               //Older cached hostlist may not have the new hosts, so, replace the entire host list.
               _hostList.Add(host);
            }
         }

         // Callers receive the same list object that the report builders read.
         return _hostList;
      }
      /// <summary>
      /// Retrieves the list of 'ESX hosts' available in vCenter for 4.0 VCenter which does not
      /// have soap connection port info in VPX_HOST table
      /// </summary>
      /// <returns>List of host names</returns>
      private List<Dictionary<string, object>> GetHosts()
      {
         // Row dictionaries use the keys GetHostList expects, with a column index for each key
         // that depends on which query ran.
         List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
         OdbcDataReader reader = null;
         OdbcDataReader soapHostReader = null;
         OdbcDataReader tableNameReader = null;
         OdbcDataReader userCheckReader = null;

         //check whether VPX_HOST or tableOwner prefix VPX_HOST exists.
         try
         {
            // First probe: the unqualified table must return at least one ID. An empty table or a
            // NULL first ID is thrown as NoHostsException and lands in the owner-qualified
            // fallback just below.
            OdbcCommand findTableNameCommand = new OdbcCommand();
            findTableNameCommand.Connection = _odbcConn;
            findTableNameCommand.CommandText = "SELECT ID FROM VPX_HOST";

            tableNameReader = findTableNameCommand.ExecuteReader();
            string  id = "";
            if (tableNameReader.Read())
            {
               id = ConvertStr(tableNameReader.GetValue(0));
            }

            // An empty first ID counts as no hosts, so an empty unqualified table is treated the
            // same as an unreadable one.
            if (String.IsNullOrEmpty(id))
            {
               throw new Data.NoHostsException(String.Format(Strings.NoHostError, _dsn));
            }

            //Close the data reader as soon as possible.
            tableNameReader.Close();

         }
         catch (Exception)
         {
            //Close the data reader as soon as possible.
            if (tableNameReader != null)
               tableNameReader.Close();

            // The fallback qualifies the table with the connecting user as owner, for example user
            // "vpx" gives "SELECT ID FROM vpx.VPX_HOST". Without a user name there is nothing to
            // try, and the no-host error is raised.
            try
            {
               OdbcCommand findUserCommand = new OdbcCommand();
               findUserCommand.Connection = _odbcConn;
               findUserCommand.CommandText = "SELECT ID FROM VPX_HOST";

               if (!String.IsNullOrEmpty(_userName))
                  findUserCommand.CommandText = "SELECT ID FROM " + _userName + ".VPX_HOST";
               else
               {
                  throw new Exception(String.Format(Strings.NoHostError, _dsn));
               }

               userCheckReader = findUserCommand.ExecuteReader();
               string  id = "";
               if (userCheckReader.Read())
               {
                  id = ConvertStr(userCheckReader.GetValue(0));
               }

               // The owner-qualified table must also return a non-empty first ID; otherwise the
               // no-host error is raised.
               if (String.IsNullOrEmpty(id))
               {
                  throw new Exception(String.Format(Strings.NoHostError, _dsn));
               }

               //Close the data reader as soon as possible.
               userCheckReader.Close();

               // The queries are rebuilt from the constants rather than the current strings, so
               // "VPX_HOST" becomes "vpx.VPX_HOST" exactly once even after repeated calls. They
               // are static, so the prefix stays for later calls.
               if (!String.IsNullOrEmpty(_userName))
               {
                  // Adding table owner from the connection to the Queries/SPs
                  host_soap_query = HOST_SOAP_QUERY.Replace("VPX_HOST", _userName + ".VPX_HOST");
                  host_info_query = HOST_INFO_QUERY.Replace("VPX_HOST", _userName + ".VPX_HOST");
                  host_info_query = host_info_query.Replace("VPX_ENTITY", _userName + ".VPX_ENTITY");
                  host_info_query_no_soap = HOST_INFO_QUERY_NO_SOAP.Replace("VPX_HOST", _userName + ".VPX_HOST");
                  host_info_query_no_soap = host_info_query_no_soap.Replace("VPX_ENTITY", _userName + ".VPX_ENTITY");
               }
            }
            catch (Exception userEx)
            {
               if (userCheckReader != null)
                  userCheckReader.Close();

               // Every failure in the fallback, including the SQL error itself, is reported as the
               // no-host error with the cause kept as the inner exception.
               throw new Exception(String.Format(Strings.NoHostError, _dsn), userEx);
            }
         }

         //Check whether the soap port fields exist in VPX_HOST table
         Boolean hasSoapPort = false;
         // If the port probe runs, the longer query is used; any exception, such as a missing
         // column, silently selects the query without ports.
         try
         {
            OdbcCommand testSoapHostCommand = new OdbcCommand();
            testSoapHostCommand.Connection = _odbcConn;
            testSoapHostCommand.CommandText = host_soap_query;
            soapHostReader = testSoapHostCommand.ExecuteReader();
            soapHostReader.Close();
            hasSoapPort = true;
         }
         catch (Exception)
         {
            if (soapHostReader != null)
               soapHostReader.Close();
         }

         try
         {
            // The command is kept in a field and replaced on each call; it runs on _odbcConn, so
            // the 32-bit connection must be open.
            _odbcCommand = new OdbcCommand();
            _odbcCommand.Connection = _odbcConn;
            
            if (hasSoapPort)
               _odbcCommand.CommandText = host_info_query;
            else
               _odbcCommand.CommandText = host_info_query_no_soap;

            reader = _odbcCommand.ExecuteReader();

            // Columns 0-9 line up in both queries; only the positions of the port and parent
            // columns differ.
            while (reader.Read())
            {
               Dictionary<string, object> dict = new Dictionary<string, object>();

               dict["Id"] = reader.GetValue(0);
               dict["Name"] = reader.GetValue(1);
               dict["Dns"] = reader.GetValue(2);
               dict["Ip"] = reader.GetValue(3);
               dict["UserName"] = reader.GetValue(4);
               dict["EncryptedPassword"] = reader.GetValue(5);
               dict["SslThumbprint"] = reader.GetValue(6);
               // A NULL product name leaves the Version key out rather than storing DBNull.
               if (!(reader.GetValue(7) is System.DBNull))
                   dict["Version"] = reader.GetValue(7);
               // Columns 8 and 9 hold the host entity's own TYPE_ID and PARENT_ID, but both
               // branches below overwrite these keys with the parent entity's values.
               dict["typeId"] = reader.GetValue(8);
               dict["parentId"] = reader.GetValue(9);
               if (hasSoapPort)
               {
                  // With ports the layout is SOAP_PORT 10, AUTHD_PORT 11, PARENT_NAME 12,
                  // PARENT_TYPE_ID 13 and PARENT_PARENT_ID 14.
                  dict["SoapPort"] = reader.GetValue(10);
                  dict["AuthdPort"] = reader.GetValue(11);
                  dict["clusterName"] = reader.GetValue(12);
                  dict["typeId"] = reader.GetValue(13);
                  dict["parentId"] = reader.GetValue(14);
               }
               else
               {
                  // Without ports the three parent columns sit at 10-12.
                  dict["clusterName"] = reader.GetValue(10);
                  dict["typeId"] = reader.GetValue(11);
                  dict["parentId"] = reader.GetValue(12);
               }

               list.Add(dict);
            }

            //Close the data reader as soon as possible.
            reader.Close();
         }
         catch (Exception ex)
         {
            // A failure while reading rows is logged and rethrown in the DBError text, with the
            // original kept as the inner exception.
            Global.Log.Trace(String.Format(Strings.DBError, _dsn), ex);
            if (reader != null)
               reader.Close();
            if (soapHostReader != null)
               soapHostReader.Close();

            throw new Exception(String.Format(Strings.DBError, _dsn), ex);
         }         

         return list;
      }

      /// <summary>
      /// Initializes a new CSP and loads the public key blob needed to
      /// decode the 'encrypted password' retrieved from the database.
      /// </summary>
      public void InitializeCryptographicContext()
      {
        // Init calls this; it has to run before any Decrypter.Decrypt call.
        Decrypter.InitializeRSAProvider();
      }

      /// <summary>
      /// Connect to each ESX host and run the agentupgradechecker tool.
      /// Handles the specific host status using HostInfo structure and
      /// invokes the callback functions, one for each host status.
      /// </summary>
      /// <param name="host">Host informartion</param>
      public void RunPrecheck(HostInfo host)
      {
         // Set when the password cannot be decrypted, so that no connection is attempted but a
         // report is still written.
         bool skipHostExec = false;

         //Decrypt the encrypted password to a string
         try
         {
            // Decrypter turns the stored password into bytes, which are read as UTF-8 into
            // host.Password for the connection.
            byte[] dec = Decrypter.Decrypt(host.EncryptedPassword);
            UTF8Encoding encoder = new UTF8Encoding();
            host.Password = encoder.GetString(dec);
         }
         catch (Exception ex)
         {
            // On a decryption failure, CONNECTION_ERROR is added once and the status becomes
            // ConnectionError, and then the run moves on to writing the report.
            Global.Log.Trace("There was an error in decrypting password for host " + host.Name, ex);           
            // The host password couldn't be decrypted, set the status as connection error and continue to next host
            if (!host.Errors.Contains(CONNECTION_ERROR))
            {
               host.Errors.Add(CONNECTION_ERROR);
            }
            host.Status = HostStatus.ConnectionError;
            skipHostExec = true;
         }

         //Connect to the client ESX host
         
         HostConnection hostConnection = new HostConnection(host);
         // Connecting and running the agent from _precheckLocation happen in that order. Any
         // exception from either marks the host with CONNECTION_ERROR and ConnectionError instead
         // of propagating.
         try
         {
            if (!skipHostExec)
            {
               hostConnection.ConnectToHostAgent();
               hostConnection.RunAgent(_precheckLocation);
            }
         }
         catch (Exception)
         {
            // Could not connect to ESX host for some reason, may be because of timeout and/or other reasons
            // Set the status as ConnectionError and continue to next host
            if (!host.Errors.Contains(CONNECTION_ERROR))
            {
               host.Errors.Add(CONNECTION_ERROR);
            }
            host.Status = HostStatus.ConnectionError;
         }

         // The report is written whatever the outcome and sets host.LastCheckedTime and
         // host.ReportUrl. If writing it throws, the exception propagates and the map below is not
         // updated.
         CreateReportForHost(host);

         // The indexer needs an entry for host.Name, which GetHostList or Load adds, so a host
         // that did not come from GetHostList can throw KeyNotFoundException here.
         _lastCheckedHostList[host.Name].Status = host.Status;
         _lastCheckedHostList[host.Name].LastCheckedTime = host.LastCheckedTime;
         _lastCheckedHostList[host.Name].ReportUrl = host.ReportUrl;        
      }

      /// <summary>
      /// Url to access the html ouput of the last precheck run.
      /// </summary>
      public System.Uri DetailsWebPage
      {
         get
         {
            // Builds a file URI from the location set by the last CreateResultsPage.
            return new Uri(resultPageLocation);
         }
      }

      #endregion

      #region Private methods

      /// <summary>
      /// Make the ODBC connection to VPX DB .
      /// For a 64-bit DSN the 64-bit DB helper is used, otherwise ConnectToDb32.
      /// </summary>
      private void ConnectToDb()
      {
         // Any exception from either branch is logged and rethrown below in the DBError text.
         try
         {
            //64-bit DSN
            if (_odbcConnString.Contains(Strings.Dsn64bit))
            {
               // The Strings.Dsn64bit marker in the connection string chooses the 64-bit helper.
               // The flag is static, so GetHostList on any instance follows the last connection's
               // choice.
               is64BitDSN = true;
               DB64Bit.ConnectToDB64(_odbcConnString, _userName);
            }
            //32-bit DSN
            else
            {
               is64BitDSN = false;
               ConnectToDb32(_odbcConnString);
            }
         }
         catch (Exception e)
         {
            // Only _odbcConn, which the 32-bit path creates, gets its password cut off before
            // logging; the exception message itself goes into the trace unchanged.
            string connStringStrippedPassword = "";
            //This will strip the password.
            if (_odbcConn != null && !String.IsNullOrEmpty(_odbcConn.ConnectionString) && _odbcConn.ConnectionString.IndexOf("PWD=") > -1)
            {
               connStringStrippedPassword = StripPassword(_odbcConn.ConnectionString);
               //Replacing the connection string with the one without the password for logging.
               _odbcConn.ConnectionString = connStringStrippedPassword;
            }
            //It's tough to catch the right kind of exception back here. So, just trace it.
            Global.Log.Trace(String.Format(Strings.DBError, e.Message), e);
            throw new Exception(String.Format(Strings.DBError, e.Message), e);
         }
      }  

      /// <summary>
      /// Connect to VPX DB using ODBC connection.
      /// For non multiple tableOwners 
      /// </summary>
      private void ConnectToDb32(string odbcConnString)
      {
         // The 32-bit marker is removed before ODBC sees the string, and the cleaned string
         // replaces the stored one.
         _odbcConnString = odbcConnString.Replace(Strings.Dsn32bit, "");
         _odbcConn = new OdbcConnection();
         // The timeout has to be set before Open to apply to this connection attempt.
         _odbcConn.ConnectionTimeout = DEFAULT_DB_CONNECTION_TIMEOUT;

         _odbcConn.ConnectionString = _odbcConnString;
         // Open throws on failure, and ConnectToDb catches that, strips the password and rethrows.
         _odbcConn.Open();
      }

      /// <summary>
      /// Close the ODBC connection.
      /// </summary>
      public void CloseOdbcConnection()
      {
         // Any exception, including the one raised when no 32-bit connection was ever made and
         // _odbcConn is null, is only logged.
         try
         {
            if (!_odbcConn.State.Equals("Closed"))
               _odbcConn.Close();
         }
         catch (Exception ex)
         {
            Global.Log.Trace("Failed to close ODBC connection :" + ex);
         }
      }

      /// <summary>
      /// Converts a db object into a .net string
      /// </summary>
      private string ConvertStr(object strValue)
      {
         // Database NULL becomes "" and any other value goes through ToString, so numeric IDs come
         // back as their text form.
         string retVal;
         if (strValue != System.DBNull.Value)
            retVal = strValue.ToString();
         else
            retVal = "";

         return retVal;            
      }

      /// <summary>
      /// Converts a db object into a .net int
      /// </summary>
      private int ConvertInt(object intValue)
      {
         // Database NULL becomes 0. Other values go through Convert.ToInt32, which accepts the
         // numeric types ODBC returns, for example a decimal port.
         int retVal;
         if (intValue != System.DBNull.Value)
            retVal = Convert.ToInt32(intValue);
         else
            retVal = 0;

         return retVal;
      }

      /// <summary>
      /// Get an instance of report attribute value 
      /// </summary>
      /// <param name="name"></param>
      /// <returns></returns>
      private static string GetReportAttributeVal(string name)
      {
         // Exact key lookup; a missing key gives "" so report builders never fail on absent texts.
         if (_errorDescriptions.ContainsKey(name))
            return _errorDescriptions[name];
         else
            return "";
      }

      /// <summary>
      /// Get an instance of error label
      /// </summary>
      /// <param name="error"></param>
      /// <returns></returns>
      private static string GetErrorLabel(string error)
      {
         // Appends ".label" to the code, so "E3" looks up "E3.label"; a missing key gives "".
         if (_errorDescriptions.ContainsKey(error + ".label"))
            return _errorDescriptions[error + ".label"];
         else
            return "";
      }

      /// <summary>
      /// Get an instance of error screen message
      /// </summary>
      /// <param name="error"></param>
      /// <returns></returns>
      private static string GetErrorDescription(string error)
      {
         // Reads "<code>.summary", the paragraph shown in the host report; a missing key gives "".
         if (_errorDescriptions.ContainsKey(error + ".summary"))
            return _errorDescriptions[error + ".summary"];
         else
            return "";
      }

      /// <summary>
      /// Get an instance of support page url
      /// </summary>
      /// <param name="error"></param>
      /// <returns></returns>
      private static string GetErrorSupportPageUrl(string error)
      {
         // Reads "<code>.supportUrl", used as the link target in both reports; a missing key gives
         // "", which produces an empty href.
         if (_errorDescriptions.ContainsKey(error + ".supportUrl"))
            return _errorDescriptions[error + ".supportUrl"];
         else
            return "";
      }

      /// <summary>
      /// Combine path and file name. If the values are null returns one of the argument
      /// </summary>
      /// <param name="path"></param>
      /// <param name="filename"></param>
      /// <returns></returns>
      public static string PathCombine(string path, string filename)
      {
         // A null part returns the other part unchanged, so PathCombine(null, "a.txt") gives
         // "a.txt". Otherwise Path.Combine joins them, and a rooted second part replaces the
         // first.
         if (path == null)
            return filename;
         if (filename == null)
            return path;
         return IO.Path.Combine(path, filename);

      }

      /// <summary>
      /// Create the results page in the TEMP directory location
      /// at the end of the run and remember its file URI for the caller.
      /// </summary>
      public void CreateResultsPage(int completed, int success, int fail)
      {
         // Any failure, including a missing CSS template, is logged and rethrown, and
         // resultPageLocation keeps its earlier value.
         try
         {
            // If TEMP is not set, the variable is null and PathCombine returns the bare file name,
            // so the page goes to the current directory.
            string path = Environment.GetEnvironmentVariable(TEMP);
            string fileName = PathCombine(path, RESULTSPAGE_FILENAME);

            //Open/create the file for writing
            using IO.FileStream fs = new IO.FileStream(fileName, IO.FileMode.Create, IO.FileAccess.Write, IO.FileShare.None);
            using IO.StreamWriter file = new IO.StreamWriter(fs);
            // The header inlines the CSS template from _precheckLocation, and the body reads
            // _hostList, so both Init and GetHostList must have run.
            string header = GetReportHtmlHeader();
            string body = GetReportHtmlBody(completed, success, fail);
            file.Write(header + body);
            file.Flush();
            //Close the file
            file.Close();
            fs.Close();

            fileName = fileName.Replace("\\", "/");
            resultPageLocation = "file:///" + fileName.TrimStart('/');
         }
         catch(Exception e)
         {
            Global.Log.Trace("There was an error generating the error report for EvteTo agentupgradechecker.", e);
            throw e;
         }
      }

      /// <summary>
      /// Get Html report header
      /// </summary>
      /// <returns></returns>
      private string GetReportHtmlHeader()
      {
         StringBuilder sb = new StringBuilder();
         using (IO.TextWriter output = new IO.StringWriter(sb))
         {
            output.WriteLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" " +
                  "\"http://www.w3.org/TR/html4/strict.dtd\">");
            // The lang attribute is always "en", whatever _locale is.
            output.WriteLine(@"<html lang=""{0}""><head>", "en");
            output.WriteLine("<meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">");
            // All visible texts come from _errorDescriptions, so a missing key leaves that element
            // empty rather than failing.
            output.WriteLine("<title>{0}</title>", GetReportAttributeVal("Title"));
            output.WriteLine(@"<style type=""text/css"">");

            // The stylesheet is inlined line by line, trimmed, with blank lines dropped, so the
            // page works without the template file beside it; a missing file throws out of this
            // method.
            string resultsCSSFile = PathCombine(_precheckLocation, REPORT_TEMPLATE_CSSFILE);
            using (IO.StreamReader cssStreamReader = new IO.StreamReader(resultsCSSFile))
            {
               string lineStr;
               while ((lineStr = cssStreamReader.ReadLine()) != null)
               {
                  lineStr = lineStr.Trim();
                  if (lineStr != "")
                     output.WriteLine(lineStr);
               }
            }
            output.WriteLine("</style>");

            output.WriteLine(@"<meta name=""description"" content="""">");
            output.WriteLine("</head>");
         }
         return sb.ToString();
      }

      /// <summary>
      /// Get Html report body
      /// </summary>
      /// <returns></returns>
      private string GetReportHtmlBody(int completed, int success, int fail)
      {
         // Uses the time the page is built, not any host's check time.
         DateTime time = DateTime.Now;
         StringBuilder sb = new StringBuilder();
         using (IO.TextWriter output = new IO.StringWriter(sb))
         {
            output.WriteLine("<body>");
            output.WriteLine("<div id=\"main\">");
            output.WriteLine("\t<div id=\"header\">");
            output.WriteLine("\t\t<h1>{0}</h1>", GetReportAttributeVal("Title"));
            output.WriteLine("\t\t<h2>{0}</h2>", GetReportAttributeVal("ResultsHeader"));
            output.WriteLine("\t</div>");

            output.WriteLine("\t<div id=\"body\">");
            output.WriteLine("\t\t<div id=\"intro\">");
            // A non-zero fail count picks the summary text with errors; zero picks the no-error
            // text and also skips the detail table below.
            if (fail != 0)
               output.WriteLine(GetReportAttributeVal("ResultsSummary"));
            else
               output.WriteLine(GetReportAttributeVal("ResultsSummaryNoError"));
            output.WriteLine("\t\t</div>");

            output.WriteLine("\t\t<div id=\"summary\">");
            output.WriteLine("\t\t\t<span id=\"summaryTitle\">{0}</span>", GetReportAttributeVal("SummaryTitle"));
            output.WriteLine("\t\t\t<table>");
            output.WriteLine("\t\t\t\t<tbody>");
            output.WriteLine("\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("ScanHeader"));
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblData\">{0}, {1}</td>", time.ToShortDateString(), time.ToLongTimeString());
            output.WriteLine("\t\t\t\t\t</tr>");

            output.WriteLine("\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("TotalHosts"));
            // The total counts every host from the last GetHostList, while completed and fail come
            // from the caller, so they can differ.
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblData\">{0}</td>", _hostList.Count.ToString());
            output.WriteLine("\t\t\t\t\t</tr>");

            output.WriteLine("\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("HostsScanned"));
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblData\">{0}</td>", completed.ToString());
            output.WriteLine("\t\t\t\t\t</tr>");

            output.WriteLine("\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("HostsWithErrors"));
            output.WriteLine("\t\t\t\t\t\t<td class=\"tblData\">{0}</td>", fail.ToString());
            output.WriteLine("\t\t\t\t\t</tr>");
            output.WriteLine("\t\t\t\t</tbody></table>");

            output.WriteLine("\t\t\t</table>");
            output.WriteLine("\t\t</div>");

            //Generate the details for host for which precheck found errors
            if (fail != 0)
            {
               // The detail table is produced only when the caller reports failures, and it lists
               // only hosts whose Errors list is non-empty.
               output.WriteLine("\t\t<div id=\"content\">");
               // Error summary                                 
               output.WriteLine("\t\t\t<hr class=\"hide\">");
               output.WriteLine("\t\t\t<h3>{0}</h3>", GetReportAttributeVal("Error.label"));
               output.WriteLine("\t\t\t<table>");
               output.WriteLine("\t\t\t\t<thead>");
               output.WriteLine("\t\t\t\t\t<tr>");
               output.WriteLine("\t\t\t\t\t\t<th>{0}</th>", GetReportAttributeVal("Host.label"));
               // The number of error columns comes from the "Error.total" text. A missing or
               // non-numeric value leaves 0, giving a table with only the host column; with "3"
               // the columns are E1, E2 and E3.
               int totalErrors = 0;
               try
               {
                  totalErrors = int.Parse(GetReportAttributeVal("Error.total"));
               }
               catch (Exception)
               {
               }
               // Header cells link each code's support page and show its label.
               for (int i = 1; i <= totalErrors; i++)
               {
                  string error = "E" + Convert.ToString(i);
                  output.Write("\t\t\t\t\t\t<th class=\"dataHeader\">");
                  output.WriteLine("<a href=\"{0}\" target=\"_blank\">{1}</a></th>",
                      GetErrorSupportPageUrl(error), GetErrorLabel(error));
               }
               output.WriteLine("\t\t\t\t\t</tr>");
               output.WriteLine("\t\t\t\t</thead>");
               output.WriteLine("\t\t\t\t<tfoot>");
               output.WriteLine("\t\t\t\t\t<tr>");
               output.WriteLine("\t\t\t\t\t\t<th>Host</th>");
               // The footer row repeats the header cells so long tables show the column names at
               // both ends.
               for (int i = 1; i <= totalErrors; i++)
               {
                  string error = "E" + Convert.ToString(i);
                  output.Write("\t\t\t\t\t\t<th class=\"dataHeader\">");
                  output.WriteLine("<a href=\"{0}\" target=\"_blank\">{1}</a></th>",
                      GetErrorSupportPageUrl(error), GetErrorLabel(error));
               }
               output.WriteLine("\t\t\t\t\t</tr>");
               output.WriteLine("\t\t\t\t</tfoot>");
               output.WriteLine("\t\t\t\t<tbody>");
               // Counting starts at 1, so the first listed host gets "odd", the next "even", and
               // so on; hosts without errors do not advance the count.
               int rowCount = 1;
               try
               {
                  foreach (HostInfo h in _hostList)
                  {
                     if (h.Errors != null && h.Errors.Count != 0)
                     {
                        // Rows..
                        string rowClass = (rowCount % 2) == 0 ? "even" : "odd";
                        output.WriteLine("\t\t\t\t\t<tr class=\"{0}\">", rowClass);
                        output.WriteLine("\t\t\t\t\t\t<td class=\"hostname\"><a href=\"{0}\" target=\"_blank\">{1}</a></td>"
                          , h.ReportUrl, h.Name);
                        // For each code the host has, an X links to the anchor named by the code's
                        // number in the host's page, for example ReportUrl + "#2" for E2, which
                        // GetHostReportHtmlBody writes.
                        for (int i = 1; i <= totalErrors; i++)
                        {
                           string error = "E" + Convert.ToString(i);
                           if (h.Errors.Contains(error))
                           {
                              output.Write("\t\t\t\t\t\t<td class=\"data\"><a href=\"");
                              output.WriteLine("{0}#{1}\" target=\"_blank\">X</a></td>", h.ReportUrl, i);
                           }
                           else
                           {
                              output.WriteLine("\t\t\t\t\t\t<td class=\"data\">&nbsp;</td>");
                           }
                        }
                        output.WriteLine("\t\t\t\t\t</tr>");
                        rowCount += 1;
                     }
                  }
               }
               catch (Exception)
               {
               }
               output.WriteLine("\t\t\t\t</tbody>");
               output.WriteLine("\t\t\t</table>");
               output.WriteLine("\t\t\t<hr>");
               output.WriteLine("\t\t\t</div>");
               output.WriteLine("\t\t</div>");
            }

            output.WriteLine("\t\t<div id=\"footer\">");
            output.WriteLine("\t\t\t<p>&copy; {0}</p>", GetReportAttributeVal("Copyright"));
            output.WriteLine("\t\t</div>");
            output.WriteLine("\t</div>");
            // Include blank space at the bottom of the 
            // page to be able to scroll (ugly fix for Bug 341)
            output.WriteLine("&nbsp;");
            output.WriteLine("</body>");
            output.WriteLine("</html>");
         }
         return sb.ToString();

      }

      /// <summary>
      /// Crate and write result page for a host. After successful page creation
      /// the host's ReportUrl contains file connection string for the page
      /// </summary>
      /// <param name="host"></param>
      /// <returns></returns>
      private void CreateReportForHost(HostInfo host)
      {
         // Any failure, such as a host name that is not a valid file name, is logged and rethrown,
         // and host.ReportUrl keeps its old value.
         try
         {
            string path = Environment.GetEnvironmentVariable(TEMP);
            // For host "h1" the file is "h1-agentupgradechecker-results.html" in TEMP, replaced on
            // each check of that host.
            string fileName = host.Name + "-" + SCOUT_AGENT_RESULTSPAGE_FILENAME;
            fileName = PathCombine(path, fileName);

            //Open/create the file for writing
            using IO.FileStream fs = new IO.FileStream(fileName, IO.FileMode.Create, IO.FileAccess.Write, IO.FileShare.None);
            using IO.StreamWriter file = new IO.StreamWriter(fs);
            // Building the body also sets host.LastCheckedTime, which RunPrecheck then copies into
            // _lastCheckedHostList.
            string header = GetHostReportHtmlHeader(host);
            string body = GetHostReportHtmlBody(host);
            file.Write(header + body);
            file.Flush();
            //Close the file
            file.Close();
            fs.Close();

            fileName = fileName.Replace("\\", "/");
            // Converted the same way as in CreateResultsPage, and the summary rows link to this
            // URL.
            host.ReportUrl = "file:///" + fileName.TrimStart('/');
         }
         catch (Exception e)
         {
            Global.Log.Trace("There was an error generating the error report for host " + host.Name, e);
            throw e;
         }
      }

      /// <summary>
      /// Get Html report header for each host
      /// </summary>
      /// <param name="host"></param>
      /// <returns></returns>
      private string GetHostReportHtmlHeader(HostInfo host)
      {
         StringBuilder sb = new StringBuilder();
         using (IO.TextWriter output = new IO.StringWriter(sb))
         {
            output.WriteLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" " +
                  "\"http://www.w3.org/TR/html4/strict.dtd\">");
            output.WriteLine(@"<html lang=""{0}""><head>", "en");
            output.WriteLine("<meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">");
            // The title joins the "Title" text and the host name with a hyphen.
            output.WriteLine("<title>{0}-{1}</title>", GetReportAttributeVal("Title"), host.Name);
            output.WriteLine(@"<style type=""text/css"">");

            // The host page uses its own CSS template from _precheckLocation, inlined the same way
            // as in the summary header.
            string resultsCSSFile = PathCombine(_precheckLocation, HOST_REPORT_TEMPLATE_CSSFILE);
            using (IO.StreamReader cssStreamReader = new IO.StreamReader(resultsCSSFile))
            {
               string lineStr;
               while ((lineStr = cssStreamReader.ReadLine()) != null)
               {
                  lineStr = lineStr.Trim();
                  if (lineStr != "")
                     output.WriteLine(lineStr);
               }
            }
            output.WriteLine("</style>");

            output.WriteLine(@"<meta name=""description"" content="""">");
            output.WriteLine("</head>");
         }
         return sb.ToString();
      }

      /// <summary>
      /// Get Html report body for each host
      /// </summary>
      /// <param name="host"></param>
      /// <returns></returns>
      private string GetHostReportHtmlBody(HostInfo host)
      {
         // The report time becomes the host's LastCheckedTime, so the cache and the page show the
         // same moment.
         DateTime time = DateTime.Now;
         host.LastCheckedTime = time;
         StringBuilder sb = new StringBuilder();
         using (IO.TextWriter output = new IO.StringWriter(sb))
         {
            output.WriteLine("<body>");
            output.WriteLine("\t<div id=\"main\">");
            output.WriteLine("\t\t<div id=\"header\">");
            output.WriteLine("\t\t\t<h1>{0}</h1>", GetReportAttributeVal("Title"));
            output.WriteLine("\t\t\t<h2>{0}:{1}</h2>", GetReportAttributeVal("ResultsHeader"), host.Name);
            output.WriteLine("\t\t</div>");

            output.WriteLine("\t\t<div id=\"body\">");
            output.WriteLine("\t\t\t<div id=\"intro\">");
            // host.Errors is read without a null check here, so it must be set; a non-empty list
            // picks the summary text with errors.
            if (host.Errors.Count != 0)
               output.WriteLine(GetReportAttributeVal("HostSummary"));
            else
               output.WriteLine(GetReportAttributeVal("HostSummaryNoError"));
            output.WriteLine("\t\t\t</div>");
            output.WriteLine("\t\t\t<div id=\"summary\">");
            output.WriteLine("\t\t\t\t<span id=\"summaryTitle\">{0}</span>", GetReportAttributeVal("SummaryTitle"));
            output.WriteLine("\t\t\t\t<table>");
            output.WriteLine("\t\t\t\t\t<tbody>");
            output.WriteLine("\t\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("ScanHeader"));
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblData\">{0}, {1}</td>", time.ToShortDateString(), time.ToLongTimeString());           
            output.WriteLine("\t\t\t\t\t\t</tr>");

            output.WriteLine("\t\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("Host.label"));
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblData\">{0}</td>", host.Name);
            output.WriteLine("\t\t\t\t\t\t</tr>");

            output.WriteLine("\t\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("Host.Version"));
            // Version is empty or the default when the database had no product name.
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblData\">{0}</td>", host.Version);
            output.WriteLine("\t\t\t\t\t\t</tr>");

            output.WriteLine("\t\t\t\t\t\t<tr>");
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblLabel\">{0}:</td>", GetReportAttributeVal("Error.label"));
            output.WriteLine("\t\t\t\t\t\t\t<td class=\"tblData\">{0}</td>", host.Errors.Count);
            output.WriteLine("\t\t\t\t\t\t</tr>");
            output.WriteLine("\t\t\t\t\t</tbody>");
            output.WriteLine("\t\t\t\t</table>");
            output.WriteLine("\t\t\t</div>");
            output.WriteLine("\t\t\t<div id=\"content\">");

            // Error details
            int totalErrors = 0;
            try
            {
               // TryParse leaves 0 when "Error.total" is missing or not a number, and then no
               // error sections are written.
               int.TryParse(GetReportAttributeVal("Error.total"), out totalErrors);
            }
            catch(Exception)
            {

            }
           
            // One section for each code from E1 up to the total that the host has; codes outside
            // that range are counted above but not described.
            for (int i = 1; i <= totalErrors; i++)
            {

               string error = "E" + Convert.ToString(i);
               if (host.Errors.Contains(error))
               {
                  output.WriteLine("\t\t\t\t<hr class=\"hide\">");
                  output.WriteLine("\t\t\t\t<div class=\"errorDescription\">");
                  // The anchor is named by the bare number i, which is what the summary page's
                  // "#i" links point at.
                  output.WriteLine("\t\t\t\t\t<a name=\"" + i + "\"></a>");
                  output.WriteLine("\t\t\t\t\t<h4>{0}</h4>", GetErrorLabel(error));
                  output.WriteLine("\t\t\t\t\t<p>{0}</p>", GetErrorDescription(error));
                  output.Write("\t\t\t\t\t<p>{0}: ", GetReportAttributeVal("Error.detailsLink"));
                  // The support URL serves as both the link target and the visible text.
                  output.WriteLine("<a href=\"{0}\" target=\"_blank\">{0}</a></p>", GetErrorSupportPageUrl(error));
                  output.WriteLine("\t\t\t\t\t<hr>");
                  output.WriteLine("\t\t\t\t</div>");
                  output.WriteLine("\t\t\t\t<!-------------------------------------------------------->");
               }
            }
                                
            output.WriteLine("\t\t\t</div>");
            output.WriteLine("\t\t</div>");
            output.WriteLine("\t\t<hr class=\"hide\">");
            output.WriteLine("\t\t<div id=\"footer\">");
            output.WriteLine("\t\t\t<p>&copy; {0}</p>", GetReportAttributeVal("Copyright"));
            output.WriteLine("\t\t</div>");
            output.WriteLine("\t</div>");
            // Include blank space at the bottom of the 
            // page to be able to scroll (ugly fix for Bug 341)
            output.WriteLine("&nbsp;");
            output.WriteLine("</body>");
            output.WriteLine("</html>");
         }
         return sb.ToString();

      }      

      /// <summary>
      /// obfuscate the password in the connection string
      /// </summary>
      /// <param name="connString"></param>
      /// <returns></returns>
      private static string StripPassword(string connString)
      {
         // Cuts everything from the first "PWD=" to the end: "DSN=VC; UID=sa; PWD=p;" becomes
         // "DSN=VC; UID=sa; ". ConnectToDb checks that "PWD=" is present first, since Remove with
         // index -1 throws.
         return connString.Remove(connString.IndexOf("PWD="),
            connString.Length - connString.IndexOf("PWD="));
      }

      /// <summary>
      /// Unmunge the encrypted password.
      /// </summary>
      /// <param name="passEncoded"></param>
      /// <param name="key"></param>
      /// <returns></returns>
      public static string CnxUtil_UnmungePassword(string passEncoded, char[] key)
      {
         // Only lengths that are a multiple of 4 are accepted; "" passes this test but returns
         // null just below.
         if ((passEncoded.Length % 4) != 0)
         {
            return null;
         }
         int passLength = passEncoded.Length;
         char[] decBuf = passEncoded.ToCharArray();

         if (decBuf.Length == 0)
         {
            return null;
         }
         /* Do the reverse of the encoding in base64. */
         for (int i = 0; i < passLength; ++i)
         {
            // Each character becomes its 6-bit index in cnxBase64. Any character outside that
            // alphabet, including a '=' pad, makes the whole result null.
            int ch = cnxBase64.IndexOf(passEncoded[i]);
            if (ch >= 0)
            {
               decBuf[i] = (char)ch;
            }
            else
            {
               return null;
            }
         }
         // Every 4 input characters give 3 output characters, so 8 characters give 6.
         int encLength = (passLength / 4) * 3;
         char[] unscrambledBuf = new char[encLength];

         // Packs four 6-bit values a, b, c, d into three: with 1, 2, 3, 4 this gives
         // (1<<2)|(2>>4)=4, (2<<4)|(3>>2)=32 and (3<<6)|4=196. Bits above the low eight remain
         // until the mask below.
         for (int i = 0, j = 0; i < encLength; )
         {
            unscrambledBuf[i++] = (char)((decBuf[j] << 2) | (decBuf[++j] >> 4));
            unscrambledBuf[i++] = (char)((decBuf[j] << 4) | (decBuf[++j] >> 2));
            unscrambledBuf[i++] = (char)((decBuf[j] << 6) | (decBuf[++j]));
            ++j;
         }

         /* Now unscramble the result. */
         for (int i = 0; i < encLength; ++i)
         {
            // Each character is XORed with 128 plus the key character at i modulo the key length,
            // so with a key of length 3, position 5 uses key[2]. The mask then keeps only the low
            // 8 bits, which drops the extra bits left by the shifts.
            unscrambledBuf[i] = (char)(unscrambledBuf[i] ^ (128 + key[i % key.Length]));
            unscrambledBuf[i] = (char)(unscrambledBuf[i] & 0xFF);
         }

         string passDecrypt = new string(unscrambledBuf);
         //Normally, pad characters are added to the begining, hence trimming it here.
         passDecrypt = passDecrypt.Trim(new char[2] { ' ', (char)0x0 });
         // Spaces and NUL characters are trimmed from both ends before returning, so the password
         // keeps no surrounding padding.
         return passDecrypt;
      }
      #endregion
   }
}
