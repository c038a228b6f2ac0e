/*
 * Writes messages to the Windows Application event log under a shared source name, opening and
 * disposing a new log handle on each call.
 */
using System.Diagnostics;

namespace IxviVex
{
    public static class EventLogger
    {
        /// <summary>
        /// Public and writable, so changing it moves all later entries to another source.
        /// </summary>
        public static string ApplicationName = "QuavoRa4Act";

        public static void Log(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = ApplicationName;
                eventLog.WriteEntry(message, type);
            }
        }
    }
}
