// Stand-in for the Act! for Windows SDK (Act.Framework): activities, opportunities, products, notes, pick lists, phones,
// teams, fields and the other managers, in their plainest working form (kept in memory while logged on).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Act.Framework.ActivityAccessors;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.Users;
using Act.Shared.Collections;
using Newtonsoft.Json;

namespace Act.Framework.Activities
{
    public enum ActivityField { ActivityTypeId, StartTime, EndTime, IsCleared, Regarding }

    public enum StandardActivityType { Meeting = 2 }

    public enum FirstInstanceRestriction { Activity = 0 }

    public interface IActivityFilterCriteria { }

    public class ActivityFieldDescriptor : DBFieldDescriptor
    {
        readonly ActivityField field;

        public ActivityFieldDescriptor(ActivityField field) : base(new[] { field.ToString(), field.ToString(), field.ToString().ToUpperInvariant() }, "Activity")
        {
            this.field = field;
        }

        public override object GetValue(object component)
        {
            Activity a = (Activity)component;
            switch (field)
            {
                case ActivityField.ActivityTypeId: return a.Type?.ActivityTypeId;
                case ActivityField.StartTime: return a.OccurTime;
                case ActivityField.EndTime: return a.OccurEndTime;
                case ActivityField.IsCleared: return a.IsCleared;
                default: return a.Regarding;
            }
        }
    }

    public class ActivityComparisonFilterCriteria : ComparisonFilterCriteria, IActivityFilterCriteria
    {
        public ActivityComparisonFilterCriteria(ActivityFieldDescriptor field, Operation op, object value) : base(field, op, value) { }
    }

    public class ActivityDateFilterCriteria : DateFilterCriteria, IActivityFilterCriteria
    {
        public ActivityDateFilterCriteria(ActivityFieldDescriptor field, DateTime start, DateTime end) : base(field, start, end) { }
    }

    public class ActivityInFilterCriteria : InFilterCriteria, IActivityFilterCriteria
    {
        public ActivityInFilterCriteria(ActivityFieldDescriptor field, Array values) : base(field, values) { }
    }

    public class ActivitySortCriteria : SortCriteria
    {
        public ActivitySortCriteria(ActivityFieldDescriptor field, ListSortDirection direction) : base(field, direction) { }
    }

    public class ActivityPriority
    {
        public string Name { get; internal set; } = "Low";
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ActivityType
    {
        [JsonProperty("id")] public int ActivityTypeId { get; internal set; }
        [JsonProperty("name")] public string Name { get; internal set; }
        public Image Image { get; internal set; }
    }

    public class BareCustomHistoryType
    {
        internal readonly string Name;
        internal readonly HistoryClearType ClearType;

        public BareCustomHistoryType(string name, string description, HistoryClearType clearType, bool isDefault)
        {
            Name = name;
            ClearType = clearType;
        }
    }

    public class ActivityContact
    {
        internal Contact Contact;
        public string FirstName => Contact.FirstName;
        public string LastName => Contact.LastName;
    }

    public class ActivityContactCollection : IEnumerable
    {
        internal readonly List<Contact> Contacts = new List<Contact>();
        public void Add(Contact contact) => Contacts.Add(contact);
        public void Clear() => Contacts.Clear();
        public IEnumerator GetEnumerator() => Contacts.Select(c => new ActivityContact { Contact = c }).GetEnumerator();
    }

    public interface IActivity
    {
        ActivityContactCollection ActivityContacts { get; }
        string Details { get; }
        string Duration { get; }
        string Location { get; }
        DateTime OccurEndTime { get; }
        DateTime OccurTime { get; }
        ActivityPriority Priority { get; }
        string Regarding { get; }
        string ScheduledBy { get; }
        string ScheduledFor { get; }
        string ScheduledWith { get; }
        string ScheduledWithCompany { get; }
        string ScheduledWithPhone { get; }
        string TimeAndDurationString { get; }
        ActivityType Type { get; }
    }

    /// <summary>A scheduled activity, kept in memory while logged on.</summary>
    public class Activity : IActivity
    {
        internal Db Db;
        internal User ScheduledForUser;
        internal readonly List<Guid> CompanyIds = new List<Guid>(), GroupIds = new List<Guid>(), OpportunityIds = new List<Guid>();

