using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Xunit;
using File = System.IO.File;

// Logging is static: tests that read it must not run beside others that restart it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxviVex.Tests
{
    /// <summary>
    /// QuavoRaActSDK works against a JSON database file that each test instance writes for itself.
    /// </summary>
    public class QuavoRaActSDKTests
    {
        const string Ann = "a0000000-0000-0000-0000-000000000001", Bo = "a0000000-0000-0000-0000-000000000002", Acme = "c0000000-0000-0000-0000-000000000001";
        /// <summary>
        /// Ann belongs to Acme. Bo has only a Personal E-mail, so Bo matches only when that field
        /// is listed. Contact ...09 is user chris's own contact record.
        /// </summary>
        readonly string db = ActLibraryTests.WriteDatabase(@"{
  ""users"": [ { ""id"": ""10000000-0000-0000-0000-000000000001"", ""logon"": ""chris"", ""password"": ""secret"", ""displayName"": ""Chris Admin"", ""role"": ""Administrator"", ""contactId"": ""a0000000-0000-0000-0000-000000000009"" },
    { ""id"": ""10000000-0000-0000-0000-000000000002"", ""logon"": ""dana"", ""displayName"": ""Dana Sales"" } ],
  ""historyTypes"": [ { ""id"": 1, ""name"": ""E-mail Received"" }, { ""id"": 2, ""name"": ""E-mail Sent"" } ],
  ""contacts"": [
    { ""id"": """ + Ann + @""", ""companyId"": """ + Acme + @""", ""fields"": { ""Contact"": ""Ann Lee"", ""E-mail"": ""ann@example.com"", ""Customer Ref"": ""#C-17"" } },
    { ""id"": """ + Bo + @""", ""fields"": { ""Contact"": ""Bo Kim"", ""Personal E-mail"": ""bo@home.example"" } },
    { ""id"": ""a0000000-0000-0000-0000-000000000009"", ""fields"": { ""Contact"": ""Chris Admin"", ""E-mail"": ""chris@mycorp.example"" } } ],
  ""companies"": [ { ""id"": """ + Acme + @""", ""fields"": { ""Company"": ""Acme"", ""E-mail"": ""info@acme.example"" } } ]
}");
        static readonly string[] Fields = { "E-mail", "Personal E-mail" };
        static readonly DateTime When = new DateTime(2024, 5, 1, 10, 15, 42);

        QuavoRaActSDK Sdk(Action<QuavoRaSettings> change = null)
        {
            // The SDK takes the full database path, whereas the Web API takes only the name.
            QuavoRaSettings s = new QuavoRaSettings { actDatabase = db, actUsername = "chris", actPassword = "secret", emailReceivedHistory = "E-mail Received", emailSentHistory = "E-mail Sent" };
            change?.Invoke(s);
            return new QuavoRaActSDK(s);
        }

        JArray Histories() => (JArray)JObject.Parse(File.ReadAllText(db))["histories"] ?? new JArray();

        static Message Mail(string from) => new Message
        {
            Subject = "Quote", Body = new ItemBody { Content = "<p>Hello</p>" }, SentDateTime = When.AddMinutes(-3), ReceivedDateTime = When,
            From = new Recipient { EmailAddress = new EmailAddress { Address = from } },
        };

        [Fact]
        public void ReceivedMessageIsRecordedOnceAndThenFoundAttached()
        {
            QuavoRaActSDK sdk = Sdk();
            Message m = Mail("ANN@example.com");
            sdk.GetActContacts(new[] { "ANN@example.com" }, Fields, false, null, null, m.Subject);
            // The logon is chris but the history must carry dana's id, the user named here.
            sdk.GetMyUser("dana");
            Assert.Equal(1, sdk.GetContactMatches());
            Assert.False(sdk.AlreadyAttached(m, true, false, out _, out _));
            Assert.True(sdk.RecordHistory(m, null, true));
            Assert.True(sdk.AlreadyAttached(m, true, false, out object existing, out bool hasAttachment));
            Assert.False(hasAttachment);
            JToken h = Histories().Single();
            Assert.Equal(1, (int)h["typeId"]);
            Assert.Equal("Quote", (string)h["regarding"]);
            Assert.Equal(new[] { Ann }, h["contacts"].Select(x => (string)x));
            Assert.Equal("10000000-0000-0000-0000-000000000002", (string)h["userId"]);
        }

        [Fact]
        public void AlreadyAttachedNeedsTheSameMinuteRegardingAndDetails()
        {
            QuavoRaActSDK sdk = Sdk();
            sdk.GetActContacts(new[] { "ann@example.com" }, Fields, false, null, null, "Quote");
            sdk.GetMyUser("chris");
            // There are two histories in the same minute with the same regarding. The lookup must
            // therefore compare details, not just take the first history in that minute.
            Assert.True(sdk.RecordHistory(When, "Quote", "Other", null, true));
            Assert.True(sdk.RecordHistory(When, "Quote", "Hello", null, true));
            // The HTML body "<p>Hello</p>" matches the stored "Hello", so markup is ignored in the
            // comparison.
            Assert.True(sdk.AlreadyAttached(When, "Quote", "<p>Hello</p>", true, false, out _, out _));
            // When is 10:15:42, so one minute later is 10:16:42. That falls in another minute and
            // is not a match.
            Assert.False(sdk.AlreadyAttached(When.AddMinutes(1), "Quote", "Hello", true, false, out _, out _));
            Assert.False(sdk.AlreadyAttached(When, "Order", "Hello", true, false, out _, out _));
            Assert.False(sdk.AlreadyAttached(When, "Quote", "Bye", true, false, out _, out _));
        }

        [Fact]
        public void SubjectOnlyMessageIsFoundOnTheSecondCall()
        {
            // With subjectOnly the details are stored empty. The lookup must then find the history
            // without comparing the body.
            QuavoRaActSDK sdk = Sdk(s => s.subjectOnly = true);
            Message m = Mail("ann@example.com");
            sdk.GetActContacts(new[] { "ann@example.com" }, Fields, false, null, null, m.Subject);
            sdk.GetMyUser("chris");
            Assert.True(sdk.RecordHistory(m, null, true));
            Assert.Equal("", (string)Histories().Single()["details"]);
            Assert.True(sdk.AlreadyAttached(m, true, false, out _, out _));
        }

        [Fact]
        public void SubjectIdentifierWithItsMarkerFindsTheContact()
        {
            QuavoRaActSDK sdk = Sdk(s => s.subjectIdentifierStart = "#");
            // The address matches nobody, so only the subject can find Ann. With "#" as the start
            // marker and no end marker, "Quote #C-17" gives "#C-17", marker included, which equals
            // Ann's Customer Ref.
            sdk.GetActContacts(new[] { "nobody@example.com" }, new[] { "Customer Ref" }, false, "#", null, "Quote #C-17");
            Assert.Equal(1, sdk.GetContactMatches());
        }

        [Fact]
        public void SentMessageToTwoContactsLinksBoth()
        {
            QuavoRaActSDK sdk = Sdk();
            sdk.GetActContacts(new[] { "ann@example.com", "bo@home.example" }, Fields, false, null, null, "Quote");
            sdk.GetMyUser(null);
            Assert.Equal(2, sdk.GetContactMatches());
            Assert.True(sdk.RecordHistory(When, "Quote", "Hello", null, false));
            JToken h = Histories().Single();
            Assert.Equal(2, (int)h["typeId"]);
            Assert.Equal(new[] { Ann, Bo }, h["contacts"].Select(x => (string)x).OrderBy(x => x));
        }

        [Fact]
        public void NoMatchGivesZero()
        {
            QuavoRaActSDK sdk = Sdk();
            // Including user records still finds nothing for an unknown address.
            sdk.GetActContacts(new[] { "nobody@example.com" }, Fields, true, null, null, "Quote");
            Assert.Equal(0, sdk.GetContactMatches());
        }

        [Fact]
        public void UserRecordsAreLeftOutUnlessIncluded()
        {
            QuavoRaActSDK sdk = Sdk();
            sdk.GetActContacts(new[] { "chris@mycorp.example" }, Fields, false, null, null, "Quote");
            Assert.Equal(0, sdk.GetContactMatches());
            sdk.GetActContacts(new[] { "chris@mycorp.example" }, Fields, true, null, null, "Quote");
            Assert.Equal(1, sdk.GetContactMatches());
        }

        [Fact]
        public void LinkToCompaniesRecordsOnTheCompany()
        {
            QuavoRaActSDK sdk = Sdk(s => s.linkToCompanies = true);
            sdk.GetActCompanies(new[] { "info@acme.example" }, new[] { "E-mail" }, false, null, null, "Quote");
            sdk.GetMyUser("chris");
            Assert.Equal(1, sdk.GetCompanyMatches());
            // The two same-minute histories here check that the lookup on companies also compares
            // details.
            Assert.True(sdk.RecordHistory(When, "Quote", "Other", null, true));
            Assert.True(sdk.RecordHistory(When, "Quote", "Hello", null, true));
            Assert.All(Histories(), h => Assert.Equal(new[] { Acme }, h["companies"].Select(x => (string)x)));
            Assert.True(sdk.AlreadyAttached(When, "Quote", "Hello", true, true, out _, out _));
        }

        [Fact]
        public void AttachmentIsAttachedAndItsTempFileDeletedOnRequest()
        {
            QuavoRaActSDK sdk = Sdk();
            string file = Path.Combine(Path.GetDirectoryName(db), "mail.eml");
            File.WriteAllText(file, "Subject: Quote");
            sdk.GetActContacts(new[] { "ann@example.com" }, Fields, false, null, null, "Quote");
            sdk.GetMyUser("chris");
            Assert.True(sdk.RecordHistory(When, "Quote", "Hello", file, true));
            Assert.False(File.Exists(file));
            string stored = (string)Histories().Single()["attachment"];
            Assert.Equal("Subject: Quote", File.ReadAllText(Path.Combine(Path.GetDirectoryName(db), "Test-database files", "Attachments", stored)));
            Assert.True(sdk.AlreadyAttached(When, "Quote", "Hello", true, false, out _, out bool hasAttachment));
            Assert.True(hasAttachment);
            File.WriteAllText(file, "Subject: Order");
            // Passing false for delete keeps the file after it is attached.
            Assert.True(sdk.RecordHistory(When, "Order", "Hello", file, true, false));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void MissingHistoryTypeFailsTheConnectionWithItsName()
        {
            // A fresh buffer means only this test's log output is searched. This relies on tests
            // not running in parallel.
            Logging.CurrentLog = new StringBuilder();
            QuavoRaActSDK sdk = Sdk(s => s.emailReceivedHistory = "No Such Type");
            // ThrowsAny accepts any exception type, including subclasses.
            Assert.ThrowsAny<Exception>(() => sdk.OpenActDatabase());
            Assert.Contains("No Such Type", Logging.CurrentLog.ToString());
        }
    }
}
