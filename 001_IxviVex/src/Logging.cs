/*
 * A static logger that sends each message to a main log file, to an error file opened only when an
 * error is written, to in-memory buffers and, if asked, to the console. SetFilename turns one base
 * name into the main and error paths and into wildcard templates. StartLogging must come after a
 * filename is known, because it opens the main writer on Filename and resets the buffers. Write
 * and WriteLine pass text through formatText, which adds a timestamp only at the start of a line,
 * using currentLine to tell. EndLogging closes both writers, and either end can delete old files
 * that match the templates.
 */
using System;
using System.IO;
using System.Text;

namespace IxviVex
{
    public static class Logging
    {
        /// <summary>
        /// Main log writer. It is null before StartLogging and after EndLogging, and while null,
        /// Write and WriteLine skip the file.
        /// </summary>
        static StreamWriter wtr;
        /// <summary>
        /// Error writer. WriteError opens it on its first call, not StartLogging, so an error file
        /// is created only once an error is written.
        /// </summary>
        static StreamWriter wtrError;

        static string filename;
        static string filenameTemplate;

        static string errorfilename;
        static string errorfilenameTemplate;

        public static string Filename { get { return filename; } private set { filename = value; } }
        private static string FilenameTemplate { get { return filenameTemplate; } set { filenameTemplate = value; } }
        private static string ErrorFilename { get { return errorfilename; } set { errorfilename = value; } }
        private static string ErrorFilenameTemplate { get { return errorfilenameTemplate; } set { errorfilenameTemplate = value; } }

        public static bool WriteToConsole { get; set; } = false;
        public static bool VerboseLogging { get; set; } = false;

        /// <summary>
        /// formatText uses this when a call passes null for timestamped, and treats a null here as
        /// false.
        /// </summary>
        public static bool? DefaultIncludeTimestamp { get; set; } = true;

        public static bool storeCurrentLog { get; set; } = true;
        public static bool storeErrorLog { get; set; } = true;

        public static StringBuilder CurrentLog { get; set; } = null;
        public static StringBuilder ErrorLog { get; set; } = null;
        public static StringBuilder VerboseLog { get; set; } = null;

        /// <summary>
        /// Returns the error buffer as one HTML paragraph, with each CRLF turned into a break tag.
        /// It returns an empty string when the buffer is null or empty.
        /// </summary>
        public static string ErrorAsHTML
        {
            get
            {
                if (ErrorLog != null && ErrorLog.Length > 0)
                {
                    return @"<p style=""color:ff0000;line-height:normal;""><strong><span style=""font-family:Verdana,sans-serif;font-size:10pt;color:red;"">" +
                        ErrorLog.ToString().
                            Replace("\r\n", "<br/>")
                        + @"</span></strong></p>"
                        ;
                }

                return "";
            }
        }

        /// <summary>
        /// Holds the text written to the file since the last line ending. While it is non-blank,
        /// formatText treats the next text as mid-line and adds no timestamp.
        /// </summary>
        public static string currentLine { get; set; } = "";

        public static bool hasErrors { get => ErrorLog != null && ErrorLog.Length > 0; }

        /// <summary>
        /// Stays null until StartLogging runs. It is then true when the file did not exist or is
        /// being overwritten.
        /// </summary>
        public static bool? isNewFile { get; set; } = null;
        public static bool isLogging { get; set; } = false;

