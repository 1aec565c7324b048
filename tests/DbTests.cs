/*
 * Connects to the sample DSNs through every ConnectToDb variant and compares the hosts read back.
 * The tests cover the column-to-field mapping, the 32-bit and 64-bit paths, the table-owner
 * fallback, a wrong password, passwords given in munged or encrypted form, and a DB with no hosts.
 * The Hosts helper sorts by name so that each test can index hosts in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PreAgentUpgradeChecker.Data;
using Xunit;

namespace PreAgentUpgradeChecker.Tests
{
   /// <summary>
   /// Every way to connect to the VPX DB, and the host list read through each.
   /// </summary>
   public class DbTests
   {
      /// <summary>
      /// The host query has no ORDER BY, so the rows are sorted here before they are compared.
      /// </summary>
      private static IList<HostInfo> Hosts(PreAgentUpgradeImpl checker)
      {
         return checker.GetHostList().OrderBy(h => h.Name).ToList();
      }

      [Fact]
      public void ConnectToDb_ListsEachHostWithItsDetails_UntilClosed()
      {
         PreAgentUpgradeImpl checker = StandIns.Connect("VPXDB (32-bit)", "vpxuser", "vpxpass");
         IList<HostInfo> hosts = Hosts(checker);

         Assert.Equal(new[] { "esx-01.lab.local", "esx-02.lab.local", "esx-03.lab.local", "esx-04.lab.local" }, hosts.Select(h => h.Name));
         HostInfo clustered = hosts[0];
         Assert.Equal("11", clustered.Id);
         Assert.Equal("esx-01.lab.local", clustered.Dns);
         Assert.Equal("192.0.2.11", clustered.Ip);
         Assert.Equal("root", clustered.UserName);
         // Only the length of the encrypted password is compared.
         Assert.Equal(344, clustered.EncryptedPassword.Length);
         Assert.Equal("11:AA", clustered.SslThumbprint);
         Assert.Equal(443, clustered.SoapPort);
         Assert.Equal(902, clustered.AuthdPort);
         Assert.Equal("ESX Server 3.5.0 build-100001", clustered.Version);
         // A host whose parent is a cluster gets IsClustered and the cluster name; the second host
         // gets neither, and the fourth has no version in the DB, so Version stays null.
         Assert.True(clustered.IsClustered);
         Assert.Equal("Cluster-A", clustered.ClusterName);
         Assert.False(hosts[1].IsClustered);
         Assert.Null(hosts[1].ClusterName);
         Assert.Null(hosts[3].Version);

         // Once the connection is closed, GetHostList throws instead of reopening it.
         checker.CloseOdbcConnection();
         Assert.ThrowsAny<Exception>(() => checker.GetHostList());
      }

      [Fact]
      public void ConnectWithoutPassword_LogsInAsTheOsUser()
      {
         // A null user and password, passthrough and Windows credentials must each connect and
         // list the same four hosts.
         PreAgentUpgradeImpl checker = StandIns.Connect("VPXDB", null, null);
         Assert.Equal(4, checker.GetHostList().Count);
         checker.ConnectToDbWithPassthrough("VPXDB");
         Assert.Equal(4, checker.GetHostList().Count);
         checker.ConnectToDbWithWindowsCredentials("VPXDB");
         Assert.Equal(4, checker.GetHostList().Count);
      }

      [Fact]
      public void ConnectToDbWithVCCredentials_TakesAMungedOrAnEncryptedPassword()
      {
         PreAgentUpgradeImpl checker = new PreAgentUpgradeImpl();
         checker.Init(StandIns.Location, "en_us");
         // With false, the password is taken in its munged form; with true, it is decrypted with
         // the key under the vc fixture folder.
         checker.ConnectToDbWithVCCredentials("VPXDB", "vpxuser", "2M+kr7O1uKyj", false);
         Assert.Equal(4, checker.GetHostList().Count);

         string encrypted = File.ReadAllText(Path.Combine(StandIns.Stubs, "vc", "vpxuser-password")).Trim();
         checker.ConnectToDbWithVCCredentials("VPXDB", "vpxuser", encrypted, true);
         Assert.Equal(4, checker.GetHostList().Count);

         //The munged password given as an encrypted one does not decrypt.
         Assert.ThrowsAny<Exception>(() => checker.ConnectToDbWithVCCredentials("VPXDB", "vpxuser", "2M+kr7O1uKyj", true));
      }

      [Fact]
      public void ConnectToDb_WithAWrongPassword_Throws()
      {
         // The wrong password fails inside ConnectToDb: the message starts with DBError formatted
         // with an empty argument, and the driver's reason is the inner exception.
         Exception e = Assert.ThrowsAny<Exception>(() => StandIns.Connect("VPXDB", "vpxuser", "wrong"));
         Assert.StartsWith(String.Format(Strings.DBError, ""), e.Message);
         Assert.Contains("Access denied", e.InnerException.Message);
      }

      [Fact]
      public void GetHostList_PrefixesTheTableOwner_WhenVpxHostIsNotReadable()
      {
         // This user cannot read plain VPX_HOST, so the owner-prefixed tables are used; the second
         // call checks that the fallback holds on a repeated read.
         PreAgentUpgradeImpl checker = StandIns.Connect("VPXOWNER", "vpxdb", "ownerpass");
         Assert.Equal(4, checker.GetHostList().Count);
         Assert.Equal(4, checker.GetHostList().Count);
      }

      [Fact]
      public void SixtyFourBitDsn_GoesThroughDB64Bit_AndListsTheSameHosts()
      {
         IList<HostInfo> expected = Hosts(StandIns.Connect("VPXDB", "vpxuser", "vpxpass"));
         IList<HostInfo> hosts = Hosts(StandIns.Connect("VPXOWNER (64-bit)", "vpxdb", "ownerpass"));

         // "null" fills in for missing values, so that every field, nulls included, must match
         // between the 32-bit and 64-bit readings.
         Func<HostInfo, string> details = h => String.Join("|", h.Id, h.Name, h.Dns, h.Ip, h.UserName, h.EncryptedPassword,
            h.SslThumbprint, h.SoapPort, h.AuthdPort, h.Version ?? "null", h.ClusterName ?? "null", h.IsClustered);
         Assert.Equal(expected.Select(details), hosts.Select(details));
      }

      [Fact]
      public void GetHostList_WithoutHosts_SaysSo()
      {
         // On the 64-bit path, NoHostError is the thrown exception's own message.
         string noHosts = String.Format(Strings.NoHostError, "VPXEMPTY (64-bit)");
         Exception e = Assert.ThrowsAny<Exception>(() => StandIns.Connect("VPXEMPTY (64-bit)", "vpxuser", "vpxpass").GetHostList());
         Assert.Equal(noHosts, e.Message);

         e = Assert.ThrowsAny<Exception>(() => StandIns.Connect("VPXEMPTY", "vpxuser", "vpxpass").GetHostList());
         // On the other path, the same message comes wrapped, as the inner exception's message.
         Assert.Equal(String.Format(Strings.NoHostError, "VPXEMPTY"), e.InnerException.Message);
      }
   }
}
