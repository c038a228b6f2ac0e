using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Message = Microsoft.Graph.Message;

namespace IxviVex.Tests
{
    /// <summary>The Graph sync against the stand-in server (stubs/StandIn) on a free port, into an Act! database file.</summary>
    public class QuavoRaMSGraphTests : IDisposable
    {
        const string Me = "me@mycorp.example";
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string db = SyncFixture.Database();
        readonly StandIn.Server server;
        readonly QuavoRaSettings s;

        public QuavoRaMSGraphTests()
        {
            server = new StandIn.Server(0, Path.Combine(root, "mail"), Path.Combine(root, "outbox"), null);
            server.Start();
            // The Graph base address includes the "v1.0" segment.
            Environment.SetEnvironmentVariable("IXVIVEX_GRAPH_URL", server.Url + "v1.0");
            s = SyncFixture.Settings(db);
        }

        public void Dispose()
        {
            server.Stop();
            Environment.SetEnvironmentVariable("IXVIVEX_GRAPH_URL", null);
        }

        string Mail(string folder, string name, string from, string to, string subject, string date = SyncFixture.Date, params string[] attachments) =>
            SyncFixture.Mail(Path.Combine(root, "mail", Me, folder), name, from, to, subject, date, attachments);

        /// <summary>
        /// Passing a null token must make the sync return false rather than throw.
        /// </summary>
        bool Sync(string token = "stored-token", QuavoRaAct act = null)
        {
            UserCredentials user = new UserCredentials { emailAddress = Me, accessToken = token, lastRun = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero) };
            return new QuavoRa_MSGRAPH(act ?? new QuavoRaActSDK(s)).SyncEmailAsync(user, false).Result;
        }

        JArray Histories() => (JArray)JObject.Parse(File.ReadAllText(db))["histories"] ?? new JArray();

        string StoredAttachment() => File.ReadAllText(Path.Combine(Path.GetDirectoryName(db), "Test-database files", "Attachments", (string)Histories().Single()["attachment"]));

        static string Categories(string file) => File.Exists(file + ".categories") ? string.Join(",", File.ReadAllLines(file + ".categories")) : "";

        [Fact]
        public void InboxAndSentItemsAreRecordedOnceAndCategorised()
        {
            string received = Mail("Inbox", "r", "Ann <ann@example.com>", Me, "Quote");
            string sent = Mail("Sent Items", "s", Me, "bo@example.com", "Order");
            string unknown = Mail("Inbox", "u", "x@nowhere.example", Me, "Spam");
            string old = Mail("Inbox", "o", "ann@example.com", Me, "Old", "Mon, 04 Dec 2023 10:00:00 +0000");
            Assert.True(Sync());
            Assert.Equal(new[] { "1 Quote", "2 Order" }, Histories().Select(h => h["typeId"] + " " + h["regarding"]).OrderBy(x => x));
            Assert.Equal("In Act", Categories(received));
            Assert.Equal("In Act", Categories(sent));
            Assert.Equal("Not In Act", Categories(unknown));
            Assert.Equal("", Categories(old));
            JArray master = JArray.Parse(File.ReadAllText(Path.Combine(root, "mail", Me, "masterCategories.json")));
            // Both categories are created with these preset colours.
            Assert.Equal(new[] { "In Act preset7", "Not In Act preset4" }, master.Select(c => c["displayName"] + " " + c["color"]));
        }

        [Fact]
        public void ASecondRunRecordsNothingNew()
        {
            Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Assert.True(Sync());
            // A second run must find the message already attached.
            Assert.True(Sync());
            Assert.Single(Histories());
        }

        [Fact]
        public void MessagesArePagedThrough()
        {
            server.MaxPageSize = 2;
            for (int i = 1; i <= 3; i++)
                Mail("Inbox", "m" + i, "ann@example.com", Me, "Quote " + i, $"Mon, 04 Mar 2024 1{i}:00:00 +0000");
            Assert.True(Sync());
            Assert.Equal(3, Histories().Count);
        }

