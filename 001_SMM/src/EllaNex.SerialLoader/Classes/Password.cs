using System;
using System.Security.Cryptography;
using System.Text;

namespace EllaNex.SerialLoader
{
	public class Password
	{
		private const string CRYPTKEY =  @"<RSAKeyValue>RSA_KEY_XML_PLACEHOLDER</RSAKeyValue>";

		public static string Decrypt (string encryptedString, string cryptKey = CRYPTKEY)
		{
			if (String.IsNullOrEmpty(encryptedString)) {
				return String.Empty;
			}

			try {
				// Crypt Provider
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider ();

				// Initiate with key given
				rsa.FromXmlString (cryptKey);

				byte[] encryptedBytes = Convert.FromBase64String (encryptedString);
				byte[] decryptedBytes = rsa.Decrypt (encryptedBytes, true);
                return System.Text.Encoding.UTF8.GetString(decryptedBytes);
			} catch (System.Exception) {
				// Missing/mismatch of keys, corrupted data etc.
				return String.Empty;
			}
		}

		public static string Encrypt (string decryptedString, string cryptKey = CRYPTKEY)
		{
			// Crypt Provider
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider ();

			// Initiate with key given
			rsa.FromXmlString (cryptKey);

            byte[] decryptedBytes = System.Text.Encoding.UTF8.GetBytes(decryptedString);											
			byte[] encryptedBytes = rsa.Encrypt (decryptedBytes, true);
			return Convert.ToBase64String (encryptedBytes);
		}
	}
}
