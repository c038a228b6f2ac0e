using System.Diagnostics;
using System.IO.Compression;

namespace IxviVex
{
    public static class EventLogger
    {
        // Setting the application name to provide logging to a seperate event log in Windows
        public static string ApplicationName = "QuavoRa4Act";

        /// <summary>
        /// This writes a string to the Windows event log, found in Event Log Service / Windows Logs / Application
        /// </summary>
        /// <param name="message">The string to write</param>
        public static void Log(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            EventLog log = new EventLog("Application");
            try
            {
                // If this source is not yet registered, WriteEntry tries to register it, which
                // needs administrator rights.
                log.Source = ApplicationName;
                log.WriteEntry(message, type);
            }
            finally
            {
                log?.Dispose();
            }
        }
    }

    /// <summary>
    /// Functions used for creating ZIP archives
    /// </summary>
    public static class ZipFiles
    {
        /// <summary>
        /// Create a ZIP archive
        /// </summary>
        /// <param name="zipFilename">ZIP file to create</param>
        /// <param name="filesToAdd">File paths to add to the ZIP archive</param>
        /// <returns>File path of new zip file</returns>
        public static string CreateZip(string zipFilename, string[] filesToAdd)
        {
            // Update mode opens an existing archive or creates a new one, so files are added
            // beside any entries already there. Two files with the same name from different
            // folders become two entries with the same name.
            using (ZipArchive zip = ZipFile.Open(zipFilename, ZipArchiveMode.Update))
            {
                foreach (string file in filesToAdd)
                {
                    zip.CreateEntryFromFile(file, System.IO.Path.GetFileName(file));
                }
            }
            return zipFilename;
        }

        /// <summary>
        /// Create a ZIP archive
        /// </summary>
        /// <param name="zipFilename">ZIP file to create</param>
        /// <param name="sourceFolder">Source folder of all files to add to the ZIP archive</param>
        /// <returns>File path of new zip file</returns>
        public static string CreateZipFromDirectory(string zipFilename, string sourceFolder)
        {
            // This throws if the ZIP file already exists, unlike CreateZip, which adds to an
            // existing archive.
            ZipFile.CreateFromDirectory(sourceFolder, zipFilename);
            return zipFilename;
        }
    }
}
