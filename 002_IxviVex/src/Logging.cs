using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IxviVex
{
  /// <summary>
  /// Functions to manage logging application output.
  /// </summary>
  public static class Logging
  {
    #region Variables

    static StreamWriter wtr = null;
    static StreamWriter wtrError = null;

    #endregion // Variables

    #region Properties

    /// <summary>
    /// Specify the file where the log will be written.
    /// </summary>
    public static string Filename { get; private set; }

    /// <summary>
    /// A wildcard template developed out of the filename,
    /// for matching log files.
    /// </summary>
    static string FilenameTemplate { get; set; }

    /// <summary>
    /// The file where all Errors will be logged.
    /// It is named after Filename, with "-Errors" added.
    /// </summary>
    static string ErrorFilename { get; set; }

    /// <summary>
    /// A wildcard template developed out of the filename,
    /// for matching log files.
    /// </summary>
    static string ErrorFilenameTemplate { get; set; }

    /// <summary>
    /// Specify whether the Logging output should be written to the Console.
    /// </summary>
    public static bool WriteToConsole { get; set; } = false;

    /// <summary>
    /// Whether to include Verbose logging in the standard log.
    /// Verbose logging will always go to the Verbose log separately.
    /// </summary>
    public static bool VerboseLogging { get; set; } = false;

    /// <summary>
    /// Specifies the default Timestamp value when the optional timestamp argument is not specified.
    /// If set to true, Writes with timestamps by default.
    /// If set to false or null, does not do any timestamping by default.
    /// </summary>
    public static bool? DefaultIncludeTimestamp { get; set; } = true;

    /// <summary>
    /// Whether to keep a StringBuilder of current output.
    /// </summary>
    public static bool storeCurrentLog { get; set; } = true;

    /// <summary>
    /// Whether to keep a StringBuilder of current Errors.
    /// </summary>
    public static bool storeErrorLog { get; set; } = true;

    /// <summary>
    /// Log of output
    /// </summary>
    public static StringBuilder CurrentLog { get; set; }

    /// <summary>
    /// Log of Errors
    /// </summary>
    public static StringBuilder ErrorLog { get; set; }

    /// <summary>
    /// Log of Verbose messages.
    /// </summary>
    public static StringBuilder VerboseLog { get; set; }

    /// <summary>
    /// Return the Errors in HTML format.
    /// </summary>
    public static string ErrorAsHTML
    {
      get
      {
        // CRLF is collapsed to LF first so each line break becomes exactly one <br />.
        if (ErrorLog != null && ErrorLog.Length > 0)
          return "<div class='error'>" + ErrorLog.ToString().Replace("\r\n", "\n").Replace("\n", "<br />") + "</div>";
        return "";
      }
    }

    /// <summary>
    /// The current line, as text.
    /// </summary>
    public static string currentLine { get; set; } = "";

    /// <summary>
    /// Whether the current log has Errors.
    /// </summary>
    public static bool hasErrors { get { return ErrorLog != null ? ErrorLog.Length > 0 : false; } }

    /// <summary>
    /// Whether the current log was made in a new file or if
    /// it was appended to an existing one.
    /// </summary>
    public static bool? isNewFile { get; set; } = null;

    /// <summary>
    /// Whether logging is currently in process (instance exists and hasn't closed).
    /// </summary>
    public static bool isLogging { get; set; } = false;

    #endregion // Properties

    #region Methods

    /// <summary>
    /// Set the file where the log will be written, along with the error log file
    /// and the templates used to find older log files.
    /// </summary>
    /// <param name="filename">Filename to write logging to</param>
    /// <param name="DailyLogFiles">Whether to stamp the filename with the date only,
    /// so that a new log file is created every day.</param>
    /// <param name="addTimestamp">Whether to add a timestamp to the filename.</param>
    public static void SetFilename(string filename, bool DailyLogFiles = false, bool addTimestamp = true)
    {
      // get the directory part
      string path = Path.GetDirectoryName(Path.GetFullPath(filename));
      // Relative names have the current directory as their base, and the folder is created here so
      // the writers can open files in it.
      if (!Directory.Exists(path))
        // Create the directory it does not exist.
        Directory.CreateDirectory(path);

      // generate the filename
      string ext = Path.GetExtension(filename);
      string file = Path.GetFileNameWithoutExtension(filename);
      // A non-daily stamp uses a month abbreviation plus hour and minute, giving a new file each
      // minute. A daily stamp is all digits, so every run on the same day shares one file. With
      // addTimestamp false, the name is used unchanged.
      string ts = addTimestamp ? (!DailyLogFiles ? "-" + DateTime.Now.ToString("yyyyMMMdd-HHmm") : DateTime.Now.ToString("-yyyyMMdd")) : string.Empty;
      Filename = path + "\\" + file + ts + ext;
      // The date part is replaced by a wildcard so older stamped files of the same base name can be
      // found for cleanup.
      FilenameTemplate = file + "-*" + ext;

      // For error filenames
      ErrorFilename = path + "\\" + file + "-Errors" + ts + ext;
      // The same stamp is placed after "-Errors", so the error log pairs with its main log.
      ErrorFilenameTemplate = file + "-Errors-*" + ext;

      // This goes straight to the console whether or not WriteToConsole is set.
      Console.WriteLine("Logging to " + Filename);
    }

    /// <summary>
    /// Begin logging to file.  Clean up older logs if specified.
    /// </summary>
    public static void StartLogging(string fileName = null, bool OverwriteFile = false, int? CleanUpOlderThan = null)
    {
      // A blank name keeps the previously set Filename, so SetFilename must already have been
      // called in that case.
      if (!string.IsNullOrWhiteSpace(fileName))
        SetFilename(fileName);

      // Each start discards the in-memory output, errors and verbose text from any earlier
      // session.
      CurrentLog = new StringBuilder();
      ErrorLog = new StringBuilder();
      VerboseLog = new StringBuilder();
      FileInfo fi = new FileInfo(Filename);
      string DirectoryPath = fi.DirectoryName;

      if (!Directory.Exists(DirectoryPath))
        Directory.CreateDirectory(DirectoryPath);

      // This must be evaluated before the StreamWriter is built, because opening the writer
      // creates the file.
      isNewFile = !File.Exists(Filename) || OverwriteFile;
      // The second argument is append mode, so an existing file is extended unless OverwriteFile
      // is true.
      wtr = new StreamWriter(Filename, !OverwriteFile);
      wtr.AutoFlush = true;
      isLogging = true;

      if (CleanUpOlderThan.HasValue)
        CleanupLogFiles(CleanUpOlderThan.Value);
    }

    /// <summary>
    /// Stop logging to file. Clean up older logs if specified.
    /// </summary>
    public static void EndLogging(int? CleanUpOlderThan = null)
    {
      // Writers are closed and nulled, so later writes go only to memory and the console until
      // StartLogging runs again.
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

      if (CleanUpOlderThan.HasValue)
        CleanupLogFiles(CleanUpOlderThan.Value);

      isLogging = false;
    }

    /// <summary>
    /// Remove log files.
    /// </summary>
    /// <param name="OlderThanDays">How many days old the logs need to be to be deleted.</param>
    public static void CleanupLogFiles(int OlderThanDays)
    {
      // Both calls use the names and templates set by SetFilename, so cleanup needs SetFilename or
      // StartLogging with a name to have run first.
      RemoveLogFiles(Filename, FilenameTemplate, OlderThanDays);
      RemoveLogFiles(ErrorFilename, ErrorFilenameTemplate, OlderThanDays);
    }

    /// <summary>
    /// Remove log files matching the pattern, based on the OlderThanDays count.
    /// </summary>
    /// <param name="currentLogFilename">The full pathname of the current log file.</param>
    /// <param name="logFileNameTemplate">The filename pattern to purge.</param>
    /// <param name="OlderThanDays">The number of days to determine what files to purge.</param>
    private static void RemoveLogFiles(string currentLogFilename, string logFileNameTemplate, int OlderThanDays)
    {
      if (String.IsNullOrWhiteSpace(logFileNameTemplate))
        return;

      int count = 0;
      // With OlderThanDays = 30, the cutoff is 30 days before now in UTC, and it is compared with
      // CreationTimeUtc to keep both sides in UTC.
      DateTime dtOldest = DateTime.UtcNow.AddDays(-1 * OlderThanDays);
      string path = Path.GetDirectoryName(currentLogFilename);

      // Search for all the log files in the current directory that match the logfile pattern.
      FileInfo[] files = new DirectoryInfo(path).GetFiles(logFileNameTemplate,
        System.IO.SearchOption.TopDirectoryOnly);

      for (int i = 0; i < files.Length; i++)
      {
        // Evaluate the files to see if any are older than the required criteria (e.g. older than 'n' days).
        FileInfo fi = files[i];
        if (fi.CreationTimeUtc < dtOldest)
        {
          // A file that cannot be deleted, for example one still open, is skipped and not counted,
          // so the purge never aborts.
          try { fi.Delete(); count++; } catch { }
        }
      }
      // The message is written only when something was deleted. A count of 1 gives "file" and any
      // other count gives "files".
      if (count > 0)
        WriteLine(string.Format("Purging {0} $log file{1}...", count, count == 1 ? "" : "s"));
      return;
    }

    static string formatText(string text, bool? timestamped)
    {
      // Once a partial line has been written with Write, currentLine is non-blank, so later text
      // is returned unstamped. The timestamp appears only at the start of a line, and WriteLine
      // clears currentLine to end it.
      if (!string.IsNullOrWhiteSpace(currentLine)) return text;
      // A null argument falls back to DefaultIncludeTimestamp, and a null default means no
      // timestamp.
      if (timestamped ?? DefaultIncludeTimestamp ?? false)
        // timestamp the line
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:sstt") + ":  " + text;
      return text;
    }

    /// <summary>
    /// Write content to an Error log.
    /// </summary>
    public static void WriteError(string text, bool? timestamped = null)
    {
      // The error file is opened only on the first error, so runs without errors create no error
      // file. It opens in append mode, like the main log, so an existing file of the same name
      // is extended.
      if (wtrError == null && !string.IsNullOrWhiteSpace(ErrorFilename))
      {
        wtrError = new StreamWriter(ErrorFilename, true);
        wtrError.AutoFlush = true;
      }

      formatText(text, timestamped);

      if (storeErrorLog && ErrorLog != null)
        ErrorLog.AppendLine(text);
      if (WriteToConsole)
        Console.Out.WriteLine("ERROR: " + text);
      if (wtrError != null)
        wtrError.WriteLine(text);
    }

    /// <summary>
    /// Write to Logging output.
    /// </summary>
    /// <param name="text">Text to write to Log</param>
    public static void Write(string text, bool? timestamped = null, bool? isError = false, bool? isVerbose = false)
    {
      string txt = formatText(text, timestamped);

      // VerboseLog is created by StartLogging, so verbose writes need StartLogging to have run
      // first.
      if (isVerbose ?? false)
        VerboseLog.Append(txt);

      if (wtr != null)
      {
        // Non-verbose text always reaches the file. Verbose text reaches it only when
        // VerboseLogging is on, and it is always kept in VerboseLog.
        if ((isVerbose ?? false) && VerboseLogging || !(isVerbose ?? false))
        {
          wtr.Write(txt);
          // The text is added to currentLine so the next formatText call knows the line is still
          // open and does not stamp mid-line.
          currentLine += txt;
        }
      }

      if (storeCurrentLog && CurrentLog != null)
        CurrentLog.Append(txt);
      if (isError ?? false)
        WriteError(text, timestamped);

      if (WriteToConsole)
        Console.Out.Write(text);
    }

    /// <summary>
    /// Write a line to Logging output.
    /// </summary>
    /// <param name="text">Text to write to Log</param>
    public static void WriteLine(string text, bool? timestamped = null, bool includeInCurrentLog = true,
      bool? isError = false, bool? isVerbose = false, bool? toConsole = null)
    {
      string txt = formatText(text, timestamped);

      if (isVerbose ?? false)
        VerboseLog.AppendLine(txt);

      if (wtr != null)
      {
        if ((isVerbose ?? false) && VerboseLogging || !(isVerbose ?? false))
        {
          wtr.WriteLine(txt);
          // The line is finished, so the next write starts a fresh, timestampable line.
          currentLine = "";
        }
      }

      if (storeCurrentLog && CurrentLog != null && includeInCurrentLog)
        CurrentLog.AppendLine(txt);
      if (isError ?? false)
        WriteError(text, timestamped);
      // An explicit false suppresses console output even when WriteToConsole is set. An explicit
      // true forces it even when WriteToConsole is off. Null follows WriteToConsole.
      if (toConsole != false && (WriteToConsole || (toConsole ?? false)))
        Console.Out.WriteLine(text);
    }

    /// <summary>
    /// Write an empty line to Logging output.
    /// </summary>
    public static void WriteLine()
    {
      // Timestamping is turned off so the blank line stays empty.
      WriteLine("", false);
    }

    public static void WriteLine(Exception ex, bool timestamped = true, bool includeStackTrace = false)
    {
      // Exception text always goes to the main file, whatever the verbose setting, and is also
      // sent to the error log.
      string txt = formatText(InnerExceptionMessage(ex, true), timestamped);
      if (wtr != null)
        wtr.WriteLine(txt);
      if (storeCurrentLog && CurrentLog != null)
        CurrentLog.AppendLine(txt);
      if (includeStackTrace)
        WriteError(txt + Environment.NewLine + ex.StackTrace);
      else
        WriteError(txt);
      if (WriteToConsole)
      {
        // The console receives the raw message without the timestamp used in the file.
        Console.Out.WriteLine(InnerExceptionMessage(ex));
        if (includeStackTrace)
          Console.Out.WriteLine(ex.StackTrace);
      }
    }

    #endregion Methods

    #region Premade messages

    public static void Successful()
    {
      WriteLine("Completed successfully.", false);
    }

    public static void Cancelled()
    {
      WriteLine("Cancelled via Cancel button.", false);
    }

    public static void Failed(Exception ex = null)
    {
      // Without an exception, the failure line relies on errors already logged.
      if (ex == null)
        WriteLine("Failed due to Errors.");
      else
        WriteLine("Failed due to Error: " + InnerExceptionMessage(ex));
    }
    #endregion

    #region Exceptions

    public static string InnerExceptionMessage(Exception ex, bool includeExceptionTypes = true)
    {
      // A null exception yields an empty string, so callers can concatenate without checks.
      if (ex == null) return "";

      StringBuilder msg = new StringBuilder();
      // The generic aggregate-exception wording is skipped, since the inner exceptions carry the
      // useful text.
      if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message != "One or more errors occurred.")
        msg.AppendLine(ex.Message);

      // Include inner exceptions
      if (ex.InnerException != null)
      {
        // Types are labelled only from the inner level down; the outer exception's type is never
        // shown.
        string innerEx = InnerExceptionRecursive(ex.InnerException, includeExceptionTypes);
        if (!string.IsNullOrWhiteSpace(innerEx))
          msg.AppendLine(innerEx);
      }

      return msg.ToString();
    }

    private static string InnerExceptionRecursive(Exception ex, bool includeExceptionTypes = true)
    {
      StringBuilder msg = new StringBuilder();

      if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message != "One or more errors occurred.")
        msg.AppendLine(ex.Message);

      // Include all inner exceptions messages
      if (ex.InnerException != null)
      {
        string innerTxt = InnerExceptionRecursive(ex.InnerException, includeExceptionTypes);
        if (!string.IsNullOrWhiteSpace(innerTxt))
        {
          if (includeExceptionTypes)
            msg.AppendLine("[" + ex.InnerException.GetType().ToString() + "] " + innerTxt);
          else
            msg.AppendLine(innerTxt);
        }
      }
      return msg.ToString();
    }
    #endregion //Exceptions
  }
}