        /// <summary>
        /// Example: "logs/app.txt" with the defaults gives "logs/app_yyyyMMdd_hhmmss.txt" and
        /// "logs/app_yyyyMMdd_hhmmss_Errors.txt", with the templates "app*.txt" and
        /// "app*_Errors.txt". DailyLogFiles drops the time part, so every run on one day shares a
        /// file. The hh pattern is the 12-hour clock.
        /// </summary>
        public static void SetFilename(string filename, bool DailyLogFiles = false, bool addTimestamp = true)
        {
            var file = Path.GetFileNameWithoutExtension(filename);
            var ext = Path.GetExtension(filename);
            var path = Path.GetDirectoryName(filename);

            // A bare file name gives an empty directory, meaning the current one, so nothing is
            // created.
            if (path != "" && !Directory.Exists(path))
                Directory.CreateDirectory(path);

            string timestamp;

            if (addTimestamp)
            {
                if (DailyLogFiles)
                    timestamp = "_" + DateTime.Now.ToString("yyyyMMdd");
                else
                    timestamp = "_" + DateTime.Now.ToString("yyyyMMdd_hhmmss");
            }
            else
            {
                timestamp = string.Empty;
            }

            FilenameTemplate = file + "*" + ext;

            Filename = Path.Combine(path, file + timestamp + ext);

            ErrorFilenameTemplate = file + "*_Errors" + ext;

            ErrorFilename = Path.Combine(path, file + timestamp + "_Errors" + ext);

            Console.WriteLine("Log file: " + Filename);
        }

        /// <summary>
        /// A non-blank fileName goes through SetFilename with its defaults, so it gets a timestamp.
        /// Otherwise an earlier SetFilename must have set Filename, or FileInfo fails on null. The
        /// buffers are replaced, so any earlier content is dropped.
        /// </summary>
        public static void StartLogging(string fileName = null, bool OverwriteFile = false, int? CleanUpOlderThan = null)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
                SetFilename(fileName);

            CurrentLog = new StringBuilder();
            ErrorLog = new StringBuilder();
            VerboseLog = new StringBuilder();

            var fi = new FileInfo(Filename);


            var dir = fi.DirectoryName;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // This is checked before the writer opens, because opening the writer creates the
            // file.
            isNewFile = !File.Exists(Filename) || OverwriteFile;

            // Appends to an existing file unless the caller asked to overwrite it.
            wtr = new StreamWriter(Filename, !OverwriteFile);

            // AutoFlush sends each write to disk at once, so the file is complete even if Close is
            // never reached.
            wtr.AutoFlush = true;

            isLogging = true;

            if (CleanUpOlderThan != null)
            {
                CleanupLogFiles(CleanUpOlderThan.Value);
            }
        }

        /// <summary>
        /// Both writers are set back to null. A later WriteError reopens the error file, because
        /// ErrorFilename is still set. Cleanup runs after the writers close, so its removal message
        /// reaches CurrentLog but not the file.
        /// </summary>
        public static void EndLogging(int? CleanUpOlderThan = null)
        {
            if (wtr != null)
            {
                wtr.Close();
                wtr = null;
            }

            if (wtrError != null)
            {
                wtrError.Close();
                wtrError = null;
            }

            if (CleanUpOlderThan != null)
            {
                CleanupLogFiles(CleanUpOlderThan.Value);
            }

            isLogging = false;
        }

        /// <summary>
        /// The main template also matches error files, because its "*" spans "_Errors". The first
        /// pass can therefore delete old error files too.
        /// </summary>
        public static void CleanupLogFiles(int OlderThanDays)
        {

            RemoveLogFiles(Filename, FilenameTemplate, OlderThanDays);


            RemoveLogFiles(ErrorFilename, ErrorFilenameTemplate, OlderThanDays);

        }

        /// <summary>
        /// Deletes files in the current log's directory that match the template and were created,
        /// in UTC, more than OlderThanDays days ago. For example, 7 deletes anything created over a
        /// week ago. A file that fails to delete is skipped quietly and not counted.
        /// </summary>
        private static void RemoveLogFiles(string currentLogFilename, string logFileNameTemplate, int OlderThanDays)
        {

            // try to cleanup older files..
            if (string.IsNullOrWhiteSpace(logFileNameTemplate)) return;

            var rm = 0;

            var fileinfo = new System.IO.FileInfo(currentLogFilename);

            var fileInfos = new System.IO.DirectoryInfo(fileinfo.DirectoryName).GetFiles(logFileNameTemplate, System.IO.SearchOption.TopDirectoryOnly);

            var oldestDate = DateTime.UtcNow.AddDays(-1 * OlderThanDays);

            for (var i = 0; i < fileInfos.Length; i++)
            {
                var info = fileInfos[i];

                if (info.CreationTimeUtc < oldestDate)
                {
                    try
                    {
                        info.Delete();
                        rm++;
                    }
                    catch { }
                }
            }

            // A summary line is logged only when at least one file was deleted.
            if (rm > 0)
            {
                Logging.WriteLine(string.Format("{0} old log {1} removed", rm, ((rm == 1) ? "" : "s")), null, true, false, false, null);
            }
        }

