/*
 * Parses the flags and keeps the DSN, with an optional user and password, as positional arguments.
 * It then drives the checker in a fixed order: an optional update, Init, Load, one of three DB
 * connection modes, the host list, one precheck per host, the results page, Save, and closing the
 * ODBC connection. Each host's result goes to standard output as soon as it is checked. Main
 * returns 0 when every step finishes, and 1 on a usage error or on any exception.
 */
using System;
using System.Collections.Generic;
using PreAgentUpgradeChecker.Data;

namespace PreAgentUpgradeChecker
{
   /// <summary>
   /// The checker's start: lists the ESX hosts of the VPX DB, checks each one and writes the reports.
   /// </summary>
   public static class Program
   {
      private const string USAGE = "Usage: PreAgentUpgradeChecker [--update] [--locale L] [--passthrough | --vc [--ssl]] DSN [USER PASSWORD]";

      public static int Main(string[] args)
      {
         bool update = false, passthrough = false, vc = false, ssl = false;
         string locale = null;
         List<string> rest = new List<string>();
         for (int i = 0; i < args.Length; i++)
         {
            switch (args[i])
            {
               case "--update": update = true; break;
               // The flag takes the next argument as its value; if it is the last argument, the
               // locale stays null and the loop ends because i has reached args.Length.
               case "--locale": locale = ++i < args.Length ? args[i] : null; break;
               case "--passthrough": passthrough = true; break;
               case "--vc": vc = true; break;
               case "--ssl": ssl = true; break;
               // Any other argument is positional, so "--vc DSN u p" leaves rest holding DSN, u
               // and p.
               default: rest.Add(args[i]); break;
            }
         }
         // A user given without a password makes two positionals, which is a usage error.
         if (rest.Count != 1 && rest.Count != 3)
         {
            Console.Error.WriteLine(USAGE);
            return 1;
         }
         string dsn = rest[0];
         string userName = rest.Count == 3 ? rest[1] : null;
         string password = rest.Count == 3 ? rest[2] : null;

         //The checker's folder is the program's own folder.
         string location = AppContext.BaseDirectory;
         PreAgentUpgradeImpl checker = new PreAgentUpgradeImpl();
         try
         {
            // A failed download does not stop the run; Init comes after it so it reads whatever
            // files the update left.
            if (update && !checker.GetLatestVersion(location, locale))
               Console.WriteLine("Could not download the latest version; the one at hand is used.");
            checker.Init(location, locale);
            checker.Load();

            // If both flags are given, --passthrough wins over --vc; --ssl is only passed on in
            // the --vc case.
            if (passthrough)
               checker.ConnectToDbWithPassthrough(dsn);
            else if (vc)
               checker.ConnectToDbWithVCCredentials(dsn, userName, password, ssl);
            else
               checker.ConnectToDb(dsn, userName, password);

            // Prints each host's status as it stands before this run's checks.
            IList<HostInfo> hosts = checker.GetHostList();
            foreach (HostInfo host in hosts)
               Console.WriteLine("{0}: last status {1}", host.Name, host.Status);

            // Only Success counts, so Error and ConnectionError both land in the third number
            // given to CreateResultsPage, e.g. 4 hosts with 1 success give (4, 1, 3).
            int success = 0;
            foreach (HostInfo host in hosts)
            {
               checker.RunPrecheck(host);
               if (host.Status == HostStatus.Success)
                  success++;
               Console.WriteLine("{0}: {1} [{2}] {3}", host.Name, host.Status, String.Join(",", host.Errors), host.ReportUrl);
            }

            checker.CreateResultsPage(hosts.Count, success, hosts.Count - success);
            checker.Save();
            checker.CloseOdbcConnection();
            Console.WriteLine("Results: {0}", checker.DetailsWebPage);
            return 0;
         }
         catch (Exception e)
         {
            // Walks the whole InnerException chain, outermost first, because a DB failure carries
            // the driver's reason in an inner exception.
            for (Exception ex = e; ex != null; ex = ex.InnerException)
               Console.Error.WriteLine(ex.Message);
            return 1;
         }
      }
   }
}
