/*
 * Holds the program's settings as one JSON-backed object and moves them between memory and disk.
 * Load reads a JSON file into a new instance. When encryptedPasswords is set, it decrypts in place
 * the Act password, the master account password and each user credential password. Save does the
 * reverse on a fresh copy: it encrypts those passwords, marks the copy as encrypted and writes it
 * as indented JSON, leaving the live instance untouched. The helper methods and computed
 * properties derive folder, category and SQL choices from the other settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace IxviVex
{
    public class QuavoRaSettings
    {
        /// <summary>
        /// Nullable, so a JSON null overrides the 1000 default. Properties absent from the file
        /// keep their initializer values because the deserializer creates the object first and only
        /// sets the properties it finds.
        /// </summary>
        public int? ewsPageSize { get; set; } = 1000;
        public bool? testMode { get; set; }
        public string windowsScheduledTaskName { get; set; }

        /// <summary>
        /// Tells Load whether the password fields in the file need decrypting. Save always writes
        /// it as true, whatever this instance holds.
        /// </summary>
        public bool encryptedPasswords { get; set; }

        public string ewsUrl { get; set; }
        public string exchangeVersion { get; set; }
        /// <summary>
        /// Exact, case-sensitive comparison; null or any other spelling counts as not Exchange
        /// 2010.
        /// </summary>
        public bool exchange2010 => exchangeVersion == "Exchange2010";

        public bool useOAuth { get; set; }
        public bool useGmail { get; set; }

        public bool useActWebApi { get; set; }
        public string actWebApiUrl { get; set; } = "";

        public string actDatabase { get; set; }
        public string actHost { get; set; }
        public string actUsername { get; set; }
        public string actPassword { get; set; }
        public bool plainTextDetails { get; set; } = false;
        public bool subjectOnly { get; set; }
        public string subjectIdentifierStart { get; set; }
        public string subjectIdentifierEnd { get; set; }
        public bool attachEmailAsFile { get; set; }
        public bool includeEmailAttachments { get; set; }

        public string emailSentHistory { get; set; } = "Sent: Today";
        public string emailReceivedHistory { get; set; } = "Received: Today";

        /// <summary>
        /// Recognised values are Inbox, Sent and Archive, as checked by the Search methods
        /// below.
        /// </summary>
        public string[] emailFolders { get; set; } = { "Inbox", "Sent" };
        public string processCustomFolder { get; set; }

        /// <summary>
        /// A null emailFolders array searches no folder at all. Entries must match the names
        /// exactly.
        /// </summary>
        public bool SearchInbox() => emailFolders != null && Array.Exists(emailFolders, x => x == "Inbox");
        public bool SearchSentItems() => emailFolders != null && Array.Exists(emailFolders, x => x == "Sent");
        public bool SearchArchive() => emailFolders != null && Array.Exists(emailFolders, x => x == "Archive");

        public bool processSubfolders { get; set; } = true;
        public bool inboxAsSentItems { get; set; }
        public bool onlyEmailsISent { get; set; }

        public bool checkCategories { get; set; } = true;
        public string inActCategory { get; set; } = "In ACT";
        public string notInActCategory { get; set; } = "Not In ACT";

        public bool attachToActUsers { get; set; }
        public bool attachToActUsersIncoming { get; set; }

        public string[] emailFields { get; set; } = { "subject" };

        public string[] ignoreDomains { get; set; }

        public string supportEmail { get; set; }

        public UserCredentials masterAccount { get; set; }

        public string sqlConnection { get; set; }
        /// <summary>
        /// True for any non-empty connection string, even one of only spaces. Because it is
        /// derived, there is no separate flag to keep in step with sqlConnection.
        /// </summary>
        public bool useSQL => !String.IsNullOrEmpty(sqlConnection);
        public bool? attachmentsViaSQL { get; set; } = false;

        public int? backDateMinutes { get; set; }
        public int? backDateFirstRunDays { get; set; }

        public bool skipNotInActMessages { get; set; }

        public List<UserCredentials> userCredentials { get; set; }

        public bool linkToCompanies { get; set; }

        /// <summary>
        /// Returns at most one category: inActCategory, when the server is not Exchange 2010 and
        /// the name is not blank. With exchangeVersion null and the default "In ACT" the result is
        /// { "In ACT" }; with "Exchange2010" or a blank category it is an empty array.
        /// </summary>
        public string[] SearchCategories()
        {
            var categories = new List<String>();
            if (!exchange2010 && !string.IsNullOrWhiteSpace(inActCategory))
            {
                categories.Add(inActCategory);
            }

            return categories.ToArray();
        }

        /// <summary>
        /// The file must hold a JSON object. Decryption runs only when encryptedPasswords is true,
        /// so a hand-written file with the flag false keeps its passwords as given, while files
        /// written by Save always carry the flag.
        /// </summary>
        public static QuavoRaSettings Load(string jsonFilename)
        {
            //load settings from file
            QuavoRaSettings settings = JsonConvert.DeserializeObject<QuavoRaSettings>(File.ReadAllText(jsonFilename));

            if (settings.encryptedPasswords)
            {
                // Decrypted whenever the flag is set, with no check for a missing or empty value.
                settings.actPassword =
                    Encryption.Decrypt(settings.actPassword, "QuavoRa4IxviVex");
                // masterAccount may be absent from the file, so its password is only decrypted
                // when the object exists.
                if (settings.masterAccount != null)
                    settings.masterAccount.emailPassword = Encryption.Decrypt(settings.masterAccount.emailPassword,
                        "QuavoRa4IxviVex");
                // userCredentials has no default value. A file that has no userCredentials entry
                // leaves it null, with nothing to decrypt.
                foreach (var user in settings.userCredentials ?? new List<UserCredentials>())
                {
                    user.emailPassword = Encryption.Decrypt(user.emailPassword, "QuavoRa4IxviVex");
                }
            }

            return settings;
        }

        /// <summary>
        /// Serializes a new instance rather than this one, so encryption never changes the
        /// passwords held in memory and the object stays usable after saving. A property added to
        /// the class must also be added to this initializer, or it is not written.
        /// </summary>
        public void Save(string jsonFilename)
        {
            //save settings to file
            var globalSettings = new QuavoRaSettings
            {
                testMode = testMode,
                ewsPageSize = ewsPageSize,
                actDatabase = actDatabase,
                actHost = actHost,
                actPassword = Encryption.Encrypt(actPassword, "QuavoRa4IxviVex"),
                actUsername = actUsername,
                useActWebApi = useActWebApi,
                actWebApiUrl = actWebApiUrl,
                attachEmailAsFile = attachEmailAsFile,
                attachToActUsers = attachToActUsers,
                attachToActUsersIncoming = attachToActUsersIncoming,
                backDateMinutes = backDateMinutes,
                checkCategories = checkCategories,
                emailFields = emailFields,
                emailFolders = emailFolders,
                emailReceivedHistory = emailReceivedHistory,
                emailSentHistory = emailSentHistory,
                encryptedPasswords = true,
                useOAuth = useOAuth,
                useGmail = useGmail,
                ewsUrl = ewsUrl,
                exchangeVersion = exchangeVersion,
                ignoreDomains = ignoreDomains,
                inActCategory = inActCategory,
                inboxAsSentItems = inboxAsSentItems,
                includeEmailAttachments = includeEmailAttachments,
                notInActCategory = notInActCategory,
                plainTextDetails = plainTextDetails,
                processSubfolders = processSubfolders,
                sqlConnection = sqlConnection,
                attachmentsViaSQL = attachmentsViaSQL,
                subjectOnly = subjectOnly,
                supportEmail = supportEmail,
                subjectIdentifierStart = subjectIdentifierStart,
                subjectIdentifierEnd = subjectIdentifierEnd,
                backDateFirstRunDays = backDateFirstRunDays,
                skipNotInActMessages = skipNotInActMessages,
                windowsScheduledTaskName = windowsScheduledTaskName,
                onlyEmailsISent = onlyEmailsISent,
                processCustomFolder = processCustomFolder,
                linkToCompanies = linkToCompanies,
                includeEmailHeaders = includeEmailHeaders
            };

            // The saved file always contains a masterAccount object. When none is set it is an
            // empty one, so the next Load sees a non-null masterAccount.
            globalSettings.masterAccount = new UserCredentials();
            if (masterAccount != null)
            {
                globalSettings.masterAccount.emailAccount = masterAccount.emailAccount;
                globalSettings.masterAccount.useDefaultCredendials = masterAccount.useDefaultCredendials;
                globalSettings.masterAccount.accessToken = masterAccount.accessToken;
                // Only the password is encrypted; the account name, default-credentials flag and
                // access token are written as they are.
                var password = Encryption.Encrypt(masterAccount.emailPassword, "QuavoRa4IxviVex");
                globalSettings.masterAccount.emailPassword = password;
            }

            var credentials = new List<UserCredentials>();
            // Each credential is copied field by field, so a UserCredentials member not listed
            // here is not saved. A null list is written as an empty one.
            foreach (var userCredential in this.userCredentials ?? new List<UserCredentials>())
            {
                // As with the master account, only emailPassword is encrypted here; tokens and
                // dates are copied unchanged.
                credentials.Add(new UserCredentials
                {
                    actUsername = userCredential.actUsername,
                    emailAccount = userCredential.emailAccount,
                    emailAddress = userCredential.emailAddress,
                    emailPassword = Encryption.Encrypt(userCredential.emailPassword, "QuavoRa4IxviVex"),
                    lastRun = userCredential.lastRun,
                    accessToken = userCredential.accessToken,
                    lastStartDate = userCredential.lastStartDate,
                    useDefaultCredendials = userCredential.useDefaultCredendials,
                    registrationToken = userCredential.registrationToken
                });
            }

            globalSettings.userCredentials = credentials;

            // The serializer also writes the read-only properties exchange2010 and useSQL. Load
            // skips them again because they have no setter.
            var data = JsonConvert.SerializeObject(globalSettings, Formatting.Indented);

            // Replaces any existing file at the path in full rather than merging with it.
            File.WriteAllText(jsonFilename, data);
        }

        /// <summary>
        /// Declared after the methods, but Save copies it and it is serialized like the other
        /// settings.
        /// </summary>
        public bool includeEmailHeaders { get; set; }
    }
}
