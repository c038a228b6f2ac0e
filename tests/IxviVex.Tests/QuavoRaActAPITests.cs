using System;
using System.IO;
using System.Linq;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Xunit;
using File = System.IO.File;

namespace IxviVex.Tests
{
    /// <summary>QuavoRaActAPI as the syncers call it, against the stand-in server's Act! Web API routes.</summary>
    public class QuavoRaActAPITests : IDisposable
    {
        /// <summary>
        /// Contact ids that the recorded histories are expected to link to.
        /// </summary>
        const string Ann = "a0000000-0000-0000-0000-000000000001", Bo = "a0000000-0000-0000-0000-000000000002";
        static readonly string[] Fields = { "E-mail", "Personal E-mail" };
        static readonly DateTime When = new DateTime(2024, 5, 1, 10, 15, 42);
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own database
        /// file and no histories.
        /// </summary>
        readonly string db = SyncFixture.Database();
        readonly StandIn.Server server;

        public QuavoRaActAPITests()
        {
            // Port 0 lets the server take a free port. Unlike the mail sync tests, no mail or
            // outbox folder is passed here, only the Act database.
            server = new StandIn.Server(0, null, null, db);
            server.Start();
        }

        public void Dispose() => server.Stop();

        /// <summary>
        /// Also used by other test classes. The Web API is given the database by name, so the path
        /// and extension are stripped off.
        /// </summary>
        internal static QuavoRaSettings Settings(StandIn.Server server, string password = "secret") => new QuavoRaSettings
        {
            useActWebApi = true, actWebApiUrl = server.Url + "act", actDatabase = Path.GetFileNameWithoutExtension(server.ActDatabase),
            actUsername = "chris", actPassword = password, emailReceivedHistory = "E-mail Received", emailSentHistory = "E-mail Sent",
        };

        /// <summary>
        /// Before anything is recorded there is no "histories" key. The cast then gives null, which
        /// falls back to an empty array.
        /// </summary>
        JArray Histories() => (JArray)JObject.Parse(File.ReadAllText(db))["histories"] ?? new JArray();

        [Fact]
        public void ReceivedMessageIsRecordedOnceAndThenFoundAttached()
        {
            QuavoRaActAPI api = new QuavoRaActAPI(Settings(server));
            Message m = new Message { Subject = "Quote", Body = new ItemBody { Content = "<p>Hello</p>" }, SentDateTime = When.AddMinutes(-3), ReceivedDateTime = When };
            // The address is given in upper case, so contact matching must ignore case.
            api.GetActContacts(new[] { "ANN@example.com" }, Fields, false, null, null, m.Subject);
            api.GetMyUser("chris");
            Assert.Equal(1, api.GetContactMatches());
            // This is false before recording and true after, which is what keeps a second sync
            // from recording the message again.
            Assert.False(api.AlreadyAttached(m, true, false, out _, out _));
            Assert.True(api.RecordHistory(m, null, true));
            Assert.True(api.AlreadyAttached(m, true, false, out object existing, out bool hasAttachment));
            Assert.False(hasAttachment);
            JToken h = Histories().Single();
            Assert.Equal(1, (int)h["typeId"]);
            Assert.Equal("Quote", (string)h["regarding"]);
            Assert.Equal(new[] { Ann }, h["contacts"].Select(x => (string)x));
            // This is the id of user chris, the user chosen by GetMyUser.
            Assert.Equal("10000000-0000-0000-0000-000000000001", (string)h["userId"]);
        }

        [Fact]
        public void SentMessageToTwoContactsLinksBoth()
        {
            QuavoRaActAPI api = new QuavoRaActAPI(Settings(server));
            api.GetActContacts(new[] { "ann@example.com", "bo@home.example" }, Fields, false, null, null, "Quote");
            api.GetMyUser(null);
            // The last argument false marks the message as sent, so the history takes type 2.
            // Passing true gives type 1, received.
            Assert.True(api.RecordHistory(When, "Quote", "Hello", null, false));
            JToken h = Histories().Single();
            Assert.Equal(2, (int)h["typeId"]);
            Assert.Equal(new[] { Ann, Bo }, h["contacts"].Select(x => (string)x).OrderBy(x => x));
        }

        [Fact]
        public void AttachmentArrivesOnTheHistory()
        {
            QuavoRaActAPI api = new QuavoRaActAPI(Settings(server));
            // The API chooses the temp file name. Recording with the default delete removes the
            // file afterwards.
            string file = api.GetEmailFilename();
            File.WriteAllText(file, "Subject: Quote");
            api.GetActContacts(new[] { "ann@example.com" }, Fields, false, null, null, "Quote");
            api.GetMyUser("chris");
            Assert.True(api.RecordHistory(When, "Quote", "Hello", file, true));
            Assert.False(File.Exists(file));
            string stored = (string)Histories().Single()["attachment"];
            // Attachments are stored beside the database, under "<database name>-database
            // files/Attachments", using the name held in the history.
            Assert.Equal("Subject: Quote", File.ReadAllText(Path.Combine(Path.GetDirectoryName(db), "Test-database files", "Attachments", stored)));
            Assert.True(api.AlreadyAttached(When, "Quote", "Hello", true, false, out _, out bool hasAttachment));
            Assert.True(hasAttachment);
        }

        [Fact]
        public void EwsSyncRecordsThroughTheWebApi()
        {
            string root = Path.Combine(Path.GetDirectoryName(db), "mail"), me = "me@mycorp.example";
            foreach (string folder in new[] { "Inbox", "Sent Items" })
                SyncFixture.Mail(Path.Combine(root, me, folder), "m", folder == "Inbox" ? "ann@example.com" : me, folder == "Inbox" ? me : "ann@example.com", folder);
            // This mail comes from an address that matches no contact. It is dated after lastRun,
            // so it is still read and gets the "Not In Act" category.
            SyncFixture.Mail(Path.Combine(root, me, "Inbox"), "n", "nobody@example.com", me, "Stranger", "Mon, 04 Mar 2024 11:00:00 +0000");
            QuavoRaSettings s = Settings(server);
            s.ewsUrl = new Uri(root).AbsoluteUri;
            s.emailFields = new[] { "E-mail" };
            s.emailFolders = new[] { "Inbox", "Sent" };
            s.inActCategory = "In Act";
            s.notInActCategory = "Not In Act";
            UserCredentials user = new UserCredentials { emailAddress = me, emailPassword = "pw", lastRun = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero) };
            // Each run uses a new API object. The second run must find both messages already
            // attached, which leaves exactly two histories.
            Assert.True(new QuavoRa_EWS(new QuavoRaActAPI(s)).SyncEmailAsync(user, false));
            Assert.True(new QuavoRa_EWS(new QuavoRaActAPI(s)).SyncEmailAsync(user, false));
            Assert.Equal(new[] { "1 Inbox", "2 Sent Items" }, Histories().Select(h => h["typeId"] + " " + h["regarding"]).OrderBy(x => x));
            Assert.Equal("In Act", File.ReadAllText(Path.Combine(root, me, "Inbox", "m.eml.categories")).Trim());
            Assert.Equal("Not In Act", File.ReadAllText(Path.Combine(root, me, "Inbox", "n.eml.categories")).Trim());
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            QuavoRaActAPI api = new QuavoRaActAPI(Settings(server, "wrong"));
            // Throws<Exception> passes only for exactly Exception, not for a subclass of it.
            Assert.Throws<Exception>(() => api.GetMyUser("chris"));
        }
    }
}