        /// <summary>
        /// An explicit true or false from the caller wins, and null falls back to
        /// DefaultIncludeTimestamp.
        /// </summary>
        private static string formatText(string text, bool? timestamped)
        {
            if (!string.IsNullOrWhiteSpace(currentLine))
                return text;

            if ((timestamped != null && timestamped.Value) || ((timestamped == null) && (DefaultIncludeTimestamp ?? false)))

                return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " - " + text;
            return text;
        }
        /// <summary>
        /// The raw text goes to the error buffer, to the console with a "WARN: " prefix, and to the
        /// error file, with no timestamp added.
        /// </summary>
        public static void WriteError(string text, bool? timestamped = null)
        {
            // open the error file on the first error, adding to it as the main log does
            if (wtrError == null && !string.IsNullOrWhiteSpace(ErrorFilename))
            {
                wtrError = new StreamWriter(ErrorFilename, true);
                wtrError.AutoFlush = true;
            }

            if (storeErrorLog && ErrorLog != null)
            {
                ErrorLog.AppendLine(text);
            }

            if (WriteToConsole)
                Console.Out.WriteLine("WARN: " + text);

            if (wtrError != null)
            {
                wtrError.WriteLine(text);
            }

        }

        public static void Write(string text, bool? timestamped = null, bool? isError = false, bool? isVerbose = false)
        {
            // Write adds no line ending and grows currentLine, so a following Write or WriteLine
            // continues the same line without a second timestamp.
            string timestampedText = formatText(text, timestamped);

            // Verbose text always goes into VerboseLog, but it reaches the file only when
            // VerboseLogging is on.
            if (isVerbose ?? false)
            {
                VerboseLog.Append(timestampedText);
            }

            if (wtr != null && (!(isVerbose ?? false) || VerboseLogging))
            {
                wtr.Write(timestampedText);
                // currentLine grows only when the text actually reached the file.
                currentLine += timestampedText;
            }

            if (storeCurrentLog && CurrentLog != null)
            {
                CurrentLog.Append(timestampedText);
            }

            // The error copy gets the text without its timestamp.
            if (isError ?? false)
            {
                WriteError(text, timestamped);
            }

            // The console gets the text without its timestamp.
            if (WriteToConsole)
                Console.Out.Write(text);
        }

        /// <summary>
        /// With adjustIndent false, no timestamp is ever added. For toConsole, false suppresses
        /// console output even when WriteToConsole is on, true forces it, and null follows
        /// WriteToConsole. includeInCurrentLog false keeps the line out of CurrentLog only.
        /// </summary>
        public static void WriteLine(string text, bool? timestamped = null, bool includeInCurrentLog = true, bool? isError = false, bool? isVerbose = false, bool? toConsole = null, bool adjustIndent = true)
        {
            string timestampedText = formatText(text, adjustIndent ? timestamped : false);

            if (isVerbose ?? false)
            {
                VerboseLog.AppendLine(timestampedText);
            }

            if (wtr != null && (!(isVerbose ?? false) || VerboseLogging))
            {
                wtr.WriteLine(timestampedText);
                // Clearing this makes the next line start with a timestamp again.
                currentLine = "";
            }

            if (storeCurrentLog && CurrentLog != null && includeInCurrentLog)
            {
                CurrentLog.AppendLine(timestampedText);
            }

            if (isError ?? false)
            {
                WriteError(text, timestamped);
            }

            if (toConsole != false)
            {
                if ((WriteToConsole || (toConsole ?? false)))
                    Console.Out.WriteLine(text);
            }
        }

