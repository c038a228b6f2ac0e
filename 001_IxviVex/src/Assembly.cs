/*
 * Wraps a reflected assembly, or a bare version text, and exposes its simple name, its GUID and
 * its version split into four integer parts. The reflection constructor reads the four-part
 * assembly version and, when the assembly is non-null, its name and GuidAttribute. Both
 * constructors then call SeparateVersion, which parses Version into Major, Minor, Release and
 * Revision. The static helpers forward to the framework's own assembly lookups.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace IxviVex {
    public class Assembly {
        private int major; // Major
        private int minor; // Minor
        private int release; // Release
        private int revision; // Revision
        private string version; // Version
        private string name; // Name
        private Guid id; // Id
        public System.Reflection.Assembly myAssembly;

        public Assembly(System.Reflection.Assembly assembly) {
            myAssembly = assembly;
            // Version is assigned before the null check because getFileVersion returns an empty
            // string for null, which splits into zero parts, so all four numbers become 0.
            Version = getFileVersion(assembly);
            if (assembly != null) {
                Name = getAssemblyName(assembly);
                Id = getAssemblyGuid(assembly);
            }
            // Must run after Version is set, since SeparateVersion reads only Version.
            SeparateVersion();
        }

        /// <summary>
        /// Holds a version text alone, such as a database schema version.
        /// </summary>
        public Assembly(string version) {
            // Name stays null, Id stays Guid.Empty and myAssembly stays null here. A non-numeric
            // part such as "1.x" makes int.Parse throw FormatException.
            Version = version;
            SeparateVersion();
        }

        // This class hides System.Reflection.Assembly in namespace IxviVex: its callers mean the framework's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Reflection.Assembly GetExecutingAssembly() {
            return System.Reflection.Assembly.GetExecutingAssembly();
        }
        /// <summary>
        /// The entry assembly does not depend on the calling frame, so this method carries no
        /// NoInlining.
        /// </summary>
        public static System.Reflection.Assembly GetEntryAssembly() {
            return System.Reflection.Assembly.GetEntryAssembly();
        }

        /// <summary>
        /// NoInlining keeps this method in its own frame, so the executing assembly is the one
        /// holding this class even when a caller in another assembly invokes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetExecutingFilename() {
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetExecutingPath() {
            // Strips the file name from Location, so C:\app\x.dll gives C:\app.
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        public int Major {
            get { return major; }
            private set { major = value; }
        }

        public int Minor {
            get { return minor; }
            private set { minor = value; }
        }

        public int Release {
            get { return release; }
            private set { release = value; }
        }

        public int Revision {
            get { return revision; }
            private set { revision = value; }
        }

        public string Version {
            get { return version; }
            private set { version = value; }
        }

        public string Name {
            get { return name; }
            private set { name = value; }
        }

        public Guid Id {
            get { return id; }
            private set { id = value; }
        }


        private void SeparateVersion() {
            Major = getVersion_Major(Version);
            Minor = getVersion_Minor(Version);
            Release = getVersion_Release(Version);
            Revision = getVersion_Revision(Version);
        }

        private int getVersion_Major(string versionStr) {
            if (versionStr == null)
                return 0;

            // RemoveEmptyEntries drops empty segments, so "1..3" yields ["1","3"]: Major 1, Minor
            // 3, Release 0.
            var parms = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parms.Length == 0)
                return 0;

            return int.Parse(parms[0]);
        }
        private int getVersion_Minor(string versionStr) {
            if (versionStr == null)
                return 0;

            var parms = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Index 1 exists only when there are at least two parts, so "5" gives Minor 0.
            if (parms.Length <= 1)
                return 0;

            return int.Parse(parms[1]);
        }
        private int getVersion_Release(string versionStr) {
            if(versionStr == null)
                return 0;

            var parms = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parms.Length <= 2)
                return 0;

            return int.Parse(parms[2]);
        }
        /// <summary>
        /// For "4.7.2.1" this returns 1; fewer than four parts returns 0.
        /// </summary>
        private int getVersion_Revision(string versionStr) {
            if(versionStr == null)
                return 0;

            var parms = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parms.Length <= 3)
                return 0;

            return int.Parse(parms[3]);
        }

        private string getAssemblyName(System.Reflection.Assembly assembly) {
            return assembly.GetName().Name;
        }
        private Guid getAssemblyGuid(System.Reflection.Assembly assembly) {
            // Passing false for inherit means only attributes on this assembly itself are read,
            // and the first match is used. A value that is not in GUID format makes the Guid
            // constructor throw FormatException.
            var attr = assembly.GetCustomAttributes(typeof(GuidAttribute), false);
            if(attr.Length == 0)
                return Guid.Empty;

            return new Guid(((GuidAttribute)attr[0]).Value);
        }
        private string getFileVersion(System.Reflection.Assembly assembly) {
            if(assembly != null) {
                return assembly.GetName().Version.ToString(4);
            }
            return string.Empty;
        }
    }
}
