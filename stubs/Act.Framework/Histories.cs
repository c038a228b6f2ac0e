// Stand-in for the Act! for Windows SDK (Act.Framework): histories, history types and attachments, kept in the JSON
// database file; attached files are copied into "<database>-database files/Attachments" beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.Histories;
using Act.Framework.SupplementalFiles;
using Act.Shared.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Act.Framework.Histories
{
    public enum HistoryClearType { NotComplete = 0, Complete = 1 }

    public enum HistoryField { HistoryTypeID = 2, Regarding = 5, HistoryDate = 14 }

    [JsonObject(MemberSerialization.OptIn)]
    public class HistoryType
    {
        [JsonProperty("id")] public int HistoryTypeId { get; internal set; }
        [JsonProperty("name")] public string Name { get; internal set; }
        [JsonProperty("clearType"), JsonConverter(typeof(StringEnumConverter))] public HistoryClearType ClearType { get; internal set; }
        [JsonProperty("activityTypeName")] public string ActivityTypeName { get; internal set; }
        [JsonProperty("isDefault")] public bool IsDefault { get; internal set; }
    }

    /// <summary>A history record: date, regarding, details, type, user, linked records and attached file.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class History : Entity
    {
        internal Db Db;
        Attachment attachment;

        [JsonProperty("typeId")] public int HistoryTypeID { get; internal set; }
        [JsonProperty("date")] public DateTime StartTime { get; internal set; }
        [JsonProperty("endDate")] public DateTime EndTime { get; internal set; }
        [JsonProperty("regarding")] public string Regarding { get; internal set; }
        [JsonProperty("details")] public string Details { get; internal set; }
        /// <summary>The managing user.</summary>
        [JsonProperty("userId")] internal Guid UserId;
        [JsonProperty("private")] internal bool IsPrivate;
        [JsonProperty("contacts")] internal List<Guid> ContactIds = new List<Guid>();
        [JsonProperty("companies")] internal List<Guid> CompanyIds = new List<Guid>();
        [JsonProperty("groups")] internal List<Guid> GroupIds = new List<Guid>();
        /// <summary>The attached file's name in the attachments folder (or its full path for a shortcut).</summary>
        [JsonProperty("attachment")] public string AttachmentFileName { get; internal set; }
        [JsonProperty("attachmentName")] public string AttachmentDisplayName { get; internal set; }
        [JsonProperty("createDate")] public DateTime CreateDate { get; internal set; } = DateTime.Now;
        [JsonProperty("editDate")] public DateTime EditDate { get; internal set; } = DateTime.Now;
        [JsonProperty("activityClearedId")] public Guid ActivityClearedId { get; internal set; }

        public string Duration => ActivityDateTimeUtilities.DurationString(EndTime - StartTime, false);
        public HistoryType HistoryType => Db.HistoryTypes.FirstOrDefault(t => t.HistoryTypeId == HistoryTypeID);
        public string ManageUserName => Db.Users.FirstOrDefault(u => u.ID == UserId)?.DisplayName;
        public OpportunityList OpportunityList => new OpportunityList(null);
        public bool HasAttachment => !string.IsNullOrEmpty(AttachmentFileName);

        /// <summary>The attached file; an attachment set here is stored by Update().</summary>
        public Attachment Attachment
        {
            get => attachment ?? (HasAttachment ? new Attachment(Path.Combine(Db.FilesFolder + "Attachments", AttachmentFileName), AttachmentDisplayName, true) : null);
            set
            {
                attachment = value;
                if (value == null)
                    AttachmentFileName = AttachmentDisplayName = null;
            }
        }

        /// <summary>Stores a newly set attachment (copying the file beside the database) and writes the database file.</summary>
        public void Update()
        {
            if (attachment != null)
            {
                string name = attachment.Path;
                if (!attachment.Shortcut)
                {
                    string folder = Directory.CreateDirectory(Db.FilesFolder + "Attachments").FullName;
                    name = System.IO.Path.GetFileName(attachment.Path);
                    if (File.Exists(System.IO.Path.Combine(folder, name)))
                        name = System.IO.Path.GetFileNameWithoutExtension(name) + "-" + ID.ToString("N") + System.IO.Path.GetExtension(name);
                    File.Copy(attachment.Path, System.IO.Path.Combine(folder, name), true);
                }
                AttachmentFileName = name;
                AttachmentDisplayName = attachment.DisplayName;
                attachment = null;
            }
            EditDate = DateTime.Now;
            Db.Save(this);
        }
    }

    public class HistoryList : DataList
    {
        internal HistoryList(IEnumerable records) : base(records) { }
        public History this[int index] => (History)items[index];
    }

    public class HistoryFieldDescriptor : ComponentModel.DBFieldDescriptor
    {
        readonly HistoryField field;

        public HistoryFieldDescriptor(HistoryField field) : base(new[] { field.ToString(), field.ToString(), field.ToString().ToUpperInvariant() }, "History")
        {
            this.field = field;
        }

        public override object GetValue(object component)
        {
            History h = (History)component;
            return field == HistoryField.HistoryDate ? h.StartTime : field == HistoryField.Regarding ? h.Regarding : (object)h.HistoryTypeID;
        }
    }

    public class HistorySortCriteria : SortCriteria
    {
        public HistorySortCriteria(HistoryFieldDescriptor field, ListSortDirection direction) : base(field, direction) { }
    }

    public class HistoryManager
    {
        readonly Db db;
        internal HistoryManager(Db db) { this.db = db; }

        public HistoryType GetHistoryType(string name) => db.HistoryTypes.FirstOrDefault(t => Db.Same(t.Name, name));
        public HistoryType[] GetHistoryTypes(ActivityType activityType, bool includeSystem) =>
            db.HistoryTypes.Where(t => activityType == null || Db.Same(t.ActivityTypeName, activityType.Name)).ToArray();
        public HistoryType[] GetHistoryTypes(ActivityType activityType, bool includeSystem, bool includeHidden) => GetHistoryTypes(activityType, includeSystem);
        public PickList GetPicklistForHistoryType(HistoryType type) => db.PickLists.GetPickList(type.Name) ?? db.PickLists.CreatePickList(PickListType.Standard, type.Name);
        public History GetHistory(Guid id) => db.Histories.FirstOrDefault(h => h.ID == id);

        public History CreateHistory(Contact contact, Guid activityClearedId, HistoryType type, bool isPrivate, DateTime start, DateTime end, string regarding, string details) =>
            CreateHistory(new ContactList(new[] { contact }), null, null, null, activityClearedId, type, isPrivate, start, end, regarding, details, null, db.CurrentUser.ID, db.CurrentUser.ID);

        public History CreateHistory(ContactList contacts, GroupList groups, CompanyList companies, Guid activityClearedId, HistoryType type, bool isPrivate,
            DateTime start, DateTime end, string regarding, string details, Attachment attachment, Guid createUserId, Guid manageUserId) =>
            CreateHistory(contacts, groups, companies, null, activityClearedId, type, isPrivate, start, end, regarding, details, attachment, createUserId, manageUserId);

        /// <summary>Creates a history linked to the given records, for the managing user, and writes the database file.</summary>
        public History CreateHistory(ContactList contacts, GroupList groups, CompanyList companies, OpportunityList opportunities, Guid activityClearedId, HistoryType type,
            bool isPrivate, DateTime start, DateTime end, string regarding, string details, Attachment attachment, Guid createUserId, Guid manageUserId)
        {
            History h = new History
            {
                Db = db, HistoryTypeID = type.HistoryTypeId, StartTime = start, EndTime = end, Regarding = regarding, Details = details,
                IsPrivate = isPrivate, UserId = manageUserId, ActivityClearedId = activityClearedId, Attachment = attachment,
                ContactIds = Ids(contacts), CompanyIds = Ids(companies), GroupIds = Ids(groups),
            };
            h.Update();
            return h;
        }

        static List<Guid> Ids(DataList list) => list?.Cast<Entity>().Select(e => e.ID).ToList() ?? new List<Guid>();

        HistoryList Find(SortCriteria[] sort, Func<History, bool> linked, IFilterCriteria[] filters) =>
            new HistoryList(Db.Sort(db.Histories.Where(h => linked(h) && (filters ?? new IFilterCriteria[0]).All(f => FilterClause.Passes(f, h))), sort));

        public HistoryList GetHistories(SortCriteria[] sort, IFilterCriteria[] filters) => Find(sort, h => true, filters);
        public HistoryList GetHistories(SortCriteria[] sort, Contact contact, IFilterCriteria[] filters) => Find(sort, h => h.ContactIds.Contains(contact.ID), filters);
        public HistoryList GetHistories(SortCriteria[] sort, Contact contact, IFilterCriteria[] filters, bool includePrivate) => GetHistories(sort, contact, filters);

        /// <summary>Histories of the company; with Union also those of its contacts.</summary>
        public HistoryList GetHistories(SortCriteria[] sort, Company company, AggregationType aggregation, IFilterCriteria[] filters, bool includePrivate) =>
            Find(sort, h => h.CompanyIds.Contains(company.ID) || (aggregation == AggregationType.Union && db.Contacts.Any(c => c.CompanyID == company.ID && h.ContactIds.Contains(c.ID))), filters);

        public HistoryList GetHistories(SortCriteria[] sort, Group group, AggregationType aggregation, IFilterCriteria[] filters, bool includePrivate) =>
            Find(sort, h => h.GroupIds.Contains(group.ID) || (aggregation == AggregationType.Union && h.ContactIds.Any(group.ContactIds.Contains)), filters);

        public HistoryList GetHistories(SortCriteria[] sort, Opportunity opportunity, IFilterCriteria[] filters, bool includePrivate) => Find(sort, h => false, filters);
        public HistoryList GetHistories(Activity activity) => new HistoryList(db.Histories.Where(h => h.ActivityClearedId == activity.ActivityId));
    }
}

