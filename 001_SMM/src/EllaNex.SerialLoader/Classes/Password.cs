using System;
using System.Security.Cryptography;
using System.Text;

namespace EllaNex.SerialLoader
{
	public class Password
	{
		private const string CRYPTKEY =  @"<RSAKeyValue><Modulus>klIBM/WBCa30AZrA0BO5zwdNRwKjfF68XUha7Y6upnQtSllskJNFfc4aCWRaKMN/1LVLUb6olpL7c5oBYL9Oq1ULGuhq2Iy987Z1GSzwD44Mfo2xu1r9TTzzGyT6FDU2EqPICUENwEKOTqkuU9mT+UBsMqj2nDOs3kwo0ojPTD8=</Modulus><Exponent>AQAB</Exponent><P>pX55+gCSfoFumLlzkWM9FBfnhur6rm9tp2JeJVzD24li+tj2CkQ1mkHC0j68zvx9oCGWwWwz05+MFuG9gBg8lQ==</P><Q>4lcqmThctd3ImX8n6lar4qLUrWbPPDsVx6gRBW3wPPnXeXtTetdFfNvAHqcb4d4KXIn0D8P99aO4NLF4RKgcgw==</Q><DP>IAbw/iPcNeVAjQfeyLUm3dueb+rLprRjyS/tPlfMg5D7+cXBH82Bfh/Z3yxLB9evTC0T6szQ3tSSnN8E+GQ4XQ==</DP><DQ>fcKs+qFkcfCfCxqp1Pz/WFfdD9P2BaNWwK7Tdk7VkyvG28r4YWLHS07WerGjPmafHzfPkgr2SswDB9Qr3QoDfQ==</DQ><InverseQ>eZrwGoJ++NXMvJWgeMRrPkxhJKcmOtFmrQ+a0TFBTkcUj/uDERJj9Pg9icCUy2o/9MRTUaQZSifasI85dR8UPQ==</InverseQ><D>ARChu5wU1VozxXM35gvOtWgLMvIc+IHEAzXMm6AHO2TrE3h1JtQ7lD/Uxq65TUSnAIhVRQILPhVRyTScv/SEgQ3iTrsuAtHG1r5rpkqM51kAmlaGMT6tC5T5FY9bmup6jsJBqGqYx9IaHxF3TZYtS1q/4zjZ09p0bE+Gxz5SEYk=</D></RSAKeyValue>";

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
