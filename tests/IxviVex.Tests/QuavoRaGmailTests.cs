using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// The Gmail sync against the stand-in server (stubs/StandIn) on a free port, into an Act! database file. The
    /// mailbox's token is put where the settings app's GmailAPI stores it (act_temp beside the tests), unexpired, with
    /// the mailbox address as access token; credentials.json beside it.
    /// </summary>
    public class QuavoRaGmailTests : IDisposable
    {
        const string Me = "me@mygmail.example";
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string db = SyncFixture.Database();
        readonly StandIn.Server server;
        readonly QuavoRaSettings s;

        public QuavoRaGmailTests()
        {
            server = new StandIn.Server(0, Path.Combine(root, "mail"), Path.Combine(root, "outbox"), null);
            server.Start();
            // This points the Gmail client at the local server. Dispose clears it so later tests
            // are not affected.
            Environment.SetEnvironmentVariable("IXVIVEX_GMAIL_URL", server.Url);
            File.WriteAllText("credentials.json", @"{ ""installed"": { ""client_id"": ""id"", ""client_secret"": ""secret"" } }");
            // The token is written to the very path GmailAPI returns, so the sync finds it.
            // IssuedUtc of now with expires_in 3600 keeps it valid for an hour.
            File.WriteAllText(new GmailAPI("test", new string[0]).GetTokenFile(Me, "Token.json"), new JObject { ["access_token"] = Me,
                ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = "r", ["IssuedUtc"] = DateTime.UtcNow }.ToString());
            s = SyncFixture.Settings(db);
        }

        public void Dispose()
        {
            server.Stop();
            Environment.SetEnvironmentVariable("IXVIVEX_GMAIL_URL", null);
        }

        string Mail(string folder, string name, string from, string to, string subject, string date = SyncFixture.Date, params string[] attachments) =>
            SyncFixture.Mail(Path.Combine(root, "mail", Me, folder), name, from, to, subject, date, attachments);

        bool Sync(QuavoRaAct act = null)
        {
            // No mail password is set. The mailbox is reached through the stored token.
            UserCredentials user = new UserCredentials { emailAddress = Me, actUsername = "chris", lastRun = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero) };
            // Result blocks until the async sync finishes.
            return new QuavoRa_Gmail(act ?? new QuavoRaActSDK(s)).SyncEmailAsync(user, false).Result;
        }

        JArray Histories() => (JArray)JObject.Parse(File.ReadAllText(db))["histories"] ?? new JArray();

        string StoredAttachment() => Path.Combine(Path.GetDirectoryName(db), "Test-database files", "Attachments", (string)Histories().Single()["attachment"]);

        static string Labels(string file) => File.Exists(file + ".categories") ? string.Join(",", File.ReadAllLines(file + ".categories")) : "";

        [Fact]
        public void LabelsAreCreatedAndMessagesRecordedAndLabelled()
        {
            string received = Mail("Inbox", "r", "Ann <ann@example.com>", Me, "Quote");
            string sent = Mail("Sent Items", "s", Me, "\"Kim, Bo\" <bo@example.com>, x@nowhere.example", "Order");
            string unknown = Mail("Inbox", "u", "x@nowhere.example", Me, "Spam");
            string old = Mail("Inbox", "o", "ann@example.com", Me, "Before the last run", "Mon, 04 Dec 2023 10:00:00 +0000");
            Assert.True(Sync());
            Assert.Equal(new[] { "1 Quote", "2 Order" }, Histories().Select(h => h["typeId"] + " " + h["regarding"]).OrderBy(x => x));
            Assert.Equal(new[] { "In Act", "In Act", "Not In Act", "" }, new[] { received, sent, unknown, old }.Select(Labels));
            JArray created = JArray.Parse(File.ReadAllText(Path.Combine(root, "mail", Me, "masterCategories.json")));
            // Both labels are created once, in this order.
            Assert.Equal(new[] { "In Act", "Not In Act" }, created.Select(c => (string)c["displayName"]));
            // Removing the label lets the sync see the message again. The count stays at 2 only
            // because the existing history is found.
            File.Delete(received + ".categories");
            Assert.True(Sync());
            Assert.Equal(2, Histories().Count);
        }

        [Fact]
        public void PlainAddressesListedInAHeaderAreEachMatched()
        {
            // Two bare addresses, one with an upper-case part, must each be matched on their own.
            Mail("Sent Items", "s", Me, "bo@example.com, CY@partner.example", "Order");
            Assert.True(Sync());
            Assert.Equal(new[] { "a0000000-0000-0000-0000-000000000002", "a0000000-0000-0000-0000-000000000003" },
                Histories().Single()["contacts"].Select(x => (string)x).OrderBy(x => x));
        }

        [Fact]
        public void AMessageThatActDoesNotRecordIsNotLabelled()
        {
            // With linkToCompanies the message is not recorded. A message left unrecorded gets
            // neither label.
            s.linkToCompanies = true;
            string received = Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Assert.True(Sync());
            Assert.Empty(Histories());
            Assert.Equal("", Labels(received));
        }

        [Fact]
        public void AMessageAlreadyLabelledIsSkipped()
        {
            // A message already labelled "In Act" is skipped even though its sender is a contact.
            File.WriteAllText(Mail("Inbox", "r", "ann@example.com", Me, "Quote") + ".categories", "In Act");
            Assert.True(Sync());
            Assert.Empty(Histories());
        }

        [Fact]
        public void OneAttachmentIsAttachedAsIs()
        {
            s.includeEmailAttachments = true;
            Mail("Inbox", "a", "ann@example.com", Me, "With file", attachments: "the note");
            Assert.True(Sync());
            Assert.Equal("the note", File.ReadAllText(StoredAttachment()).Trim());
        }

        [Fact]
        public void SeveralAttachmentsAreZipped()
        {
            s.includeEmailAttachments = true;
            Mail("Inbox", "a", "ann@example.com", Me, "With files", attachments: new[] { "one", "two" });
            Assert.True(Sync(new QuavoRaMSGraphTests.EmailFileNamed(new QuavoRaActSDK(s), null, Path.Combine(root, "files.zip"))));
            using (ZipArchive zip = ZipFile.OpenRead(StoredAttachment()))
                Assert.Equal(new[] { "f0.txt", "f1.txt" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void InboxMessagesArePagedThroughWithAPageToken()
        {
            // Three messages with at most two per page force a second request carrying a page
            // token. Their dates are 11:00, 12:00 and 13:00 on 4 Mar 2024.
            server.MaxPageSize = 2;
            s.emailFolders = new[] { "Inbox" };
            for (int i = 1; i <= 3; i++)
                Mail("Inbox", "m" + i, "ann@example.com", Me, "Quote " + i, $"Mon, 04 Mar 2024 1{i}:00:00 +0000");
            string sent = Mail("Sent Items", "s", Me, "bo@example.com", "Order");
            Assert.True(Sync());
            Assert.Equal(3, Histories().Count);
            // Only Inbox is configured, so sent mail is left unlabelled.
            Assert.Equal("", Labels(sent));
        }
    }
}
