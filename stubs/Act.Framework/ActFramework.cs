// Stand-in for the Act! for Windows SDK (Act.Framework): the framework object, its JSON database file, filters, lists
// and field descriptors. Written from what the IxviVex files call; the data lives in one JSON file (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Users;
using Act.Shared.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Act.Framework
{
    public class ActFramework
    {
        internal Db db;

        public bool IsLoggedOn => db != null;
        public User CurrentUser { get; private set; }

        /// <summary>Opens the JSON database file and checks the user's password against it.</summary>
        public void LogOn(string padFile, string user, string password)
        {
            Db d = Db.Load(padFile);
            User u = d.Users.FirstOrDefault(x => string.Equals(x.UserLogOn, user, StringComparison.OrdinalIgnoreCase));
            if (u == null || (u.Password ?? "") != (password ?? ""))
                throw new UnauthorizedAccessException("The user name or password is not valid for database " + padFile + ".");
            db = d;
            CurrentUser = d.CurrentUser = u;
        }

        public void LogOff()
        {
            db = null;
            CurrentUser = null;
        }

        internal Db Data => db ?? throw new NotLoggedOnException();

        public ActDatabase.ActDatabaseManager ActDatabase => new ActDatabase.ActDatabaseManager(Data);
        public ActivityManager Activities => new ActivityManager(Data);
        public ActivitySeries.ActivitySeriesManager ActivitySeries => new ActivitySeries.ActivitySeriesManager();
        public Associations.AssociationsManager Associations => new Associations.AssociationsManager();
        public CalendarDelegates.CalendarDelegateManager CalendarDelegates => new CalendarDelegates.CalendarDelegateManager(Data);
        public CompanyManager Companies => new CompanyManager(Data);
        public ContactManager Contacts => new ContactManager(Data);
        public DatabaseManager Database => new DatabaseManager();
        public FieldManager Fields => new FieldManager(Data);
        public GroupManager Groups => new GroupManager(Data);
        public HistoryManager Histories => new HistoryManager(Data);
        public Lookups.LookupManager Lookups => new Lookups.LookupManager(Data);
        public Notes.NoteManager Notes => new Notes.NoteManager(Data);
        public Opportunities.OpportunityManager Opportunities => new Opportunities.OpportunityManager(Data);
        public Phones.PhoneManager PhoneManager => new Phones.PhoneManager(Data);
        public PickLists.PickListManager PickLists => Data.PickLists;
        public Opportunities.ProductManager Products => new Opportunities.ProductManager(Data);
        public Roles.RoleManager Roles => new Roles.RoleManager();
        public Opportunities.StageManager StageManager => new Opportunities.StageManager();
        public SupplementalFiles.SupplementalFileManager SupplementalFileManager => new SupplementalFiles.SupplementalFileManager(Data);
        public Teams.TeamManager Teams => new Teams.TeamManager(Data);
        public UserManager Users => new UserManager(Data);
    }

    public class NotLoggedOnException : Exception
    {
        public NotLoggedOnException() : base("Not logged on to a database.") { }
    }

    /// <summary>The JSON database file: users, history types, contacts, companies, groups and histories.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class Db
    {
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
        };

        internal string FileName;
        internal User CurrentUser;
        // Kept in memory while logged on.
        internal PickLists.PickListManager PickLists = new PickLists.PickListManager();
        internal List<Activity> Activities = new List<Activity>();
        internal List<Notes.Note> Notes = new List<Notes.Note>();
        internal List<Opportunities.OpportunityProduct> Products = new List<Opportunities.OpportunityProduct>();
        internal List<FieldDescriptor> NewFields = new List<FieldDescriptor>();
        [JsonProperty] internal string SchemaVersion = "22.0.0.0";
        [JsonProperty] internal List<User> Users = new List<User>();
        [JsonProperty] internal List<ActivityType> ActivityTypes = new List<ActivityType>();
        [JsonProperty] internal List<HistoryType> HistoryTypes = new List<HistoryType>();
        [JsonProperty] internal List<Contact> Contacts = new List<Contact>();
        [JsonProperty] internal List<Company> Companies = new List<Company>();
        [JsonProperty] internal List<Group> Groups = new List<Group>();
        [JsonProperty] internal List<History> Histories = new List<History>();

        internal static Db Load(string file)
        {
            Db d = JsonConvert.DeserializeObject<Db>(File.ReadAllText(file), Json);
            d.FileName = Path.GetFullPath(file);
            foreach (MutableEntity e in d.Contacts.Cast<MutableEntity>().Concat(d.Companies).Concat(d.Groups))
                e.Db = d;
            foreach (History h in d.Histories)
                h.Db = d;
            foreach (User u in d.Users)
                u.Db = d;
            return d;
        }

        /// <summary>Adds a new record to its list and writes the file back.</summary>
        internal void Save(object record = null)
        {
            IList list = record is Contact ? Contacts : record is Company ? Companies : record is Group ? Groups : record is History ? (IList)Histories : null;
            int i = list?.Cast<Entity>().ToList().FindIndex(e => e.ID == ((Entity)record).ID) ?? -1;
            if (list != null && i < 0)
                list.Add(record);
            else if (list != null)
                list[i] = record;
            File.WriteAllText(FileName, JsonConvert.SerializeObject(this, Formatting.Indented, Json));
        }

        /// <summary>The supplemental files folder beside the database file, with a trailing separator.</summary>
        internal string FilesFolder => Path.Combine(Path.GetDirectoryName(FileName), Path.GetFileNameWithoutExtension(FileName) + "-database files") + Path.DirectorySeparatorChar;

        internal bool IsUserRecord(Contact c) => Users.Any(u => u.ContactId == c.ID);

        internal IEnumerable<MutableEntity> Records(RecordType rt) =>
            rt == RecordType.Contact ? Contacts : rt == RecordType.Company ? Companies : rt == RecordType.Group ? (IEnumerable<MutableEntity>)Groups : new MutableEntity[0];

        // Built-in fields (name|display name|column); any other key found in the records' field values is a field too.
        static readonly Dictionary<RecordType, string[]> DefaultFields = new Dictionary<RecordType, string[]>
        {
            [RecordType.Contact] = new[] { "PrimaryName|Contact|FULLNAME", "FirstName|First Name|FIRSTNAME", "LastName|Last Name|LASTNAME", "CompanyName|Company|COMPANYNAME", "PrimaryEmail|E-mail|BUSINESS_EMAIL", "PersonalEmail|Personal E-mail|PERSONAL_EMAIL", "Phone|Phone|BUSINESS_PHONE" },
            [RecordType.Company] = new[] { "PrimaryName|Company|NAME", "PrimaryEmail|E-mail|EMAIL", "Phone|Phone|PHONE" },
            [RecordType.Group] = new[] { "PrimaryName|Group|NAME" },
            [RecordType.Opportunity] = new[] { "PrimaryName|Opportunity Name|NAME" },
            [RecordType.Product] = new[] { "PrimaryName|Name|NAME" },
        };

        internal IEnumerable<T> Fields<T>(RecordType rt, Func<string[], T> make)
        {
            List<string[]> defs = DefaultFields[rt].Select(s => s.Split('|')).ToList();
            foreach (string key in Records(rt).SelectMany(e => e.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                if (!defs.Any(d => d[1].Equals(key, StringComparison.OrdinalIgnoreCase)))
                    defs.Add(new[] { Regex.Replace(key, "\\W", ""), key, Regex.Replace(key.ToUpperInvariant(), "\\W", "_") });
            return defs.Select(make);
        }

        /// <summary>Finds a field by alias (display name or name, optionally after "Table.") or by database name (TABLE.COLUMN or COLUMN).</summary>
        internal static T FindField<T>(IEnumerable<T> fields, string name, MutableEntities.FieldNameType type) where T : ComponentModel.DBFieldDescriptor
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return fields.FirstOrDefault(f => type == MutableEntities.FieldNameType.Database
                ? Same(name, f.ColumnName) || Same(name, f.TableName + "." + f.ColumnName)
                : Same(name, f.DisplayName) || Same(name, f.Name) || Same(name, f.TableName + "." + f.DisplayName) || Same(name, f.TableName + "." + f.Name));
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static DateTime ToMinute(DateTime d) => new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0, d.Kind);

        /// <summary>Compares two values as numbers, dates or (case-insensitive) text, whichever both parse as.</summary>
        internal static int Compare(object a, object b)
        {
            string x = Convert.ToString(a, CultureInfo.InvariantCulture)?.Trim() ?? "";
            string y = Convert.ToString(b, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (decimal.TryParse(x, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal m) && decimal.TryParse(y, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n))
                return m.CompareTo(n);
            if (a is DateTime || b is DateTime)
            {
                if (DateTime.TryParse(x, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime p) && DateTime.TryParse(y, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime q))
                    return p.CompareTo(q);
            }
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        internal static IEnumerable<T> Sort<T>(IEnumerable<T> items, SortCriteria[] sort)
        {
            IOrderedEnumerable<T> ordered = null;
            IComparer<object> cmp = Comparer<object>.Create(Compare);
            foreach (SortCriteria s in (sort ?? new SortCriteria[0]).Where(s => s?.Field != null))
            {
                Func<T, object> key = x => s.Field.GetValue(x);
                bool desc = s.Direction == ListSortDirection.Descending;
                ordered = ordered == null ? (desc ? items.OrderByDescending(key, cmp) : items.OrderBy(key, cmp))
                                          : (desc ? ordered.ThenByDescending(key, cmp) : ordered.ThenBy(key, cmp));
            }
            return ordered ?? items;
        }
    }

    public enum RecordType { Contact = 0, Contacts = 0, Company = 1, Group = 2, Opportunity = 3, Product = 4 }

    public enum AggregationType { Union = 1 }

    public enum DatabaseLockType { DB_LOCKABLE, DB_LOCKED, DB_LOCK_IN_PROGRESS }

    public enum TimeUnits { SECONDS, MINUTES, HOURS, DAYS, WEEKS, MONTHS, YEARS }

    public interface IFilterCriteria
    {
    }

    /// <summary>Compares a record's property with a value: (Operation)0 = equal, Like = SQL LIKE with % and _.</summary>
    public class ComparisonFilterCriteria : IFilterCriteria, Activities.IActivityFilterCriteria
    {
        public enum Operation { Equal = 0, Like = 1 }

        internal readonly PropertyDescriptor Field;
        internal readonly Operation Op;
        internal readonly object Value;

        public ComparisonFilterCriteria(PropertyDescriptor field, Operation op, object value)
        {
            Field = field;
            Op = op;
            Value = value;
        }

        internal virtual bool Test(object record)
        {
            object v = Field.GetValue(record);
            if (Op == Operation.Equal)
                return Db.Compare(v, Value) == 0;
            string pattern = "^" + Regex.Escape(Convert.ToString(Value) ?? "").Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(Convert.ToString(v) ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    /// <summary>A date between start and end, both taken to the whole minute and inclusive.</summary>
    public class DateFilterCriteria : ComparisonFilterCriteria
    {
        readonly DateTime start, end;

        public DateFilterCriteria(PropertyDescriptor field, DateTime start, DateTime end) : base(field, Operation.Equal, null)
        {
            this.start = Db.ToMinute(start);
            this.end = Db.ToMinute(end);
        }

        internal override bool Test(object record)
        {
            object v = Field.GetValue(record);
            return v is DateTime d && Db.ToMinute(d) >= start && Db.ToMinute(d) <= end;
        }
    }

    public class InFilterCriteria : ComparisonFilterCriteria
    {
        readonly Array values;

        public InFilterCriteria(PropertyDescriptor field, Array values) : base(field, Operation.Equal, null)
        {
            this.values = values;
        }

        internal override bool Test(object record) => values.Cast<object>().Any(x => Db.Compare(Field.GetValue(record), x) == 0);
    }

    /// <summary>Joins criteria with Or.</summary>
    public class FilterClause : ComparisonFilterCriteria
    {
        public enum LogicalConnector { Or = 1 }

        readonly IFilterCriteria[] inner;

        public FilterClause(IFilterCriteria[] criteria, LogicalConnector connector) : base(null, Operation.Equal, null)
        {
            inner = criteria;
        }

        internal override bool Test(object record) => inner.Any(c => Passes(c, record));

        internal static bool Passes(IFilterCriteria c, object record) => !(c is ComparisonFilterCriteria f) || f.Test(record);
    }
}

namespace Act.Framework.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Entity
    {
        [JsonProperty("id")]
        public Guid ID { get; internal set; } = Guid.NewGuid();
    }
}

namespace Act.Framework.ComponentModel
{
    /// <summary>A field of a record: values are kept in the record's field values under the display name.</summary>
    public class DBFieldDescriptor : PropertyDescriptor
    {
        readonly string displayName;

        internal DBFieldDescriptor(string[] def, string table) : base(def[0], null)
        {
            displayName = def[1];
            ColumnName = def[2];
            TableName = table;
        }

        public string TableName { get; }
        public string ColumnName { get; }
        public override string DisplayName => displayName;
        public FieldDataType ACTFieldType => FieldDataType.Character;
        public override Type ComponentType => typeof(MutableEntity);
        public override bool IsReadOnly => false;
        public override Type PropertyType => typeof(object);
        public override bool CanResetValue(object component) => false;
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) => false;
        public override object GetValue(object component) => (component as MutableEntity)?.Get(displayName);
        public override void SetValue(object component, object value) => ((MutableEntity)component).Fields[displayName] = value;
    }
}

namespace Act.Shared.Collections
{
    /// <summary>A read-only list of records.</summary>
    public class DataList : IEnumerable
    {
        internal readonly List<object> items;

        internal DataList(IEnumerable records)
        {
            items = records?.Cast<object>().ToList() ?? new List<object>();
        }

        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class SortCriteria
    {
        internal readonly PropertyDescriptor Field;
        internal readonly ListSortDirection Direction;

        public SortCriteria(PropertyDescriptor field, ListSortDirection direction)
        {
            Field = field;
            Direction = direction;
        }
    }
}
