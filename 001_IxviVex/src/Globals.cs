// Stand-in for the Outlook add-in host (Globals.ThisAddIn) that GraphAPI's error reporting reaches: the host
// can't be had here, so its error reporter (SentrySdk.CaptureException) writes the exception to the log.
using System;

namespace IxviVex
{
    static class Globals
    {
        public static class ThisAddIn
        {
            public static class SentrySdk
            {
                public static void CaptureException(Exception ex) => Logging.WriteLine(ex);
            }
        }
    }
}
