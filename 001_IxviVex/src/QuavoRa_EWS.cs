/*
 * Copies mail from Exchange mailboxes into Act as history records, using the EWS managed API. The
 * constructor reads settings from the Act wrapper and, when a master account is configured, opens
 * a shared EWS connection for delegate access. SyncEmailAsync picks the credentials and mailbox
 * for one user, maps the configured folder names to folder ids, and calls ProcessMailBox for each
 * folder. ProcessMailBox pages through items dated on or after the user's last run and hands each
 * one to ProcessEmailMessage. That method filters the message, matches its addresses to Act
 * contacts or companies, skips ones already recorded, and records a history with an optional file.
 * The fields user, apiEWS and myMailbox are set by SyncEmailAsync and read by the methods below,
 * so a sync call must come before any mailbox processing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Act.Framework.Histories;
using IxviVex.EWS;
using Microsoft.Exchange.WebServices.Data;

namespace IxviVex
{
    class QuavoRa_EWS
    {
        /// <summary>
        /// Backing field for the act property; the setter stores the value with no checks, and the
        /// constructor reads its settings object straight after setting it.
        /// </summary>
        private QuavoRaAct actInstance;
        public QuavoRaAct act
        {
            get
            {return actInstance;}
            set
            {
                actInstance = value;
            }
        }
        /// <summary>
        /// Settings taken from the Act wrapper at construction; nearly every method below branches
        /// on these flags.
        /// </summary>
        QuavoRaSettings s;
        /// <summary>
        /// Set only when the constructor found a master account email address; SyncEmailAsync then
        /// uses the master credentials for users who have no password of their own.
        /// </summary>
        private bool usingMasterAccount;

        /// <summary>
        /// Current EWS connection. SyncEmailAsync replaces it with a per-user connection when the
        /// user has a password or uses default credentials, so it does not stay the master
        /// connection across users.
        /// </summary>
        public IxviVex.EWS.EWSAPI apiEWS;
        /// <summary>
        /// Mailbox of the user being synced; well-known folder ids are built against it, so they
        /// resolve in that user's mailbox even when connected as the master account.
        /// </summary>
        Mailbox myMailbox;
        /// <summary>
        /// User being synced, set at the start of SyncEmailAsync; ProcessMailBox reads its lastRun
        /// to build the date filter.
        /// </summary>
        private UserCredentials user;
        /// <summary>
        /// History types looked up by InitialiseDBObjects; if either lookup returns null, that
        /// method throws.
        /// </summary>
        private HistoryType htEmailReceived;
        private HistoryType htEmailSent;

        //===============
        // initialisation
        //===============

        public QuavoRa_EWS(QuavoRaAct actLibrary)
        {

            // The property must be set before the settings line below, because the settings are
            // read through it.
            act = actLibrary;
            s = act.s;

            // Make sure that we use TLS 1.2 for mail access, Office365 and Exchange2013+ enable this by default, lower versions of Exchange require an update to use v1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            //if theres a master acccount provided, the users accounts dont have there own passwords set up. 
            //Assume we are using delegate access with the master account acccount
            if ((s.masterAccount != null) && !String.IsNullOrWhiteSpace(s.masterAccount.emailAccount))
            {
                // Master connection built with default credentials turned off, so the master
                // account's stored password is used.
                apiEWS = new EWSAPI(s.masterAccount.emailAccount, s.masterAccount.emailPassword, s.ewsUrl, s.exchange2010, false, s.ewsPageSize);
                usingMasterAccount = true;
            }
        }


        // Closing the active userAccount
        public void CloseAct()
        {
            // Logs off only when a session is open, then drops the library in every case so that
            // the next read of al connects again.
            if (library != null)
            {
                if (library.isLoggedIn())
                {
                    library.actfwk.LogOff();
                    Logging.WriteLine("Closing current database");
                }
                library = null;
            }
        }

        /// <summary>
        /// Lazily created Act connection; null means not connected, and the al property creates it
        /// on first use.
        /// </summary>
        ActLibrary library;
        /// <summary>
        /// Connects on first use and loads the history types. On any failure it resets library to
        /// null and rethrows, so the next access tries the whole connection again.
        /// </summary>
        private ActLibrary al
        {
            get
            {
                if (library == null)
                {
                    try
                    {
                        Logging.Write("Connecting to " + s.actUsername + "@" + s.actHost + "/" + s.actDatabase + "....");
                        library = new ActLibrary(s.actDatabase, s.actHost, s.actUsername, s.actPassword, false);
                        Logging.WriteLine("Error: Unable to log onto Act!");
                        // InitialiseDBObjects reads al again; library is already assigned on the
                        // line above, so that nested read returns this instance instead of
                        // connecting a second time.
                        InitialiseDBObjects();
                    }
                    catch (Exception e)
                    {
                        Logging.WriteLine("ERROR (QuavoRa)");
                        library = null;
                        throw e;
                    }
                }
                return library;
            }
        }

        //access to Act Histories
        private void InitialiseDBObjects()
        {
            // Both lookups run before the throw, so a single run logs every missing history type
            // instead of stopping at the first one.
            bool historyMissing = false;

            htEmailReceived = al.actfwk.Histories.GetHistoryType(s.emailReceivedHistory);
            if (htEmailReceived != null)
            {
                Logging.WriteLine("Found an Act History called \"" + htEmailReceived.Name + "\"");
            }
            else
            {
                Logging.WriteLine("*Could not find an Act History called \"" + s.emailReceivedHistory + "\"!\r\n");
                historyMissing = true;
            }

            htEmailSent = al.actfwk.Histories.GetHistoryType(s.emailSentHistory);
            if (htEmailSent != null)
            {
                Logging.WriteLine("Found an Act History called \"" + htEmailSent.Name + "\"");
            }
            else
            {
                Logging.WriteLine("* Could not find an Act History called \"" + s.emailSentHistory + "\"!\r\n");
                historyMissing = true;
            }

            // The exception passes through the catch in al, which clears library, so a missing
            // type leaves the class disconnected.
            if (historyMissing)
                throw new Exception("Missing Act History types!");
        }


        //================
        // Email functions
        //================

        //get emails
        public bool SyncEmailAsync(UserCredentials userMailbox, bool reprocessMessages)
        {
            // Protocol is set again on every sync, in addition to the constructor, before any
            // request is made.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Logging.WriteLine("Checking the user's mailbox...");
            // Stored for ProcessMailBox, which reads this user's last run date.
            user = userMailbox;
            // Clears the cached Act user so that ProcessEmailMessage looks it up again with this
            // mailbox's Act username.
            act.ClearMyUser();

            // The user's own password or default credentials take priority; otherwise the master
            // connection is reused, or rebuilt if the current one belongs to another account. For
            // example, a user with an empty password and no default credentials, with a master
            // account set, is read through the master connection.
            if (!String.IsNullOrWhiteSpace(userMailbox.emailPassword) || userMailbox.useDefaultCredendials)
            {
                apiEWS = new EWSAPI(userMailbox.emailUser, userMailbox.emailPassword, s.ewsUrl, s.exchange2010, userMailbox.useDefaultCredendials, s.ewsPageSize);
            }
            //We'll need to use impersonation
            else if (usingMasterAccount)
            {
                //has the masterAccount been Initialised?, impersonate should be valid for a session
                if (apiEWS == null || apiEWS.currentUsername != s.masterAccount.emailAccount)
                {
                    //substitute for the impersonation
                    apiEWS = new EWSAPI(s.masterAccount.emailAccount, s.masterAccount.emailPassword, s.ewsUrl, s.exchange2010, false, s.ewsPageSize);
                }
            }
            else
            {
                // Reached only when the user has no password, no default credentials and no master
                // account is configured; the mailbox is never opened.
                Logging.WriteLine("*No email credentials available for the user!");
                return false;
            }

            // With a master connection, this mailbox is how another user's folders are addressed
            // through delegate access.
            myMailbox = new Mailbox(userMailbox.emailAddress);
            Logging.WriteLine("Using EWS API to process emails");

            try
            {
                // Reassigned on every folder below; it only keeps this default for the custom
                // folder path, which passes its own flag.
                bool isReceivedEmail = true;

                // a custom-specific folder by name:
                if (!String.IsNullOrWhiteSpace(s.processCustomFolder))
                {
                    Logging.WriteLine("Searching folder " + s.processCustomFolder);

                    // The custom folder runs before the configured folder list. It counts as
                    // received mail unless inboxAsSentItems is set.
                    Folder customFolder = apiEWS.GetFolder_ByName(s.processCustomFolder);
                    if (customFolder != null)
                    {
                        // A failed folder stops the whole sync with false, and the remaining
                        // folders are not read.
                        if (!ProcessMailBox(customFolder.Id, userMailbox.actUsername, !s.inboxAsSentItems, reprocessMessages))
                            return false;
                    }
                    else
                        Logging.WriteLine("Failed to locate folder " + s.processCustomFolder, null, true, true);
                }

                // Names are compared case-insensitively: "Sent Items", "SentItems" and "Sent" map
                // to Sent Items as sent mail, "Archive" is searched for under the root, and any
                // other name falls back to the Inbox. For example, "Drafts" reads the Inbox.
                string[] folders = s.emailFolders;
                for (int idx = 0; idx < folders.Length; idx++)
                {
                    string folderName = folders[idx];
                    Logging.WriteLine("Searching folder " + folderName);

                    FolderId mailboxFolderId = null;
                    WellKnownFolderName wellKnownFolder = WellKnownFolderName.Inbox;

                    if (folderName.Equals("Sent Items", StringComparison.CurrentCultureIgnoreCase)
                        || folderName.Equals("SentItems", StringComparison.CurrentCultureIgnoreCase)
                        || folderName.Equals("Sent", StringComparison.CurrentCultureIgnoreCase))
                    {
                        isReceivedEmail = false;
                        wellKnownFolder = WellKnownFolderName.SentItems;
                    }
                    else if (folderName.Equals("Archive", StringComparison.CurrentCultureIgnoreCase))
                    {
                        isReceivedEmail = true;
                        wellKnownFolder = WellKnownFolderName.MsgFolderRoot;

                        // The Archive folder is searched for only when processSubfolders is on.
                        // When it is off or no match is found, mailboxFolderId stays null and the
                        // root folder itself is used below.
                        Folder folderMsg = apiEWS.GetFolder(new FolderId(wellKnownFolder, myMailbox));
                        if (s.processSubfolders)
                        {
                            List<Folder> subfoldersChildren = apiEWS.GetSubFolders(folderMsg, true);
                            if (subfoldersChildren != null && subfoldersChildren.Count > 0)
                            {
                                // Takes the first child whose display name equals "Archive"
                                // exactly, with a case-sensitive match.
                                Folder archiveFolder = subfoldersChildren.FirstOrDefault(x => x.DisplayName == "Archive");
                                if (archiveFolder != null)
                                    mailboxFolderId = archiveFolder.Id;
                            }
                        }
                    }
                    else
                    {
                        isReceivedEmail = true;
                        wellKnownFolder = WellKnownFolderName.Inbox;
                    }

                    // Covers the Inbox and Sent Items cases and an Archive lookup that found
                    // nothing.
                    if (mailboxFolderId == null)
                        mailboxFolderId = new FolderId(wellKnownFolder, myMailbox);

                    Logging.WriteLine(String.Format("Processing emails from folder named [{0}]", mailboxFolderId.FolderName));

                    // Overrides the direction for every folder, so with this flag set the Inbox is
                    // also filtered by sent date and matched by its recipients.
                    if (s.inboxAsSentItems)
                        isReceivedEmail = false;

                    // Any folder failure ends the sync, so later folders wait until the next run.
                    if (!ProcessMailBox(mailboxFolderId, userMailbox.actUsername, isReceivedEmail, reprocessMessages))
                        return false;

                    // One second pause between folders.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // Catches exceptions thrown by the folder lookups in this method; ProcessMailBox
                // catches its own and returns false instead.
                Logging.Failed();
                Logging.WriteLine(e, true);

                Logging.WriteLine("*Error syncing the user's email!!!\r\n");
                return false;
            }

            return true;
        }

        //is the email inside a checkable date period
        private DateTimeOffset? GetLastRun(DateTimeOffset? lastRunDateTime, int? backDateMinutes)
        {
            // Moves the last run back by the configured minutes. For example, 10:00 with 30 gives
            // 09:30. A null, zero or negative back-date leaves the value unchanged, and a null
            // last run is returned as null.
            if (lastRunDateTime.HasValue && backDateMinutes.HasValue && backDateMinutes.Value > 0)
                return lastRunDateTime.Value.AddMinutes(-1 * backDateMinutes.Value);
            return lastRunDateTime;
        }

        //main processing function processes sent and received emails
        private bool ProcessMailBox(FolderId folderId, string actUsername, bool isReceivedEmail, bool reprocessMessages)
        {
            try
            {
                // The list holds the folder itself first, followed by any subfolders returned when
                // processSubfolders is set, so the parent is always read.
                Folder folderMsg = apiEWS.GetFolder(folderId);
                List<Folder> subfolders = new List<Folder>() { folderMsg };
                if (s.processSubfolders)
                {
                    List<Folder> subfoldersChildren = apiEWS.GetSubFolders(folderMsg, false);
                    if (subfoldersChildren != null && subfoldersChildren.Count > 0)
                        subfolders.AddRange(subfoldersChildren);
                }
                Logging.WriteLine("Checking mailbox...");
                //get the last time the last run was processed or using the override
                DateTimeOffset? LastRun = GetLastRun(user.lastRun, s.backDateMinutes);

                //use the last time act ran to search new emails, quavora could run multiple times
                SearchFilter searchFilter = null;
                // Received mail is filtered on the received time and sent mail on the sent time. A
                // null last run makes .Value throw here, and the outer catch then returns false
                // for the folder.
                if (isReceivedEmail)
                {
                    searchFilter = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, LastRun.Value.UtcDateTime);
                }
                else
                {
                    searchFilter = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeSent, LastRun.Value.UtcDateTime);
                }

                foreach (Folder folder in subfolders)
                {
                    Logging.WriteLine(Environment.NewLine, false);
                    Logging.WriteLine($"Searching folder {folder.DisplayName}...");

                    //show this is where we're at:
                    Logging.WriteLine($"User last run date is: {user.lastRun}");

                    if (s == null) Logging.WriteLine($"Warning: [null] settings found for {actUsername}!");
                    if (user == null) Logging.WriteLine($"Warning: [null] details found for {actUsername}!");

                    // Page size comes from settings when given, otherwise from the API's default.
                    int ewsPageSize = (s.ewsPageSize.HasValue) ? s.ewsPageSize.Value : apiEWS.EWSITEMSPAGESIZE;
                    ItemView view = new ItemView(ewsPageSize);
                    // Used only in the log line; paging itself is driven by view.Offset.
                    int? offset = 0;
                    int pageNumber = 1;
                    // Failed attempts on the current page; reset to zero after every successful
                    // page.
                    int retryCount = 0;

                    FindItemsResults<Item> results = null;
                    // Repeats while no page has succeeded yet or the server reports more items, so
                    // a first-page failure keeps retrying instead of ending the loop.
                    do
                    {
                        Logging.WriteLine("Processing folder page... | offset=" + offset);
                        try
                        {
                            // Returns one page at view.Offset, with at most ewsPageSize items.
                            results = folder.FindItems(searchFilter, view);

                            //any new messages?
                            if (results.Count() > 0)
                            {
                                // Count() enumerates the current page only; it is not the folder
                                // total.
                                Logging.WriteLine($"Page={pageNumber}, count={results.Count()}");

                                // Only the ids are collected here; the full items are fetched
                                // together through GetItems, not read from the search results.
                                Collection<ItemId> items = new Collection<ItemId>();
                                //add the items from the view
                                foreach (Item item in results.Items)
                                {
                                    items.Add(item.Id);
                                }

                                Logging.WriteLine("Getting folder emails.......... " + items.Count);
                                
                                //retrieve in preset increments => this way is better esp for items with attachments
                                foreach (Microsoft.Exchange.WebServices.Data.Item mailItem in apiEWS.GetItems(items, false))
                                {
                                    // Test mode logs each item and skips it, so nothing is written
                                    // to Act or tagged.
                                    if (s.testMode == true)
                                    {
                                        Logging.WriteLine($"Item to be processed [{mailItem.DateTimeReceived},{mailItem.Subject}]");
                                        continue;
                                    }
                                    ProcessEmailMessage(mailItem, actUsername, isReceivedEmail);
                                }
                            }
                            else //can be zero => no prob
                            {
                                Logging.WriteLine("Search finished - no User emails to process. ");
                            }
                            // Moves the view past the items just returned. For example, with a
                            // page size of 100 and a full first page, the next request starts at
                            // offset 100.
                            view.Offset += results.Items.Count; // prepare for the next page of results, at the end of the search results
                            offset = results.NextPageOffset;
                            pageNumber++;
                            // A successful page resets the counter, so the retry limit applies to
                            // each page separately.
                            retryCount = 0;

                        }
                        catch (Exception e)
                        {
                            Logging.WriteLine("Exception (retrying...): " + Logging.InnerExceptionMessage(e, true));

                            // The counter reaches 3 after three failures, so the fourth failure on
                            // a page breaks out. That ends only this folder's loop; the next
                            // subfolder is still read and the method still returns true.
                            if (retryCount >= 3)
                                break;

                            //some kind-of delay
                            System.Threading.Tasks.Task.Run(async delegate
                            {
                                // Blocks the thread for two seconds before the same page is
                                // requested again.
                                await System.Threading.Tasks.Task.Delay(2000);
                                return;
                            }).Wait();
                            retryCount = retryCount + 1;
                            Logging.WriteLine($"retry number {retryCount}");
                            // Jumps to the loop condition. If an earlier page succeeded, its
                            // MoreAvailable decides, and the unchanged view.Offset requests the
                            // same page again.
                            continue;
                        }
                    }
                    while (results == null || results.MoreAvailable);
                }
                //completed
                Logging.WriteLine();
                // True even when a page was abandoned after its retries, since that case only
                // breaks the inner loop.
                return true;
            }
            catch (System.IO.IOException ioException)
            {
                // I/O errors and all other errors are logged the same way; both return false,
                // which makes SyncEmailAsync stop.
                Logging.WriteLine("I/O exception, Import incomplete!");
                Logging.WriteLine(ioException);
                Logging.WriteLine(ioException.StackTrace, false);
                return false;
            }
            catch (Exception e)
            {
                Logging.WriteLine("ERROR (Exchnage.GetEmails)! Import incomplete!");
                Logging.WriteLine(e);
                Logging.WriteLine(e.StackTrace, false);
                return false;
            }
        }
        
        /// <summary>
        /// Variant in which the filter and the item view come from apiEWS.InitialiseSearch, using
        /// the category list, the back-dated last run, the reprocess flag and the direction. A null
        /// filter skips the folder. Its paging, retry and logging differ from ProcessMailBox above.
        /// </summary>
        private bool ProcessMailBox_SearchFilter(FolderId folderId, string actUsername, bool isReceivedEmail, bool reprocessMessages)
        {
            try
            {
                Folder folder = apiEWS.GetFolder(folderId);
                List<Folder> subfolders = new List<Folder>() { folder };
                if (s.processSubfolders)
                {
                    List<Folder> subfoldersChildren = apiEWS.GetSubFolders(folder, false);
                    if (subfoldersChildren != null && subfoldersChildren.Count > 0)
                        subfolders.AddRange(subfoldersChildren);
                }

                Logging.WriteLine("Checking mailbox...");
                foreach (Folder subfolder in subfolders)
                {
                    Logging.WriteLine(Environment.NewLine, false);
                    Logging.WriteLine($"Searching folder {subfolder.DisplayName}...");
                    Logging.WriteLine($"User last run date is: {user.lastRun}");

                    if (s == null) Logging.WriteLine("  s is null");
                    if (user == null) Logging.WriteLine("  user is null");

                    int offset = 0;

                    //get the last time the last run was processed or using the override
                    DateTimeOffset? LastRun = GetLastRun(user.lastRun, s.backDateMinutes);

                    //Filter down to what we can process
                    SearchFilter searchFilter = apiEWS.InitialiseSearch(s.SearchCategories(), LastRun, !s.checkCategories, !isReceivedEmail, reprocessMessages, out ItemView view);

                    // When InitialiseSearch returns no filter, the folder is skipped and nothing
                    // is read from it.
                    if (searchFilter != null)
                    {
                        int pageNumber = 1;
                        FindItemsResults<Item> results = null;
                        do
                        {
                            // offset is copied from NextPageOffset only for the log line below;
                            // FindItems is called with the view returned by InitialiseSearch.
                            if (results != null)
                            {
                                if (results.NextPageOffset.HasValue)
                                    offset = results.NextPageOffset.Value;
                            }
                            Logging.WriteLine("Processing folder page... | offset=" + offset);
                            try
                            {
                                //Attempt to search the server side, using a filter on this inbox folder, using the filter and our settings for paging
                                results = subfolder.FindItems(searchFilter, view);

                                if (results.Count() > 0)
                                {
                                    Logging.WriteLine($"  page={pageNumber}, count={results.Count()}...");

                                    Collection<ItemId> items = new Collection<ItemId>();
                                    //add the items from the view
                                    foreach (Item item in results.Items)
                                    {
                                        items.Add(item.Id);
                                    }

                                    Logging.WriteLine($"  getting folder emails.......... {items.Count}");

                                    //retrieve in preset increments => this way is better esp for items with attachments
                                    foreach (Microsoft.Exchange.WebServices.Data.Item mailItem in apiEWS.GetItems(items, false))
                                    {
                                        if (s.testMode == true)
                                        {
                                            Logging.WriteLine($"Email to be processed [{mailItem.DateTimeReceived},{mailItem.Subject}]");
                                            continue;
                                        }
                                        ProcessEmailMessage(mailItem, actUsername, isReceivedEmail);
                                    }
                                }
                                else
                                {
                                    Logging.WriteLine("  Search finished - no User emails to process. ");
                                }
                                pageNumber++;
                            }
                            catch (Exception e)
                            {
                                // A page error is logged and the loop condition then reads the
                                // previous page's MoreAvailable; unlike ProcessMailBox there is no
                                // delay and no retry limit.
                                Logging.WriteLine("Exception: " + Logging.InnerExceptionMessage(e, true));
                            }
                        }
                        while (results.MoreAvailable);
                    }
                }
                Logging.WriteLine();
                return true;
            }
            catch (System.IO.IOException ioException)
            {
                Logging.WriteLine("I/O exception, Import incomplete!");
                Logging.WriteLine(ioException);
                Logging.WriteLine(ioException.StackTrace, false);
                return false;
            }
            catch (Exception e)
            {
                Logging.WriteLine("ERROR (Exchnage.GetEmails)! Import incomplete!");
                Logging.WriteLine(e);
                Logging.WriteLine(e.StackTrace, false);
                return false;
            }
        }

        //|
        //|   Below are the various functions for processing a email
        //v


        private bool DidISendTheEmail(EmailMessage em)
        {
            return em.IsFromMe || !IsValidEmailDomain(em.Sender.Address);
        }


        /// <summary>
        /// Only EmailMessage items are handled; any other item type falls through without logging,
        /// recording or tagging.
        /// </summary>
        private void ProcessEmailMessage(Item mailItem, string actUsername, bool isReceivedEmail)
        {
            if (mailItem is EmailMessage)
            {
                EmailMessage em = mailItem as EmailMessage;

                // Messages without a sender are dropped, including sent items, before any tagging.
                if (em == null || em.Sender == null)
                    return;

                if (!ValidToProcess(em))
                    return;

                // The Act user is looked up once per sync, because SyncEmailAsync cleared it;
                // later messages reuse the cached user.
                if (act.myUser == null)
                    act.GetMyUser(actUsername);

                // Received mail logs its sender and sent mail logs its first To recipient, each
                // with the local date and the parent folder name.
                if (em.Sender != null && isReceivedEmail)
                {
                    Logging.WriteLine(String.Format("   Email:{0} - [{1} <{2}>] - {3} ({4})",
                        em.DateTimeReceived.ToLocalTime().ToString("dd/MM/yyyy [HH:mm]"),
                        em.Sender.Name, em.Sender.Address, em.Subject, em.ParentFolderId.FolderName));
                }
                else if (!isReceivedEmail && em.ToRecipients != null && em.ToRecipients.Count > 0)
                {
                    Logging.WriteLine(String.Format("   Email:{0} - [{1} <{2}>] - {3} ({4})",
                        em.DateTimeSent.ToLocalTime().ToString("dd/MM/yyyy [HH:mm]"),
                        em.ToRecipients[0].Name, em.ToRecipients[0].Address, em.Subject, em.ParentFolderId.FolderName));
                }

                // True means the mail was recorded now or earlier, or no message was given; false
                // means it was skipped or failed.
                bool processed = ProcessEmail(em, isReceivedEmail);

                // Category tagging runs only when exchange2010 is off.
                if (!s.exchange2010)
                {
                    try
                    {
                        // Recorded and duplicate mail get the in-Act category. Skipped or failed
                        // mail gets the not-in-Act category unless it already has it, and
                        // ValidToProcess uses that category to skip the mail later.
                        if (processed && !String.IsNullOrWhiteSpace(s.inActCategory))
                        {
                            apiEWS.SetItemCategory(em, s.inActCategory);
                        }
                        else if (!processed && !String.IsNullOrWhiteSpace(s.notInActCategory) && !em.Categories.Contains(s.notInActCategory))
                        {
                            apiEWS.SetItemCategory(em, s.notInActCategory);
                        }
                    }
                    catch (Exception e)
                    {
                        // A tagging failure is only logged; the history, if written, stays in
                        // place.
                        Logging.WriteLine("\r\n*Could not Exchange.SetItemCategory!!!", null, true, true);
                        Logging.WriteLine(e);
                    }
                }

                Logging.WriteLine("", false);
            }
        }

        //process items as emails (includes eml files etc.)
        private bool ValidToProcess(EmailMessage m)
        {
            // With skipNotInActMessages on, mail already tagged as not in Act is passed over, so
            // mail that matched nothing earlier is not matched again on later runs.
            if (s.skipNotInActMessages)
            {
                if (!String.IsNullOrWhiteSpace(s.notInActCategory))
                {
                    if (m.Categories != null && m.Categories.Contains(s.notInActCategory))
                        return false;
                }
            }
            return true;
        }
 
        /// <summary>
        /// For received mail only the sender is matched; for sent mail the To, Cc and Bcc addresses
        /// are matched. Any exception is logged and returns false, so the caller tags the mail as
        /// not in Act.
        /// </summary>
        private bool ProcessEmail(EmailMessage m, bool isReceived)
        {
            if (m != null)
            {
                try
                {
                    List<string> recipientEmails = new List<string>();

                    if (isReceived)
                    {
                        // A sender on an ignored domain ends processing here, before any Act
                        // lookup.
                        Logging.Write("  Checking sender " + m.Sender.Address + "...");
                        if (IsValidEmailDomain(m.Sender.Address))
                        {
                            recipientEmails.Add(m.Sender.Address);
                        }
                        else
                        {
                            Logging.WriteLine("  Skipping - the sender's domain is ignored.", false);
                            return false;
                        }
                    }
                    else
                    {
                        // With onlyEmailsISent on, sent mail passes only when DidISendTheEmail
                        // holds.
                        if (s.onlyEmailsISent && !DidISendTheEmail(m))
                        {
                            Logging.WriteLine(">>>Skipping email sent by " + (m.Sender != null ? m.Sender.Address : "") + ", not an ACT user...");
                            return false;
                        }

                        Logging.Write("  Checking recipients...");
                        recipientEmails = GetRecipientEmails(m);
                        // Empty when every recipient was blank or on an ignored domain.
                        if (recipientEmails.Count == 0)
                        {
                            Logging.WriteLine("  Skipping - no valid recipients.", false);
                            return false;
                        }
                    }

                    // Incoming and outgoing mail use separate settings to decide whether Act user
                    // records can be matched.
                    bool includeUserRecords = isReceived ? s.attachToActUsersIncoming : s.attachToActUsers;

                    if (s.linkToCompanies)
                    {
                        // The match is done first and the count is read afterwards from the
                        // wrapper; GetCompanyMatches reports the result of this call, so the two
                        // calls must stay in this order.
                        act.GetActCompanies(recipientEmails.ToArray(), s.emailFields, includeUserRecords, s.subjectIdentifierStart, s.subjectIdentifierEnd, m.Subject);
                        int companyMatches = act.GetCompanyMatches();
                        if (companyMatches == 0)
                        {
                            Logging.WriteLine("  Skipping - no matching Act companies.", false);
                            return false;
                        }
                        Logging.WriteLine(String.Format("  {0} matching Act companies found.", companyMatches), false);
                    }
                    else
                    {
                        // Same order as the company branch: GetContactMatches reads the result of
                        // GetActContacts.
                        act.GetActContacts(recipientEmails.ToArray(), s.emailFields, includeUserRecords, s.subjectIdentifierStart, s.subjectIdentifierEnd, m.Subject);
                        int contactMatches = act.GetContactMatches();
                        if (contactMatches == 0)
                        {
                            Logging.WriteLine("  Skipping - no matching Act contacts.", false);
                            return false;
                        }
                        Logging.WriteLine(String.Format("  {0} matching Act contacts found.", contactMatches), false);
                    }

                    DateTime messageDate;
                    if (isReceived)
                    {
                        messageDate = m.DateTimeReceived;
                    }
                    else
                    {
                        messageDate = m.DateTimeSent;
                    }
                    // Converted to local time before the duplicate check, and the same value is
                    // recorded, so later runs compare like with like.
                    messageDate = messageDate.ToLocalTime();

                    string fileName = null;

                    // Duplicate guard. A history with the same local date, subject and details counts
                    // as already recorded, and this returns true, so the mail is still tagged with
                    // the in-Act category. This is what lets repeat and back-dated runs skip mail.
                    string details = getPlainTextBody(m);
                    if (act.AlreadyAttached(messageDate, m.Subject, details, isReceived, s.linkToCompanies, out object existingHistory, out bool hasAttachment))
                    {
                        Logging.WriteLine("  Email History already processed.");
                        return true;
                    }

                    // Saving the whole message takes priority; attachments are saved only when the
                    // message is not stored as a file, and the history gets at most one file.
                    if (s.attachEmailAsFile)
                    {
                        Logging.WriteLine("  Saving email as a file...");
                        fileName = act.GetEmailFilename();
                        apiEWS.SaveToEMLFile(m, fileName);
                    }
                    else if (s.includeEmailAttachments && m.HasAttachments)
                    {
                        var emailAttachments = apiEWS.GetAttachments(m);
                        Logging.WriteLine("  downloading email attachments...");
                        // Null when there are no file attachments, so the history is then recorded
                        // with no file.
                        fileName = SaveAttachments(emailAttachments);
                    }

                    Logging.Write("  Creating new history...");
                    // fileName is null when neither file option applied.
                    act.RecordHistory(messageDate, m.Subject, details, fileName, isReceived, true);
                    Logging.Successful();
                    return true;
                }
                catch(Exception ex)
                {
                    Logging.Failed();
                    Logging.WriteLine(ex, true, false);
                    Logging.WriteLine("indexing of email failed");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Saves each non-inline file attachment to a temp file and returns null for none, the
        /// single path for one, or a zip of all of them for two or more. For example, three PDFs
        /// become one zip and the three temp files are deleted.
        /// </summary>
        private string SaveAttachments(AttachmentCollection attachments)
        {
            var files = new List<string>();

            // Iterate the attachments
            foreach (var attachment in attachments)
            {
                // Inline images and attached items that are not files are skipped.
                if (!(attachment is FileAttachment) || attachment.IsInline)
                    continue;

                // Save the attachment to a temp folder
                string file = ActLibrary.getTempFileName(attachment.Name);
                Logging.Write("  Saving attachment " + attachment.Name + " to " + file + "...");
                ((FileAttachment)attachment).Load(file);
                Logging.Successful();
                files.Add(file);
            }

            if (files.Count == 1)
            {
                // Otherwise return the only attachment
                return files[0];
            }
            if (files.Count <= 0)
            {
                return null;
            }

            // If we saved more than 1 attachment, zip it.
            string zipFilename = ZipFiles.CreateZip(act.GetAttachmentZipFilename(), files.ToArray());
            // The temp copies are deleted once the zip is built; the zip is what gets attached.
            foreach (string file in files)
            {
                // Delete the temporary file created
                try 
                {
                    // Delete failures are ignored so that a locked temp file does not lose the
                    // history.
                    File.Delete(file);
                } catch {}
            }
            return zipFilename;
        }

        /// <summary>
        /// Reads To, then Cc, then Bcc into one list, so an address repeated across the fields is
        /// kept once, in the first field where it appears.
        /// </summary>
        private List<string> GetRecipientEmails(EmailMessage m)
        {
            List<string> recipientEmails = new List<string>();
            ExtractRecipientEmails("to", m.ToRecipients, ref recipientEmails);
            ExtractRecipientEmails("cc", m.CcRecipients, ref recipientEmails);
            ExtractRecipientEmails("bcc", m.BccRecipients, ref recipientEmails);
 
            return recipientEmails;
        }

        private void ExtractRecipientEmails(string type, EmailAddressCollection recipients, ref List<string> recipientEmails)
        {
            if (recipients != null)
            {
                if (recipients.Count() > 0)
                {
                    Logging.Write($"  Checking {recipients.Count} "+type+" recipients...", false, false, false);

                    foreach (EmailAddress recipient in recipients)
                    {
                        if (!string.IsNullOrWhiteSpace(recipient.Address))
                        { 
                            if (!recipientEmails.Contains(recipient.Address) && IsValidEmailDomain(recipient.Address))
                            {
                                recipientEmails.Add(recipient.Address);
                                Logging.Write(recipient.Address + "; ", false, false, false);
                            }
                        }
                    }
                }
            }
        }

        private bool IsValidEmailDomain(string emailAddress)
        {
            //ignore lists
            if (s.ignoreDomains != null && s.ignoreDomains.Length != 0)
            {
                //split by the '@'
                string[] split = emailAddress.Split(new char[] { '@' }, 2);
                if (split.Length == 2)
                {
                    if (split != null)
                    {
                        if (!String.IsNullOrWhiteSpace(split[1]))
                        {
                            if (s.ignoreDomains.Contains(split[1].ToLower()))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            //no ignore domain list specified
            return true;
        }

        /// <summary>
        /// Builds the history details. subjectOnly leaves the body empty. plainTextDetails converts
        /// the body itself in exchange2010 mode and uses the server's text body otherwise; without
        /// it the body text is used as stored. Headers are put in front when includeEmailHeaders is
        /// set.
        /// </summary>
        private string getPlainTextBody(EmailMessage m)
        {
            string Content = String.Empty;

            // plain text, or no details?
            if (!s.subjectOnly)
            {
                if (s.plainTextDetails)
                {
                    if (s.exchange2010)
                        Content = Converters.ToPlainText(m.Body.Text);
                    else
                        Content = m.TextBody.Text;
                }
                else
                {
                    Content = m.Body.Text;
                }
            }

            // Add the email header
            if (s.includeEmailHeaders)
            {
                // Headers come first and a newline separates them from the body, even when the
                // body is empty.
                Content = GetEmailHeaderText(m) + Environment.NewLine + Content;
            }

            return Content;
        }

        /// <summary>
        /// Writes a From line and then one line each for To, Cc and Bcc in "Name &lt;address&gt;"
        /// form, separated by "; ". A field is left out when it is null or empty. For example, one
        /// To recipient Ann gives "To: Ann &lt;ann@x&gt;" followed by a blank line.
        /// </summary>
        public string GetEmailHeaderText(EmailMessage m)
        {
            StringBuilder buffer;

            buffer = new StringBuilder();

            //FROM
            if (m.From != null)
            {
                buffer.AppendLine("From: " + m.From.Name + " <" + m.From.Address + ">");
            }
            //TO
            if (m.ToRecipients != null)
            {
                if (m.ToRecipients.Count() > 0)
                {
                    buffer.Append("To: ");
                    for (int idx = 0; idx < m.ToRecipients.Count(); ++idx)
                    {
                        EmailAddress a = m.ToRecipients.ElementAt(idx);
                        if (a != null)
                        {
                            if (idx > 0)
                                buffer.Append("; ");
                            buffer.Append(a.Name + " <" + a.Address + ">");
                        }
                    }
                    buffer.AppendLine();
                }
            }

            //CC
            if (m.CcRecipients != null)
            {
                if (m.CcRecipients.Count() > 0)
                {
                    buffer.Append("Cc: ");
                    for (int idx = 0; idx < m.CcRecipients.Count(); ++idx)
                    {
                        EmailAddress a = m.CcRecipients.ElementAt(idx);
                        if (a != null)
                        {
                            if (idx > 0)
                                buffer.Append("; ");
                            buffer.Append(a.Name + " <" + a.Address + ">");
                        }
                    }
                    buffer.AppendLine();
                }
            }
            //BCC
            if (m.BccRecipients != null)
            {
                if (m.BccRecipients.Count() > 0)
                {
                    buffer.Append("Bcc: ");
                    for (int idx = 0; idx < m.BccRecipients.Count(); ++idx)
                    {
                        EmailAddress a = m.BccRecipients.ElementAt(idx);
                        if (a != null)
                        {
                            if (idx > 0)
                                buffer.Append("; ");
                            buffer.Append(a.Name + " <" + a.Address + ">");
                        }
                    }
                    buffer.AppendLine();
                }
            }

            if (buffer.Length > 0)
            {
                // The blank line closes the header block. When no field was written the result is
                // an empty string, so the caller adds only a newline before the body.
                buffer.AppendLine();
            }

            return buffer.ToString();
        }
    }
}