        public Guid ActivityId { get; } = Guid.NewGuid();
        public Guid ActivitySeriesAppliedId { get; internal set; }
        public DateTime CreateDate { get; } = DateTime.Now;
        public string ExternalId { get; set; }
        public bool IsCleared { get; internal set; }
        public ActivityContactCollection ActivityContacts { get; } = new ActivityContactCollection();
        public string Details { get; set; }
        public string Duration => ActivityDateTimeUtilities.DurationString(OccurEndTime - OccurTime, false);
        public string Location { get; set; }
        public DateTime StartTime { get => OccurTime; set { OccurEndTime += value - OccurTime; OccurTime = value; } }
        public DateTime OccurTime { get; internal set; }
        public DateTime OccurEndTime { get; internal set; }
        public ActivityPriority Priority { get; set; } = new ActivityPriority();
        public string Regarding { get; set; }
        public string ScheduledBy => Db.CurrentUser?.DisplayName;
        public string ScheduledFor => ScheduledForUser?.DisplayName;
        public string ScheduledWith => string.Join(", ", ActivityContacts.Contacts.Select(c => c.FullName));
        public string ScheduledWithCompany => ActivityContacts.Contacts.FirstOrDefault()?.Company;
        public string ScheduledWithPhone => ActivityContacts.Contacts.FirstOrDefault()?.Text("Phone");
        public string TimeAndDurationString => OccurTime.ToShortTimeString() + " " + Duration;
        public ActivityType Type { get; internal set; }

        public void SetOpportunities(OpportunityList opportunities) => OpportunityIds.AddRange(opportunities.Cast<Opportunity>().Select(o => o.ID));

        public void Update()
        {
            if (!Db.Activities.Contains(this))
                Db.Activities.Add(this);
        }
    }

    public class ActivityTemplate : Activity
    {
        public Color BannerColor { get; set; }
        public bool IsAlarmed { get; set; }
        public bool IsTimeless { get; set; }
        public int LeadMinutes { get; set; }
        public void SetCompanies(CompanyList companies) => CompanyIds.AddRange(companies.Cast<Company>().Select(c => c.ID));
        public void SetGroups(GroupList groups) => GroupIds.AddRange(groups.Cast<Group>().Select(g => g.ID));
    }

    public class ActivityList : DataList
    {
        internal ActivityList(IEnumerable records) : base(records) { }
        public Activity this[int index] => (Activity)items[index];
    }

    public static class ActivityDateTimeUtilities
    {
        public static string DurationString(TimeSpan duration, bool abbreviate) =>
            duration.TotalMinutes < 60 ? $"{(int)duration.TotalMinutes} minutes" : $"{duration.TotalHours:0.##} hours";

        public static TimeSpan ParseDurationString(string duration)
        {
            string[] parts = (duration ?? "").Trim().Split(' ');
            double n = double.TryParse(parts[0], out double v) ? v : 0;
            return parts.Length > 1 && parts[1].StartsWith("h", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromHours(n) : TimeSpan.FromMinutes(n);
        }
    }

    public class ActivityManager
    {
        readonly Db db;
        internal ActivityManager(Db db) { this.db = db; }

        public DateTime MAX_SMALL_DATE_TIME => new DateTime(2079, 6, 6);

        public ActivityTemplate CreateActivity(ActivityType type, DateTime start, DateTime end, Guid scheduledForUserId) =>
            new ActivityTemplate { Db = db, Type = type, OccurTime = start, OccurEndTime = end, ScheduledForUser = db.Users.FirstOrDefault(u => u.ID == scheduledForUserId) };

        public void DeleteActivity(Activity activity, ActivityAccessor accessor, bool deleteSeries) => db.Activities.Remove(activity);

        public ContactList ActivityContactsAsContactList(IActivity activity, SortCriteria[] sort) => new ContactList(Db.Sort(activity.ActivityContacts.Contacts, sort));

        IEnumerable<Activity> Find(IActivityFilterCriteria[] filters, DateTime from, DateTime to) =>
            db.Activities.Where(a => a.OccurTime >= from && a.OccurTime <= to && (filters ?? new IActivityFilterCriteria[0]).All(f => FilterClause.Passes(f as IFilterCriteria, a)));

        public ActivityList GetActivityList(ActivitySortCriteria sort, IActivityFilterCriteria[] filters, DateTime from, DateTime to) =>
            new ActivityList(Db.Sort(Find(filters, from, to), new SortCriteria[] { sort }));

