using System;
using System.Collections.Generic;
using PreAgentUpgradeChecker.Data;

namespace PreAgentUpgradeChecker
{
   /// <summary>
   /// What a precheck tool offers: list the ESX hosts, check each one, and show the results.
   /// </summary>
   public interface IPrecheckApi
   {
      /// <summary>
      /// Retrieves the list of 'ESX hosts' available in vCenter.
      /// </summary>
      IList<HostInfo> GetHostList();

      /// <summary>
      /// Prepares the decryption of the hosts' passwords.
      /// </summary>
      void InitializeCryptographicContext();

      /// <summary>
      /// Checks one host and records its status and errors.
      /// </summary>
      void RunPrecheck(HostInfo host);

      /// <summary>
      /// Url to access the html ouput of the last precheck run.
      /// </summary>
      Uri DetailsWebPage { get; }
   }
}
