using System;
using PreAgentUpgradeChecker.Data;
using VirtualInfrastructure.Nfc;

namespace PreAgentUpgradeChecker
{
   /// <summary>
   /// Connection to one ESX host's agent, through which the scout agent is uploaded and run.
   /// </summary>
   public class HostConnection
   {
      private HostInfo _host;
      private NfcClient _nfcClient = null;

      public HostConnection(HostInfo host)
      {
         _host = host;
      }

      /// <summary>
      /// Log in to the host with its user name and decrypted password; throws when that fails.
      /// </summary>
      public void ConnectToHostAgent()
      {
         string server = String.IsNullOrEmpty(_host.Dns) ? _host.Ip : _host.Dns;
         _nfcClient = new NfcClient(server, _host.UserName, _host.Password, _host.AuthdPort);
         _nfcClient.Connect();
      }

      /// <summary>
      /// Upload the scout agent and its signature from location, run it on the host,
      /// record each error code it reports and set the host's status.
      /// </summary>
      public void RunAgent(string location)
      {
         string agent = PreAgentUpgradeImpl.SCOUT_AGENT_FILENAME;
         string sigFile = PreAgentUpgradeImpl.SCOUT_AGENT_SIGFILE_FILENAME;
         _nfcClient.PutFile(PreAgentUpgradeImpl.PathCombine(location, agent), agent);
         _nfcClient.PutFile(PreAgentUpgradeImpl.PathCombine(location, sigFile), sigFile);

         foreach (string line in _nfcClient.Run(agent).Split('\n'))
         {
            string error = line.Trim();
            if (error != "" && !_host.Errors.Contains(error))
               _host.Errors.Add(error);
         }
         _host.Status = _host.Errors.Count == 0 ? HostStatus.Success : HostStatus.Error;
      }
   }
}
