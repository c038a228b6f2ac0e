/*
 * Reads the Windows registry through advapi32 P/Invoke so a caller can choose the 32-bit or 64-bit
 * registry view explicitly with a RegView flag. Each public wrapper opens the key with RegOpenKey,
 * does one operation on the handle and closes it before returning. Value reads first ask for the
 * type and size with no buffer, then query again into a buffer of the matching type and size. The
 * data is converted to a string, a string array, a byte array, an int or a long. A key that cannot
 * be opened gives false, null or an empty array rather than an exception.
 */
using System;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;

namespace IxviVex
{
    public class WOW64
    {
        // 64bit registry access
        public enum RegHive : uint
        {
            /// <summary>
            /// These are the predefined root key handles; RegOpenKey casts the chosen member
            /// straight to UIntPtr and passes it as the parent key to RegOpenKeyEx.
            /// </summary>
            HKEY_CLASSES_ROOT = 0x80000000,
            HKEY_CURRENT_USER = 0x80000001,
            HKEY_LOCAL_MACHINE = 0x80000002,
            HKEY_USERS = 0x80000003,
            HKEY_CURRENT_CONFIG = 0x80000005
        }
        public enum RegDataType
        {
            REG_NONE = 0, REG_SZ = 1, REG_EXPAND_SZ = 2, REG_BINARY = 3, REG_DWORD = 4,
            REG_DWORD_BIG_ENDIAN = 5, REG_LINK = 6, REG_MULTI_SZ = 7, REG_QWORD = 11
        }
        /// <summary>
        /// RegOpenKey ORs the chosen member into the access mask. KEY_WOW64_32KEY selects the
        /// 32-bit registry view and KEY_WOW64_64KEY the 64-bit one, whatever the bitness of the
        /// running process, while Default adds no bit.
        /// </summary>
        public enum RegView
        {
            /// <summary>
            /// The default view. No special 64bit/32bit sub-key access.
            /// </summary>
            Default = 0x0000,
            KEY_WOW64_32KEY = 0x0200,
            KEY_WOW64_64KEY = 0x0100
        }
        // BELOW CONSTS IMPORTED FROM advapi32.dll
        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_SET_VALUE = 0x0002;
        private const int KEY_CREATE_SUB_KEY = 0x0004;
        private const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        private const int KEY_NOTIFY = 0x0010;
        private const int KEY_READ = 0x20019; // equals STANDARD_RIGHTS_READ (0x00020000L) | KEY_QUERY_VALUE (0x0001) | KEY_ENUMERATE_SUB_KEYS (0x0008) | KEY_NOTIFY (0x0010)
        private const int KEY_WRITE = 0x2001F;// equals STANDARD_RIGHTS_WRITE (0x00020000L) | KEY_QUERY_VALUE (0x0001) | KEY_SET_VALUE (0x0002) | KEY_CREATE_SUB_KEY (0x0004) | KEY_ENUMERATE_SUB_KEYS (0x0008) | KEY_NOTIFY (0x0010)
        private const int KEY_CREATE_LINK = 0x0020;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int sam, out UIntPtr phkResult);
        
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegCloseKey(UIntPtr hKey);
        // closes the registry key, specify the Hkey that was used when opening the key

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        internal static extern int RegQueryInfoKey(
            UIntPtr hKey, // use this for sub key counts
            StringBuilder lpClass,
            int[] lpcbClass,
            IntPtr lpReserved_MustBeZero,
            ref int lpcSubKeys,
            int[] lpcbMaxSubKeyLen,
            int[] lpcbMaxClassLen,
            ref int lpcValues, // use this for value count
            int[] lpcbMaxValueNameLen,
            int[] lpcbMaxValueLen,
            int[] lpcbSecurityDescriptor,
            int[] lpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegEnumValue(
            UIntPtr hKey,
            Int32 dwIndex,
            ref byte lpValueName,
            ref Int32 lpcbValueName,
            Int32 lpReserved,
            ref Int32 lpType,
            ref byte lpData,
            ref Int32 lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        internal static extern int RegEnumKeyEx(
            UIntPtr hKey,
            int dwIndex,
            StringBuilder lpName,
            out int lpcbName,
            int[] lpReserved,
            StringBuilder lpClass,
            int[] lpcbClass,
            long[] lpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegSetValueEx(
            UIntPtr hKey,
            string lpSubKey,
            int reserved,
            Int32 dwType,
            ref byte lpData,
            Int32 cbData);

        /// <summary>
        /// RegQueryValueEx is imported five times under different names so each call can marshal
        /// its data buffer as the type it needs: bytes, a StringBuilder, an Int32, a char array or
        /// an Int64. The byte variant also serves for the size-only query.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx_Binary(UIntPtr hKey, string lpValueName,
            int[] lpReserved, ref Int32 lpType, [Out] byte[] lpData, ref Int32 lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx_Unicode(UIntPtr hKey, string lpValueName,
            int[] lpReserved, ref Int32 lpType, StringBuilder lpData, ref Int32 lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx_Dword(UIntPtr hKey, string lpValueName,
            int[] lpReserved, ref Int32 lpType, ref Int32 lpData, ref Int32 lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx_CharArr(UIntPtr hKey, string lpValueName,
            int[] lpReserved, ref Int32 lpType, [Out] Char[] lpData, ref Int32 lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx_QWord(UIntPtr hKey, string lpValueName,
            int[] lpReserved, ref Int32 lpType, ref Int64 lpData, ref Int32 lpcbData);

        /// <summary>
        /// Opens the key under the hive with read or write access plus the view bit. Any nonzero
        /// status from RegOpenKeyEx becomes UIntPtr.Zero, which every caller treats as failure.
        /// Callers must close a nonzero handle with RegCloseKey.
        /// </summary>
        private static UIntPtr RegOpenKey(RegHive hive, RegView view, string key, bool writable)
        {
            UIntPtr result;
            int sam = writable ? KEY_WRITE : KEY_READ;
            sam |= (int)view;
            if (RegOpenKeyEx((UIntPtr)hive, key, 0, sam, out result) != 0)
                return UIntPtr.Zero;
            return result;
        }
        private static int RegGetSubKeyCount(UIntPtr hKey)
        {
            int result = 0;
            int temp = 0;
            // Only the sub-key count is wanted here. The value count lands in temp and is
            // discarded, and every other output is skipped by passing null. A nonzero status
            // becomes -1, so the caller can tell a failure from a key with no sub-keys.
            int ret = RegQueryInfoKey(hKey, null, null, System.IntPtr.Zero, ref result, null, null, ref temp, null, null, null, null);

            if (ret != 0)
                return -1;

            return result;
        }
        private static string[] RegGetSubKeyNames(UIntPtr hKey)
        {
            string[] result;

            int count = RegGetSubKeyCount(hKey);

            // A failed count gives an empty array, the same result as a key that has no sub-keys.
            if (count == -1)
                result = new string[0];
            else
            {
                result = new string[count];
                if (count > 0)
                {
                    // One 256-character buffer is reused for every name. Capacity is reset from it
                    // before each call, because RegEnumKeyEx overwrites that count with the length
                    // of the name it wrote.
                    StringBuilder keyName = new StringBuilder(256);
                    for (int i = 0; i < count; i++)
                    {
                        int capacity = keyName.Capacity;
                        // Enumeration stops at the first nonzero status, and any remaining slots
                        // of result stay null.
                        if (RegEnumKeyEx(hKey, i, keyName, out capacity, null, null, null, null) != 0)
                            break;

                        result[i] = keyName.ToString();
                    }
                }
            }
            return result;
        }
        private static object RegGetValue(UIntPtr hKey, string name)
        {
            object result = null;

            Int32 dataType = 0, dataLen = 0;
            // With no buffer and a zero length, this query only reports the value's type into
            // dataType and its size in bytes into dataLen.
            int rv = RegQueryValueEx_Binary(hKey, name, null, ref dataType, null, ref dataLen);

            // Any other status, such as a value that does not exist, skips the switch, so null is
            // returned.
            if (rv == 0 || rv == 234) // size known or more data available
            {
                switch (dataType)
                {
                    case (int)RegDataType.REG_EXPAND_SZ:
                    case (int)RegDataType.REG_SZ:
                        {

                            // dataLen is in bytes, so halving it gives the UTF-16 char capacity;
                            // for example, a 20-byte value gets a 10-char builder.
                            StringBuilder b = new StringBuilder(dataLen / sizeof(char));
                            rv = RegQueryValueEx_Unicode(hKey, name, null, ref dataType, b, ref dataLen);
                            // REG_EXPAND_SZ data has its %NAME% references replaced from the
                            // current process environment before it is returned.
                            if (dataType == (int)RegDataType.REG_EXPAND_SZ)
                                result = Environment.ExpandEnvironmentVariables(b.ToString());
                            else
                                result = b.ToString();

                        } break;

                    // Both types come back as the raw byte array, so a big-endian DWORD is not
                    // converted to an int here.
                    case (int)RegDataType.REG_BINARY:
                    case (int)RegDataType.REG_DWORD_BIG_ENDIAN:
                        {
                            byte[] bb = new byte[dataLen];
                            rv = RegQueryValueEx_Binary(hKey, name, null, ref dataType, bb, ref dataLen);
                            result = bb;
                        } break;

                    // A DWORD is returned boxed as Int32 and a QWORD as Int64. Types with no case
                    // here, such as REG_NONE or REG_LINK, leave result null.
                    case (int)RegDataType.REG_DWORD:
                        {
                            Int32 i32 = 0;
                            rv = RegQueryValueEx_Dword(hKey, name, null, ref dataType, ref i32, ref dataLen);
                            result = i32;
                        } break;

                    case (int)RegDataType.REG_MULTI_SZ: // no C# native type equivilent, so can't use Marshal.Copy to media them into a C# array
                        {
                            ArrayList strings = new ArrayList();
                            // The buffer holds dataLen / 2 UTF-16 chars, including the nul after
                            // each string and the final nul that ends the list.
                            char[] chars = new char[dataLen / sizeof(char)];
                            rv = RegQueryValueEx_CharArr(hKey, name, null, ref dataType, chars, ref dataLen);

                            // The loop splits chars on nul characters, and it does not run at all
                            // if the second query failed, which gives an empty array. For the
                            // chars a, nul, b, nul, nul (length 5) it adds "a", then "b". The
                            // empty run at index 4 is the last char, so it is taken as the list
                            // terminator and skipped.
                            int runStart = 0, runEnd = chars.Length;

                            while (rv == 0 && runStart < runEnd)
                            {
                                int i;
                                for (i = runStart; i < runEnd; i++)
                                {
                                    if (chars[i] == '\0') // found nul char terminator
                                        break;
                                }

                                // If no nul appears before the end, the data was unterminated, and
                                // the rest of the buffer is kept as the last string. An empty run
                                // before the last char is kept as an empty string, so a, nul, nul,
                                // b, nul, nul gives "a", "", "b".
                                if (i < runEnd) // found a block
                                {
                                    if (i - runStart > 0)
                                        strings.Add(new String(chars, runStart, i - runStart));
                                    else if (i != runEnd - 1) // the last nul char ends the entire block
                                        strings.Add(string.Empty);
                                }
                                else
                                    strings.Add(new String(chars, runStart, runEnd - runStart));

                                // Stepping past the nul starts the next run. When no nul was
                                // found, i equals runEnd, so runStart moves beyond runEnd and the
                                // loop ends.
                                runStart = i + 1;
                            }

                            // done "scanning" so convert the ArrayList into something actually usable in C#
                            string[] allStrings = new string[strings.Count];
                            strings.CopyTo(allStrings, 0);
                            result = allStrings;

                        }
                        break;

                    case (int)RegDataType.REG_QWORD:
                        {
                            Int64 i64 = 0;
                            rv = RegQueryValueEx_QWord(hKey, name, null, ref dataType, ref i64, ref dataLen);
                            result = i64;
                        } break;
                }
            }

            return result;
        }
        // CONSUMABLE FUNCTIONS (WRAPPERS FOR THE REAL RegOpenKeyEx/BUT ARE MANAGED AND EASIER TO USE)
        public static bool RegCanOpenKey(RegHive hive, RegView view, string key, bool writable)
        {
            // Opening the key is the whole test. On success the handle is closed at once and true
            // is returned. Any open failure, including being refused write access, returns false.
            UIntPtr pkn = RegOpenKey(hive, view, key, writable);
            if (pkn == UIntPtr.Zero)
                return false;

            RegCloseKey(pkn);
            return true;
        }
        public static object RegGetValue(RegHive hive, RegView view, string key, string name)
        {
            object result = null;
            // The key is always opened read-only. An unopenable key gives null, as does a missing
            // value or an unhandled type, so null alone does not tell which of these happened.
            UIntPtr pkn = RegOpenKey(hive, view, key, false);
            if (pkn != UIntPtr.Zero)
            {
                result = RegGetValue(pkn, name);
                RegCloseKey(pkn);
            }
            else
                result = null;
            return result;
        }
        public static string[] RegGetSubKeyNames(RegHive hive, RegView view, string key)
        {
            string[] result;
            // The handle is closed only after the names have been copied into managed strings; a
            // key that cannot be opened yields an empty array.
            UIntPtr pkn = RegOpenKey(hive, view, key, false);
            if (pkn != UIntPtr.Zero)
            {
                result = RegGetSubKeyNames(pkn);
                RegCloseKey(pkn);
            }
            else
                result = new string[0];
            return result;
        }
    }
}
