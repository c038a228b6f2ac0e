/*
 * Syncs one Gmail mailbox into Act. It authorizes against the Gmail API with a stored OAuth token
 * and makes sure the two configured labels exist. It then pages through messages newer than the
 * mailbox's last run, reading the date, sender, recipients and subject of each message that lacks
 * the in-Act label. ProcessEmail matches those addresses to Act contacts and records the email as
 * history when a match exists and no identical history is already attached. The loop then labels
 * the message as in Act or not in Act from the returned state. SyncEmailAsync sets the service,
 * helper and mailbox user that ProcessEmail relies on, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Act.Framework;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using System.Threading;
using Google.Apis.Util.Store;

namespace IxviVex
{
    /// <summary>
    /// Holds the Gmail connection for one sync at a time: each SyncEmailAsync call overwrites user,
    /// apiGmail and service, so a single instance should not run two mailboxes concurrently.
    /// </summary>
    class QuavoRa_Gmail
    {
        /// <summary>
        /// Act library object used for the current-user lookup, contact matching, duplicate checks,
        /// history recording and temp file names; it also supplies the settings held in s.
        /// </summary>
        public QuavoRaAct act { get; set; }

        /// <summary>
        /// Settings reference taken from the Act library once in the constructor, so later changes
        /// to act do not swap this reference.
        /// </summary>
        private QuavoRaSettings s;
        private bool usingMasterAccount;

        /// <summary>
        /// Mailbox being synced; its email address keys the stored OAuth token, its lastRun bounds
        /// the search and its Act username selects the Act user.
        /// </summary>
        private UserCredentials user;
        /// <summary>
        /// Helper that decodes bodies and parts; it is rebuilt on every sync and then given the
        /// authorized service.
        /// </summary>
        private GmailAPI apiGmail;
        private GmailService service;

        /// <summary>
        /// OAuth scopes requested at authorization: modify covers reading messages and adding
        /// labels, and labels covers listing and creating the two category labels.
        /// </summary>
        private string[] apiScope;
        private string applicationName;

        /// <summary>
        /// Result of ProcessEmail. AddedToAct and NotInAct cause a label to be added to the
        /// message; AlreadyInAct and Error leave its labels unchanged.
        /// </summary>
        enum processState
        {
            AddedToAct,
            NotInAct,
            AlreadyInAct,
            Error
        }

        public QuavoRa_Gmail(QuavoRaAct actLibrary)
        {
            // The scope list must match the one used when a token was stored; the same array is
            // passed to the authorization broker in SyncEmailAsync.
            this.apiScope = new[]
            {
                GmailService.Scope.GmailModify,
                GmailService.Scope.GmailLabels,
            };
            applicationName = "ACT!Today Gmail Connection";

            // The settings object is read from the library here, so actLibrary must already have
            // its settings loaded when this constructor runs.
            act = actLibrary;
            s = actLibrary.s;
        }

        /// <summary>
        /// Returns true when labels were available and every page of messages was walked; it
        /// returns false on a label failure or on any exception while listing or labeling messages.
        /// Exceptions raised before that point, such as a missing credentials file or a failed
        /// authorization, propagate to the caller. Failures inside ProcessEmail for a single
        /// message are caught there and do not stop the run.
        /// </summary>
        public async Task<bool> SyncEmailAsync(UserCredentials userMailbox, bool reprocessMessage)
        {
            try
            {
                this.user = userMailbox;

                // Clears the cached Act user so that it is looked up again, lazily, for this
                // mailbox's Act username on the first message that needs processing.
                act.myUser = null;

                apiGmail = new GmailAPI(applicationName, apiScope);
                // Authorize Gmail
                using (var stream = new FileStream(GmailAPI.CredentialsFile, FileMode.Open, FileAccess.Read))
                {
                    // Gmail Account connection token
                    Logging.WriteLine("Retrieving token file");
                    // Loads the client secrets from the credentials file and gets a token for
                    // user.emailAddress from the token folder, which is used as a full path
                    // because the flag is true. Without a stored token, the broker starts the
                    // interactive browser consent flow. Calling .Result blocks this thread until
                    // authorization completes.
                    var credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                            GoogleClientSecrets.FromStream(stream).Secrets,
                            apiScope,
                            user.emailAddress,
                            CancellationToken.None,
                            new FileDataStore(GmailAPI.TokenFolderName, true))
                            .Result;
                    Logging.WriteLine("Stored credential at " + credential.UserId);
                    
                    service = new GmailService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = applicationName,
                    });
                    // The helper receives the same authorized service that is used here, so body
                    // and part handling share one connection.
                    apiGmail.service = service;
                }

                Label actLabel = null;
                Label notInActLabel = null;
                bool labelError = false;

                // Check whether the Labels exist
                var request = service.Users.Labels.List("me");
                // Lists all labels of the authenticated mailbox ("me") once, so that the
                // configured categories can be found by name before any are created.
                var response = request.Execute();

                if (response != null)
                {
                    if (response.Labels != null && response.Labels.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(s.inActCategory))
                        {
                            // Matches the label name case-insensitively and takes the first hit,
                            // so a label named "In act" satisfies a setting of "In Act" and no
                            // duplicate is created.
                            actLabel = response.Labels.FirstOrDefault(x => x.Name.Equals(s.inActCategory, StringComparison.OrdinalIgnoreCase));
                        }

                        if (!string.IsNullOrWhiteSpace(s.notInActCategory))
                        {
                            notInActLabel = response.Labels.FirstOrDefault(x => x.Name.Equals(s.notInActCategory, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }

                // A label is only created when its category setting is non-blank and no existing
                // label matched. After this block a non-blank inActCategory always comes with a
                // non-null actLabel; otherwise the method has already returned false. The
                // per-message filter relies on this when it reads actLabel.Id.
                if (actLabel == null && !string.IsNullOrWhiteSpace(s.inActCategory))
                {
                    // Create a Label for ACT!
                    actLabel = service.Users.Labels.Create(new Label() { Name = s.inActCategory }, "me").Execute();
                    if (actLabel != null)
                    {
                        Logging.WriteLine("Created Label: " + actLabel.Name + " (i.e. ACT!)");
                    }
                    else
                    {
                        // A null reply from Create counts as a failure, which makes the method
                        // return false before any message is read.
                        labelError = true;
                    }
                }

                if (notInActLabel == null && !string.IsNullOrWhiteSpace(s.notInActCategory))
                {
                    // Create a Label for Not in ACT!
                    notInActLabel = service.Users.Labels.Create(new Label() { Name = s.notInActCategory }, "me").Execute();
                    if (notInActLabel != null)
                    {
                        Logging.WriteLine("Created Label: " + s.notInActCategory + " (i.e. Not in ACT!)");
                    }
                    else
                    {
                        labelError = true;
                    }
                }

                if (labelError)
                {
                    Logging.WriteLine("Failed to access/create Labels.");
                    return false;
                }
                
                try
                {
                    // Filter to search within emails
                    var searchQuery = "";
                    // Without a lastRun the query stays empty and all mail (except spam and trash)
                    // is listed. With one, the query becomes "after:" followed by Unix seconds and
                    // a trailing space, which asks Gmail only for newer messages.
                    if (user.lastRun.HasValue)
                    {
                        searchQuery += "after:" + user.lastRun.Value.ToUnixTimeSeconds() + " ";
                    }

                    //Define parameters of request.
                    var emailListRequest = service.Users.Messages.List("me");
                    emailListRequest.IncludeSpamTrash = false;

                    // Picks the label filter from the two settings. Sent only gives SENT, inbox
                    // only gives INBOX, and both on or both off set no label filter, so every
                    // label is searched.
                    if (s.SearchSentItems() && !s.SearchInbox())
                    {
                        Logging.WriteLine("  Retrieving only sent emails.");
                        // SEARCH SENT ITEMS INSTEAD OF INBOX
                        emailListRequest.LabelIds = "SENT";
                    }
                    else if (!s.SearchSentItems() && s.SearchInbox())
                    {
                        // SEARCH INBOX INSTEAD OF SENT ITEMS
                        Logging.WriteLine("  Retrieving only inbox emails.");

                        emailListRequest.LabelIds = "INBOX";
                    }
                    else
                    {
                        Logging.WriteLine("  Retrieving all emails.");
                    }

                    Logging.WriteLine("  Run time: " + user.lastRun);
                    emailListRequest.Q = searchQuery;

                    // Counts pages only for logging; the loop continues as long as Gmail returns a
                    // non-blank next page token.
                    var pageCount = 0;

                    do
                    {
                        Logging.Write("  Retrieving emails batch: " + (++pageCount));
                        // A list response holds only message ids, which is why each message is
                        // fetched in full below before its headers can be read.
                        var emailListResponse = emailListRequest.Execute();

                        if (emailListResponse.Messages != null && emailListResponse.Messages.Count > 0)
                        {
                            Logging.WriteLine(" (" + (emailListResponse.Messages.Count) + ")", adjustIndent: false);
                            Logging.WriteLine("", adjustIndent: false);

                            foreach (var message in emailListResponse.Messages)
                            {
                                // One extra request per message gets the full payload with headers
                                // and LabelIds.
                                var fullMessage = service.Users.Messages.Get("me", message.Id).Execute();
                                if (fullMessage != null)
                                {
                                    // Skips messages that already carry the in-Act label, so
                                    // messages recorded on earlier runs are not processed again.
                                    // When inActCategory is blank, the short-circuit avoids
                                    // reading actLabel, which is then null, and every message is
                                    // processed. The Act user for this mailbox is fetched the
                                    // first time a message gets past this check.
                                    if (string.IsNullOrWhiteSpace(s.inActCategory) ||
                                        fullMessage.LabelIds == null ||
                                        (!fullMessage.LabelIds.Contains(actLabel.Id)))
                                    {
                                        // Get my user email domain
                                        if (act.myUser == null)
                                        {
                                            // Get userr info
                                            act.GetMyUser(user.actUsername);
                                        }
                                        
                                        DateTime date;
                                        // Header names are compared exactly, so only a header
                                        // spelled "Date" is used; the first one found wins.
                                        MessagePartHeader dateAttribute = fullMessage.Payload.Headers.FirstOrDefault(x => x.Name == "Date");
                                        if (dateAttribute != null)
                                        {
                                            // TryParse leaves date at DateTime.MinValue when the
                                            // header text cannot be parsed, and the check below
                                            // uses that value to fall back to InternalDate.
                                            DateTime.TryParse(dateAttribute.Value, out date);
                                            Logging.WriteLine(dateAttribute.Name + ": " + dateAttribute.Value + " (" + date + ")");

                                            if (date == DateTime.MinValue)
                                            {
                                                // Invalid date format, get it from InternalDate
                                                date = Converters.UnixTimeStampToDateTime(fullMessage.InternalDate.Value);
                                                Logging.WriteLine("Internal Date: " + fullMessage.InternalDate.Value + " (" + date + ")");

                                                // A MinValue result after the InternalDate
                                                // conversion falls back to the local current time,
                                                // so a message always gets some date before it is
                                                // recorded.
                                                if (date == DateTime.MinValue)
                                                {
                                                    // There is an invalid date setting on the Email! Use current datetime.
                                                    date = DateTime.Now;
                                                    Logging.WriteLine("Invalid date, use Now: (" + date + ")");
                                                }
                                            }
                                        }
                                        else if (fullMessage.InternalDate != null)
                                        {
                                            // Invalid date format, get it from InternalDate
                                            date = Converters.UnixTimeStampToDateTime(fullMessage.InternalDate.Value);
                                            Logging.WriteLine("Internal Date: " + fullMessage.InternalDate.Value + " (" + date + ")");
                                        }
                                        else
                                        {
                                            // Invalid date format, no Date from InternalDate available
                                            // There is an invalid date setting on the Email! Use current datetime.
                                            date = DateTime.Now;
                                            Logging.WriteLine("Invalid date, use Now: (" + date + ")");
                                        }
                                        
                                        // Check Email subject
                                        string subject = null;
                                        
                                        // Check Email sender
                                        string from = null;
                                        MessagePartHeader fromHeader = fullMessage.Payload.Headers.FirstOrDefault(
                                            x => x.Name == "From");
                                        if (fromHeader != null)
                                        {
                                            Logging.WriteLine("From " + fromHeader.Value);
                                            // The sender comes from the same bracket and domain
                                            // filter used for recipients, so a sender on an
                                            // ignored domain yields null here.
                                            from = ExtractSenderEmail(fromHeader.Value);
                                        }
                                        else
                                        {
                                            Logging.WriteLine("Unable to find From attribute!");
                                        }

                                        // Check to email address(es)
                                        List<string> toOut = new List<string>();
                                        MessagePartHeader toHeader = fullMessage.Payload.Headers.FirstOrDefault(
                                            x => x.Name == "To");
                                        
                                        if (toHeader != null)
                                        {
                                            Logging.WriteLine("   To: " + toHeader.Value);
                                            var recipientTo = ExtractRecipientEmails(toHeader.Value);
                                            if (recipientTo != null && recipientTo.Count > 0)
                                            {
                                                toOut.AddRange(recipientTo);
                                            } else
                                            {
                                                Logging.WriteLine("   Unable to find recipient email!");
                                            }
                                        }

                                        // Check Cc for email address(es)
                                        MessagePartHeader ccHeader = fullMessage.Payload.Headers.FirstOrDefault(
                                            x => x.Name == "Cc");
                                        if (ccHeader != null)
                                        {
                                            Logging.WriteLine("  Cc: " + ccHeader.Value);
                                            var recipientCc = ExtractRecipientEmails(ccHeader.Value);
                                            if (recipientCc != null && recipientCc.Count > 0)
                                            {
                                                toOut.AddRange(recipientCc);
                                            }
                                            else
                                            {
                                                Logging.WriteLine("   Unable to find CC recipient email!");
                                            }
                                        }

                                        // Check Bcc for email address(es)
                                        MessagePartHeader bccHeader = fullMessage.Payload.Headers.FirstOrDefault(
                                            x => x.Name == "Bcc");
                                        if (bccHeader != null)
                                        {
                                            Logging.WriteLine("  Bcc: " + bccHeader.Value);
                                            var recipientBcc = ExtractRecipientEmails(bccHeader.Value);
                                            if (recipientBcc != null && recipientBcc.Count > 0)
                                            {
                                                toOut.AddRange(recipientBcc);
                                            }
                                            else
                                            {
                                                Logging.WriteLine("   Unable to find BCC recipient email!");
                                            }
                                        }

                                        // Subject
                                        MessagePartHeader subjectHeader = fullMessage.Payload.Headers.FirstOrDefault(
                                            x => x.Name == "Subject");
                                        // Subject defaults to an empty string. A sent message with
                                        // no Subject header gets "(no subject)", while a received
                                        // one keeps the empty string.
                                        subject = string.Empty;
                                        if (subjectHeader != null)
                                        {
                                            subject = subjectHeader.Value;
                                            Logging.WriteLine("  Subject: " + subjectHeader.Value);
                                        }
                                        else if (fullMessage.LabelIds != null && fullMessage.LabelIds.Contains("SENT") &&
                                                subjectHeader == null)
                                        {
                                            subject = "(no subject)";
                                        }

                                        // Direction (NOTE: Inbox to Sent Items cannot be determined here)
                                        var isIncoming =
                                            fullMessage.LabelIds != null &&
                                            !fullMessage.LabelIds.Contains("SENT") &&
                                            !s.inboxAsSentItems;
                                        
                                        // Only writes a summary log line. An exception here skips
                                        // the message with continue, before ProcessEmail or any
                                        // labeling.
                                        try
                                        {
                                            // Evaluate Message
                                            if (from != null && isIncoming)
                                            {
                                                Logging.WriteLine("  " + date + ", From " + from + " to " + subject);
                                            }
                                            else if (!isIncoming && toOut != null && toOut.Count > 0)
                                            {
                                                Logging.WriteLine("  " + date + ", From " + toOut[0] + " to " + subject);
                                            }
                                        }
                                        catch (Exception evalError)
                                        {
                                            Logging.WriteLine("  Unable to evaluate message (" + evalError.Message + ")");
                                            // Moves to the next message on the page without
                                            // processing or labeling this one.
                                            continue;
                                        }

                                        // PROCESS EMAIL
                                        var state = ProcessEmail(fullMessage, isIncoming, date, from, toOut, subject);
                                        
                                        // Email recorded in ACT!
                                        if (state == processState.AddedToAct && actLabel != null)
                                        {
                                            // The label is only added if the message does not
                                            // already carry it, which avoids a Modify call that
                                            // would change nothing.
                                            if (fullMessage.LabelIds == null ||
                                                !fullMessage.LabelIds.Contains(actLabel.Id))
                                            {
                                                // Label it as In ACT!
                                                Logging.Write("Labeling as " + s.inActCategory);
                                                // Adds the label without removing any; other labels
                                                // on the message stay untouched.
                                                var mods = new ModifyMessageRequest();
                                                mods.AddLabelIds = new List<string> { actLabel.Id };
                                                if (service.Users.Messages.Modify(mods, "me", fullMessage.Id).Execute() != null)
                                                {
                                                    Logging.WriteLine(" Labeled.", adjustIndent: false);
                                                }
                                                else
                                                {
                                                    Logging.WriteLine(" Failed to label!", adjustIndent: false);
                                                }
                                            }
                                        }

                                        // Email not in ACT!
                                        if (state == processState.NotInAct && notInActLabel != null)
                                        {
                                            // Messages labeled as not in Act get no in-Act label,
                                            // so they pass the filter above and are evaluated
                                            // again on a later run if the search window still
                                            // includes them.
                                            if (fullMessage.LabelIds == null ||
                                               !fullMessage.LabelIds.Contains(notInActLabel.Id))
                                            {
                                                // Label it as not in act
                                                Logging.Write("Labeling as " + s.notInActCategory);
                                                var mods = new ModifyMessageRequest();
                                                mods.AddLabelIds = new List<string> { notInActLabel.Id };
                                                if (service.Users.Messages.Modify(mods, "me", fullMessage.Id).Execute() != null)
                                                {
                                                    Logging.WriteLine(" Labeled.", adjustIndent: false);
                                                }
                                                else
                                                {
                                                    Logging.WriteLine(" Failed to label!", adjustIndent: false);
                                                }
                                            }
                                        }

                                        // Writes a blank separator line between messages in the
                                        // log.
                                        Logging.WriteLine("", adjustIndent: false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An empty page only ends the loop if it has no next page token.
                            Logging.WriteLine(" No messages found.", adjustIndent: false);
                        }
                        // Copying the token into the request makes the next Execute call fetch the
                        // following page. A blank token ends the do-while, so the first page is
                        // always requested.
                        emailListRequest.PageToken = emailListResponse.NextPageToken;
                    } while (!string.IsNullOrWhiteSpace(emailListRequest.PageToken));
                }
                catch (Exception er)
                {
                    // Any exception while listing, fetching or labeling messages stops the whole
                    // run, including the remaining pages. Messages already labeled stay labeled.
                    Logging.Failed();
                    Logging.WriteLine(er, adjustIndent: false);
                    Logging.WriteLine("  Error retrieving emails!");
                    return false;
                }

                // Reached after every page was walked, even if some messages ended in the Error or
                // AlreadyInAct state.
                return true; // successful
            }
            catch (Exception)
            {
                // Inbox sync failed!
                throw;
            }
        }

        /// <summary>
        /// Returns false only when skipNotInActMessages is on, notInActCategory is non-blank, and
        /// the message's LabelIds contain that setting's text exactly as stored. In every other
        /// case the message is valid to process.
        /// </summary>
        private bool ValidToProcess(Message m)
        {
            if (s.skipNotInActMessages &&
                !string.IsNullOrWhiteSpace(s.notInActCategory) &&
                m.LabelIds != null &&
                m.LabelIds.Contains(s.notInActCategory))
            {
                return false;
            }

            return true;
        }

        private DateTimeOffset? GetLastRun(DateTimeOffset? lastRunDateTime, int? backDateMinutes)
        {
            // Moves the last-run time earlier by the given minutes, so that messages near the
            // boundary are searched again. For example, a run time of 10:00 with 15 minutes gives
            // 09:45. A null time, a null count, or a count of zero or less returns the time
            // unchanged.
            if (lastRunDateTime != null && backDateMinutes != null && backDateMinutes > 0)
            {
                return lastRunDateTime.Value.AddMinutes(-1 * backDateMinutes.Value);
            }
            else
            {
                return lastRunDateTime;
            }
        }

        /// <summary>
        /// Decides the Act outcome of one message. Incoming mail is matched on the sender and
        /// outgoing mail on all collected recipients. With no usable address or no contact match
        /// the result is NotInAct. A match with identical history already present gives
        /// AlreadyInAct. Otherwise the email is recorded and AddedToAct is returned, or Error when
        /// recording fails. Any exception inside is logged and also gives Error, so the caller
        /// never sees it.
        /// </summary>
        private processState ProcessEmail(Message m, bool isReceived, DateTime date, string from, List<string> to, string subject)
        {
            if (m != null)
            {
                try
                {
                    List<string> recipient = new List<string>();
                    if (isReceived)
                    {
                        // Sender email address
                        Logging.Write("   Email address: " + from);
                        // A blank sender on an incoming message, including one dropped by the
                        // domain filter upstream, ends as NotInAct, which later labels the message
                        // as not in Act.
                        if (!string.IsNullOrWhiteSpace(from))
                        {
                            // The address is checked against the ignore list again here; it was
                            // already filtered once during header extraction.
                            if (IsValidEmailDomain(from))
                            {
                                // Set From email address as recipient
                                recipient.Add(from);
                            }
                            else
                            {
                                Logging.WriteLine(" Not from valid domain!");
                                return processState.NotInAct;
                            }
                        }
                        else
                        {
                            Logging.WriteLine(" Email address is empty!");
                            return processState.NotInAct;
                        }
                    }
                    else
                    {
                        // Recipient email address
                        if (to != null && to.Count > 0)
                        {
                            Logging.Write("   Email address:");
                            // Outgoing mail uses the caller's list itself, without a copy; an
                            // empty or null list leaves recipient empty and is handled by the
                            // check below.
                            recipient = to;

                            if (recipient.Count == 0)
                            {
                                Logging.WriteLine(" Found no recipient containing an email address!", adjustIndent: false);
                                return processState.NotInAct;
                            }
                        }
                    }

                    // The user-record option comes from the incoming setting for received mail and
                    // from the general one for sent mail.
                    var includeUserRecords = isReceived ? s.attachToActUsersIncoming : s.attachToActUsers;

                    // Covers outgoing mail with no To, Cc or Bcc addresses, which reaches this
                    // point with an empty list.
                    if (recipient == null || recipient.Count == 0)
                    {
                        return processState.NotInAct;
                    }

                    // If user doesn't exist, don't process it.
                    act.GetActContacts(recipient.ToArray(), s.emailFields, includeUserRecords, s.subjectIdentifierStart, s.subjectIdentifierEnd, subject);
                    // The count is read right after the lookup for these recipients, so the lookup
                    // call must come first. Zero matches gives NotInAct.
                    int contactCount = act.GetContactMatches();
                    if (contactCount == 0)
                    {
                        Logging.WriteLine(" Not in Act!", adjustIndent: false);
                        return processState.NotInAct;
                    }
                    else
                    {
                        Logging.WriteLine(" (" + contactCount + " matches)", adjustIndent: false);
                    }

                    string attachment = null;

                    // Check for Body in either plain text or html format
                    string body = apiGmail.GetEmailBody(m, s.plainTextDetails);
                    object existingHistory = null;
                    bool hasAttachment = false;

                    // When a matching history already exists, nothing is recorded and the result
                    // is AlreadyInAct, so the message gets no label and is checked again on later
                    // runs.
                    if (!act.AlreadyAttached(date, subject, body, isReceived, s.linkToCompanies, out existingHistory, out hasAttachment))
                    {
                        // Attachments go into a folder named after the message id under the system
                        // temp path, and only when attachment saving is on. Otherwise the folder
                        // argument is null.
                        var tempDir = s.includeEmailAttachments ? Path.Combine(Path.GetTempPath(), m.Id) : null;
                        var attachments = new List<string>();

                        // Process email message contents and attachment(s) if required
                        apiGmail.ProcessParts(m.Payload.Parts, m.Id, s.plainTextDetails, tempDir, ref body, ref attachments);

                        // Saving the whole email as a file takes priority: when it is on, any
                        // collected attachments are not attached, even if includeEmailAttachments
                        // is also set.
                        if (s.attachEmailAsFile)
                        {
                            // SAVE AS MHT
                            Logging.WriteLine("   Saving email...");

                            // Get Raw format for saving email as file
                            UsersResource.MessagesResource.GetRequest reqRawFormat = service.Users.Messages.Get("me", m.Id);
                            // Raw format returns the complete message as encoded text in the Raw
                            // property, which is decoded to bytes before writing.
                            reqRawFormat.Format = Google.Apis.Gmail.v1.UsersResource.MessagesResource.GetRequest.FormatEnum.Raw;

                            // Send request and get Message with Raw format encoded email in Message.raw property
                            Message msgRawFormat = reqRawFormat.Execute();
                            if (!string.IsNullOrWhiteSpace(msgRawFormat.Raw))
                            {
                                attachment = act.GetEmailFilename();

                                // Convert and save ras byte[] array to .eml file
                                byte[] rawBytes = GmailAPI.DecodeBase64Binary(msgRawFormat.Raw);
                                // The name comes from the Act library, and WriteAllBytes
                                // overwrites any existing file of that name.
                                File.WriteAllBytes(attachment, rawBytes);
                            }
                        }
                        else if (s.includeEmailAttachments && attachments.Count > 0)
                        {
                            // Save attachments if there are some...
                            Logging.WriteLine("   Saving attachments...");
                            attachment = SaveAttachments(attachments);
                        }

                        Logging.Write("   Recording email to Act!...");
                        // A false result from RecordHistory returns Error, which leaves the
                        // message unlabeled.
                        if (!act.RecordHistory(date, subject, body, attachment, isReceived, false))
                        {
                            return processState.Error;
                        }
                        Logging.Successful();
                        return processState.AddedToAct;
                    }
                    else
                    {
                        Logging.WriteLine(" Email already exists in Act!");
                    }

                    return processState.AlreadyInAct;
                }
                catch (Exception er)
                {
                    Logging.Failed();
                    Logging.WriteLine(er);
                    Logging.WriteLine(" Error processing email...");
                    return processState.Error;
                }
            };

            // Reached only for a null message.
            return processState.NotInAct;
        }

        /// <summary>
        /// Turns collected attachment files into the single path that RecordHistory accepts. One
        /// file is returned as it is. Several are zipped under a name from the Act library and the
        /// originals are deleted; for example three files give one zip and three delete attempts.
        /// An empty list returns null.
        /// </summary>
        private string SaveAttachments(List<string> attachments)
        {
            if (attachments.Count == 1)
            {
                Logging.WriteLine("     Found one attachment, attaching without change: " + attachments[0]);
                
                // Return one attachment
                return attachments[0];
            }
            else if (attachments.Count > 0)
            {
                Logging.WriteLine("     Found multiple (" + attachments.Count + ") attachments, zipping them...");

                // Zip up the attachments
                var zipFilename = ZipFiles.CreateZip(act.GetAttachmentZipFilename(), attachments.ToArray());
                
                // Cleanup
                foreach (string a in attachments)
                {
                    // Remove original file
                    try { File.Delete(a); } catch { }
                }

                Logging.WriteLine("     Multiple attachments, resolved to zip attachment: " + zipFilename);

                // Return zip filename
                return zipFilename;
            }

            return null;
        }

        /// <summary>
        /// When the header contains "&lt;", only text inside angle brackets is taken. Brackets
        /// inside double quotes are ignored, and addresses are lowercased, deduplicated and
        /// filtered by domain. Without "&lt;", the header value is split at commas and each
        /// address is handled the same way.
        /// </summary>
        private List<string> ExtractRecipientEmails(string toString)
        {
            // Always returns a list, empty when the header is blank or every address is dropped,
            // and never null.
            List<string> outResult = new List<string>();

            if (!string.IsNullOrWhiteSpace(toString))
            {
                // Example: "First Last" <first.last@domain.example>
                if (toString.Contains("<"))
                {
                    // Extract only email address between < and >
                    bool insideAngleBrackets = false;
                    bool insideQuote = false;
                    string emailAddress = "";
                    foreach (char c in toString)
                    {
                        if (c == '"')
                        {
                            insideQuote = !insideQuote;
                        }
                        else if (c == '<' && !insideQuote)
                        {
                            insideAngleBrackets = true;
                        }
                        else if (c == '>')
                        {
                            if (!string.IsNullOrWhiteSpace(emailAddress) && !outResult.Contains(emailAddress.ToLower()) && IsValidEmailDomain(emailAddress))
                            {
                                Logging.WriteLine(emailAddress);
                                outResult.Add(emailAddress.ToLower());
                            }
                            // Clears the buffer on every '>' so that the next bracketed address
                            // starts empty.
                            emailAddress = "";
                            insideAngleBrackets = false;
                        }
                        else if (insideAngleBrackets)
                        {
                            emailAddress += c;
                        }
                    }
                }
                else
                {
                    Logging.WriteLine(toString);
                    // Example: first@domain.example, second@domain.example
                    foreach (string address in toString.Split(','))
                    {
                        string emailAddress = address.Trim();
                        if (!string.IsNullOrWhiteSpace(emailAddress) && !outResult.Contains(emailAddress.ToLower()) && IsValidEmailDomain(emailAddress))
                        {
                            outResult.Add(emailAddress.ToLower());
                        }
                    }
                }
            }
            return outResult;
        }

        /// <summary>
        /// Uses the recipient parser on the From value and keeps its first address. It returns null
        /// when the value yields no address that passes the domain filter.
        /// </summary>
        private string ExtractSenderEmail(string fromString)
        {
            Logging.WriteLine("   Invalid Email format: " + fromString);

            List<string> from = ExtractRecipientEmails(fromString);
            if (from != null && from.Count > 0)
            {
                return from[0];
            }

            return null;
        }

        /// <summary>
        /// Returns false for a blank address or one whose domain appears in ignoreDomains; any
        /// other address, including one without '@', passes.
        /// </summary>
        private bool IsValidEmailDomain(string emailAddress)
        {
            Logging.Write("   Checking email domain...");
            if (!string.IsNullOrWhiteSpace(emailAddress))
            {
                if (s.ignoreDomains != null && s.ignoreDomains.Length > 0)
                {
                    // Splitting at most in two keeps everything after the first '@' as the domain:
                    // "a@b@c" gives the domain "b@c".
                    string[] parts = emailAddress.Split(new char[] { '@' }, count: 2);
                    if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
                    {
                        if (s.ignoreDomains.Contains(parts[1].ToLower()))
                        {
                            Logging.WriteLine(emailAddress + " is skipped, domain " + parts[1] + " is on ignore list", adjustIndent: false);
                            return false;
                        }
                    }
                }

                Logging.WriteLine(" Valid domain.", adjustIndent: false);
            }
            else
            {
                Logging.WriteLine(" Skipping because email address is blank!", adjustIndent: false);
                return false;
            }
            return true;
        }
    }
}