        public static void WriteLine()
        {
            WriteLine("", false);
        }

        public static void Log(string text) => WriteLine(text);

        /// <summary>
        /// Exception text goes to the file even when it holds verbose-style detail, and always goes
        /// to the error outputs too. The stack trace is added to the error copy only, and to the
        /// console when WriteToConsole is on.
        /// </summary>
        public static void WriteLine(System.Exception ex, bool timestamped = true, bool includeStackTrace = false, bool adjustIndent = true)
        {
            string message = formatText(InnerExceptionMessage(ex, true), timestamped && adjustIndent);

            if (wtr != null)
                wtr.WriteLine(message);

            if (storeCurrentLog && CurrentLog != null)
                CurrentLog.AppendLine(message);

            if (includeStackTrace)
            {
                WriteError(message + Environment.NewLine + ex.StackTrace);
            }
            else
            {
                WriteError(message);
            }

            if (WriteToConsole)
                Console.Out.WriteLine(InnerExceptionMessage(ex, true));

            if (WriteToConsole && includeStackTrace)
            {
                Console.Out.WriteLine(ex.StackTrace);
            }

        }
        public static void Successful()
        {
            WriteLine("Completed Successfully", false);
        }
        public static void Cancelled()
        {
            WriteLine("Cancelled", false);
        }
        /// <summary>
        /// Setting either console or screen forces console output, and verbose keeps the line out
        /// of the file unless VerboseLogging is on.
        /// </summary>
        public static void WriteLine(string text, bool console, bool screen, bool verbose) => WriteLine(text, null, true, false, verbose, console || screen);
        public static void WriteLogLine(string text) => WriteLine(text);
        public static string ExceptionMessage(Exception ex) => InnerExceptionMessage(ex, true);
        public static void Failed(Exception ex = null)
        {
            // Both messages are written without a timestamp.
            if (ex == null)
                WriteLine("Failed - ", false);
            else
                WriteLine("Error:" + InnerExceptionMessage(ex, true), false);

        }
        /// <summary>
        /// Joins the exception's message with the messages of its inner-exception chain, one per
        /// line, and skips the generic "See the inner exception" text. A null exception gives an
        /// empty string.
        /// </summary>
        public static string InnerExceptionMessage(System.Exception ex, bool includeExceptionTypes = true)
        {
            var sb = new StringBuilder();

            if (ex == null)
                return sb.ToString();

            if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message != "See the inner exception for details.")
            {
                sb.AppendLine(ex.Message);
            }

            if (ex.InnerException != null)
            {
                var innerErrorText = InnerExceptionRecursive(ex.InnerException, includeExceptionTypes);

                if (!string.IsNullOrWhiteSpace(innerErrorText))
                {
                    sb.AppendLine(innerErrorText);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The type-name prefix starts one level below the exception passed in. For A wrapping B
        /// wrapping C, the result is "A", "B", then a tab, C's type name, ": " and "C".
        /// includeExceptionTypes false leaves out every type name.
        /// </summary>
        private static string InnerExceptionRecursive(System.Exception ex, bool includeExceptionTypes = true)
        {
            var sb = new StringBuilder();

            if ((!string.IsNullOrWhiteSpace(ex.Message)) && (ex.Message != "See the inner exception for details."))
            {
                sb.AppendLine(ex.Message);
            }

            if (ex != null && ex.InnerException != null)
            {
                string innerText = InnerExceptionRecursive(ex.InnerException, includeExceptionTypes);
                if (!string.IsNullOrWhiteSpace(innerText))
                {
                    if (!includeExceptionTypes)
                    {
                        sb.AppendLine(innerText ?? "");
                    }
                    else
                    {
                        // The tab indents nested messages so that deeper causes stand apart from
                        // the first two lines.
                        sb.AppendLine("\t" + ex.InnerException.GetType().ToString() + ": " + innerText);
                    }
                }
            }

            return sb.ToString();
        }

    }
}
