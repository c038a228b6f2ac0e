using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace IxviVex.Tests
{
    public class QuavoRaMainTests
    {
        /// <summary>
        /// Calls the private static GetProcessingDate through reflection. Its fifth parameter is an
        /// out parameter, so null is passed in and Invoke writes the result back into the args
        /// array.
        /// </summary>
        static DateTimeOffset? ProcessingDate(DateTimeOffset? lastRun, bool isTrial, int? backDateFirstRunDays, int? rewindMinutes, out bool? reprocess)
        {
            object[] args = { lastRun, isTrial, backDateFirstRunDays, rewindMinutes, null };
            var date = (DateTimeOffset?)typeof(QuavoRaMain).GetMethod("GetProcessingDate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            // Read the out value only after Invoke, because reflection copies it into args[4] when
            // the call returns.
            reprocess = (bool?)args[4];
            return date;
        }

        [Fact]
        public void ProcessingDateFollowsTrialBackDateAndRewind()
        {
            var lastRun = new DateTimeOffset(DateTime.Now.AddDays(-3));
            // Logging.isNewFile is static state that changes the result, so each group of asserts
            // sets it first.
            Logging.isNewFile = false;

            Assert.Equal(lastRun, ProcessingDate(lastRun, false, null, null, out bool? reprocess));
            Assert.Null(reprocess);

            // When isNewFile is false, the back-date is ignored and the rewind applies: 3 days ago
            // minus 30 minutes, with reprocess set.
            Assert.Equal(lastRun.AddMinutes(-30), ProcessingDate(lastRun, false, 2, 30, out reprocess));
            Assert.True(reprocess);
            // With no last run and no usable back-date, there is no date at all.
            Assert.Null(ProcessingDate(null, false, null, 30, out reprocess));

            Logging.isNewFile = true;
            // When isNewFile is true, the back-date of 2 days wins over the 30-minute rewind.
            Assert.Equal(lastRun.AddDays(-2), ProcessingDate(lastRun, false, 2, 30, out reprocess));
            Assert.True(reprocess);
            // A one-minute window is used because Now is read both inside the call and here.
            Assert.InRange(ProcessingDate(null, false, 2, null, out reprocess).Value, DateTimeOffset.Now.AddDays(-2).AddMinutes(-1), DateTimeOffset.Now.AddDays(-2));

            Logging.isNewFile = false;
            // A trial user whose last run was 3 days ago is clamped to 24 hours ago.
            Assert.InRange(ProcessingDate(lastRun, true, null, null, out reprocess).Value, DateTimeOffset.Now.AddHours(-24).AddMinutes(-1), DateTimeOffset.Now.AddHours(-24));
            var recent = DateTimeOffset.Now.AddHours(-1);
            Assert.Equal(recent, ProcessingDate(recent, true, null, null, out reprocess));
        }

        [Fact]
        public void SubjectLineIdentifiers()
        {
            // With no suffix, the identifier runs from after the prefix to the end, and text
            // before the prefix is skipped.
            Assert.Equal(new[] { "123 x" }, QuavoRaMain.GetSubjectLineIdentifiers("Ref:", null, "Re: Ref:123 x"));
            Assert.Empty(QuavoRaMain.GetSubjectLineIdentifiers("Ref:", null, "Quote Ref:"));
            Assert.Equal(new[] { "AB" }, QuavoRaMain.GetSubjectLineIdentifiers(null, "#", "AB#1"));
            // Empty brackets are dropped, and duplicates are kept once, in order of first
            // appearance.
            Assert.Equal(new[] { "A1", "B2" }, QuavoRaMain.GetSubjectLineIdentifiers("[", "]", "[A1] x [] [B2] [A1]"));
            // A prefix with no closing suffix takes the rest of the subject.
            Assert.Equal(new[] { "A1", "B2 tail" }, QuavoRaMain.GetSubjectLineIdentifiers("[", "]", "[A1] x [B2 tail"));
            Assert.Empty(QuavoRaMain.GetSubjectLineIdentifiers("[", "]", ""));
        }

        /// <summary>
        /// QuavoRa.Main returns a Task, which is waited on so its failures surface inside the test.
        /// </summary>
        static void Main(params string[] args) =>
            ((System.Threading.Tasks.Task)typeof(QuavoRa).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args })).Wait();

        [Fact]
        public void StartLogsAMissingSettingsFileAndSendsNothing()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var server = new StandIn.Server(0, dir, Path.Combine(dir, "outbox"), null);
            server.Start();
            try
            {
                Environment.SetEnvironmentVariable("IXVIVEX_EMAIL_URL", server.Url + "email/");
                Main(Path.Combine(dir, "missing.json"));
                Assert.Contains("Unable to locate settings file: " + Path.Combine(dir, "missing.json"), File.ReadAllText(Logging.Filename));
                // No outbox folder means no email was sent.
                Assert.False(Directory.Exists(Path.Combine(dir, "outbox")));
            }
            finally { server.Stop(); }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MailboxesWithoutAReadableTokenAreRefusedAndTheLogIsMailed(bool useGmail)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "mail"));
            var server = new StandIn.Server(0, Path.Combine(dir, "mail"), Path.Combine(dir, "outbox"), null);
            server.Start();
            try
            {
                Environment.SetEnvironmentVariable("IXVIVEX_EMAIL_URL", server.Url + "email/");
                // One mailbox has a token that cannot be read and the other has none, so neither
                // should reach processing.
                File.WriteAllText(Path.Combine(dir, "settings.json"), Newtonsoft.Json.JsonConvert.SerializeObject(new QuavoRaSettings
                {
                    actDatabase = ActLibraryTests.WriteDatabase(@"{ ""users"": [ { ""logon"": ""chris"", ""password"": ""secret"" } ] }"),
                    actUsername = "chris", actPassword = "secret", ewsUrl = new Uri(Path.Combine(dir, "mail")).AbsoluteUri,
                    supportEmail = "support@example.com", useGmail = useGmail,
                    userCredentials = new List<UserCredentials>
                    {
                        new UserCredentials { emailAddress = "bad@example.com", registrationToken = "bm63NDCkaZ0fFC1=" },
                        new UserCredentials { emailAddress = "none@example.com" },
                    }
                }));
                Main(Path.Combine(dir, "settings.json"));
                string mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "outbox"))));
                Assert.Contains("To: support@example.com", mail);
                // A mailbox with no token is reported as a trial user.
                Assert.Contains("none@example.com - TRIAL: This is a trial user", mail);
                Assert.Contains("bad@example.com failed", mail);
                Assert.DoesNotContain("Processing start date", mail);
            }
            finally { server.Stop(); }
        }
    }
}