        public Activity[] GetActivitiesForCalendar(IActivityFilterCriteria[] filters, ActivityAccessor[] accessors, bool includePrivate, DateTime from, DateTime to) =>
            Find(filters, from, to).ToArray();

        public ActivityList GetActivitiesForContact(ActivitySortCriteria sort, IActivityFilterCriteria[] filters, Contact contact, FirstInstanceRestriction restriction) =>
            new ActivityList(Db.Sort(Find(filters, DateTime.MinValue, DateTime.MaxValue).Where(a => a.ActivityContacts.Contacts.Any(c => c.ID == contact.ID)), new SortCriteria[] { sort }));

        public ActivityList GetActivityInstancesByActivityId(Guid[] ids) => new ActivityList(db.Activities.Where(a => ids.Contains(a.ActivityId)));

        public ActivityType GetActivityType(StandardActivityType type) => GetActivityType(type.ToString());
        public ActivityType GetActivityType(string name) => db.ActivityTypes.FirstOrDefault(t => Db.Same(t.Name, name));
        public ActivityType[] GetActivityTypes() => db.ActivityTypes.ToArray();
        public ActivityType[] GetActivityTypes(bool includeSystem) => GetActivityTypes();
        public PickList GetRegardingPicklist(ActivityType type) => db.PickLists.GetPickList(type.Name) ?? db.PickLists.CreatePickList(PickListType.Standard, type.Name);

        /// <summary>Adds an activity type and its history types to the database file.</summary>
        public void InsertCustomActivityType(string name, string description, Image image, bool isEditable, BareCustomHistoryType[] historyTypes)
        {
            db.ActivityTypes.Add(new ActivityType { ActivityTypeId = db.ActivityTypes.Select(t => t.ActivityTypeId).DefaultIfEmpty(0).Max() + 1, Name = name, Image = image });
            foreach (BareCustomHistoryType h in historyTypes ?? new BareCustomHistoryType[0])
                db.HistoryTypes.Add(new HistoryType { HistoryTypeId = db.HistoryTypes.Select(t => t.HistoryTypeId).DefaultIfEmpty(0).Max() + 1, Name = h.Name, ClearType = h.ClearType, ActivityTypeName = name });
            db.Save();
        }
    }
}

namespace Act.Framework.ActivityAccessors
{
    public class ActivityAccessor
    {
        internal Guid UserId;
    }
}

namespace Act.Framework.ActivitySeries
{
    public class ActivitySeriesItem
    {
        public ActivityContactCollection ActivityContacts { get; } = new ActivityContactCollection();
        public ActivityAccessor Organizer { get; set; }
        public string Regarding { get; set; }
    }

    public class ActivitySeries
    {
        public List<ActivitySeriesItem> Items { get; } = new List<ActivitySeriesItem>();
        public string Name { get; internal set; }
    }

    public class ActivitySeriesManager
    {
        readonly List<ActivitySeries> templates = new List<ActivitySeries>();
        public bool ActivitySeriesNameExists(string name) => templates.Any(t => Db.Same(t.Name, name));
        public ActivitySeries[] GetActivitySeriesTemplates() => templates.ToArray();
        /// <summary>
        /// This stub ignores the series and the anchor date and schedules nothing, unlike the Act!
        /// SDK, which schedules the series' items as activities on the database.
        /// </summary>
        public void ScheduleActivitySeries(ActivitySeries series, DateTime anchorDate) { }
    }
}

namespace Act.Framework.Associations
{
    public enum StandardField { Role }

    public class Association
    {
        public MutableEntity EntityTwo { get; internal set; }
        public Dictionary<StandardField, object> Fields { get; } = new Dictionary<StandardField, object>();
    }

    public class AssociationManager
    {
        public Association[] GetAssociations(MutableEntity entity) => new Association[0];
    }

    public class AssociationsManager
    {
        public AssociationManager GetAssociationManager(MutableEntity one, MutableEntity two) => new AssociationManager();
    }
}

namespace Act.Framework.CalendarDelegates
{
    public enum CalendarAccessLevel { Free }

    public class UserCalendarDelegate
    {
        public CalendarAccessLevel CalendarAccessLevel { get; set; }
        public Guid RoleID { get; internal set; }
    }

    public class CalendarDelegateManager
    {
        readonly Db db;
        internal CalendarDelegateManager(Db db) { this.db = db; }

