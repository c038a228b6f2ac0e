using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

// Ignore Spelling: Decrypts, Decrypted

namespace IxviVex
{
    public partial class Crypto
    {

        /// <summary>
        /// Encrypt an serializable object with a key and an IV
        /// </summary>
        public static byte[] Encrypt(byte[] lbytKey, byte[] lbytIV, object lObject)
        {
            var lbytData = Serialize(lObject);
            // RijndaelManaged defaults to a 128-bit block in CBC mode with PKCS7 padding, so the
            // IV must be 16 bytes and the key 16, 24 or 32 bytes.
            var lcryTransform = new RijndaelManaged().CreateEncryptor(lbytKey, lbytIV);
            var lmemStream = new MemoryStream();
            var lctoStream = new CryptoStream(lmemStream, lcryTransform, CryptoStreamMode.Write);
            lctoStream.Write(lbytData, 0, lbytData.Length);
            // Writes the padded last block; without it ToArray misses the tail. Output rounds up
            // to a multiple of 16, e.g. 20 serialized bytes give 32.
            lctoStream.FlushFinalBlock();

            return lmemStream.ToArray();
        }

        /// <summary>
        /// Encrypt an serializable object with a key and a random IV
        /// </summary>
        public static byte[] Encrypt(byte[] lbytKey, object lObject)
        {
            byte[] lbytIV;
            byte[] lbytEncrypted;
            byte[] lbytResult;

            // A fresh IV per call means the same object and key encrypt to different bytes each
            // time.
            lbytIV = GetNewIV();
            lbytEncrypted = Encrypt(lbytKey, lbytIV, lObject);

            // Combine the two byte arrays together
            // Format: [RandomIV (16 bytes)] [EncryptedData (XX bytes)]
            lbytResult = new byte[lbytIV.Length + lbytEncrypted.Length];
            // The IV goes first because Decrypt(key, data) reads the leading 16 bytes back as the
            // IV.
            Array.Copy(lbytIV, 0, lbytResult, 0, lbytIV.Length);
            Array.Copy(lbytEncrypted, 0, lbytResult, lbytIV.Length, lbytEncrypted.Length);

            return lbytResult;
        }

        /// <summary>
        /// Decrypt an encrypted byte array into it's serializable object form
        /// </summary>
        public static object Decrypt(byte[] lbytKey, byte[] lbytIV, byte[] lbytEncData)
        {
            byte[] lbytData = default;
            ICryptoTransform lcryTransform = default;

            lcryTransform = new RijndaelManaged().CreateDecryptor(lbytKey, lbytIV);
            lbytData = new byte[lbytEncData.Length - 1];
            new CryptoStream(new MemoryStream(lbytEncData), lcryTransform, CryptoStreamMode.Read).Read(lbytData, 0, lbytData.Length);

            return Deserialize(lbytData);
        }


        /// <summary>
        /// Decrypt an encrypted byte array into it's serializable object form
        /// </summary>
        public static object Decrypt(byte[] lbytKey, byte[] lbytEncData)
        {
            byte[] lbytIV = default;
            byte[] lbytData = default;

            // Only used for a correctly sized 16-byte buffer; the random contents are overwritten
            // by the copy below.
            lbytIV = GetNewIV();
            Array.Copy(lbytEncData, 0, lbytIV, 0, lbytIV.Length);
            // Everything after the IV is ciphertext, e.g. 48 input bytes split into a 16-byte IV
            // and 32 ciphertext bytes. Input shorter than the IV makes the copy above throw.
            lbytData = new byte[lbytEncData.Length - lbytIV.Length];
            Array.Copy(lbytEncData, lbytIV.Length, lbytData, 0, lbytData.Length);
            return Decrypt(lbytKey, lbytIV, lbytData);
        }


        /// <summary>
        /// Get a new randomly generated key
        /// </summary>
        public static byte[] GetNewKey()
        {
            // The default key size is 256 bits, so this returns 32 bytes.
            var lRijndaelManaged = new RijndaelManaged();

            lRijndaelManaged.GenerateKey();
            return lRijndaelManaged.Key;
        }


        /// <summary>
        /// Get a new randomly generated IV
        /// </summary>
        public static byte[] GetNewIV()
        {
            var lRijndaelManaged = new RijndaelManaged();
            lRijndaelManaged.GenerateIV();
            return lRijndaelManaged.IV;
        }

        /// <summary>
        /// Combine the password based hash with the random hash
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] XOrHash(byte[] lbytHash, byte[] lbytKey)
        {
            // The result length follows lbytHash, so lbytKey must be at least as long or indexing
            // throws; extra key bytes are ignored. With a 20-byte SHA1 hash the key needs 20 bytes
            // or more.
            byte[] lbytResult = default;

            lbytResult = new byte[lbytHash.Length];

            var lintCounter = 0;
            while (true)
            {
                if (lintCounter >= lbytHash.Length)
                    break;

                lbytResult[lintCounter] = (byte)(lbytHash[lintCounter] ^ lbytKey[lintCounter]);

                lintCounter += 1;
            }

            return lbytResult;
        }

        /// <summary>
        /// Make a base64-encoded version of the encrypted data
        /// </summary>
        public static string Base64Encode(byte[] lbytData)
        {
            return Convert.ToBase64String(lbytData);
        }

        /// <summary>
        /// Turn a base64 string into an encrypted byte array
        /// </summary>
        public static byte[] Base64Decode(string lstrBase64)
        {
            return Convert.FromBase64String(lstrBase64);
        }

