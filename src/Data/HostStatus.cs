namespace PreAgentUpgradeChecker.Data
{
   /// <summary>
   /// Result of a host's check; the host list file stores the names.
   /// </summary>
   public enum HostStatus
   {
      Unknown,
      Success,
      Error,
      ConnectionError
   }
}
