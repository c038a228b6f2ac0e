/*
 * Persists an MSAL token cache to msalcache.bin beside the executing assembly, encrypted with
 * DPAPI for the current Windows user. EnableSerialization wires two callbacks into a cache. Before
 * each access the file is decrypted and loaded, and after an access that changed state the cache
 * is serialized, encrypted and written back. FileLock serializes these reads and writes within the
 * process.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace IxviVex
{
    // Implementation of the cross-platform token cache.
    static class TokenCacheHelper
    {
        static readonly object FileLock = new object();

        public static string CacheFilePath
        {
            // Joined with a backslash, so the path is Windows-style.
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + @"msalcache.bin"; }
        }

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // With no file yet, null is passed and the cache starts empty;
                // shouldClearExistingCache false keeps entries already in memory. A file protected
                // under another user account cannot be unprotected here.
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                    ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                    : null, shouldClearExistingCache: false);
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changes in the persistent store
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
