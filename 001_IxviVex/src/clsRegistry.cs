using Microsoft.Win32;

namespace IxviVex
{
    /// <summary>
    /// Reads values from the Windows registry.
    /// </summary>
    public class clsRegistry
    {
        /// <summary>
        /// The string value of NAME under the key PATH of ROOT, or null when the key or value is missing or can't be read.
        /// </summary>
        public string GetStringValue(RegistryKey ROOT, string PATH, string NAME)
        {
            try
            {
                using (RegistryKey key = ROOT.OpenSubKey(PATH))
                {
                    return key?.GetValue(NAME) as string;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
