/*
 * Rebuilds license details from a Base64 string by RSA-decrypting it with a key loaded from
 * embedded XML and then deserializing the JSON plaintext into a Token.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace IxviVex.UI
{
    public class Token
    {
        public string
        serialNumber { get; set; }
        public string
        emailAddress { get; set; }
        /// <summary>
        /// Nullable, so a payload without an expiry leaves it null.
        /// </summary>
        public DateTime? expiryDate { get; set; }

        public static Token DecryptToken(string cypherText)
        {
            // Null or whitespace input returns null, but bad Base64 or a wrong key throws from
            // DecryptText.
            if (!String.IsNullOrWhiteSpace(cypherText))
            {
                return JsonConvert.DeserializeObject<Token>(DecryptText(cypherText));
            }
            return null;
        }

        private static string DecryptText(string cypherText)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096))
            {
                StringReader stringReader = new StringReader("RSA_KEY_XML_PLACEHOLDER");
                var serializer = new XmlSerializer(typeof(RSAParameters));
                RSAParameters parameters = (RSAParameters)serializer.Deserialize(stringReader);
                // The imported parameters replace the key this provider would otherwise generate.
                rsa.ImportParameters(parameters);

                // Passing false selects PKCS#1 v1.5 padding rather than OAEP, so the encrypting
                // side must match it.
                byte[] plainText = rsa.Decrypt(Convert.FromBase64String(cypherText), false);
                // The plaintext bytes are read as UTF-16 little-endian text.
                return Encoding.Unicode.GetString(plainText);
            }
        }
    }
}
