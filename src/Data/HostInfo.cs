using System;
using System.Collections.Generic;

namespace PreAgentUpgradeChecker.Data
{
   /// <summary>
   /// An ESX host as read from the VPX DB, with the result of its last check.
   /// </summary>
   public class HostInfo
   {
      public string Id { get; set; }
      public string Name { get; set; }
      public string Dns { get; set; }
      public string Ip { get; set; }
      public string UserName { get; set; }
      public string EncryptedPassword { get; set; }
      public string Password { get; set; }
      public string SslThumbprint { get; set; }
      public int SoapPort { get; set; }
      public int AuthdPort { get; set; }
      public string Version { get; set; }
      public string ClusterName { get; set; }
      public bool IsClustered { get; set; }
      public HostStatus Status { get; set; }
      public DateTime LastCheckedTime { get; set; }
      public string ReportUrl { get; set; }

      /// <summary>
      /// Error codes (E1, E2, ...) found by the last check.
      /// </summary>
      public List<string> Errors { get; } = new List<string>();
   }
}
