using System.Globalization;
using System.Runtime.InteropServices;

namespace IxviVex {
    public class SystemSettings {
        [DllImport("kernel32.dll")]
        private static extern uint GetSystemDefaultLCID();

        public static CultureInfo getSystemRegionalSettings() {
            // Returns the machine-wide default, not the current user's or thread's culture.
            // CultureInfo throws CultureNotFoundException when the runtime does not support this
            // LCID.
            return new CultureInfo((int)GetSystemDefaultLCID());
        }
    }
}