namespace Act.Framework.SupplementalFiles
{
    public enum AttachmentMate { File = 1, History = 2 }

    /// <summary>A file to attach (or attached) to a record.</summary>
    public class Attachment : IDisposable
    {
        internal readonly string Path, DisplayName;
        internal readonly bool Shortcut;

        internal Attachment(string path, string displayName, bool shortcut)
        {
            Path = path;
            DisplayName = displayName;
            Shortcut = shortcut;
        }

        public void Dispose() { }
    }

    public class Workgroup
    {
        internal Workgroup(string path) { Path = path; }
        public string Path { get; }
    }

    public class SupplementalFileManager
    {
        readonly Db db;
        internal SupplementalFileManager(Db db) { this.db = db; }

        /// <summary>The supplemental files folder beside the database file (with a trailing separator).</summary>
        public Workgroup Workgroup => new Workgroup(db.FilesFolder);

        public Attachment CreateAttachment(AttachmentMate mate, string file, string displayName, bool deleteSource) =>
            File.Exists(file) ? new Attachment(file, displayName, false) : throw new FileNotFoundException("Attachment file not found.", file);

        public Attachment CreateShortcutAttachment(AttachmentMate mate, string file, string displayName, bool deleteSource) =>
            File.Exists(file) ? new Attachment(System.IO.Path.GetFullPath(file), displayName, true) : throw new FileNotFoundException("Attachment file not found.", file);

        /// <summary>Attaches the file to the history with that id and stores it.</summary>
        public void AddAttachment(Attachment attachment, Guid historyId)
        {
            History h = db.Histories.First(x => x.ID == historyId);
            h.Attachment = attachment;
            h.Update();
        }
    }
}
