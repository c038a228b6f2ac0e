// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices) + an Exchange server: a folder is a directory of the
// mailbox folder (Inbox, Sent Items, any other name; nested directories are subfolders).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Inbox, SentItems, MsgFolderRoot }

    public enum FolderTraversal { Shallow, Deep }

    public class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
        public string Address { get; }
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) { FolderName = folderName; Mailbox = mailbox; }
        public FolderId(WellKnownFolderName folderName) { FolderName = folderName; }
        public FolderId(string uniqueId) { UniqueId = uniqueId; }

        public WellKnownFolderName? FolderName { get; }
        public Mailbox Mailbox { get; }
        public string UniqueId { get; }
    }

    public class Folder
    {
        internal readonly ExchangeService Service;
        internal readonly string Path;

        private Folder(ExchangeService service, string path)
        {
            Service = service;
            Path = path;
            Id = new FolderId(service.IdOf(path));
        }

        public FolderId Id { get; }
        public string DisplayName => System.IO.Path.GetFileName(Path);

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            string path = id.UniqueId != null ? service.PathOf(id.UniqueId) : null;
            if (id.FolderName.HasValue)
            {
                // every mailbox has its well-known folders
                string mailbox = service.MailboxPath(id.Mailbox?.Address ?? service.Me);
                path = id.FolderName == WellKnownFolderName.MsgFolderRoot ? mailbox
                    : System.IO.Path.Combine(mailbox, id.FolderName == WellKnownFolderName.Inbox ? "Inbox" : "Sent Items");
                // Unlike a real server, this stub creates the well-known folder's directory when
                // the mailbox exists.
                if (Directory.Exists(mailbox))
                    Directory.CreateDirectory(path);
            }
            if (!Directory.Exists(path) || service.IdOf(path).Length == 0)
                throw new InvalidOperationException("The specified folder could not be found in the store.");
            return new Folder(service, path);
        }

        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            var found = Directory.GetFiles(Path, "*.eml").Select(f => (Item)new EmailMessage(Service, f, null))
                .Where(i => searchFilter == null || searchFilter.Matches(i))
                .OrderByDescending(i => i.DateTimeReceived).ThenBy(i => i.Id.UniqueId).ToList();
            return new FindItemsResults<Item>(found, view);
        }

        public FindFoldersResults FindFolders(FolderView view)
        {
            var found = Directory.GetDirectories(Path, "*", view.Traversal == FolderTraversal.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(d => d, StringComparer.Ordinal).Select(d => new Folder(Service, d));
            return new FindFoldersResults { Folders = new Collection<Folder>(found.Skip(view.Offset).Take(view.PageSize).ToList()) };
        }
    }

    public abstract class PagedView
    {
        protected PagedView(int pageSize)
        {
            if (pageSize <= 0)
                throw new ArgumentException("The value must be greater than 0.", nameof(pageSize));
            PageSize = pageSize;
        }
        public int PageSize { get; }
        public int Offset { get; set; }
    }

    public class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize) { }
    }

    public class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize) { }
        public FolderTraversal Traversal { get; set; }
    }

    public class FindFoldersResults
    {
        public Collection<Folder> Folders { get; internal set; }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(List<TItem> all, PagedView view)
        {
            Items = new Collection<TItem>(all.Skip(view.Offset).Take(view.PageSize).ToList());
            MoreAvailable = view.Offset + Items.Count < all.Count;
            NextPageOffset = MoreAvailable ? view.Offset + Items.Count : (int?)null;
        }

        public Collection<TItem> Items { get; }
        public int? NextPageOffset { get; }
        public bool MoreAvailable { get; }

        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