        public ActivityAccessor GetCalendarDelegateGrantorByAccessorId(Guid id) => new ActivityAccessor { UserId = id };
        public ActivityAccessor UserAsDelegationGrantor() => new ActivityAccessor { UserId = db.CurrentUser.ID };
        public UserCalendarDelegate[] UserDelegateList() => db.Users.Where(u => u != db.CurrentUser).Select(u => new UserCalendarDelegate { RoleID = u.Role.RoleID }).ToArray();
        /// <summary>
        /// Delegate access is not stored in this stub; the Act! SDK saves the given delegates for
        /// the user.
        /// </summary>
        public void UpdateDelegateAccess(Guid userId, UserCalendarDelegate[] delegates) { }
    }
}

namespace Act.Framework.CustomEntities
{
    public class CustomEntityFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal CustomEntityFieldDescriptor(string[] def) : base(def, "Product") { }
    }

    public class CustomEntityList<T> : DataList
    {
        internal CustomEntityList(IEnumerable records) : base(records) { }
    }
}

namespace Act.Framework.Database
{
    public enum FieldDataType { Character, InitialCaps, Lowercase, Uppercase, Number, Decimal, Currency, Date, DateTime, Time, AnnualEvent, Boolean, YesNo, Phone, PhoneNumber }

    public enum FieldProperty { DecimalPrecision, DefaultValue, Length, Mask, PickListAttribute }

    public class AddressTemplate
    {
        public int ID { get; internal set; }
    }

    public class DatabaseManager
    {
        /// <summary>
        /// Always true in this stub, whatever other sessions hold, unlike Act!, which reports
        /// whether a lock can be taken now.
        /// </summary>
        public bool CanILockImmediately() => true;
    }

    public class FieldDescriptorAttribute : Attribute { }

    public class DecimalPrecisionAttribute : FieldDescriptorAttribute
    {
        public DecimalPrecisionAttribute(int precision, int scale) { }
    }

    public class DefaultValueAttribute : FieldDescriptorAttribute
    {
        public DefaultValueAttribute(object value) { }
    }

    public class LengthAttribute : FieldDescriptorAttribute
    {
        public LengthAttribute(int length) { }
    }

    public class MaskAttribute : FieldDescriptorAttribute
    {
        public MaskAttribute(string mask) { }
    }

    public class FieldDescriptor
    {
        internal readonly string Name, DisplayName;
        internal readonly RecordType RecordType;

        public FieldDescriptor(string name, string displayName, RecordType recordType, FieldDataType type)
        {
            Name = name;
            DisplayName = displayName;
            RecordType = recordType;
        }

        public bool AllowEmpty { get; set; }
        public Dictionary<FieldProperty, FieldDescriptorAttribute> Attributes { get; } = new Dictionary<FieldProperty, FieldDescriptorAttribute>();
        public bool IsPrimary { get; set; }
        public bool IsTracked { get; set; }
        public int VirtualTypeID => 0;
    }

    public class FieldManager
    {
        readonly Db db;
        internal FieldManager(Db db) { this.db = db; }

        public FieldDescriptor[] GetFields(RecordType type) =>
            db.Fields(type, d => new FieldDescriptor(d[0], d[1], type, FieldDataType.Character)).Concat(db.NewFields.Where(f => f.RecordType == type)).ToArray();

        public void Save(FieldDescriptor field) => db.NewFields.Add(field);
    }
}

namespace Act.Framework.Notes
{
    public enum NoteField { CreateDate }

    public enum SystemNoteType { Detail }

    public class NoteType
    {
        public NoteType(SystemNoteType type) { }
    }

    public class Note
    {
        internal List<Note> Store;
        internal Guid OpportunityId;
        internal DateTime CreateDate;
        public string NoteText { get; internal set; }

        public void Update()
        {
            if (!Store.Contains(this))
                Store.Add(this);
        }
    }

    public class NoteList : DataList
    {
        internal NoteList(IEnumerable records) : base(records) { }
        public Note this[int index] => (Note)items[index];
    }

    public class NoteFieldDescriptor : DBFieldDescriptor
    {
        public NoteFieldDescriptor(NoteField field) : base(new[] { field.ToString(), field.ToString(), field.ToString().ToUpperInvariant() }, "Note") { }
        public override object GetValue(object component) => ((Note)component).CreateDate;
    }