        /// <summary>
        /// Serialize a serializable object
        /// </summary>
        public static byte[] Serialize(object lObject)
        {
            var lbinForm = new BinaryFormatter();
            var lmemStream = new MemoryStream();

            lbinForm.Serialize(lmemStream, lObject);

            return lmemStream.ToArray();
        }

        /// <summary>
        /// Deserialize the serialized object
        /// </summary>
        public static object Deserialize(byte[] lbytData)
        {
            BinaryFormatter lbinForm = default;
            MemoryStream lmemStream = default;
            object lObject = default;


            lbinForm = new BinaryFormatter();
            lmemStream = new MemoryStream();
            lmemStream.Write(lbytData, 0, lbytData.Length);
            lmemStream.Position = 0L; // offset to jump into beginning of stream, before deserializing.
            try
            {
                // Subscribed only around Deserialize so type lookups fall back to already loaded
                // assemblies; the finally removes it even when deserialization throws.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                lObject = lbinForm.Deserialize(lmemStream);
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }

            return lObject;
        }



        /// <summary>
        /// Matches by simple name only, ignoring version, culture and public key token. Returns the
        /// first loaded match, or null so the normal load failure happens.
        /// </summary>
        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(
                                                        object sender,
                                                        System.ResolveEventArgs args)
        {
            System.Reflection.Assembly lCurAssembly = default;
            string[] lstrArgs = default;
            string lstrToFind = default, lstrCur = default;
            System.Reflection.Assembly[] lAssemblies = default;
            int i = default;



            lCurAssembly = null;
            lstrArgs = args.Name.Split(',');
            lstrToFind = lstrArgs[0];  // search by name

            lAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (i = 0; i < lAssemblies.Length; i++)
            {
                var lAsb = lAssemblies[i];
                lstrArgs = lAsb.FullName.Split(',');
                lstrCur = lstrArgs[0];

                if (lstrCur == lstrToFind)
                {
                    lCurAssembly = lAsb;
                    break;
                }
            }


            return lCurAssembly;
        }

        /// <summary>
        /// Create a hash from a serializable object
        /// </summary>
        public static byte[] Hash(object lObject)
        {
            return Hash(Serialize(lObject));
        }


        /// <summary>
        /// Create a hash from an array of bytes
        /// </summary>
        public static byte[] Hash(byte[] lbytData)
        {
            // SHA1 always yields 20 bytes.
            return new SHA1Managed().ComputeHash(lbytData);
        }


        /// <summary>
        /// Compute a signature from a serializable object
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] Sign(object lObject)
        {
            return Sign(Serialize(lObject));
        }

        /// <summary>
        /// Compute a signature from an array of bytes
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] Sign(byte[] lbytData)
        {
            // Dissect the byte stream of data
            var lbytOriHash = Hash(lbytData);
            var lbytHash = new byte[lbytOriHash.Length - 1];
            // The hash is XORed with the key before signing, so VerifySignature must apply the
            // same XOR with the same key or verification fails.
            lbytHash = XOrHash(lbytOriHash, GetIxviVexKey());


            // Dissect the byte stream of key
            var lrsaProvider = new RSACryptoServiceProvider();
            // false exports the public key only.
            var lbytKey = lrsaProvider.ExportCspBlob(false);
            var lbytSignature = lrsaProvider.SignHash(lbytHash, CryptoConfig.MapNameToOID(@"SHA1"));


            // Return result as a concatenation of both byte streams
            // Format:  [PublicKey][Signature]
            var lbytResult = new byte[lbytKey.Length + lbytSignature.Length];
            // Public key first, signature last; the verifier takes the final 128 bytes as the
            // signature.
            Array.Copy(lbytKey, 0, lbytResult, 0, lbytKey.Length);
            Array.Copy(lbytSignature, 0, lbytResult, lbytKey.Length, lbytSignature.Length);

            return lbytResult;
        }



        /// <summary>
        /// Verify a signature matches a given serializable object and public/private key pair
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool VerifySignature(object lObject, byte[] lbytSignature)
        {
            // The byte overload is an instance method, hence the new Crypto.
            return new Crypto().VerifySignature(Serialize(lObject), lbytSignature);
        }


        /// <summary>
        /// Verify a signature matches a byte array of data and a public/private key pair
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool VerifySignature(byte[] lbytData, byte[] lbytPublicKeyAndSignature)
        {
            byte[] lbytKey = default;
            byte[] lbytHash = default;
            byte[] lbytSignature = default;

            // First convert the byte array into something we can read
            lbytSignature = new byte[128];

            var lbytEncHash = Hash(lbytData);
            lbytHash = XOrHash(lbytEncHash, GetIxviVexKey());

            // The key blob is everything before the last 128 bytes, e.g. a 148-byte 1024-bit
            // public blob plus signature totals 276 bytes.
            lbytKey = new byte[lbytPublicKeyAndSignature.Length - lbytSignature.Length];
            Array.Copy(lbytPublicKeyAndSignature, 0, lbytKey, 0, lbytKey.Length);
            Array.Copy(lbytPublicKeyAndSignature, lbytKey.Length, lbytSignature, 0, lbytSignature.Length);


            // Import the key information.
            var lrsaProv = new RSACryptoServiceProvider();
            lrsaProv.ImportCspBlob(lbytKey);

            // Verify the hash and signature
            return lrsaProv.VerifyHash(lbytHash, CryptoConfig.MapNameToOID(@"SHA1"), lbytSignature);
        }

    }
}
