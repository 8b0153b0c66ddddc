using System;
using System.Security.Cryptography;
using System.Text;

namespace EllaNex.SerialLoader
{
	/// <summary>
	/// RSA with OAEP padding, keyed by the named container, so text only decrypts where that same
	/// key pair is present.
	/// </summary>
	public class Password
	{
		// The key container that keeps the RSA key pair in the user's key store (made on first use)
		private const string CRYPTKEY = "EllaNex.SerialLoader";

		public static string Decrypt (string encryptedString, string cryptKey = CRYPTKEY)
		{
			// Null or empty yields an empty string, as does every failure below, so an empty
			// result cannot tell a bad key from an empty password.
			if (String.IsNullOrEmpty(encryptedString)) {
				return String.Empty;
			}

			try {
				// Crypt Provider, with the key pair of the key container given
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider (new CspParameters { KeyContainerName = cryptKey });

				byte[] encryptedBytes = Convert.FromBase64String (encryptedString);
				byte[] decryptedBytes = rsa.Decrypt (encryptedBytes, true);
                return Encoding.UTF8.GetString(decryptedBytes);
			} catch (Exception) {
				// Missing/mismatch of keys, corrupted data etc.
				return String.Empty;
			}
		}

		public static string Encrypt (string decryptedString, string cryptKey = CRYPTKEY)
		{
			// Crypt Provider, with the key pair of the key container given
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider (new CspParameters { KeyContainerName = cryptKey });

            byte[] decryptedBytes = Encoding.UTF8.GetBytes(decryptedString);											
			// The UTF-8 text must fit one OAEP block for the container's key size; longer input
			// throws here.
			byte[] encryptedBytes = rsa.Encrypt (decryptedBytes, true);
			return Convert.ToBase64String (encryptedBytes);
		}
	}
}
