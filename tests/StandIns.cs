using System;
using System.IO;
using System.Net;
using PreAgentUpgradeChecker;
using VirtualInfrastructure.Nfc;
using Xunit;

//The checker keeps its DB and location state in static fields: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PreAgentUpgradeChecker.Tests
{
   /// <summary>
   /// Points the checker at the stand-ins that stubs/setup starts, as stubs/run does.
   /// </summary>
   public static class StandIns
   {
      public const string SITE = "http://127.0.0.1:18080";
      public static readonly string Stubs = FindStubs();
      public static readonly string Location = AppContext.BaseDirectory;
      public static readonly string Temp = Directory.CreateTempSubdirectory("auc-").FullName;

      static StandIns()
      {
         Environment.SetEnvironmentVariable(PreAgentUpgradeImpl.TEMP, Temp);
         Environment.SetEnvironmentVariable(Decrypter.ALLUSERSPROFILE, Path.Combine(Stubs, "vc"));
         Environment.SetEnvironmentVariable(NfcClient.HOSTS_FOLDER, Path.Combine(Stubs, "hosts"));
         WebRequest.DefaultWebProxy = new WebProxy(SITE);
      }

      /// <summary>
      /// A checker initialised from the test's folder and connected to the sample VPX DB.
      /// </summary>
      public static PreAgentUpgradeImpl Connect(string dsn, string userName, string password)
      {
         PreAgentUpgradeImpl checker = new PreAgentUpgradeImpl();
         checker.Init(Location, "en_us");
         checker.ConnectToDb(dsn, userName, password);
         return checker;
      }

      private static string FindStubs()
      {
         string dir = AppContext.BaseDirectory;
         while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
         return Path.Combine(dir, "stubs");
      }
   }
}
