using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace PreAgentUpgradeChecker.Utils.DB
{
   /// <summary>
   /// Reads the ESX hosts from the VPX DB through a 64-bit DSN, on a connection of its own.
   /// </summary>
   public static class DB64Bit
   {
      private const string NOHOST = "NOHOST";

      //{0} is the table owner prefix, when needed.
      private const string HOST_QUERY = "SELECT host.ID, entity.NAME, host.DNS_NAME, host.IP_ADDRESS, host.USER_NAME, host.PASSWORD, " +
                                        "host.EXPECTED_SSL_THUMBPRINT, host.PRODUCT_FULLNAME, host.SOAP_PORT, host.AUTHD_PORT, " +
                                        "parentEnt.NAME, parentEnt.TYPE_ID, parentEnt.PARENT_ID FROM {0}VPX_HOST host, {0}VPX_ENTITY entity, " +
                                        "{0}VPX_ENTITY parentEnt WHERE host.ID = entity.ID AND entity.PARENT_ID = parentEnt.ID";

      //Keys of the host dictionaries, in the order of the query's columns.
      private static readonly string[] HOST_KEYS = { "Id", "Name", "Dns", "Ip", "UserName", "EncryptedPassword", "SslThumbprint",
                                                     "Version", "SoapPort", "AuthdPort", "clusterName", "typeId", "parentId" };

      private static OdbcConnection _odbcConn = null;
      private static string _userName = "";

      /// <summary>
      /// Open the ODBC connection, with the 64-bit marker stripped from the DSN.
      /// </summary>
      public static void ConnectToDB64(string connString, string userName)
      {
         _userName = userName;
         _odbcConn = new OdbcConnection(connString.Replace(Strings.Dsn64bit, ""));
         _odbcConn.Open();
      }

      /// <summary>
      /// Retrieves the ESX hosts, with the table owner prefix when plain VPX_HOST can't be read.
      /// Throws Exception("NOHOST") when there are none.
      /// </summary>
      public static List<Dictionary<string, object>> GetHosts()
      {
         string owner = "";
         try
         {
            new OdbcCommand("SELECT ID FROM VPX_HOST", _odbcConn).ExecuteScalar();
         }
         catch (OdbcException)
         {
            if (String.IsNullOrEmpty(_userName))
               throw;
            owner = _userName + ".";
         }

         List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
         using (OdbcDataReader reader = new OdbcCommand(String.Format(HOST_QUERY, owner), _odbcConn).ExecuteReader())
         {
            while (reader.Read())
            {
               Dictionary<string, object> dict = new Dictionary<string, object>();
               for (int i = 0; i < HOST_KEYS.Length; i++)
               {
                  //As with a 32-bit DSN, no Version when the DB has none.
                  if (HOST_KEYS[i] != "Version" || !(reader.GetValue(i) is DBNull))
                     dict[HOST_KEYS[i]] = reader.GetValue(i);
               }
               list.Add(dict);
            }
         }

         if (list.Count == 0)
            throw new Exception(NOHOST);
         return list;
      }
   }
}
