using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EncryptionRoundTripsAndRefusesAWrongKey()
        {
            // The non-ASCII text checks that encoding survives the round trip.
            string secret = Encryption.Encrypt("pässword", "QuavoRa4IxviVex");
            Assert.NotEqual("pässword", secret);
            Assert.Equal("pässword", Encryption.Decrypt(secret, "QuavoRa4IxviVex"));
            Assert.Null(Encryption.Encrypt(null, "QuavoRa4IxviVex"));
            // A wrong key throws instead of returning altered text.
            Assert.Throws<CryptographicException>(() => Encryption.Decrypt(secret, "another key"));
        }
    
        [Fact]
        public void SettingsFileHoldsEncryptedPasswordsAndLoadsPlainOnes()
        {
            // GetTempFileName creates an empty file, which Save overwrites.
            string file = Path.GetTempFileName();
            var settings = new QuavoRaSettings
            {
                actPassword = "act secret",
                masterAccount = new UserCredentials { emailAccount = "master", emailPassword = "master secret" },
                userCredentials = new System.Collections.Generic.List<UserCredentials>
                {
                    new UserCredentials { emailAddress = "ann@example.com", emailPassword = "ann secret", lastRun = new DateTime(2026, 1, 2, 3, 4, 0) }
                }
            };
            settings.Save(file);

            JObject json = JObject.Parse(File.ReadAllText(file));
            Assert.True((bool)json["encryptedPasswords"]);
            // None of the three passwords may appear as plain text.
            Assert.DoesNotContain("secret", File.ReadAllText(file));

            // Load decrypts the passwords because the file is flagged as encrypted.
            QuavoRaSettings loaded = QuavoRaSettings.Load(file);
            Assert.Equal("act secret", loaded.actPassword);
            Assert.Equal("master secret", loaded.masterAccount.emailPassword);
            Assert.Equal("ann@example.com", loaded.userCredentials[0].emailAddress);
            Assert.Equal("ann secret", loaded.userCredentials[0].emailPassword);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 0), loaded.userCredentials[0].lastRun);
        }

        [Fact]
        public void MissingPropertiesKeepTheirDefaults()
        {
            string file = Path.GetTempFileName();
            // The flag is set but no passwords are present, so loading must not need them.
            File.WriteAllText(file, "{ \"actDatabase\": \"db\", \"encryptedPasswords\": true }");
            QuavoRaSettings loaded = QuavoRaSettings.Load(file);
            Assert.Equal("db", loaded.actDatabase);
            Assert.Equal(new[] { "from", "sender", "to", "cc", "bcc", "reply-to" }, loaded.emailFields);
            // With no folders configured, the inbox is not searched.
            Assert.False(loaded.SearchInbox());
            Assert.Null(loaded.SearchCategories());
            loaded.Save(file);
            // A list missing from the file loads as empty rather than null.
            Assert.Empty(QuavoRaSettings.Load(file).userCredentials);
        }

        [Fact]
        public void FolderRulesFollowTheDocumentedNames()
        {
            var s = new QuavoRaSettings { emailFolders = new[] { "Inbox", "Archive" } };
            Assert.True(s.SearchInbox());
            Assert.False(s.SearchSentItems());
            Assert.True(s.SearchArchive());
            s.emailFolders = new[] { "Sent" };
            Assert.True(s.SearchSentItems());
            Assert.False(s.SearchInbox());
        }

        [Fact]
        public void CategoriesAreSearchedOnlyWhenChecked()
        {
            var s = new QuavoRaSettings { inActCategory = "In Act", notInActCategory = "Not In Act" };
            Assert.Null(s.SearchCategories());
            s.checkCategories = true;
            Assert.Equal(new[] { "In Act", "Not In Act" }, s.SearchCategories());
            // With Exchange2010, only the in-Act category is searched.
            s.exchangeVersion = "Exchange2010";
            Assert.Equal(new[] { "In Act" }, s.SearchCategories());
        }
    }
}
