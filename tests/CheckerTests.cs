/*
 * Drives PreAgentUpgradeImpl end to end on the fixtures that StandIns points it at. The tests
 * cover loading the locale descriptions, downloading newer files, checking the sample hosts, the
 * per-host and summary HTML reports, saving and reloading the host list, and Program.Main's exit
 * codes and output. All tests share the host list file in the checker's location and the checker's
 * static state, so they depend on the assembly-wide setting in StandIns that runs one test at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using PreAgentUpgradeChecker.Data;
using Xunit;

namespace PreAgentUpgradeChecker.Tests
{
   /// <summary>
   /// Initialising, updating, checking the hosts, the reports, the host list and the program's start, on the stand-ins.
   /// </summary>
   public class CheckerTests
   {
      /// <summary>
      /// It sits in the shared location, so a Save in one test changes what another test's Load
      /// reads.
      /// </summary>
      private static readonly string HostListFile = Path.Combine(StandIns.Location, PreAgentUpgradeImpl.HOSTLIST_FILENAME);

      [Fact]
      public void Init_ReadsTheLocaleDescriptions_AndThrowsWithoutThem()
      {
         PreAgentUpgradeImpl checker = StandIns.Connect("VPXDB", "vpxuser", "vpxpass");
         checker.GetHostList();
         // A results page is written even for zero hosts, and its title shows that Init read the
         // en_us descriptions.
         checker.CreateResultsPage(0, 0, 0);
         Assert.Contains("<title>Agent Upgrade Checker</title>", File.ReadAllText(checker.DetailsWebPage.LocalPath));

         // A locale without descriptions makes Init throw; ThrowsAny also accepts IOException
         // subclasses such as a missing-directory error.
         Assert.ThrowsAny<IOException>(() => new PreAgentUpgradeImpl().Init(StandIns.Location, "xx_xx"));
      }

      [Fact]
      public void GetLatestVersion_ReplacesTheFiles_OrKeepsThemWhenTheSiteIsDown()
      {
         // A fresh folder keeps the replaced files away from the shared location the other tests
         // read.
         string location = Directory.CreateTempSubdirectory("auc-update-").FullName;
         string descriptions = Path.Combine(location, PreAgentUpgradeImpl.LOCALE_DIR, "en_us", PreAgentUpgradeImpl.ERROR_DES_FILENAME + "-en_us.txt");
         string agent = Path.Combine(location, PreAgentUpgradeImpl.SCOUT_AGENT_FILENAME);
         Directory.CreateDirectory(Path.GetDirectoryName(descriptions));
         File.WriteAllText(descriptions, "old");
         File.WriteAllText(agent, "old");

         try
         {
            // DefaultWebProxy is process-wide, so the finally block restores the proxy StandIns
            // set; with this proxy the download fails, so the method must return false and leave
            // both "old" files untouched.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            Assert.False(new PreAgentUpgradeImpl().GetLatestVersion(location, "en_us"));
            Assert.Equal("old", File.ReadAllText(descriptions));
            Assert.Equal("old", File.ReadAllText(agent));
         }
         finally
         {
            WebRequest.DefaultWebProxy = new WebProxy(StandIns.SITE);
         }

         // Through the served site, both files must match the site's AUC/AU copies, and the
         // agent's .sig file must be fetched too.
         Assert.True(new PreAgentUpgradeImpl().GetLatestVersion(location, "en_us"));
         string site = Path.Combine(StandIns.Stubs, "site", "AUC", "AU");
         Assert.Equal(File.ReadAllText(Path.Combine(site, PreAgentUpgradeImpl.LOCALE_DIR, "en_us", Path.GetFileName(descriptions))), File.ReadAllText(descriptions));
         Assert.Equal(File.ReadAllText(Path.Combine(site, PreAgentUpgradeImpl.SCOUT_AGENT_FILENAME)), File.ReadAllText(agent));
         Assert.True(File.Exists(agent + ".sig"));
      }

      [Fact]
      public void RunPrecheck_ChecksEachHost_AndWritesTheReports()
      {
         PreAgentUpgradeImpl checker = StandIns.Connect("VPXDB", "vpxuser", "vpxpass");
         // Sorting by name makes indexes 0 to 3 follow the host names in order.
         var hosts = checker.GetHostList().OrderBy(h => h.Name).ToList();
         foreach (HostInfo host in hosts)
            checker.RunPrecheck(host);

         // The first host passes, the second reports E2 and E3, and the last two cannot be reached
         // and get only E1 with ConnectionError.
         Assert.Equal(new[] { HostStatus.Success, HostStatus.Error, HostStatus.ConnectionError, HostStatus.ConnectionError }, hosts.Select(h => h.Status));
         Assert.Equal(new[] { "", "E2,E3", "E1", "E1" }, hosts.Select(h => String.Join(",", h.Errors)));
         // ReportUrl is a file URI; LocalPath turns it into a path for reading the report, which
         // must hold the error descriptions.
         string report = File.ReadAllText(new Uri(hosts[1].ReportUrl).LocalPath);
         Assert.Contains("Not enough free space", report);
         Assert.Contains("Agent version cannot be upgraded", report);

         checker.CreateResultsPage(4, 1, 3);
         string page = File.ReadAllText(checker.DetailsWebPage.LocalPath);
         // Carriage returns are stripped, so the check holds for either newline style, while the
         // tabs must match exactly.
         Assert.Contains("Hosts with errors:</td>\n\t\t\t\t\t\t<td class=\"tblData\">3</td>", page.Replace("\r", ""));
         // An erroring host's link carries a "#3" fragment; the host with no errors gets no link
         // at all.
         Assert.Contains("<a href=\"" + hosts[1].ReportUrl + "#3\"", page);
         Assert.DoesNotContain(hosts[0].ReportUrl, page);

         checker.Save();
         // The saved host elements are matched by their text, which is the host name.
         XElement saved = XDocument.Load(HostListFile).Descendants("host").Single(h => h.Value == "esx-02.lab.local");
         Assert.Equal("Error", saved.Attribute("lastStatus").Value);
         Assert.Equal(hosts[1].ReportUrl, saved.Attribute("reportUrl").Value);

         //A password that does not decrypt is a connection error too.
         HostInfo undecryptable = checker.GetHostList()[0];
         // This password fails to decrypt, and RunPrecheck must treat that like an unreachable
         // host.
         undecryptable.EncryptedPassword = "not a password";
         checker.RunPrecheck(undecryptable);
         Assert.Equal(HostStatus.ConnectionError, undecryptable.Status);
         Assert.Equal(new[] { "E1" }, undecryptable.Errors);
      }

      [Fact]
      public void SaveThenLoad_KeepsEachHost_AndIgnoresAHostListOfAnotherVersion()
      {
         // The time is formatted with the current culture, and the expected strings below reuse
         // this same text.
         string time = new DateTime(2009, 10, 13, 14, 45, 0).ToString();
         string hosts = "<hosts><host lastStatus=\"Success\" lastCheckedTime=\"" + time + "\" reportUrl=\"file:///tmp/a.html\">esx-a</host>" +
            "<host lastStatus=\"ConnectionError\" lastCheckedTime=\"" + time + "\" reportUrl=\"file:///tmp/b.html\">esx-b</host></hosts>";
         Func<string, string> hostList = version => "<EvteTo><VirtualCenter version=\"" + version + "\"><AgentUpgradeChecker>" +
            hosts + "</AgentUpgradeChecker></VirtualCenter></EvteTo>";
         Func<string> saved = () => String.Join(";", XDocument.Load(HostListFile).Descendants("host").Select(h =>
            String.Join("|", h.Value, h.Attribute("lastStatus").Value, h.Attribute("lastCheckedTime").Value, h.Attribute("reportUrl").Value)));

         PreAgentUpgradeImpl checker = new PreAgentUpgradeImpl();
         checker.Init(StandIns.Location, "en_us");
         File.WriteAllText(HostListFile, hostList("4.0"));
         // Load followed by Save must keep both hosts, in file order, with name, status, time and
         // URL unchanged.
         checker.Load();
         checker.Save();
         Assert.Equal("esx-a|Success|" + time + "|file:///tmp/a.html;esx-b|ConnectionError|" + time + "|file:///tmp/b.html", saved());

         checker = new PreAgentUpgradeImpl();
         // There is no Init here, so the checker works from the location left in static state; a
         // file with version "2.5" is dropped by Load, and Save then writes no host elements.
         File.WriteAllText(HostListFile, hostList("2.5"));
         checker.Load();
         checker.Save();
         Assert.Equal("", saved());
      }

      [Fact]
      public void Main_ChecksTheSampleHosts_OrExitsOneOnAFailure()
      {
         TextWriter console = Console.Out;
         StringWriter output = new StringWriter();
         // Main's lines are captured and checked after both runs, and the finally block restores
         // the console.
         Console.SetOut(output);
         try
         {
            Assert.Equal(0, Program.Main(new[] { "VPXDB", "vpxuser", "vpxpass" }));
            // The wrong DB password makes the connection throw, so Main returns 1; the checks
            // below only read the first run's lines.
            Assert.Equal(1, Program.Main(new[] { "VPXDB", "vpxuser", "wrong" }));
         }
         finally
         {
            Console.SetOut(console);
         }
         string text = output.ToString();
         Assert.Contains("esx-01.lab.local: Success []", text);
         Assert.Contains("esx-02.lab.local: Error [E2,E3] file:///", text);
         Assert.Contains("esx-03.lab.local: ConnectionError [E1]", text);
         Assert.Contains("Results: file:///", text);
      }
   }
}
