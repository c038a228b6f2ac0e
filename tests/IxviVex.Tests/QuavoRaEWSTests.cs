using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>The EWS sync over a mailbox folder (the EWS stand-in's file:// url), into an Act! database file.</summary>
    public class QuavoRaEWSTests
    {
        const string Me = "me@mycorp.example";
        /// <summary>
        /// The mailbox root ends in "mail" inside a unique directory. The ".." paths for the zip
        /// and .eml files therefore land in that directory, outside the mail folders.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "mail");
        readonly string db = SyncFixture.Database();
        readonly QuavoRaSettings s;

        public QuavoRaEWSTests()
        {
            Directory.CreateDirectory(Path.Combine(root, Me));
            s = SyncFixture.Settings(db);
            // Mail from this domain is not recorded and is categorised "Not In Act".
            s.ignoreDomains = new[] { "partner.example" };
            s.ewsUrl = new Uri(root).AbsoluteUri;
            // A page size of 1 puts every message on its own page, so paging is always exercised.
            s.ewsPageSize = 1;
        }

        string Mail(string folder, string name, string from, string to, string subject, string date = SyncFixture.Date, params string[] attachments) =>
            SyncFixture.Mail(Path.Combine(root, Me, folder), name, from, to, subject, date, attachments);

        bool Sync(QuavoRaAct act = null)
        {
            // lastRun is 1 Jan 2024. Mail dated before it is skipped entirely and gets no
            // category.
            UserCredentials user = new UserCredentials { emailAddress = Me, emailPassword = "pw", lastRun = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero) };
            return new QuavoRa_EWS(act ?? new QuavoRaActSDK(s)).SyncEmailAsync(user, false);
        }

        JArray Histories() => (JArray)JObject.Parse(File.ReadAllText(db))["histories"] ?? new JArray();

        string Stored(JToken history) => Path.Combine(Path.GetDirectoryName(db), "Test-database files", "Attachments", (string)history["attachment"]);

        /// <summary>
        /// Categories live in a "&lt;message&gt;.categories" file with one per line, joined here
        /// with commas. With no file the result is "".
        /// </summary>
        static string Categories(string file) => File.Exists(file + ".categories") ? string.Join(",", File.ReadAllLines(file + ".categories")) : "";

        [Fact]
        public void InboxAndSentAreRecordedOnceAndCategorised()
        {
            string received = Mail("Inbox", "r", "Ann <ann@example.com>", Me, "Quote");
            string sent = Mail("Sent Items", "s", Me, "ann@example.com, Bo <bo@example.com>", "Order");
            string ignored = Mail("Inbox", "i", "cy@partner.example", Me, "Partner");
            string unknown = Mail("Inbox", "u", "x@nowhere.example", Me, "Spam");
            string old = Mail("Inbox", "o", "ann@example.com", Me, "Old", "Mon, 04 Dec 2023 10:00:00 +0000");
            s.includeEmailHeaders = true;
            Assert.True(Sync());
            // The second run must record nothing new.
            Assert.True(Sync());
            // Each entry is "typeId regarding contactCount". The sent Order reaches Ann and Bo, so
            // it links 2 contacts.
            Assert.Equal(new[] { "1 Quote 1", "2 Order 2" }, Histories().Select(h => h["typeId"] + " " + h["regarding"] + " " + h["contacts"].Count()).OrderBy(x => x));
            Assert.Equal("In Act", Categories(received));
            Assert.Equal("In Act", Categories(sent));
            Assert.Equal("Not In Act", Categories(ignored));
            Assert.Equal("Not In Act", Categories(unknown));
            Assert.Equal("", Categories(old));
        }

        [Fact]
        public void OneAttachmentIsAttachedAsItIsAndTwoAsAZip()
        {
            s.includeEmailAttachments = true;
            Mail("Inbox", "a", "ann@example.com", Me, "One", attachments: "the note");
            Mail("Inbox", "b", "ann@example.com", Me, "Two", attachments: new[] { "first", "second" });
            // The wrapper gives the zip a name. The two attachments end up inside it as f0.txt and
            // f1.txt.
            Assert.True(Sync(new QuavoRaMSGraphTests.EmailFileNamed(new QuavoRaActSDK(s), null, Path.Combine(root, "..", "files.zip"))));
            Assert.Equal("the note", File.ReadAllText(Stored(Histories().Single(h => (string)h["regarding"] == "One"))));
            using (ZipArchive zip = ZipFile.OpenRead(Stored(Histories().Single(h => (string)h["regarding"] == "Two"))))
                Assert.Equal(new[] { "f0.txt", "f1.txt" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void AttachEmailAsFileAttachesTheEml()
        {
            s.attachEmailAsFile = true;
            string file = Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Assert.True(Sync(new QuavoRaMSGraphTests.EmailFileNamed(new QuavoRaActSDK(s), Path.Combine(root, "..", "mail.eml"))));
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Stored(Histories().Single())));
        }

        [Fact]
        public void SubfoldersAreReadWithProcessSubfolders()
        {
            s.emailFolders = new[] { "Inbox" };
            Mail("Inbox/Clients", "r", "ann@example.com", Me, "Quote");
            // Only Inbox itself is read until processSubfolders is set, so Inbox/Clients yields
            // nothing yet.
            Assert.True(Sync());
            Assert.Empty(Histories());
            s.processSubfolders = true;
            Assert.True(Sync());
            Assert.Single(Histories());
        }

        [Fact]
        public void TestModeRecordsNothing()
        {
            // In test mode nothing is written, neither histories nor categories.
            s.testMode = true;
            string file = Mail("Inbox", "r", "ann@example.com", Me, "Quote");
            Assert.True(Sync());
            Assert.Empty(Histories());
            Assert.Equal("", Categories(file));
        }

        [Fact]
        public void ACustomFolderIsFoundByName()
        {
            // With no standard folders, only the custom folder is read. It is found by its name
            // even though it sits under Projects.
            s.emailFolders = new string[0];
            s.processCustomFolder = "Orders";
            Mail("Projects/Orders", "r", "ann@example.com", Me, "Quote");
            Assert.True(Sync());
            Assert.Equal("Quote", (string)Histories().Single()["regarding"]);
        }
    }
}
