/*
 * Wraps Microsoft Graph calls for one signed-in user: it signs in with a username and password,
 * then finds mail folders and Outlook categories, pages through messages and contacts, and creates
 * contacts. Authenticate must run first, because it sets the shared graphClient that every other
 * method uses. Each listing method follows NextPageRequest until no page remains, collects the
 * items and can pass each one to an optional callback. Names placed in OData filters have their
 * single quotes doubled so they stay valid string literals.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Linq;
using System.Threading.Tasks;
#region Microsoft
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Graph.Auth;
#endregion

namespace IxviVex
{
    using System.Net.Http;

    class Microsoft365
    {
        string tenantCommon = "common";
        string tenantOrganizations = "organizations";
        string tenantConsumers = "consumers";

        /// <summary>
        /// Null until Authenticate assigns it; calling any other method before that fails when
        /// graphClient is dereferenced.
        /// </summary>
        GraphServiceClient graphClient = null;
        /// <summary>
        /// Returns true or throws; there is no path that returns false, so callers should treat an
        /// exception as a failed sign-in.
        /// </summary>
        public async Task<bool> Authenticate(string clientId, string tenantId, string[] scopes, string emailAddress, SecureString password)
        {
            // A public client application, because the username/password token flow used by
            // UsernamePasswordProvider does not accept a client secret.
            var publicClientApplication = PublicClientApplicationBuilder.Create(clientId).WithTenantId(tenantId).Build();
            var userNamePasswordProvider = new UsernamePasswordProvider(publicClientApplication, scopes);
            graphClient = new GraphServiceClient(userNamePasswordProvider, null);

            // The /me request is what actually acquires a token with these credentials, so wrong
            // credentials or missing consent surface here as an exception rather than on a later
            // call.
            await graphClient.Me.Request().WithUsernamePassword(emailAddress, password).GetAsync();

            return true;
        }

        /// <summary>
        /// Returns the inbox itself for the name "inbox" (current-culture, case-insensitive);
        /// otherwise it searches only the inbox's direct children and returns null when none
        /// matches.
        /// </summary>
        public async Task<MailFolder> GetEmailInboxSubfolder(string subfolderName)
        {
            MailFolder mailFolder = null;

            IMailFolderRequest mailFolderRequest = graphClient.Me.MailFolders["inbox"].Request();
            MailFolder inboxFolder = await mailFolderRequest.GetAsync();

            if (subfolderName.Equals("inbox", StringComparison.CurrentCultureIgnoreCase))
            {
                return inboxFolder;
            }

            // Quote escaping example: the name Bob's becomes the literal 'Bob''s' inside the
            // filter.
            IMailFolderChildFoldersCollectionPage mailFolderChildFoldersCollectionPage = await graphClient.Me.MailFolders[inboxFolder.Id].ChildFolders.Request().Filter($"displayName eq '{subfolderName?.Replace("'", "''")}'").GetAsync();

            while (mailFolderChildFoldersCollectionPage != null && mailFolderChildFoldersCollectionPage.Count > 0)
            {
                // The server filter already narrows by name, but the match is checked again on the
                // client with a case-insensitive comparison before it is accepted.
                mailFolder = mailFolderChildFoldersCollectionPage.FirstOrDefault((x) => x.DisplayName.Equals(subfolderName, StringComparison.CurrentCultureIgnoreCase));

                if (mailFolder != null)
                {
                    break;
                }

                // A page with no match moves on to the next page; the loop also ends as soon as a
                // page comes back empty.
                if (mailFolderChildFoldersCollectionPage.NextPageRequest != null)
                {
                    mailFolderChildFoldersCollectionPage = await mailFolderChildFoldersCollectionPage.NextPageRequest.GetAsync();
                }
                else
                {
                    mailFolderChildFoldersCollectionPage = null;
                }
            }
            return mailFolder;
        }

        /// <summary>
        /// Same search as the subfolder lookup, but over the mailbox's top-level folders, returning
        /// null when no display name matches.
        /// </summary>
        public async Task<MailFolder> GetEmailRootFolder(string folderName)
        {
            MailFolder mailFolder = null;

            IUserMailFoldersCollectionPage mailFoldersCollectionPage = await graphClient.Me.MailFolders.Request().Filter($"displayName eq '{folderName?.Replace("'", "''")}'").GetAsync();

            while (mailFoldersCollectionPage != null && mailFoldersCollectionPage.Count > 0)
            {
                mailFolder = mailFoldersCollectionPage.FirstOrDefault((x) => x.DisplayName.Equals(folderName, StringComparison.CurrentCultureIgnoreCase));
                if (mailFolder != null)
                {
                    break;
                }

                if (mailFoldersCollectionPage.NextPageRequest != null)
                {
                    mailFoldersCollectionPage = await mailFoldersCollectionPage.NextPageRequest.GetAsync();
                }
                else
                {
                    mailFoldersCollectionPage = null;
                }
            }
            return mailFolder;
        }

        /// <summary>
        /// Returns every message in the folder that carries the category inActCategory, sorted by
        /// subject and fetched 20 per page; the callback's bool result is ignored.
        /// </summary>
        public async Task<List<Message>> GetEmail(MailFolder mailFolder, Func<Message, bool> processingFunction, string inActCategory, bool plainTextBody = false)
        {
            List<Message> messageList = new List<Message>();
            IMailFolderMessagesCollectionRequest messagesRequest = graphClient.Me.MailFolders[mailFolder.Id].Messages.Request().OrderBy("subject").Filter($"categories/any(f:f eq '{inActCategory?.Replace("'", "''")}')").Top(20);

            if (plainTextBody)
            {
                // The Prefer header asks Graph to return message bodies as plain text instead of
                // HTML.
                messagesRequest.Headers.Add(new HeaderOption("Prefer", "outlook.body-content-type=\"text\""));
            }

            IMailFolderMessagesCollectionPage mailFolderMessages = await messagesRequest.GetAsync();

            while (mailFolderMessages != null && mailFolderMessages.Count > 0)
            {
                if (mailFolderMessages.CurrentPage.Count > 0)
                {
                    // The count logged is for the current page only, so with 45 matching messages
                    // the log would show 20, 20 and then 5.
                    Logging.WriteLine(string.Format("Exchange query returned {0} messages", mailFolderMessages.Count));
                    messageList.AddRange(mailFolderMessages.CurrentPage.ToList());
                }

                if (processingFunction != null)
                {
                    foreach (var message in mailFolderMessages)
                    {
                        processingFunction(message);
                    }
                }

                if (mailFolderMessages.NextPageRequest != null)
                {
                    if (plainTextBody)
                    {
                        // The header is added again for each next-page request so that later pages
                        // also return plain-text bodies like the first one.
                        mailFolderMessages.NextPageRequest.Headers.Add(new HeaderOption("Prefer", "outlook.body-content-type=\"text\""));
                    }

                    mailFolderMessages = await mailFolderMessages.NextPageRequest.GetAsync();
                }
                else
                {
                    mailFolderMessages = null;
                }
            }

            return messageList;
        }

        /// <summary>
        /// Pages through the folder's delta query using the same plain-text header handling as
        /// GetEmail; the collected list is never returned and the result is always null, so callers
        /// receive the messages only through processingFunction.
        /// </summary>
        public async Task<string> GetEmailDelta(MailFolder mailFolder, Func<Message, bool> processingFunction, bool plainTextBody = false)
        {
            List<Message> messageList = new List<Message>();

            IMessageDeltaRequest requestDelta = graphClient.Me.MailFolders[mailFolder.Id].Messages.Delta().Request().OrderBy("subject").Top(20);

            if (plainTextBody)
            {
                requestDelta.Headers.Add(new HeaderOption("Prefer", "outlook.body-content-type=\"text\""));
            }

            IMessageDeltaCollectionPage deltaList = await requestDelta.GetAsync();

            while (deltaList != null && deltaList.Count > 0)
            {
                if (deltaList.CurrentPage.Count > 0)
                {
                    Logging.WriteLine($"Exchange delta query returned {deltaList.Count} messages");
                    messageList.AddRange(deltaList.CurrentPage.ToList());
                }

                if (processingFunction != null)
                {
                    foreach (var deltaItem in deltaList)
                    {
                        processingFunction(deltaItem);
                    }
                }

                // The delta query ends on a page that has no next link, which ends the loop.
                if (deltaList.NextPageRequest != null)
                {
                    if (plainTextBody)
                    {
                        deltaList.NextPageRequest.Headers.Add(new HeaderOption("Prefer", "outlook.body-content-type=\"text\""));
                    }

                    deltaList = await deltaList.NextPageRequest.GetAsync();
                }
                else
                {
                    deltaList = null;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up a master category by its exact display name and returns the first match; if
        /// none exists and create is true, it creates one with the Preset7 colour.
        /// </summary>
        public async Task<OutlookCategory> GetOutlookCategory(string categoryName, bool create = true)
        {
            Logging.Write($"Searching mail categories for category {categoryName}" );

            IOutlookUserMasterCategoriesCollectionPage outlookCategories = await graphClient.Me.Outlook.MasterCategories.Request().Filter($"displayName eq '{categoryName?.Replace("'", "''")}'").GetAsync();

            if (outlookCategories != null && outlookCategories.Count > 0)
            {
                Logging.WriteLine($"Using actintime category", false);
                return outlookCategories[0];
            }

            Logging.WriteLine($"Looking for actintime named category", false);

            if (create == true)
            {
                Logging.Write($"Creating a category {categoryName}");
                // A failure to create the category is logged and swallowed, so the caller gets
                // null just as when create is false.
                try
                {
                    OutlookCategory outlookCategory = await graphClient.Me.Outlook.MasterCategories.Request().AddAsync(new OutlookCategory { DisplayName = categoryName, Color = CategoryColor.Preset7 });
                    if (outlookCategory != null)
                    {
                        Logging.WriteLine($"using actintime category");
                        return outlookCategory;
                    }
                }
                catch (Exception e)
                {
                    Logging.WriteLine($"Unable to create category");
                    Logging.WriteLine($"{e.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Collects all of the user's contacts sorted by display name, 100 per page, and also hands
        /// each one to the optional callback.
        /// </summary>
        public async Task<List<Microsoft.Graph.Contact>> GetContacts(Func<Microsoft.Graph.Contact, bool> processingFunction)
        {
            List<Microsoft.Graph.Contact> contactsList = new List<Microsoft.Graph.Contact>();
            Microsoft.Graph.IUserContactsCollectionPage contactsCollectionResult = await graphClient.Me.Contacts.Request().OrderBy("displayName").Top(100).GetAsync();

            while (contactsCollectionResult != null && contactsCollectionResult.Count > 0)
            {
                if (contactsCollectionResult.CurrentPage.Count > 0)
                {
                    Logging.WriteLine(string.Format("Exchange contact query returned {0} contacts", contactsCollectionResult.Count));
                    contactsList.AddRange(contactsCollectionResult.CurrentPage.ToList());
                }

                if (processingFunction != null)
                {
                    foreach (var contact in contactsCollectionResult)
                    {
                        processingFunction(contact);
                    }
                }

                if (contactsCollectionResult.NextPageRequest != null)
                {
                    contactsCollectionResult = await contactsCollectionResult.NextPageRequest.GetAsync();
                }
                else
                {
                    contactsCollectionResult = null;
                }
            }
            return contactsList;
        }

        /// <summary>
        /// Posts the contact to the user's default contacts folder and returns the object Graph
        /// sends back, which carries the server-assigned Id.
        /// </summary>
        public async Task<Microsoft.Graph.Contact> CreateContact(Microsoft.Graph.Contact emailContact)
        {
            return await graphClient.Me.Contacts.Request().AddAsync(emailContact);
        }
    }
}
