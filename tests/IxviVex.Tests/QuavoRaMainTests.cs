using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace IxviVex.Tests
{
    public class QuavoRaMainTests
    {
        static DateTimeOffset? ProcessingDate(DateTimeOffset? lastRun, bool isTrial, int? backDateFirstRunDays, int? rewindMinutes, out bool? reprocess)
        {
            object[] args = { lastRun, isTrial, backDateFirstRunDays, rewindMinutes, null };
            var date = (DateTimeOffset?)typeof(QuavoRaMain).GetMethod("GetProcessingDate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            reprocess = (bool?)args[4];
            return date;
        }

        [Fact]
        public void ProcessingDateFollowsTrialBackDateAndRewind()
        {
            var lastRun = new DateTimeOffset(DateTime.Now.AddDays(-3));
            Logging.isNewFile = false;

            Assert.Equal(lastRun, ProcessingDate(lastRun, false, null, null, out bool? reprocess));
            Assert.Null(reprocess);

            Assert.Equal(lastRun.AddMinutes(-30), ProcessingDate(lastRun, false, 2, 30, out reprocess));
            Assert.True(reprocess);

            Logging.isNewFile = true;
            Assert.Equal(lastRun.AddDays(-2), ProcessingDate(lastRun, false, 2, 30, out reprocess));
            Assert.True(reprocess);
            Assert.InRange(ProcessingDate(null, false, 2, null, out reprocess).Value, DateTimeOffset.Now.AddDays(-2).AddMinutes(-1), DateTimeOffset.Now.AddDays(-2));

            Logging.isNewFile = false;
            Assert.InRange(ProcessingDate(lastRun, true, null, null, out reprocess).Value, DateTimeOffset.Now.AddHours(-24).AddMinutes(-1), DateTimeOffset.Now.AddHours(-24));
            var recent = DateTimeOffset.Now.AddHours(-1);
            Assert.Equal(recent, ProcessingDate(recent, true, null, null, out reprocess));
        }

        [Fact]
        public void SubjectLineIdentifiers()
        {
            Assert.Equal(new[] { "123 x" }, QuavoRaMain.GetSubjectLineIdentifiers("Ref:", null, "Re: Ref:123 x"));
            Assert.Empty(QuavoRaMain.GetSubjectLineIdentifiers("Ref:", null, "Quote Ref:"));
            Assert.Equal(new[] { "AB" }, QuavoRaMain.GetSubjectLineIdentifiers(null, "#", "AB#1"));
            Assert.Equal(new[] { "A1", "B2" }, QuavoRaMain.GetSubjectLineIdentifiers("[", "]", "[A1] x [] [B2] [A1]"));
            Assert.Equal(new[] { "A1", "B2 tail" }, QuavoRaMain.GetSubjectLineIdentifiers("[", "]", "[A1] x [B2 tail"));
            Assert.Empty(QuavoRaMain.GetSubjectLineIdentifiers("[", "]", ""));
        }

        [Fact]
        public void MailboxesWithoutAReadableTokenAreRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "mail"));
            var settings = new QuavoRaSettings
            {
                actDatabase = ActLibraryTests.WriteDatabase(@"{ ""users"": [ { ""logon"": ""chris"", ""password"": ""secret"" } ] }"),
                actUsername = "chris", actPassword = "secret", ewsUrl = new Uri(Path.Combine(dir, "mail")).AbsoluteUri,
                userCredentials = new List<UserCredentials>
                {
                    new UserCredentials { emailAddress = "none@example.com" },
                    new UserCredentials { emailAddress = "bad@example.com", registrationToken = "not a token" },
                }
            };
            Logging.StartLogging(Path.Combine(dir, "run.log"));
            Assert.False(QuavoRaMain.Run(new QuavoRaActSDK(settings), Path.Combine(dir, "settings.json"), settings));
            Logging.EndLogging();

            string log = File.ReadAllText(Logging.Filename);
            Assert.Contains("none@example.com - TRIAL", log);
            Assert.Contains("bad@example.com failed", log);
            Assert.False(File.Exists(Path.Combine(dir, "settings.json")));
        }
    }
}
