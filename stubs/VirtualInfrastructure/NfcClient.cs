// Stand-in for the vendor's NFC client, together with the ESX host it talks to. Each host is a folder,
// named after its DNS name or IP, under the folder that the environment variable NFC_HOSTS names; a
// missing folder is an unreachable host. The folder's "login" file holds the user and the password
// the host accepts, one a line. An uploaded file is copied into the folder and run there with /bin/sh.
using System;
using System.Diagnostics;
using System.IO;

namespace VirtualInfrastructure.Nfc
{
   /// <summary>
   /// File transfer to an ESX host, and running what was uploaded there.
   /// </summary>
   public class NfcClient
   {
      public const string HOSTS_FOLDER = "NFC_HOSTS";

      private string _server;
      private string _userName;
      private string _password;
      private string _hostFolder;

      public NfcClient(string server, string userName, string password, int port)
      {
         _server = server;
         _userName = userName;
         _password = password;
         _hostFolder = Path.Combine(Environment.GetEnvironmentVariable(HOSTS_FOLDER) ?? "", server);
      }

      /// <summary>
      /// Reach the host and log in; throws when the host is down or refuses the login.
      /// </summary>
      public void Connect()
      {
         if (!Directory.Exists(_hostFolder))
            throw new IOException("Host " + _server + " cannot be reached");
         string[] login = File.ReadAllLines(Path.Combine(_hostFolder, "login"));
         if (login[0] != _userName || login[1] != _password)
            throw new UnauthorizedAccessException("Host " + _server + " refused the login of " + _userName);
      }

      /// <summary>
      /// Upload a local file to the host.
      /// </summary>
      public void PutFile(string localPath, string remoteName)
      {
         File.Copy(localPath, Path.Combine(_hostFolder, remoteName), true);
      }

      /// <summary>
      /// Run an uploaded file on the host and return its standard output.
      /// </summary>
      public string Run(string remoteName)
      {
         ProcessStartInfo info = new ProcessStartInfo("/bin/sh", remoteName);
         info.WorkingDirectory = _hostFolder;
         info.RedirectStandardOutput = true;
         using (Process process = Process.Start(info))
         {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
         }
      }
   }
}
