/*
 * Holds plain data models for a registration, a serial number and a token, plus a static helper
 * that turns a Base64 RSA ciphertext back into a Token. The helper loads RSA key parameters
 * deserialized from XML, decrypts with PKCS#1 v1.5 padding (the false argument), and parses the
 * resulting UTF-16 text as JSON.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace IxviVex.Models
{
    public class Registration
    {
        public string emailAddress { get; set; }
        public string serialNumber { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? hadTrial { get; set; }
        public DateTime? expiryDate { get; set; }

        public string supportContact { get; set; }
        public string supportCompany { get; set; }
        public string supportEmail { get; set; }

        public bool isActive { get; set; }
        public DateTime? lastNotificationSentDate { get; set; }
        public string token { get; set; }
        public string error {  get; set; }
    } 

    public class SerialNumber
    {
        public string domain { get; set; }
        public string serialNumber { get; set; }
        public DateTime? expiryDate { get; set; }
        public int? durationMonths { get; set; }
        public DateTime? createDate { get; set; }
        public bool isActive { get; set; }
        public string error { get; set; }        
    }

    public class Token
    {
        public string serialNumber { get; set; }
        public string emailAddress { get; set; }
        public DateTime? expiryDate { get; set; }
        public static Token DecryptToken(string cypherText)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096);
            StringReader sr = new System.IO.StringReader(@"C:\temp\ahk_public.key");
            // XmlSerializer fills RSAParameters fields such as Modulus and Exponent from XML
            // elements; the import that follows replaces the key generated by the constructor.
            var de = (System.Security.Cryptography.RSAParameters)new System.Xml.Serialization.XmlSerializer(typeof(System.Security.Cryptography.RSAParameters)).Deserialize(sr);
            rsa.ImportParameters(de);
            
            // Runs inside out: Base64 decode, RSA decrypt, UTF-16 decode, JSON parse; bad Base64,
            // failed decryption or malformed JSON throws rather than returning null.
            return JsonConvert.DeserializeObject<Token>(Encoding.Unicode.GetString(rsa.Decrypt(Convert.FromBase64String(cypherText), false)));
        }
    }
}
