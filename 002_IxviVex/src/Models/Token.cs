/*
 * Turns Base64 ciphertext back into a token carrying a serial number, email address and expiry
 * date. DecryptToken builds an RSA key from an embedded XML string, decrypts the bytes, reads them
 * as UTF-16 text and parses that text as JSON into a new Token. The parameterless constructor
 * gives Json.NET an instance to fill. Each call rebuilds the key from the XML into a local
 * provider, so no RSA state is shared between calls.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace IxviVex.Models
{
    public class Token
    {
        public string serialNumber { get; set; }
        public string emailAddress { get; set; }
        /// <summary>
        /// Stays null when the JSON has no expiryDate field.
        /// </summary>
        public DateTime? expiryDate { get; set; }

        /// <summary>
        /// Malformed Base64 makes Convert.FromBase64String throw, and ciphertext not made for this
        /// key makes Decrypt throw a CryptographicException, so callers must handle both. For
        /// example, a JSON object with serialNumber, emailAddress and expiryDate, encoded as
        /// UTF-16, encrypted with the matching public key using PKCS#1 v1.5 padding and
        /// Base64-encoded, comes back as a Token with those three properties set.
        /// </summary>
        static public Token DecryptToken(string cypherText)
        {
            RSACryptoServiceProvider oRsa;
            // XML form of RSAParameters; each element name must match a field of that struct for
            // XmlSerializer to fill it.
            const string cPriKey = @"<RSAParameters><Exponent>AQAB</Exponent><Modulus>8QhXDPX7T5iC8gmBRKH7W/kYQ4B0swqcd8cDwpZ0XfE+Q4PzmbXG0WW+VNA47hyeeYPmXpRwvSH2cLnC7hK1cGkx38xYNDGN+kZDDKeU00u+P80t5rROJsY3HXP3MJGOfkuHat05j7XwNWsR/Yer0Q+houKfSTH2cwkiom8lrXSt0DzdCrvEFsNLnEVOXX+rtbBC24vqRPyxOKFa/sJBcZvKHZMAOfUx9YlN9KZdgOSVhKHId9vbauzP1h6lJ25XxBNjNUOpo1pdbHj+8WQ++D9KTM4nUln+dyaSEKrmJBe+SA0tGg7YEtVA2UmZ+2W5lSJUpZmOoU4MdcAxPrMMDwUiI8KXqoqBhStwdeTaRw/+ELy7l6ADon3Y3yDj5/lmU6qGRQkL8u48pbcKcNCAjVOXlrSn83GvIXSzKYXXg2lG0FBDCoD/j68T6ZRWSBam4mIy3zd7IBRyyM66RDvK0c9KSAPx8awiIdzVJlOVG6TXCGJcAd9LZJTpo4Adz4RplhmRe7HjLoe1iLVfBN1KyYhBckAdzN7h1hFT9XxkVv1LEeirLVTU/2dgsfJolZSfN9L+UiKNuv71YWJz85lQfkAbily3Z0H91VwXPPVWFwZPshK3hs+iDeCU60WmG5RsxbeJa4dbAMNd5RhhSPbaIBP+Hj7xQMzZT3a/RXAFx4zM=</Modulus><P>9VS5HB2926seuk8tzj7VtkX9xLukkBqqIyJHbGL9F6HWHilbOhnFPeR6z1HDhAR/4BsdWqW+k+3IM3ULT7lMj3maCeEFMeXl16Tpbo85WfsO/VPi1ZEN5S4sZWXhBdEPy3ROrhW/xmqjEY2oOpWWo1JBRbC4OgwmXD1ClMBaYpaA8CraaFlLGHhea2SGezrGwaUAJugqC6oGE4HUJ96GHIBAWfBdJg30tIMuaKr6g3hOQ8ScSjJdaIGjLTpq1tICElwuIZGGnQvNRbW9tzlZDGikgAmbrWDBGwNh/tipgz+UYW2VeOcqGLKljaqAJ6EwKTzDd4/NPrbxcyTbpC2Sww==</P><Q>hzQsBN2gcldtiOesXc5cESm24iF2PvH2wpO7u51aUT7oR+l0TPC/wDFZwxmJ70EMBFhUF9vy3iAt01uclTxJjNefaaeD7md5RQFMDasWMAL0MOfJ0PNd9/1oyTk6cq0A9G0uRH8ZwoNR8gd6Vu6zmWGLEqbFf30bIkAiIfABuLzcX+R3O4+NEW1RwMEaXpWQq0PQSGIwIz4LpagOgn/EJuNaFhbbfIP6AEQCoIG+Nid5ukh7UAzkmQ9F1dIohiJQG3fSCrTXOyps0BICSypDvG3yynRmpTxuld58ECNzMETlO737VgNgIMCVibjAXuI5VZHrO4Gk+81WCCPw4dd39w==</Q><DP>QO8woswYcMd3Zi59FzpNuE8m3PO2mldpJY1Q8osnWaOTf8lJEWnxam7fgVRbdjnXpBnDH5MkKSOBhjrA2k/wuKj09N/yqwXXLqubAU+27ccUdj9EAMm7W+CXNBDUn4Fr70lFEKlh6R8S8BGDsbv5Ms0Op3l7JemSoQHovVUAHmbI6z3HlE4UZc4v7OVPdqF3sEOTUEZNPfTJiyWcnC85sIvwijINs6RoAd6qE3Woxn2FN5fa6B75oWmGUNVz6ULvllfYAebWf4YPdOu20We6NZGOQUQ/OzxEk4BSMrPdqEgjyPaSqWnspnDAr1Wj+RaQZ6XUUhdNLA0BgqyOEcoYYw==</DP><DQ>eq7iRie7IQP//82AbMB9cfKKA8m6At3nsj7moZm1tx91Pb1rsGceHsUDkWqtQkTIIng7iFeHHQREaQIs8jd5CkW5yFBq46RwqcqTCQayyP0jnzLClUgCXwNpG4UXuSTGqN6iSHIzpA3CAduvGC3Knt0di7dEfgNcKIzCeuzS7m/xoi+lyZOXKfyFypk0Pnti43/gqZ+M9avF0nlHrqhkNkrbchH8SDn2Yjpfuvi8N32MkSsBSXaM9ZoZZkWD9X4VC+iOCQuC2aU7Qi9anyunH327N1m3vAtRgyAKXwWcXAvZ14NLRmW+29lJlGm1tW72DAOme/gxQ18ZEPe9sDyHkQ==</DQ><InverseQ>QLCXoTggstenRr7VjdNcaON4NNugSamXGvt3bKk7Iqag8U7LeAHNSUBiJoNQTtHvKYztUElHZt2MjWgOoyXsKBEr9B9F5gPlgDYT4rI95O+NNjPmWMCCmqstcUeQBqgIi28fbNl4VhnjBHpE8C2M1oOuS/Hqdz7EmrwbfQuy5PzTYBPHx3hGj5jIzaBOtpmoTeb+xsHkEluKBkvh5E8hDYknwNkCenOe/bgwq+RNw07MDy5J8qNQOLix2KgRXLFeKCc6wt35982dQU25XLSvUN9qHhIQ/jKKKR4VxgVzZ7Ud+hk5tTERwwKy0qgNJ4IacY9Kb2kQce1L2ru7ptP72Q==</InverseQ><D>qBHket43UCNvUDFTqj2hrZ/AHCwWyZ5XWRgL5dpSS8I4WGxFJdv9gBwuVHr8LTqmkJSdzdCRZPl4Z+fMkSM2oDuKmzgLGVOWhd6/u66mbMwXAQp6fRLRduDN9PPc3sYx+3ffLTEDB4L/rFy1YRuRPe+fM4NRjSpFyihaRd997QwAfZKgeK5WVIKtgGR21nfGr/aty/vs3Cg21XPMAXaJ4tpKFETwPig3MIGNyVwsELo06DrljW+f+vxmwPf7oIkUDSkQJ8T3c782qUuEnNgX5geQbBwnY4JGopVMD1MhKlpS1p2r3jXy78n6he2mjG6oCGNC7j96yKzkaj9iXL3OHeS5ECppFUdSOaP6elXR4GV1EISMIrdEJAD7vMMeO3SD3czebh6ZsxCS+QPjW42wQP7ZMBv7+ZN8EX54wlNzulS3ywAHhVsGxu/G+z91yZUhnpMAF6AIeqlt4zWA5H8B096burUWvMTTOUJQIHl/3ddSTsqbmclU3RtuP4jCRw/IT/n6EJjyNSlQHmTHuSKAWB5A6L1G65yEvsppPr+v+ipzjpuu2iTjPmHbxGtGSGqpBpFCt+kW9m2EmxFUZPafHeX6insc+Xbigi6mMgbCZv/aOcVfSm7sDTB/R850yx2e2MdTDOn7UEgxkQ8Yyqh+Kyt1iKrexH5MKzrR6fFUx3sAnRm6Q=</D></RSAParameters>";

            // XmlSerializer maps each element to the RSAParameters field of the same name and
            // reads its Base64 content into a byte array.
            var oXsr1 = new XmlSerializer(typeof(RSAParameters));
            using (var oStrRdr = new StringReader(cPriKey))
            {
                RSAParameters oRsaParms;
                // The size given here only applies until ImportParameters replaces the key with
                // the imported one.
                oRsa = new RSACryptoServiceProvider(4096);
                oRsaParms = (RSAParameters)oXsr1.Deserialize(oStrRdr);
                oRsa.ImportParameters(oRsaParms);
            }

            // false selects PKCS#1 v1.5 padding rather than OAEP, so the sender must encrypt with
            // the same padding. The plaintext is decoded as UTF-16 little-endian, so text encoded
            // as UTF-8 would come out garbled.
            string tTokenJson = Encoding.Unicode.GetString(oRsa.Decrypt(Convert.FromBase64String(cypherText), false));

            // Json.NET matches property names without regard to case by default. Fields absent
            // from the JSON stay null, and a JSON literal null returns null rather than a Token.
            return JsonConvert.DeserializeObject<Token>(tTokenJson);
        }

        public Token()
        {
        }
    }
}
