using System;
using System.Diagnostics;
using Microsoft.Identity.Client;

namespace IxviVex
{
    /// <summary>The MSAL public client the Graph code reads its cached accounts from, with the file token cache.</summary>
    static class GraphApp
    {
        static IPublicClientApplication app;

        public static string ClientId { get; set; }

        public static IPublicClientApplication PublicClientApp
        {
            get
            {
                if (app == null)
                {
                    app = PublicClientApplicationBuilder.Create(ClientId).Build();
                    TokenCacheHelper.EnableSerialization(app.UserTokenCache);
                }
                return app;
            }
        }
    }

    static class IdentityClient
    {
        public static IPublicClientApplication GetOrCreate() => GraphApp.PublicClientApp;
    }

    static class Constants
    {
        public const string ContentTypeApplicationJson = "application/json";
        public const string BasicAuthHeader = "Basic";
        public const string BearerAuthHeader = "Bearer";

        // Outlook's default mailbox and calendar, and the category names GraphAPI.Delete_Contact strips; the
        // host sets them.
        public static string OutlookDefaultMailbox { get; set; }
        public static string OutlookDefaultCalendar { get; set; }
        public static string CategoryCalendarInboxSourceItem { get; set; }
        public static string CategoryPatternContactMustWait { get; set; }
    }

    static class Common
    {
        public static string CurrentProfileEmailAddress() => Constants.OutlookDefaultMailbox;
    }

    /// <summary>Times one Graph call for the log.</summary>
    static class LapisTimerHelper
    {
        static readonly Stopwatch stopwatch = new Stopwatch();

        public static void Start() => stopwatch.Restart();
        public static void Stop() => stopwatch.Stop();
        public static string LogElapsedTime() => stopwatch.Elapsed.ToString();
    }

    /// <summary>Screen output helpers; GraphAPI.BatchPostAndMessageUpdate.cs imports them with "using static" and calls none.</summary>
    static class scrOut
    {
    }
}
