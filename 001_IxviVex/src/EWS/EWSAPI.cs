using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace IxviVex.EWS
{
    /// <summary>
    /// One EWS connection, signed in as currentUsername. Well-known folders without a mailbox, and
    /// GetFolder_ByName, resolve to that user's own mailbox.
    /// </summary>
    public class EWSAPI
    {
        private ExchangeService service;
        public string currentUsername;
        /// <summary>
        /// Items per search page and per batch when items are loaded; the pageSize given to the
        /// constructor when it is above 0.
        /// </summary>
        public int EWSITEMSPAGESIZE = 100;

        public EWSAPI(string user, string password, string ewsUrl, bool exchange2010, bool useDefaultCredentials, int? pageSize)
        {
            currentUsername = user;
            if (pageSize.HasValue && pageSize.Value > 0)
                EWSITEMSPAGESIZE = pageSize.Value;

            service = new ExchangeService(exchange2010 ? ExchangeVersion.Exchange2010_SP2 : ExchangeVersion.Exchange2013);
            if (useDefaultCredentials)
                service.UseDefaultCredentials = true;
            else
                service.Credentials = new WebCredentials(user, password);
            service.Url = new Uri(ewsUrl);
        }

        public Folder GetFolder(FolderId folderId)
        {
            return Folder.Bind(service, folderId);
        }

        /// <summary>
        /// Searches all folders under the message root (case-insensitive display name); null when
        /// none matches. The first match in folder order wins.
        /// </summary>
        public Folder GetFolder_ByName(string folderName)
        {
            Folder root = GetFolder(new FolderId(WellKnownFolderName.MsgFolderRoot));
            return GetSubFolders(root, true).FirstOrDefault(f => f.DisplayName.Equals(folderName, StringComparison.CurrentCultureIgnoreCase));
        }

        public List<Folder> GetSubFolders(Folder folder, bool deep)
        {
            FolderView view = new FolderView(int.MaxValue) { Traversal = deep ? FolderTraversal.Deep : FolderTraversal.Shallow };
            return folder.FindFolders(view).Folders.ToList();
        }

        /// <summary>
        /// Loads the items EWSITEMSPAGESIZE at a time, with their MIME content when asked. Items
        /// that are gone from the server are left out.
        /// </summary>
        public List<Item> GetItems(Collection<ItemId> itemIds, bool includeMimeContent)
        {
            PropertySet properties = includeMimeContent
                ? new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.MimeContent)
                : new PropertySet(BasePropertySet.FirstClassProperties);
            List<Item> items = new List<Item>();
            for (int idx = 0; idx < itemIds.Count; idx += EWSITEMSPAGESIZE)
            {
                foreach (GetItemResponse response in service.BindToItems(itemIds.Skip(idx).Take(EWSITEMSPAGESIZE), properties))
                {
                    if (response.Item != null)
                        items.Add(response.Item);
                }
            }
            return items;
        }

        /// <summary>
        /// Mail sent (or received) since lastRun and, unless categories are ignored or messages are
        /// reprocessed, carrying none of the categories. Null when there is nothing to filter on.
        /// </summary>
        public SearchFilter InitialiseSearch(string[] categories, DateTimeOffset? lastRun, bool ignoreCategories, bool sentItems, bool reprocessMessages, out ItemView view)
        {
            view = new ItemView(EWSITEMSPAGESIZE);
            SearchFilter.SearchFilterCollection filter = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
            if (lastRun.HasValue)
                filter.Add(new SearchFilter.IsGreaterThanOrEqualTo(sentItems ? ItemSchema.DateTimeSent : ItemSchema.DateTimeReceived, lastRun.Value.UtcDateTime));
            if (!ignoreCategories && !reprocessMessages && categories != null)
            {
                foreach (string category in categories)
                    filter.Add(new SearchFilter.Not(new SearchFilter.IsEqualTo(ItemSchema.Categories, category)));
            }
            return filter.Count > 0 ? filter : null;
        }

        /// <summary>
        /// Adds the category when the message does not have it yet and saves the message.
        /// </summary>
        public void SetItemCategory(EmailMessage message, string category)
        {
            if (message.Categories.Contains(category))
                return;
            message.Categories.Add(category);
            message.Update(ConflictResolutionMode.AlwaysOverwrite);
        }

        public void SaveToEMLFile(EmailMessage message, string fileName)
        {
            message.Load(new PropertySet(ItemSchema.MimeContent));
            File.WriteAllBytes(fileName, message.MimeContent.Content);
        }

        public AttachmentCollection GetAttachments(EmailMessage message)
        {
            message.Load(new PropertySet(BasePropertySet.FirstClassProperties));
            return message.Attachments;
        }
    }
}
