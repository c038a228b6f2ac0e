/*
 * Console entry point that sets up daily logging and loads JSON settings from the first argument,
 * or from QuavoRa.json when no argument is given. It then builds a QuavoRaActAPI or QuavoRaActSDK
 * instance from those settings and hands it to QuavoRaMain.Run. Each failure path raises a sendLog
 * flag. The finally block ends logging and, when that flag is set and a support address was read
 * from settings, emails the log file's text. The two AppDomain handlers are attached first so that
 * exceptions outside the try are still recorded.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.IO;

namespace IxviVex
{
    class QuavoRa
    {
        static async Task Main(string[] args)
        {
            // Set on every failure path below and read only in the finally block, where it decides
            // whether the log is emailed.
            bool sendLog = false;
            // Stays null until settings load, so failures before that point are logged but never
            // emailed.
            string emailaddress = null;
            AppDomain.CurrentDomain.UnhandledException += AppDomain_UnhandledException;
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
            try
            {
                try
                {
                    Logging.SetFilename(@"IxviVex.log", DailyLogFiles: true, addTimestamp: true);
                    // The same value 14 is passed to EndLogging in the finally block.
                    Logging.StartLogging(null, false, 14);
                    Logging.WriteToConsole = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    Logging.WriteLine("QuavoRa updated by Jordan Blake (c) 2025");
                    Version version = Assembly.GetExecutingAssembly().GetName().Version;
                    Logging.WriteLine("Version: " + version.ToString(4));
                    string settingsFile = @"QuavoRa.json";
                    // Only the first argument is used and any others are ignored.
                    if (args != null && args.Length > 0)
                    {
                        settingsFile = args[0];
                    }
                    Logging.WriteLine("QuavoRa params are " + settingsFile);
                    QuavoRaSettings settings = null;

                    // A missing settings file is logged without setting sendLog, and emailaddress
                    // is still null, so nothing is emailed.
                    if (!File.Exists(settingsFile))
                    {
                        Logging.WriteLine("Unable to locate settings file: " + settingsFile + " - unable to run {0}");
                    }
                    else
                    {
                        settings = QuavoRaSettings.Load(settingsFile);
                        Logging.WriteLine("Loaded " + settingsFile);

                        // Captured before the credential check so that any later failure can be
                        // emailed. If userCredentials is null or empty, nothing runs and sendLog
                        // stays false.
                        emailaddress = settings.supportEmail;

                        // Can be configured to run multiple contact sets, but default is just one.
                        if (settings.userCredentials != null && settings.userCredentials.Count > 0)
                        {

                            QuavoRaAct activeInstance = null;


                            if (settings.useActWebApi)
                            {
                                if (string.IsNullOrWhiteSpace(settings.actWebApiUrl))
                                {
                                    Logging.WriteLine("No Act Web API URL - unable to run");
                                    sendLog = true;
                                    // Returning inside the try still runs the finally block, so
                                    // with sendLog set the log is emailed.
                                    return;
                                }
                                Logging.WriteLine("Using Act Web API - " + settings.actDatabase + " on " + settings.actWebApiUrl);
                                activeInstance = new QuavoRaActAPI(settings);
                            }
                            else
                            {
                                Logging.WriteLine("Using Act for Windows SDK - " + settings.actHost + @"\" + settings.actDatabase);
                                activeInstance = new QuavoRaActSDK(settings);
                            }

                            // Both branches either return or assign an instance, so the temp
                            // folder is cleared before every call to Run.
                            if (activeInstance != null)
                                activeInstance.ClearTempFolder();

                            // A false result from Run marks the run as failed so the log is
                            // emailed; no exception is needed for that.
                            if (!QuavoRaMain.Run(activeInstance, settingsFile, settings))
                            {
                                sendLog = true;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any exception from setup or the run is logged with its type, message and
                    // stack trace, and marks the log for emailing.
                    Logging.WriteLine(String.Format("QuavoRa exception {0} - {1}", exc.GetType(), exc.Message));
                    Logging.WriteLine(exc, false, false);
                    Logging.WriteLine(exc.StackTrace, false);
                    Logging.WriteLine("QuavoRa run failed");
                    sendLog = true;
                }
            }
            finally
            {
                // Logging is ended before Logging.Filename is read back whole as the email body.
                Logging.EndLogging(14);
                if (sendLog && !string.IsNullOrWhiteSpace(emailaddress))
                {
                    // attempt to email the log to support
                    try
                    {
                        string body = File.ReadAllText(Logging.Filename);
                        string subject = "Community Sightings log";

                        await EmailApi.SendEmail_ViaApi(emailaddress, subject, body, "QuavoRa");
                    }
                    catch (System.Exception e)
                    {
                        // swallow exceptions
                        Logging.StartLogging();
                        // Email failures are swallowed: logging is restarted only to record the
                        // error and any inner exception, then ended again, so Main still completes
                        // normally.
                        Logging.WriteLine("Emailing log issue - " + e.Message);
                        string eie = Logging.InnerExceptionMessage(e, true);
                        if (!string.IsNullOrWhiteSpace(eie))
                        {
                            Logging.WriteLine("Emailing log inner exception issue - " + eie);
                        }
                        Logging.EndLogging();
                    }
                }
            }
        }

        private static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            // don't do anything (yet) just need to handle to prevent system handler using defaults
            if (e.Exception != null)
            {
                // Only IOExceptions produce output, and only to debug listeners; every other
                // first-chance exception is ignored.
                IOException ioe = e.Exception as IOException;
                if (ioe != null)
                {
                    System.Diagnostics.Debug.Write("File IO Exception " + ioe.Message);
                }
            }
        }

        private static void AppDomain_UnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            // Records the exception object and whether the runtime is terminating; writing to the
            // log does not stop termination.
            string message = String.Format("Unhandled Exception occured - {0}", e.ExceptionObject);
            Logging.WriteLine(message, null, true, true);
            string abort = String.Format("Unhandled Exception - is terminating - {0}", e.IsTerminating);
            Logging.WriteLine(abort, null, true, true);
        }
    }
}
