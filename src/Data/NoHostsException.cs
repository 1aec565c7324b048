using System;

namespace PreAgentUpgradeChecker.Data
{
   /// <summary>
   /// The VPX DB holds no ESX hosts.
   /// </summary>
   public class NoHostsException : Exception
   {
      public NoHostsException(string message) : base(message)
      {
      }
   }
}