    public class NoteSortCriteria : SortCriteria
    {
        public NoteSortCriteria(NoteFieldDescriptor field, ListSortDirection direction) : base(field, direction) { }
    }

    public class NoteManager
    {
        readonly Db db;
        internal NoteManager(Db db) { this.db = db; }

        public Note CreateNote(NoteType type, string text, DateTime date, bool isPrivate, object contacts, object companies, object groups,
            OpportunityList opportunities, object attachment, Guid createUserId, Guid manageUserId) =>
            new Note { Store = db.Notes, NoteText = text, CreateDate = date, OpportunityId = opportunities != null && opportunities.Count > 0 ? opportunities[0].ID : Guid.Empty };

        public NoteList GetNotes(NoteSortCriteria[] sort, Opportunity opportunity, object aggregation, bool includePrivate) =>
            new NoteList(Db.Sort(db.Notes.Where(n => n.OpportunityId == opportunity.ID), sort));
    }
}

namespace Act.Framework.Opportunities
{
    public enum OpportunityStatus { Pending, Won, Lost, Canceled }

    public class Stage
    {
        public string Name { get; internal set; }
        public int Number { get; internal set; }
    }

    public class Process
    {
        public string Name { get; internal set; }
        public Stage[] Stages { get; internal set; } = new Stage[0];
    }

    public class Product
    {
    }

    public class Opportunity : MutableEntity
    {
        public Stage Stage { get; set; }
        public OpportunityStatus Status { get; set; }
        public object User1 { get => Get("User 1"); set => Fields["User 1"] = value; }
        public object User2 { get => Get("User 2"); set => Fields["User 2"] = value; }
        public object User3 { get => Get("User 3"); set => Fields["User 3"] = value; }
        public object User4 { get => Get("User 4"); set => Fields["User 4"] = value; }
        public object User5 { get => Get("User 5"); set => Fields["User 5"] = value; }
        public object User6 { get => Get("User 6"); set => Fields["User 6"] = value; }
        public object User7 { get => Get("User 7"); set => Fields["User 7"] = value; }
        public object User8 { get => Get("User 8"); set => Fields["User 8"] = value; }
        /// <summary>
        /// This stub gives an empty list for companies and contacts whatever is linked, unlike
        /// Act!, which returns the records linked to the opportunity.
        /// </summary>
        public CompanyList GetCompanies(SortCriteria[] sort) => new CompanyList(null);
        public ContactList GetContacts(SortCriteria[] sort) => new ContactList(null);
        public CustomEntityList<OpportunityProduct> GetProducts(SortCriteria[] sort) => new CustomEntityList<OpportunityProduct>(Db.Products.Where(p => p.OpportunityIds.Contains(ID)));
    }

    public class OpportunityList : MutableEntityList
    {
        internal OpportunityList(IEnumerable records) : base(records) { }
        public Opportunity this[int index] => (Opportunity)items[index];
    }

    public class OpportunityFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal OpportunityFieldDescriptor(string[] def) : base(def, "Opportunity") { }
    }

    public class OpportunityManager
    {
        readonly Db db;
        internal OpportunityManager(Db db) { this.db = db; }

        /// <summary>
        /// The ids are ignored and the list is always empty here, unlike Act!, which returns the
        /// opportunities with those IDs.
        /// </summary>
        public OpportunityList GetOpportunitiesByID(SortCriteria[] sort, Guid[] ids) => new OpportunityList(null);
        public OpportunityList GetOpportunityAsOpportunityList(Opportunity opportunity) => new OpportunityList(new[] { opportunity });
        public OpportunityFieldDescriptor[] GetOpportunityFieldDescriptors(FieldDataType[] types) => db.Fields(RecordType.Opportunity, d => new OpportunityFieldDescriptor(d)).ToArray();
        public MutableEntityFieldDescriptor[] GetMutableEntityFieldDescriptors() => GetOpportunityFieldDescriptors(null);
        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors() => GetOpportunityFieldDescriptors(null);
        public OpportunityFieldDescriptor GetOpportunityFieldDescriptor(string name, FieldNameType type) => Db.FindField(GetOpportunityFieldDescriptors(null), name, type);
    }

