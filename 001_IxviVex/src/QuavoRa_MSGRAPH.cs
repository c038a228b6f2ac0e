/*
 * Syncs one mailbox at a time from Microsoft Graph into Act. SyncEmailAsync picks a Graph client
 * from the user's own token, a cached account, or a master account. It then either processes one
 * configured custom folder or walks the root mail folders, handing each chosen folder to
 * ProcessMailBox. ProcessMailBox pages through messages, passing the user's last run time, and
 * recurses into subfolders. Each message goes to ProcessEmail, which gathers sender or recipient
 * addresses, drops ignored ones, matches Act contacts or companies, saves the message or its
 * attachments, and records history. The outcome is written back as an Outlook category, and later
 * methods rely on the user and client fields set at the start of SyncEmailAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace IxviVex
{
    class QuavoRa_MSGRAPH
    {
        #region declarations

        /// <summary>
        /// Act library passed to the constructor; it supplies the settings, holds the current Act
        /// user in myUser, and does all record matching and history writing.
        /// </summary>
        public QuavoRaAct act { get; set; }
        /// <summary>
        /// Lowercased display names checked in SyncEmailAsync, alongside the well-known folder Id,
        /// to treat a root folder as sent items.
        /// </summary>
        private List<string> sentItemFolderNames;
        private QuavoRaSettings s;
        /// <summary>
        /// True only when the constructor's master-account authentication succeeded; it also makes
        /// SyncEmailAsync skip category creation, even for a user who logged in with their own
        /// token.
        /// </summary>
        private bool usingMasterAccount = false;
        /// <summary>
        /// Mailbox being synced; set at the start of SyncEmailAsync and read by ProcessMailBox for
        /// lastRun and actUsername.
        /// </summary>
        UserCredentials user = null;

        /// <summary>
        /// Client used by every Graph call; per mailbox it is either a fresh instance or the shared
        /// master-account instance.
        /// </summary>
        private GraphAPI apiMSGraph;
        private GraphAPI apiMSGraph_MasterAccount = null;
        #endregion

        public QuavoRa_MSGRAPH(QuavoRaAct actLibrary)
        {
            act = actLibrary;
            s = act.s;
            sentItemFolderNames = new List<string>();

            // A master account with a stored token reads the mailboxes whose users have none of their own.
            if (s.masterAccount != null && !string.IsNullOrWhiteSpace(s.masterAccount.accessToken))
            {
                apiMSGraph_MasterAccount = new GraphAPI();
                // Blocks on the async call with .Result, since a constructor can't await; a false
                // result leaves usingMasterAccount false, so the master account is never used.
                usingMasterAccount = AuthenticateMasterAccount().Result;
            }
        }

        // email sync 
        public async Task<bool> SyncEmailAsync(UserCredentials userMailbox, bool reprocessMessages)
        {
            // Kept in a field because ProcessMailBox reads it instead of taking it as a parameter.
            user = userMailbox;
            // Clearing myUser makes ProcessMailBox look up this mailbox's Act user again on its
            // first processable message.
            act.myUser = null;

            if (apiMSGraph == null)
                apiMSGraph = new GraphAPI();

            // A cached account for this address counts as usable credentials even when no token is
            // stored, so it takes the own-login branch below.
            Microsoft.Identity.Client.IAccount account = await apiMSGraph.GetAccount(user.emailUser);
            if (!string.IsNullOrWhiteSpace(user.accessToken) || account != null)
            {
                // A new instance replaces the one used for the lookup, so a previous mailbox's
                // client, possibly the master-account one, is not reused.
                apiMSGraph = new GraphAPI();
                if (!await apiMSGraph.Authenticate(user.emailUser, user.accessToken, false))
                {
                    Logging.WriteLine($"Invalid authentication for {user.emailUser}.");
                    return false;
                }
                // Left null for a user's own login; only the master-account branch below sets it
                // to the target mailbox address.
                apiMSGraph.accountName = null;
                Logging.WriteLine($"Authenticated {user.emailUser}.");
            }
            else if (usingMasterAccount)
            {
                // All mailboxes without their own credentials share this one instance, and
                // accountName is overwritten for each of them.
                apiMSGraph = apiMSGraph_MasterAccount;
                apiMSGraph.accountName = user.emailUser;
                Logging.WriteLine($"Using master account for {user.emailUser}.");
            }
            else
            {
                Logging.WriteLine($"No access token for {user.emailUser}.");
                return false;
            }

            // Categories are created only when no master account is active; with a working master
            // account this step is skipped for every mailbox.
            if (!usingMasterAccount)
            {

                bool categoryCreationFailed = false;
                // add the system category if necessary
                if (!string.IsNullOrWhiteSpace(s.inActCategory))
                {
                    // preset7 and preset4 are Graph category colour presets. Both categories are
                    // attempted even if the first fails, and either failure ends this mailbox's
                    // sync.
                    if (!await apiMSGraph.Add_OutlookCategory(s.inActCategory, "preset7"))
                    {
                        categoryCreationFailed = true;
                    }
                }

                if (!string.IsNullOrWhiteSpace(s.notInActCategory))
                {
                    if (!await apiMSGraph.Add_OutlookCategory(s.notInActCategory, "preset4"))
                    {
                        categoryCreationFailed = true;
                    }
                }

                if (categoryCreationFailed)
                {
                    Logging.WriteLine("Failed to add actat categories.");
                    if (!usingMasterAccount)
                        return false;
                }

            }

            try
            {
                List<string> sentItemsAliases = new List<string>();
                sentItemsAliases.Add("Sent");
                sentItemsAliases.Add("Sent Items");
                sentItemsAliases.Add("SentItems");
                sentItemsAliases.Add("Sent messages");
                sentItemsAliases.Add("Enviados"); // pt
                sentItemsAliases.Add("Enviadas"); // pt
                sentItemsAliases.Add("Enviados (*)" );
                sentItemsAliases.Add("Élément envoyés");
                sentItemsAliases.Add("Gesendet");
                sentItemsAliases.Add("Messaggi inviati");
                // The well-known sent items folder is matched by Id in the loop below, so its
                // localized display name doesn't matter.
                MailFolder sentItemsFolder = await apiMSGraph.Get_WellKnownMailFolder("sentitems");
                if (sentItemsFolder != null)
                    Logging.WriteLine($"Sent Items folder name: {sentItemsFolder.DisplayName}, id: {sentItemsFolder.Id}");
                else
                    Logging.WriteLine($"Sent Items folder name not found.");

                List<MailFolder> rootFolders = await apiMSGraph.Get_MailFolders();

                // use custom folder if preferred
                if (!string.IsNullOrWhiteSpace(s.processCustomFolder))
                {
                    Logging.WriteLine($"Will process {s.processCustomFolder}");
                    // find folder by name
                    var folder = await GetFolder(null, s.processCustomFolder, "");
                    if (folder != null)
                        return await ProcessMailBox("", s.processCustomFolder, folder.Id, !s.inboxAsSentItems, reprocessMessages);

                    Logging.WriteLine($"Failed to find {s.processCustomFolder}", null, true, true);
                }

                foreach (var folder in rootFolders)
                {
                    // skip folders without a name or named like one of the sent items aliases
                    if (string.IsNullOrWhiteSpace(folder.DisplayName) || sentItemsAliases.Contains(folder.DisplayName.ToLower()))
                        continue;

                    bool isReceivedEmail = true;
                    string folderId = folder.Id;

                    // A folder is sent mail when its Id equals the well-known one or its
                    // lowercased name is listed; such folders are processed only if
                    // SearchSentItems allows them.
                    if ((sentItemsFolder != null && sentItemsFolder.Id == folderId)
                        || (folder.DisplayName != null && sentItemFolderNames.Contains(folder.DisplayName.ToLower())))
                    {
                        if (!s.SearchSentItems())
                            continue;

                        isReceivedEmail = false;
                    }
                    else if (folder.DisplayName.Equals("Inbox", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!s.SearchInbox())
                            continue;
                    }
                    else if (folder.DisplayName.Equals("Archive", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!s.SearchArchive())
                            continue;
                    }
                    else if (!s.processSubfolders || !s.SearchInbox())
                        continue;

                    // Applies to every folder that passed the checks above, so Inbox or Archive
                    // mail is handled as sent and ProcessEmail matches on recipients instead of
                    // the sender.
                    if (s.inboxAsSentItems)
                    {
                        // process as if they were in sent items folder
                        isReceivedEmail = false;
                        Logging.WriteLine("Processing as sent items");
                    }

                    // A failing folder ends the whole sync with false, and the remaining root
                    // folders are not processed.
                    if (!await ProcessMailBox("", folder.DisplayName, folderId, isReceivedEmail, reprocessMessages))
                        return false;
                }

                return true;

            }
            catch (Exception ex)
            {
                Logging.Failed();
                Logging.WriteLine(ex, true, false);
                Logging.WriteLine($"Failed to process mail boxes.");
                return false;
            }

        }

        /// <summary>
        /// Moves the last run time back by the given minutes, giving an overlap with the previous
        /// window; for example 10:00 with 15 gives 09:45. Null, zero or negative minutes return the
        /// time unchanged.
        /// </summary>
        DateTimeOffset? GetLastRun(DateTimeOffset? lastRunDateTime, int? backDateMinutes)
        {
            if (lastRunDateTime != null && backDateMinutes != null && (int)backDateMinutes > 0)
            {
                return lastRunDateTime.Value.AddMinutes(-1 * (int)backDateMinutes);
            }
            return lastRunDateTime;
        }

        // recursively searches all folders
        // handles folder names with '/' in them (e.g. 'Actat/Test')
        async Task<MailFolder> GetFolder(MailFolder folder, string folderPath, string parentPath)
        {
            
            string folderToFind = null;

            try
            {
                // An empty remaining path ends the recursion and returns the folder reached so
                // far; a path equal to "Inbox" stops here too.
                if (string.IsNullOrWhiteSpace(folderPath) || folderPath == "Inbox")
                {
                    return folder;
                }

                // Splits off the first segment. For "Actat/Test", folderToFind becomes "Actat",
                // parentPath "Actat/" and folderPath "Test"; the next call then looks for "Test"
                // among Actat's children with folderPath "".
                int index = folderPath.IndexOf('/');
                if (index != -1)
                {
                    folderToFind = folderPath.Substring(0, index);
                    parentPath += folderToFind + "/";
                    folderPath = folderPath.Substring(index + 1);
                }
                else
                {
                    folderToFind = folderPath;
                    parentPath += folderToFind + "/";
                    folderPath = "";
                }

                // A leading or doubled slash yields an empty segment, which returns the current
                // folder without descending any further.
                if (string.IsNullOrWhiteSpace(folderToFind))
                    return folder;

                if (folder != null)
                {
                    // Child names are compared case-insensitively, and the first match wins.
                    var childFolders = await apiMSGraph.Get_ChildMailFolders(folder.Id);
                    if (childFolders != null && childFolders.Count > 0)
                    {
                        foreach (MailFolder f in childFolders)
                        {
                            if (f.DisplayName.Equals(folderToFind, StringComparison.OrdinalIgnoreCase))
                            {
                                return GetFolder(f, folderPath, parentPath).Result;
                            }
                        }
                    }

                    Logging.WriteLine($"did not find mail folder '{parentPath}'", null, true, true);
                    return null;
                }

                // Only the first segment is resolved this way, by name alone; every later segment
                // is searched among child folders.
                folder = await apiMSGraph.Get_MailFolder(folderToFind);

                if (folder != null)
                    return GetFolder(folder, folderPath, parentPath).Result;
                else
                {
                    Logging.WriteLine($"did not find mail folder '{folderToFind}'", null, true, true);
                    return null;
                }

            }
            catch
            {

            }

            // Any exception is swallowed, and null is returned, so a parent folder reached so far
            // is never taken for the folder asked for.
            return null;
        }

        /// <summary>
        /// Processes one folder, then its subfolders when processSubfolders is set. Each loop pass
        /// requests one page of messages, handles each message, then decides from the response
        /// whether another page follows. The mode of the starting folder (received or sent) is
        /// carried down to every subfolder.
        /// </summary>
        async Task<bool> ProcessMailBox(string parentFolderName, string folderName, string folderId, bool isReceivedEmail, bool reprocessMessages)
        {
            
            try
            {
                // Used only to number the page requests in the log.
                int nRequests = 0;
                string nextLink = null;

                Logging.WriteLine(Environment.NewLine, false);
                Logging.WriteLine($"Processing folder {parentFolderName}/{folderName}.");
                Logging.WriteLine($"Last Sync DateTime {user.lastRun}");

                // loop until no more requests
                do
                {
                    Logging.Write($"{Environment.NewLine}{++nRequests}. Requesting messages...");
                    // Passes the previous page's NextLink (null on the first pass) together with
                    // the last run time and the category, text and attachment options.
                    MailFolderMessagesCollectionResponse emails = await apiMSGraph.Get_MailMessages(folderId, s.inActCategory, user.lastRun, nextLink, isReceivedEmail, s.plainTextDetails, s.includeEmailAttachments);
                    if (emails != null && emails.Value != null)
                    {
                        Logging.WriteLine($"received {emails.Value.Count}", false);
                        Logging.WriteLine("", false);

                        foreach (var item in emails.Value)
                        {
                            if (!(item is Message))
                                continue;

                            Message m = item as Message;

                            if (!ValidToProcess(m))
                                continue;

                            // The Act user is looked up lazily on the first message that passes
                            // ValidToProcess and is kept in act.myUser for the rest of the
                            // mailbox.
                            if (act.myUser == null)
                                act.GetMyUser(user.actUsername);

                            // write subject of message we are about to process
                            if (m.Sender != null && isReceivedEmail)
                            {
                                // output sender info
                                Logging.WriteLine($"{m.ReceivedDateTime.Value.ToLocalTime().ToString("g")} From {m.Sender.EmailAddress.Name} for {m.Sender.EmailAddress.Address}: {m.Subject}");
                            }
                            else if (!isReceivedEmail && m.ToRecipients != null && m.ToRecipients.Count() > 0)
                                Logging.WriteLine($"{m.SentDateTime.Value.ToLocalTime().ToString("g")} To: {m.ToRecipients.ElementAt(0).EmailAddress.Name} Subject: {m.Subject}");

                            // A false result means an ignored sender, no addresses, no Act match,
                            // or an error, and it leads to the notInAct category below.
                            bool success = ProcessEmail(m, isReceivedEmail);

                            // A processed message gets inActCategory unless it already has it.
                            // notInActCategory is passed along with it here, while the failure
                            // branch passes null instead.
                            if (success && !string.IsNullOrWhiteSpace(s.inActCategory) && !m.Categories.Contains(s.inActCategory))
                            {
                                // mark as recorded in Act
                                Logging.Write($"Adding Category '{s.inActCategory}'...");
                                var result = await apiMSGraph.Update_MessagesCategory(m, s.inActCategory, s.notInActCategory);
                                if (result != null)
                                    Logging.WriteLine("Success", false);
                                else
                                    Logging.WriteLine("Failed", false);
                            }
                            else if (!success && !string.IsNullOrWhiteSpace(s.notInActCategory) && !m.Categories.Contains(s.notInActCategory))
                            {
                                // mark as not recorded in Act
                                Logging.Write($"Adding Category '{s.notInActCategory}'...");
                                var result = await apiMSGraph.Update_MessagesCategory(m, s.notInActCategory, null);
                                if (result != null)
                                    Logging.WriteLine("Success", false);
                                else
                                    Logging.WriteLine("Failed", false);
                            }
                            Logging.WriteLine("", false);
                        }
                    }
                    else
                    {
                        Logging.WriteLine("No messages were found", false);
                    }

                    // A delta link is checked before NextLink. It marks the last page and ends the
                    // paging; a NextLink becomes the next request.
                    if (emails != null && emails.AdditionalData != null && emails.AdditionalData.ContainsKey("@odata.deltaLink"))
                    {
                        Logging.WriteLine("Last page of responses", false);
                        nextLink = null;
                    }
                    else if (emails != null && !string.IsNullOrWhiteSpace(emails.NextLink))
                    {
                        Logging.WriteLine("More messages to request", false);
                        nextLink = emails.NextLink;
                    }
                    else
                    {
                        Logging.WriteLine("No continuation requests", false);
                        nextLink = null;
                    }
                    // Once paging is done, subfolders are recursed into before the loop exits.
                    // Their results are not checked, so a failing subfolder does not fail its
                    // parent.
                    if (string.IsNullOrWhiteSpace(nextLink))
                    {
                        // also process sub folders

                        if (s.processSubfolders)
                        {
                            Logging.Write($"Checking sub-folders...");
                            // get any sub folders
                            List<MailFolder> childFolders = await apiMSGraph.Get_ChildMailFolders(folderId);
                            if (childFolders != null && childFolders.Count > 0)
                            {
                                Logging.WriteLine($"{childFolders.Count} found", false);
                                foreach (var childFolder in childFolders)
                                {
                                    // Builds the logged path: at the root, parentFolderName "" and
                                    // folder "Inbox" give a child parent name of "/Inbox".
                                    await ProcessMailBox(parentFolderName + "/" + folderName, childFolder.DisplayName, childFolder.Id, isReceivedEmail, reprocessMessages);
                                }
                            }
                            else
                                Logging.WriteLine("none found", false);
                        }
                        break;
                    }

                }
                while (true);

                return true;
            }
            catch(Exception ex)
            {
                // An error on any page abandons the rest of this folder and its subfolders, and
                // SyncEmailAsync then stops at this root folder.
                Logging.WriteLine("Failed to process mail box", false);
                Logging.WriteLine($"{ex.Message}");
                return false;
            }
        }

        // authenticates the master account
        Task<bool> AuthenticateMasterAccount()
        {
            // Uses the master account's own address and stored token, with the same false flag as
            // per-user authentication.
            return apiMSGraph_MasterAccount.Authenticate(s.masterAccount.emailAccount, s.masterAccount.accessToken, false);
        }

        // determines if an email should be processed
        // don't process if skipping is enabled and the email already has the notInAct category
        private bool ValidToProcess(Message m)
        {
            if (s.skipNotInActMessages && !string.IsNullOrWhiteSpace(s.notInActCategory))
            {
                // A message with a null category list is always processed.
                if (m.Categories != null && m.Categories.Contains(s.notInActCategory))
                    return false;
            }

            return true;
        }

        // returns false if failed to process
        bool ProcessEmail(Message m, bool isReceived)
        {
            // A null message is reported as success.
            if (m == null)
                return true;

            try
            {
                List<string> recipientEmails = new List<string>();

                // get email address(es)
                if (isReceived)
                {
                    // For received mail only the sender is matched, and an ignored sender fails
                    // the message.
                    Logging.Write($"Sender: {m.Sender.EmailAddress.Address}");
                    if (!IsValidEmailDomain(m.Sender.EmailAddress.Address))
                    {
                        Logging.WriteLine("Sender email address is ignored.");
                        return false;
                    }
                    recipientEmails.Add(m.Sender.EmailAddress.Address);
                }
                else
                {
                    // For sent mail the To, Cc and Bcc addresses are gathered; if every one is
                    // blank or ignored, the message fails.
                    recipientEmails = GetRecipientEmails(m);
                    
                    if (recipientEmails.Count == 0)
                    {
                        Logging.WriteLine("Message did not have any email addresses.", false);
                        return false;
                    }
                }

                // The direction picks the setting: attachToActUsersIncoming for received mail,
                // attachToActUsers for sent mail.
                bool includeUserRecords = isReceived ? s.attachToActUsersIncoming : s.attachToActUsers;

                // find matching records in Act
                if (s.linkToCompanies)
                {
                    // Matches either companies or contacts, never both. act keeps the matches,
                    // which the count call, AlreadyAttached and RecordHistory then read.
                    act.GetActCompanies(recipientEmails.ToArray(), s.emailFields, includeUserRecords, s.subjectIdentifierStart, s.subjectIdentifierEnd, m.Subject);
                    int companyMatches = act.GetCompanyMatches();
                    if (companyMatches == 0)
                    {
                        Logging.WriteLine("No matching companies found.", false);
                        return false;
                    }
                    Logging.WriteLine($"{companyMatches} matching companies found", false);
                }
                else
                {
                    act.GetActContacts(recipientEmails.ToArray(), s.emailFields, includeUserRecords, s.subjectIdentifierStart, s.subjectIdentifierEnd, m.Subject);
                    int contactMatches = act.GetContactMatches();
                    if (contactMatches == 0)
                    {
                        Logging.WriteLine("No matching contacts found.", false);
                        return false;
                    }
                    Logging.WriteLine($"{contactMatches} matching contacts found", false);
                }

                string attachmentFilename = null;

                // An existing history is revisited only when there is a file or attachments to add
                // and reAttached is false; for example, already attached with attachEmailAsFile on
                // and reAttached false gives shouldAttach true.
                bool isAlreadyAttached = act.AlreadyAttached(m, isReceived, s.linkToCompanies, out object attachedUser, out bool reAttached);
                bool shouldAttach = !isAlreadyAttached;
                if (isAlreadyAttached && ((s.includeEmailAttachments && m.HasAttachments == true) || s.attachEmailAsFile) && !reAttached)
                {
                    shouldAttach = true;
                }

                // Already attached with nothing new counts as success, so the message still gets
                // inActCategory.
                if (!shouldAttach)
                {
                    Logging.WriteLine("Already attached, skipping.");
                    return true;
                }

                // attach the email itself
                if (s.attachEmailAsFile)
                {
                    Logging.WriteLine($"attaching as file");
                    // The MIME text is fetched synchronously with .Result and written to a file
                    // named by act; the existence check afterwards only logs.
                    var result = apiMSGraph.Get_MailMessage_MIME(m.Id).Result;
                    Logging.WriteLine($"got email data {result.Length}");
                    attachmentFilename = act.GetEmailFilename();
                    System.IO.File.WriteAllText(attachmentFilename, result);
                    Logging.WriteLine($"Saved email to {attachmentFilename}");
                    if (!System.IO.File.Exists(attachmentFilename))
                        Logging.WriteLine($"File not found: {attachmentFilename}");
                }
                else if (s.includeEmailAttachments && m.HasAttachments == true) // save attachments
                {
                    Logging.WriteLine($"has attachments");
                    // Attachments are saved only when the email itself is not attached as a file.
                    attachmentFilename = SaveAttachments(m.Attachments);
                    Logging.WriteLine($"saved to {attachmentFilename}");
                }

                // For an existing history the file is added to attachedUser's entry instead of
                // creating a new record; attachmentFilename can be null here when every attachment
                // was inline.
                if (isAlreadyAttached)
                {
                    Logging.Write($"Already attached but will look for attachments...");
                    act.AttachToHistory(attachedUser, attachmentFilename, false);
                    return true;
                }

                Logging.Write("Recording email...");
                if (!act.RecordHistory(m, attachmentFilename, isReceived, false))
                {
                    Logging.Failed();
                    return false;
                }

                return true;
            }
            catch(Exception ex)
            {
                Logging.Failed();
                Logging.WriteLine(ex, true, false);
                Logging.WriteLine($"Failed to process email");
                return false;
            }
        }

        // combines attachments to a zip file
        string SaveAttachments(IMessageAttachmentsCollectionPage attachments)
        {
            // Paths of the non-inline file attachments written to disk.
            List<string> files = new List<string>();

            // Enumerate attachments
            foreach (var attach in attachments)
            {
                // Check if the attachment is a file attachment
                if (!(attach is Microsoft.Graph.FileAttachment fileAttach))
                    continue;

                // skip inline (embedded) attachments
                if (attach.IsInline ?? false)
                    continue;

                // act chooses each path from the attachment's name, and the bytes are written
                // there at once.
                string path = act.GetAttachmentFilename(attach.Name);
                Logging.Write($"Saving attachment {attach.Name}, {path}...");
                System.IO.File.WriteAllBytes(path, fileAttach.ContentBytes);
                Logging.Successful();
                files.Add(path);
            }

            // only one file, just attach it
            if (files.Count == 1)
            {
                // A single file is renamed to act's single-attachment name, keeping the extension
                // of its saved path.
                string newFilename = act.GetSingleAttachmentFilename(System.IO.Path.GetExtension(files[0]));
                System.IO.File.Move(files[0], newFilename);
                return newFilename;
            }

            // multiple files, need to zip
            if (files.Count > 0)
            {
                // Two or more files go into one zip whose name comes from act, and errors while
                // deleting the loose files are ignored.
                string zipFilename = ZipFiles.CreateZip(act.GetAttachmentZipFilename(), files.ToArray());

                // delete individual files since they are sent as part of a single zip file
                foreach (string file in files)
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch
                    {
                    }
                }

                return zipFilename;
            }

            // Null when nothing was saved, for example when the message had only inline images.
            return null;
        }

        // gets recipient email addresses
        List<string> GetRecipientEmails(Message m)
        {
            // Addresses are gathered in To, Cc, Bcc order, and an address already in an earlier
            // list is not added again.
            List<string> recipientEmails = new List<string>();

            // get to, cc, bcc
            ExtractRecipientEmails(m.ToRecipients, "To", ref recipientEmails);
            ExtractRecipientEmails(m.CcRecipients, "Cc", ref recipientEmails);
            ExtractRecipientEmails(m.BccRecipients, "Bcc", ref recipientEmails);

            return recipientEmails;
        }

        void ExtractRecipientEmails(IEnumerable<Recipient> recipients, string type, ref List<string> recipientEmails)
        {
            if (recipients != null && recipients.Count() > 0)
            {
                Logging.Write($"{Environment.NewLine}{type}:");

                foreach (Recipient recipient in recipients)
                {
                    if (!string.IsNullOrWhiteSpace(recipient.EmailAddress.Address) && !recipientEmails.Contains(recipient.EmailAddress.Address) && IsValidEmailDomain(recipient.EmailAddress.Address))
                    {
                        recipientEmails.Add(recipient.EmailAddress.Address);
                        Logging.Write($"{recipient.EmailAddress.Address}, ", false, false);
                    }

                }
                Logging.WriteLine();

            }
        }

        // Check if email address or its domain is ignored
        bool IsValidEmailDomain(string emailAddress)
        {
            // With no ignore list, every address is valid.
            if (s.ignoreDomains == null || s.ignoreDomains.Length == 0)
            {
                return true;
            }
            // ignoreDomains holds whole addresses as well as bare domains; both checks compare
            // lowercased input, so only lowercase entries can match.
            if (s.ignoreDomains.Contains(emailAddress.ToLower()))
            {
                Logging.WriteLine($"{emailAddress} ignored due to exact email match");
                return false;
            }
            var split = emailAddress.Split(new Char[] { '@' }, 2);
            if (split == null || split.Length != 2)
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(split[1]) && s.ignoreDomains.Contains(split[1].ToLower()))
            {
                Logging.WriteLine($"{emailAddress} ignored due to email extension {split[1]}");
                return false;
            }
            return true;
        }

    }
}
