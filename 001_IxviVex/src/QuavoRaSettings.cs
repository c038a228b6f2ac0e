using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel.Design;
using System.Xml;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace IxviVex
{
    public class QuavoRaSettings
    {
        /// <summary>
        /// Page size to use when searching Exchange Web Services for email. 0 (the default) represents no paging.
        /// </summary>
        public int? ewsPageSize { get; set; }
        public bool? testMode { get; set; }
        /// <summary>
        /// Task Scheduler task to export when creating or exporting tasks
        /// </summary>
        public string windowsScheduledTaskName { get; set; }
        /// <summary>
        /// Is userCredentials encrypted?
        /// </summary>
        public bool encryptedPasswords { get; set; }
        /// <summary>
        /// Full EWS URL i.e. https://outlook.example.com or https://owa.example.com/ews/exchange.asmx
        /// </summary>
        public string ewsUrl { get; set; }
        /// <summary>
        /// version of Exchange Web Services server
        /// </summary>
        public string exchangeVersion { get; set; }
        /// <summary>
        /// Whether we're using Exchange 2010 or not
        /// </summary>
        public bool exchange2010 { get { return exchangeVersion == "Exchange2010"; } }
        /// <summary>
        /// Whether to use OAuth for authentication
        /// </summary>
        public bool useOAuth { get; set; }
        /// <summary>
        /// whether we're using Gmail and OAuth 2.0
        /// </summary>
        public bool useGmail { get; set; }

        public bool useActWebApi { get; set; }
        public string actWebApiUrl { get; set; }
        /// <summary>
        /// database name
        /// </summary>
        public string actDatabase { get; set; }
        /// <summary>
        /// Act! server hostname. Only needed if using Act! Web API.
        /// </summary>
        public string actHost { get; set; }
        /// <summary>
        /// act username
        /// </summary>
        public string actUsername { get; set; }
        /// <summary>
        /// Act! password.
        /// </summary>
        public string actPassword { get; set; }
        /// <summary>
        /// If true, HTML email content will be stripped out and converted to plain text.
        /// </summary>
        public bool plainTextDetails { get; set; }
        /// <summary>
        /// If true, the history items will only include the email subject and not the body. HTML and plain text details option is ignored if true.
        /// </summary>
        public bool subjectOnly { get; set; }
        /// <summary>
        /// For sent emails, optional string to mark where to start identifying the short text for a history item
        /// </summary>
        public string subjectIdentifierStart { get; set; }
        public string subjectIdentifierEnd { get; set; }

        public bool attachEmailAsFile { get; set; }

        public bool includeEmailAttachments { get; set; }

        public string emailSentHistory { get; set; }
        public string emailReceivedHistory { get; set; }
        /// <summary>
        /// The email folders to search.
        /// Valid values are Inbox, Sent or Archive.
        /// </summary>
        public string[] emailFolders { get; set; }
        public string processCustomFolder { get; set; }
        /// <summary>
        /// The folder names are matched exactly and case-sensitively. A null or missing
        /// emailFolders list means no folder is searched.
        /// </summary>
        public bool SearchInbox()
        {
            return emailFolders != null && emailFolders.Contains("Inbox");
        }
        public bool SearchSentItems()
        {
            return emailFolders != null && emailFolders.Contains("Sent");
        }
        public bool SearchArchive()
        {
            return emailFolders != null && emailFolders.Contains("Archive");
        }
        public bool processSubfolders { get; set; }
        /// <summary>
        /// If true, inbox will be treated as sent items, so inbound messages will be attached with Sent history type
        /// </summary>
        public bool inboxAsSentItems { get; set; }
        /// <summary>
        /// If true, only messages sent from the user's email address will be processed
        /// </summary>
        public bool onlyEmailsISent { get; set; }
        /// <summary>
        /// Whether to check an Exchange category for history or not
        /// </summary>
        public bool checkCategories { get; set; }
        /// <summary>
        /// Email category to check. Will not process items with this category.
        /// </summary>
        public string inActCategory { get; set; }
        /// <summary>
        /// Email category to assign to messages that are not matched to an Act! record
        /// </summary>
        public string notInActCategory { get; set; }
        /// <summary>
        /// Whether to attach email to an Act! user record or not.
        /// </summary>
        public bool attachToActUsers { get; set; }
        public bool attachToActUsersIncoming { get; set; }
        /// <summary>
        /// Fields to search for email addresses, in priority order.
        /// </summary>
        public string[] emailFields { get; set; } = new string[] {"from", "sender", "to", "cc", "bcc", "reply-to"};
        public string[] ignoreDomains { get; set; }
        /// <summary>
        /// Returns null when checkCategories is off. Otherwise it returns the non-empty category
        /// names, which may be an empty array. On Exchange 2010 only inActCategory is included.
        /// </summary>
        public string[] SearchCategories()
        {
            List<string> c;
            if (checkCategories)
            {
                c = new List<string>();
                if (!string.IsNullOrEmpty(inActCategory))
                    c.Add(inActCategory);
                if (!exchange2010) // not used with what categories detection is available with Exchange 2010 Web Services
                {
                    if (!string.IsNullOrEmpty(notInActCategory))
                        c.Add(notInActCategory);
                }
            }
            else
                c = null;
            return c != null ? c.ToArray() : null;
        }
        /// <summary>
        /// escalate email support
        /// </summary>
        public string supportEmail { get; set; }
        /// <summary>
        /// credentials so we can log into email as other accounts. Probably won't work with Exchange because of X-AnchorMailbox.
        /// </summary>
        public List<UserCredentials> userCredentials { get; set; }
        public UserCredentials masterAccount { get; set; }
        public string sqlConnection { get; set; }
        /// <summary>
        /// Any non-empty connection string turns SQL use on. No separate flag is stored.
        /// </summary>
        public bool useSQL { get { return !string.IsNullOrEmpty(sqlConnection); } }
        public bool? attachmentsViaSQL { get; set; }
        /// <summary>
        /// number of minutes to backdate searching. If unspecified, defaults to a few days.
        /// </summary>
        public int? backDateMinutes { get; set; }
        public int? backDateFirstRunDays { get; set; }
        public bool skipNotInActMessages { get; set; }
        public bool linkToCompanies { get; set; }
        public bool includeEmailHeaders { get; set; }

        /// <summary>
        /// Reads the whole file and deserializes it. A missing property keeps its default: false,
        /// null, or for emailFields the built-in priority list. When encryptedPasswords is true,
        /// the passwords are decrypted in place, so the returned object holds plain-text passwords.
        /// </summary>
        public static QuavoRaSettings Load(string jsonFilename)
        {
            QuavoRaSettings settings;
            settings = JsonConvert.DeserializeObject<QuavoRaSettings>(File.ReadAllText(jsonFilename));
            if (settings.encryptedPasswords)
            {
                settings.actPassword = Encryption.Decrypt(settings.actPassword, "QuavoRa4IxviVex");
                if (settings.masterAccount != null && settings.masterAccount.emailPassword != null)
                    settings.masterAccount.emailPassword = Encryption.Decrypt(settings.masterAccount.emailPassword, "QuavoRa4IxviVex");
                // A file without a userCredentials array leaves it null, with nothing to decrypt.
                foreach (UserCredentials c in settings.userCredentials ?? new List<UserCredentials>())
                    c.emailPassword = Encryption.Decrypt(c.emailPassword, "QuavoRa4IxviVex");
            }
            return settings;
        }
        /// <summary>
        /// Writes a copy rather than this instance, so the passwords held in memory stay plain text
        /// while the file gets encrypted ones. A property added to the class is written only if it
        /// is also listed in the initializer below. exchange2010 and useSQL are derived and are
        /// never stored.
        /// </summary>
        public void Save(string jsonFilename)
        {
            string j;
            // encryptedPasswords is always written as true because every password below is
            // encrypted. Load depends on that flag to decrypt them again on the next run.
            QuavoRaSettings s = new QuavoRaSettings()
            {
                testMode = this.testMode,
                ewsPageSize = this.ewsPageSize,
                actDatabase = this.actDatabase,
                actHost = this.actHost,
                actPassword = Encryption.Encrypt(this.actPassword, "QuavoRa4IxviVex"),
                actUsername = this.actUsername,
                useActWebApi = this.useActWebApi,
                actWebApiUrl = this.actWebApiUrl,
                attachEmailAsFile = this.attachEmailAsFile,
                attachToActUsers = this.attachToActUsers,
                attachToActUsersIncoming = this.attachToActUsersIncoming,
                backDateMinutes = this.backDateMinutes,
                checkCategories = this.checkCategories,
                emailFields = this.emailFields,
                emailFolders = this.emailFolders,
                emailReceivedHistory = this.emailReceivedHistory,
                emailSentHistory = this.emailSentHistory,
                encryptedPasswords = true, // just force it for safety
                useOAuth = this.useOAuth,
                useGmail = this.useGmail,
                ewsUrl = this.ewsUrl,
                exchangeVersion = this.exchangeVersion,
                ignoreDomains = this.ignoreDomains,
                inActCategory = this.inActCategory,
                inboxAsSentItems = this.inboxAsSentItems,
                includeEmailAttachments = this.includeEmailAttachments,
                notInActCategory = this.notInActCategory,
                plainTextDetails = this.plainTextDetails,
                processSubfolders = this.processSubfolders,
                sqlConnection = this.sqlConnection,
                attachmentsViaSQL = this.attachmentsViaSQL,
                subjectOnly = this.subjectOnly,
                supportEmail = this.supportEmail,
                subjectIdentifierStart = this.subjectIdentifierStart,
                subjectIdentifierEnd = this.subjectIdentifierEnd,
                backDateFirstRunDays = this.backDateFirstRunDays,
                skipNotInActMessages = this.skipNotInActMessages,
                windowsScheduledTaskName = this.windowsScheduledTaskName,
                onlyEmailsISent = this.onlyEmailsISent,
                processCustomFolder = this.processCustomFolder,
                linkToCompanies = this.linkToCompanies,
                includeEmailHeaders = this.includeEmailHeaders,
                }; // don't copy userCredentials as we'll set encrypted versions next
            // The copy always gets a masterAccount object, so a file saved without one is written
            // back with an empty masterAccount. With an empty account, emailPassword stays null,
            // and Load skips decrypting it.
            s.masterAccount = new UserCredentials();
            if (masterAccount != null)
            {
                s.masterAccount.emailAccount = this.masterAccount.emailAccount;
                s.masterAccount.useDefaultCredendials = masterAccount.useDefaultCredendials;
                s.masterAccount.accessToken = masterAccount.accessToken;
                // The same key string is used here and in Load. Changing it on either side alone
                // makes the stored passwords fail to decrypt.
                string p = Encryption.Encrypt(masterAccount.emailPassword, "QuavoRa4IxviVex");
                s.masterAccount.emailPassword = p;
            }
            s.userCredentials = new List<UserCredentials>();
            // Each credential is rebuilt field by field, so only the fields listed in the
            // initializer are written and the password is encrypted. A null list is written as an empty one.
            foreach (UserCredentials c in this.userCredentials ?? new List<UserCredentials>())
            {
                s.userCredentials.Add(new UserCredentials()
                {
                    actUsername = c.actUsername,
                    emailAccount = c.emailAccount,
                    emailAddress = c.emailAddress,
                    emailPassword = Encryption.Encrypt(c.emailPassword, "QuavoRa4IxviVex"),
                    lastRun = c.lastRun,
                    accessToken = c.accessToken,
                    lastStartDate = c.lastStartDate,
                    useDefaultCredendials = c.useDefaultCredendials,
                    registrationToken = c.registrationToken
                }
                );
            }
            // Indented output keeps the file editable by hand. The whole file is replaced in one
            // write.
            j = JsonConvert.SerializeObject(s, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(jsonFilename, j);
        }
    }
}