    public class OpportunityProduct : MutableEntity
    {
        internal readonly List<Guid> OpportunityIds = new List<Guid>();
        public DateTime CreateDate { get; } = DateTime.Now;
        public string Name { get => Text("Name"); set => Fields["Name"] = value; }
        public string ItemNumber { get => Text("Item Number"); set => Fields["Item Number"] = value; }
        public decimal Cost { get; set; }
        public decimal Discount { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal DiscountPrice => Price * (1 - Discount / 100m);
        public void SetOpportunities(OpportunityList opportunities) => OpportunityIds.AddRange(opportunities.Cast<Opportunity>().Select(o => o.ID));
    }

    public class OpportunityProductManager
    {
        readonly Db db;
        internal OpportunityProductManager(Db db) { this.db = db; }

        public OpportunityProduct CreateCustomEntity() => new OpportunityProduct { Db = db };
        public CustomEntityFieldDescriptor[] GetCustomEntityFieldDescriptors() => db.Fields(RecordType.Product, d => new CustomEntityFieldDescriptor(d)).ToArray();
        public CustomEntityFieldDescriptor[] GetCustomEntityFieldDescriptors(FieldDataType[] types) => GetCustomEntityFieldDescriptors();
        public CustomEntityFieldDescriptor GetCustomEntityFieldDescriptor(string name, FieldNameType type) => Db.FindField(GetCustomEntityFieldDescriptors(), name, type);
        public DBFieldDescriptor[] GetFieldDescriptors() => GetCustomEntityFieldDescriptors();
        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors() => GetCustomEntityFieldDescriptors();
    }

    public class ProductManager
    {
        readonly Db db;
        internal ProductManager(Db db) { this.db = db; }

        public OpportunityProductManager OpportunityProductManager => new OpportunityProductManager(db);
        public DBFieldDescriptor[] GetFieldDescriptors() => OpportunityProductManager.GetFieldDescriptors();
        /// <summary>
        /// Both lookups always give null in this stub, unlike Act!, which returns the matching
        /// product.
        /// </summary>
        public Product GetProductByItemNumber(string itemNumber) => null;
        public Product GetProductByName(string name) => null;
    }

    public class StageManager
    {
        /// <summary>
        /// Always empty in this stub, unlike Act!, which returns the database's active sales
        /// processes and their stages.
        /// </summary>
        public Process[] ActiveProcesses => new Process[0];
    }
}

namespace Act.Framework.Phones
{
    public class Mask
    {
    }

    public class PhoneNumber
    {
        public PhoneNumber(string number, string rawNumber, Mask mask, int countryCode)
        {
            FormattedNumber = number;
            RawNumber = rawNumber;
            CountryCode = countryCode;
        }

        public int CountryCode { get; }
        public string FormattedNumber { get; }
        public string RawNumber { get; }
        public static implicit operator string(PhoneNumber phone) => phone?.FormattedNumber;
    }

    public class PhoneNumberFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal PhoneNumberFieldDescriptor(MutableEntityFieldDescriptor field) : base(new[] { field.Name, field.DisplayName, field.ColumnName }, field.TableName) { }
        public override object GetValue(object component) => new PhoneNumber(Convert.ToString(base.GetValue(component)), Convert.ToString(base.GetValue(component)), new Mask(), 0);
        public override void SetValue(object component, object value) => base.SetValue(component, value is PhoneNumber p ? p.RawNumber : value);
    }

    public class PhoneManager
    {
        static readonly Dictionary<string, int> Codes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        { ["Australia"] = 61, ["New Zealand"] = 64, ["United States"] = 1, ["United Kingdom"] = 44, ["Canada"] = 1 };

        readonly Db db;
        internal PhoneManager(Db db) { this.db = db; }

        public string CountryNameFromEntity(MutableEntity entity) => entity.Text("Country");
        public int GetCountryCodeFromCountry(string country) => Codes.TryGetValue(country ?? "", out int code) ? code : 0;
        public string GetCountryFromCountryCode(int code) => Codes.FirstOrDefault(c => c.Value == code).Key;
        public Mask GetDefaultMask(string country, bool isDefault) => new Mask();

        /// <summary>The phone field named TABLE.COLUMN.</summary>
        public PhoneNumberFieldDescriptor GetPhoneNumberFieldDescriptor(string name)
        {
            MutableEntityFieldDescriptor field = Db.FindField(db.Fields(RecordType.Contact, d => new MutableEntityFieldDescriptor(d, "Contact"))
                .Concat(db.Fields(RecordType.Company, d => new MutableEntityFieldDescriptor(d, "Company"))), name, FieldNameType.Database);
            return field == null ? null : new PhoneNumberFieldDescriptor(field);
        }
    }
}

