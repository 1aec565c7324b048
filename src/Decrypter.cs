using System;
using System.Security.Cryptography;
using IO = System.IO;

namespace PreAgentUpgradeChecker
{
   /// <summary>
   /// Decrypts the passwords that VirtualCenter encrypts with its SSL key.
   /// </summary>
   public static class Decrypter
   {
      //Enviroment variable that holds the path of %ALLUSERSPROFILE%
      public const string ALLUSERSPROFILE = "ALLUSERSPROFILE";
      private const string SSL_KEY_FILENAME = "SSL/private.key";

      private static RSA _rsa = null;

      /// <summary>
      /// Load VirtualCenter's SSL private key (PEM) from %ALLUSERSPROFILE%.
      /// </summary>
      public static void InitializeRSAProvider()
      {
         string keyFile = PreAgentUpgradeImpl.PathCombine(Environment.GetEnvironmentVariable(ALLUSERSPROFILE), SSL_KEY_FILENAME);
         RSA rsa = RSA.Create();
         rsa.ImportFromPem(IO.File.ReadAllText(keyFile));
         _rsa = rsa;
      }

      /// <summary>
      /// Decrypt a base64 password encrypted with the SSL key.
      /// </summary>
      public static byte[] Decrypt(string encrypted)
      {
         return _rsa.Decrypt(Convert.FromBase64String(encrypted), RSAEncryptionPadding.Pkcs1);
      }
   }
}
