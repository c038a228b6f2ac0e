using System.IO;
using System.Linq;

namespace IxviVex.Tests
{
    /// <summary>Setup the sync tests share: an Act! database, the settings over it and .eml files in a mailbox folder.</summary>
    static class SyncFixture
    {
        internal const string Date = "Mon, 04 Mar 2024 10:00:00 +0000";

        /// <summary>User chris, the two e-mail history types, contacts Ann Lee, Bo Kim and Cy Pal.</summary>
        internal static string Database() => ActLibraryTests.WriteDatabase(@"{
  ""users"": [ { ""id"": ""10000000-0000-0000-0000-000000000001"", ""logon"": ""chris"", ""password"": ""secret"", ""displayName"": ""Chris"" } ],
  ""historyTypes"": [ { ""id"": 1, ""name"": ""E-mail Received"" }, { ""id"": 2, ""name"": ""E-mail Sent"" } ],
  ""contacts"": [ { ""id"": ""a0000000-0000-0000-0000-000000000001"", ""fields"": { ""Contact"": ""Ann Lee"", ""E-mail"": ""ann@example.com"" } },
                  { ""id"": ""a0000000-0000-0000-0000-000000000002"", ""fields"": { ""Contact"": ""Bo Kim"", ""E-mail"": ""bo@example.com"", ""Personal E-mail"": ""bo@home.example"" } },
                  { ""id"": ""a0000000-0000-0000-0000-000000000003"", ""fields"": { ""Contact"": ""Cy Pal"", ""E-mail"": ""cy@partner.example"" } } ]
}");

        internal static QuavoRaSettings Settings(string db) => new QuavoRaSettings
        {
            actDatabase = db, actUsername = "chris", actPassword = "secret", emailReceivedHistory = "E-mail Received",
            emailSentHistory = "E-mail Sent", emailFields = new[] { "E-mail" }, emailFolders = new[] { "Inbox", "Sent" },
            inActCategory = "In Act", notInActCategory = "Not In Act",
        };

        /// <summary>Writes folder/name.eml with a "Hello" text part and the attachments as f0.txt, f1.txt, ...</summary>
        internal static string Mail(string folder, string name, string from, string to, string subject, string date = Date, params string[] attachments)
        {
            string file = Path.Combine(folder, name + ".eml");
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, $"From: {from}\r\nTo: {to}\r\nSubject: {subject}\r\nDate: {date}\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nHello\r\n" +
                string.Concat(attachments.Select((a, i) => $"--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"f{i}.txt\"\r\n\r\n{a}\r\n")) + "--b--\r\n");
            return file;
        }
    }
}