namespace Act.Framework.PickLists
{
    public enum PickListType { Standard, AddressBook }

    public class PickListItem
    {
        public PickListItem(object value, string description)
        {
            Value = value;
            Description = description;
        }

        public object Value { get; }
        public string Description { get; }
        public override string ToString() => Convert.ToString(Value);
    }

    public class PickListItemCollection : CollectionBase
    {
        public void Add(PickListItem item) => InnerList.Add(item);
        public bool Contains(PickListItem item) => InnerList.Cast<PickListItem>().Any(i => Equals(i.Value, item.Value) && i.Description == item.Description);
        public PickListItem FindByStringValue(string value, bool ignoreCase) =>
            InnerList.Cast<PickListItem>().FirstOrDefault(i => string.Equals(i.ToString(), value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    }

    public class PickListCollection : CollectionBase
    {
        internal void Add(PickList list) => InnerList.Add(list);
    }

    public class PickList
    {
        public PickListItemCollection Items { get; } = new PickListItemCollection();
        public string Name { get; internal set; }
        public PickListType Type { get; internal set; }
    }

    public class PickListAttribute : FieldDescriptorAttribute
    {
        public PickListAttribute(PickList pickList, bool limitToList, bool multiSelect, bool allowEdit, bool sorted) { }
    }

    public class PickListFieldBindingInfo
    {
        public bool IsLimitToList { get; internal set; }
        public bool IsMultiSelect { get; internal set; }
    }

    public interface IPickListControlSupport
    {
        PickListFieldBindingInfo GetPickListBindingInfo(DBFieldDescriptor field);
    }

    /// <summary>Pick lists, kept in memory while logged on.</summary>
    public class PickListManager : IPickListControlSupport
    {
        readonly PickListCollection lists = new PickListCollection();

        public PickList CreatePickList(PickListType type, string name) => CreatePickList(type, name, "");

        public PickList CreatePickList(PickListType type, string name, string description)
        {
            PickList list = new PickList { Name = name, Type = type };
            lists.Add(list);
            return list;
        }

        public PickList GetPickList(string name) => lists.Cast<PickList>().FirstOrDefault(l => Db.Same(l.Name, name));
        public PickList GetPickList(MutableEntityFieldDescriptor field) => GetPickList(field.DisplayName);
        public PickListCollection GetPickLists() => lists;
        /// <summary>
        /// Does nothing in this stub, since lists are edited in memory; in Act! this call saves the
        /// pick list's changes.
        /// </summary>
        public void UpdatePickList(PickList list) { }
        public PickListFieldBindingInfo GetPickListBindingInfo(DBFieldDescriptor field) => new PickListFieldBindingInfo();
    }
}

namespace Act.Framework.Teams
{
    public class Team
    {
        public string Name { get; internal set; }
        /// <summary>
        /// Always false in this stub, and Teams is always empty, so GetUsersTeams always gives no
        /// teams, unlike Act!, which reads team membership from the database.
        /// </summary>
        public bool ContainsUser(User user) => false;
    }

    public class TeamManager
    {
        internal TeamManager(Db db) { }
        public Team[] Teams => new Team[0];
        public Team[] GetUsersTeams(User user) => Teams.Where(t => t.ContainsUser(user)).ToArray();
    }
}

namespace Act.Framework.ActDatabase
{
    public class SessionUser
    {
        public Guid UserId { get; internal set; }
        public string UserName { get; internal set; }
    }

    public class DatabaseLockInformation
    {
        public DatabaseLockType LockType { get; internal set; }
    }

    public class ActDatabaseManager
    {
        readonly Db db;
        internal ActDatabaseManager(Db db) { this.db = db; }

        public bool IsSubscriber => false;
        public string SchemaVersion => db.SchemaVersion;
        public int GetActiveUsersCount() => GetSessionUsers().Length;
        public SessionUser[] GetSessionUsers() => new[] { new SessionUser { UserId = db.CurrentUser.ID, UserName = db.CurrentUser.UserLogOn } };
        public DatabaseLockInformation RetrieveDatabaseLockInfo() => new DatabaseLockInformation { LockType = DatabaseLockType.DB_LOCKABLE };
    }
}
