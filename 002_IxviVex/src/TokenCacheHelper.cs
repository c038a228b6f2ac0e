/*
 * Persists an MSAL token cache in a file beside the running assembly, encrypted with Windows DPAPI
 * for the current user. EnableSerialization registers both callbacks. Before each access, the
 * file, if present, is decrypted and loaded. After an access that changed the cache, the whole
 * cache is serialized, encrypted and written back. Both take one lock, so reads and writes within
 * this process never overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Identity.Client; // Needed for cache serialization

namespace IxviVex
{
    /// <summary>
    ///  Helper class to serialize the token cache
    /// </summary>
    internal static class TokenCacheHelper
    {
        private static readonly object FileLock = new object();

        public static string CacheFilePath =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MSALCache.bin3");

        /// <summary>
        ///  Loads the token cache from disk before access
        /// </summary>
        /// <param name="args"></param>
        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                try
                {
                    // A missing file passes null, so nothing is loaded; false keeps entries
                    // already in memory instead of clearing them first.
                    args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                        : null, false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"An exception occurred before access"); ;
                }
            }
        }

        public static void AfterAccessNotification(
            TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // Bytes protected with CurrentUser scope can only be unprotected under the
                    // same Windows account.
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }

        internal static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
    }
}