        [Fact]
        public void ANestedCustomFolderIsTheOneProcessed()
        {
            // The custom folder is given as a path. Only Projects/Acme is processed, not Inbox and
            // not its parent Projects.
            s.processCustomFolder = "Projects/Acme";
            Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Mail("Projects", "p", "ann@example.com", Me, "Plan");
            string acme = Mail(Path.Combine("Projects", "Acme"), "a", "bo@example.com", Me, "Acme order");
            Assert.True(Sync());
            Assert.Equal(new[] { "Acme order" }, Histories().Select(h => (string)h["regarding"]));
            Assert.Equal("In Act", Categories(acme));
        }

        [Fact]
        public void AnAttachmentIsSavedAndAttached()
        {
            s.includeEmailAttachments = true;
            Mail("Inbox", "a", "ann@example.com", Me, "With file", attachments: "the note");
            Assert.True(Sync());
            Assert.Equal("the note", StoredAttachment().Trim());
        }

        [Fact]
        public void AttachEmailAsFileStoresTheMime()
        {
            s.attachEmailAsFile = true;
            string file = Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Assert.True(Sync(act: new EmailFileNamed(new QuavoRaActSDK(s), Path.Combine(root, "mail.eml"))));
            // The stored attachment is the raw message file exactly as written.
            Assert.Equal(File.ReadAllText(file), StoredAttachment());
        }

        [Fact]
        public void AMissingTokenFailsTheMailbox()
        {
            Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Assert.False(Sync(token: null));
            // A failed mailbox records nothing.
            Assert.Empty(Histories());
        }

        /// <summary>
        /// QuavoRaActSDK names the message file and the zip with hidden strings (empty here, see DESIGN.md); this gives
        /// them names and leaves everything else to the SDK.
        /// </summary>
        internal class EmailFileNamed : QuavoRaAct
        {
            /// <summary>
            /// Every member forwards to this SDK, so the wrapped SDK does all the real work.
            /// </summary>
            readonly QuavoRaActSDK sdk;
            readonly string filename, zipFilename;
            public EmailFileNamed(QuavoRaActSDK sdk, string filename, string zipFilename = null) { this.sdk = sdk; this.filename = filename; this.zipFilename = zipFilename; }
            /// <summary>
            /// Unlike the zip name, this never falls back to the SDK. A null passed in is returned
            /// as null.
            /// </summary>
            public string GetEmailFilename() => filename;
            /// <summary>
            /// Settings and user are the SDK's own, so a change made through the wrapper reaches
            /// the SDK.
            /// </summary>
            public QuavoRaSettings s { get => sdk.s; set => sdk.s = value; }
            public object myUser { get => sdk.myUser; set => sdk.myUser = value; }
            public void ClearTempFolder() => sdk.ClearTempFolder();
            public void ClearMyUser() => sdk.ClearMyUser();
            public void GetMyUser(string actUsername) => sdk.GetMyUser(actUsername);
            public void GetActContacts(string[] a, string[] f, bool u, string st, string en, string subject) => sdk.GetActContacts(a, f, u, st, en, subject);
            public void GetActCompanies(string[] a, string[] f, bool u, string st, string en, string subject) => sdk.GetActCompanies(a, f, u, st, en, subject);
            public int GetContactMatches() => sdk.GetContactMatches();
            public int GetCompanyMatches() => sdk.GetCompanyMatches();
            public bool AlreadyAttached(Message m, bool r, bool c, out object h, out bool a) => sdk.AlreadyAttached(m, r, c, out h, out a);
            public bool AlreadyAttached(DateTime d, string subject, string body, bool r, bool c, out object h, out bool a) => sdk.AlreadyAttached(d, subject, body, r, c, out h, out a);
            public bool RecordHistory(Message m, string file, bool r, bool delete = true) => sdk.RecordHistory(m, file, r, delete);
            public bool RecordHistory(DateTime d, string subject, string body, string file, bool r, bool delete = true) => sdk.RecordHistory(d, subject, body, file, r, delete);
            public bool AttachToHistory(object h, string file, bool delete = false) => sdk.AttachToHistory(h, file, delete);
            public string GetAttachmentFilename(string name) => sdk.GetAttachmentFilename(name);
            public string GetSingleAttachmentFilename(string extension) => sdk.GetSingleAttachmentFilename(extension);
            /// <summary>
            /// With no zip name given, the SDK's own name is used.
            /// </summary>
            public string GetAttachmentZipFilename() => zipFilename ?? sdk.GetAttachmentZipFilename();
        }
    }
}
