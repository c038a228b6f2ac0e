extern alias Settings;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using AppSettings = Settings::IxviVex.QuavoRaSettings;
using AppUser = Settings::IxviVex.UserCredentials;

namespace IxviVex.Settings.Tests
{
    /// <summary>
    /// The aliased types are the settings app's and the unaliased ones are the importer's. Each
    /// test writes with one and reads with the other, so both must keep one file format.
    /// </summary>
    public class SettingsFileTests
    {
        [Fact]
        public void TheImporterReadsWhatTheSettingsAppWrites()
        {
            string file = Path.GetTempFileName();
            new AppSettings
            {
                actPassword = "act secret",
                emailFolders = new[] { "Inbox", "Sent", "Archive", "Projects" },
                masterAccount = new AppUser { emailAccount = "master@example.com", emailPassword = "master secret", accessToken = "master token" },
                userCredentials = new List<AppUser> { new AppUser { emailAddress = "ann@example.com", emailPassword = "ann secret" } }
            }.Save(file);

            QuavoRaSettings read = QuavoRaSettings.Load(file);
            Assert.Equal("act secret", read.actPassword);
            Assert.Equal("master secret", read.masterAccount.emailPassword);
            Assert.Equal("master token", read.masterAccount.accessToken);
            Assert.Equal("ann secret", read.userCredentials[0].emailPassword);
            // The folder names Inbox, Sent and Archive switch on the three searches, and "Sent"
            // counts as sent items. A custom folder keeps its position in the list.
            Assert.True(read.SearchInbox() && read.SearchSentItems() && read.SearchArchive());
            Assert.Equal("Projects", read.emailFolders[3]);
        }

        [Fact]
        public void TheSettingsAppsDefaultFoldersAreTheImportersInboxAndSent()
        {
            string file = Path.GetTempFileName();
            // With emailFolders left unset, the app's saved default must mean inbox and sent items
            // but not archive.
            new AppSettings { userCredentials = new List<AppUser>() }.Save(file);

            QuavoRaSettings read = QuavoRaSettings.Load(file);
            Assert.True(read.SearchInbox() && read.SearchSentItems());
            Assert.False(read.SearchArchive());
        }

        [Fact]
        public void AFileWithEncryptedPasswordsAndNoMailboxesOpens()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "{ \"encryptedPasswords\": true, \"actDatabase\": \"Demo.pad\" }");

            // A file with no userCredentials key still loads. The list stays null rather than
            // empty, so callers must check for null.
            AppSettings read = AppSettings.Load(file);
            Assert.Equal("Demo.pad", read.actDatabase);
            Assert.Null(read.userCredentials);
        }

        [Fact]
        public void TheImportersSaveKeepsTheMasterAccountsAccessToken()
        {
            string file = Path.GetTempFileName();
            // This is the reverse direction: a save by the importer must not drop the master
            // account's access token.
            new QuavoRaSettings
            {
                masterAccount = new UserCredentials { emailAccount = "master@example.com", accessToken = "master token" },
                userCredentials = new List<UserCredentials>()
            }.Save(file);

            Assert.Equal("master token", AppSettings.Load(file).masterAccount.accessToken);
        }
    }
}
