/*
 * Turns an RSA-encrypted, base64 string into a Token holding a serial number, email address and
 * optional expiry: DecryptText decrypts it with a private key built from embedded XML, and
 * DecryptToken parses the resulting JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace IxviVex.UI
{
    public class Token
    {
        string serialNumberValue;

        public string serialNumber
        {
            get { return this.serialNumberValue; }
            set { this.serialNumberValue = value; }
        }
        string emailAddressValue;

        public string emailAddress
        {
            get { return this.emailAddressValue; }
            set { this.emailAddressValue = value; }
        }
        Nullable<DateTime> expiryDateValue;

        public Nullable<DateTime> expiryDate
        {
            get { return this.expiryDateValue; }
            set { this.expiryDateValue = value; }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace input; bad base64, a failed decryption or
        /// invalid JSON throws to the caller.
        /// </summary>
        public static Token DecryptToken(String cypherText)
        {
            if (!string.IsNullOrWhiteSpace(cypherText))
            {
                var json = DecryptText(cypherText);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Token>(json);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The key is read by XmlSerializer from an RSAParameters document and imported; decryption
        /// uses PKCS#1 v1.5 padding (fOAEP false) and the plaintext bytes are read as UTF-16.
        /// </summary>
        private static string DecryptText(string cypherText)
        {
            var rsa = new RSACryptoServiceProvider(4096);

            RSAParameters parameterVals;

            using (var strRdr = new StringReader(@"<RSAParameters>RSA_PRIVATE_KEY_XML_PLACEHOLDER</RSAParameters>"))
            {
                var sx = new XmlSerializer(typeof(RSAParameters));
                parameterVals = (RSAParameters)sx.Deserialize(strRdr);

            }
            rsa.ImportParameters(parameterVals);

            return Encoding.Unicode.GetString(rsa.Decrypt(System.Convert.FromBase64String(cypherText), false));
        }
    }


}
