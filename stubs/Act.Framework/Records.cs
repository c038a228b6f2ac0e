// Stand-in for the Act! for Windows SDK (Act.Framework): contacts, companies, groups, users, roles, field descriptors
// and lookups, kept in the JSON database file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.Users;
using Act.Shared.Collections;
using Newtonsoft.Json;

namespace Act.Framework.MutableEntities
{
    /// <summary>A record with field values (keyed by field display name) that Update() writes to the database file.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MutableEntity : Entity
    {
        internal Db Db;

        [JsonProperty("fields")]
        internal Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal object Get(string field) => Fields.TryGetValue(field, out object v) ? v : null;

        internal string Text(string field) => Convert.ToString(Get(field)) ?? "";

        public void SetRecordManager(User user) => Fields["Record Manager"] = user?.DisplayName;

        public void Update() => Db.Save(this);
    }

    public class MutableEntityList : DataList
    {
        internal MutableEntityList(IEnumerable records) : base(records) { }
    }

    public class MutableEntityFieldDescriptor : ComponentModel.DBFieldDescriptor
    {
        internal MutableEntityFieldDescriptor(string[] def, string table) : base(def, table) { }
    }

    public class StringSizeAttribute : Attribute
    {
        public int Size => 450;
    }

    public enum FieldNameType { Alias, Database }

    public enum AccessType { Public, Limited }

    public class AccessorType
    {
        readonly string name;
        internal AccessorType(string name) { this.name = name; }
        internal static readonly AccessorType User = new AccessorType("USER "), Team = new AccessorType("TEAM ");
        public override string ToString() => name;
    }

    public class Accessor
    {
        internal Accessor(AccessorType type, string name)
        {
            AccessorType = type;
            Name = name;
        }

        public static Accessor Empty { get; } = new Accessor(null, "");
        public AccessorType AccessorType { get; }
        public string Name { get; }
    }
}

namespace Act.Framework.Contacts
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Contact : MutableEntity
    {
        [JsonProperty("companyId")]
        public Guid CompanyID { get; internal set; }

        public string FullName { get => Text("Contact"); set => Fields["Contact"] = value; }
        public string FirstName => Get("First Name") != null ? Text("First Name") : FullName.Split(' ').First();
        public string LastName => Get("Last Name") != null ? Text("Last Name") : (FullName.Contains(" ") ? FullName.Split(' ').Last() : "");
        public string Company => Text("Company");
        public AccessType AccessType { get; set; }

        public bool IsLimitedAccess() => AccessType == AccessType.Limited;

        public CompanyList GetLinkedCompany() => new CompanyList(Db.Companies.Where(c => c.ID == CompanyID));

        public void SetCompanyLink(Company company)
        {
            CompanyID = company?.ID ?? Guid.Empty;
            Fields["Company"] = company?.Name;
        }
    }

    public class ContactList : MutableEntityList
    {
        internal ContactList(IEnumerable records) : base(records) { }
        public Contact this[int index] => (Contact)items[index];
        public bool Contains(Contact contact) => items.Cast<Contact>().Any(c => c.ID == contact?.ID);
    }

    public class ContactFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal ContactFieldDescriptor(string[] def) : base(def, "Contact") { }
    }

    public class ContactManager
    {
        readonly Db db;
        internal ContactManager(Db db) { this.db = db; }

        public Contact CreateContact() => new Contact { Db = db };
        public ContactList GetContacts(SortCriteria[] sort) => new ContactList(Db.Sort(db.Contacts, sort));
        public ContactList GetContactsByID(SortCriteria[] sort, Guid[] ids) => new ContactList(Db.Sort(db.Contacts.Where(c => ids.Contains(c.ID)), sort));
        public ContactList GetContactAsContactList(Contact contact) => new ContactList(new[] { contact });
        /// <summary>The contact records of the users ("my records").</summary>
        public ContactList GetContactsUsers(SortCriteria[] sort) => new ContactList(Db.Sort(db.Contacts.Where(db.IsUserRecord), sort));
        public Company GetLinkedCompany(Contact contact) => db.Companies.FirstOrDefault(c => c.ID == contact.CompanyID);
        public ContactFieldDescriptor[] GetContactFieldDescriptors() => db.Fields(RecordType.Contact, d => new ContactFieldDescriptor(d)).ToArray();
        public ContactFieldDescriptor[] GetContactFieldDescriptors(FieldDataType[] types) => GetContactFieldDescriptors().Where(f => types.Contains(f.ACTFieldType)).ToArray();
        /// <summary>
        /// This stub always returns an empty array. Act! returns the descriptors of the
        /// secondary-contact fields.
        /// </summary>
        public ContactFieldDescriptor[] GetSecondaryContactFieldDescriptors() => new ContactFieldDescriptor[0];
        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors() => GetContactFieldDescriptors();
        public ContactFieldDescriptor GetContactFieldDescriptor(string name, FieldNameType type) => Db.FindField(GetContactFieldDescriptors(), name, type);
        public ContactFieldDescriptor GetContactFieldDescriptor(string name, bool alias) => GetContactFieldDescriptor(name, alias ? FieldNameType.Alias : FieldNameType.Database);
        public Accessor[] GetAccessors() => db.Users.Select(u => new Accessor(AccessorType.User, u.DisplayName)).ToArray();
        public Accessor[] GetAccessors(Guid[] ids) => db.Users.Where(u => ids.Contains(u.ID)).Select(u => new Accessor(AccessorType.User, u.DisplayName)).ToArray();
        /// <summary>
        /// This stub only marks the contact as limited and drops the accessors. Act! stores the
        /// given users and teams as the record's accessors.
        /// </summary>
        public void SetAccessors(Contact contact, Accessor[] accessors) => contact.AccessType = AccessType.Limited;
    }
}

namespace Act.Framework.Companies
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Company : MutableEntity
    {
        public string Name { get => Text("Company"); set => Fields["Company"] = value; }

        public ContactList GetContacts(SortCriteria[] sort) => new ContactList(Db.Sort(Db.Contacts.Where(c => c.CompanyID == ID), sort));
    }

    public class CompanyList : MutableEntityList
    {
        internal CompanyList(IEnumerable records) : base(records) { }
        public Company this[int index] => (Company)items[index];
    }

    public class CompanyFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal CompanyFieldDescriptor(string[] def) : base(def, "Company") { }
    }

    public class CompanyManager
    {
        readonly Db db;
        internal CompanyManager(Db db) { this.db = db; }

        public Company CreateCompany() => new Company { Db = db };
        public CompanyList GetCompanies(SortCriteria[] sort) => new CompanyList(Db.Sort(db.Companies, sort));
        public CompanyList GetCompaniesByID(SortCriteria[] sort, Guid[] ids) => new CompanyList(Db.Sort(db.Companies.Where(c => ids.Contains(c.ID)), sort));
        public CompanyList GetCompanyAsCompanyList(Company company) => new CompanyList(new[] { company });
        public CompanyFieldDescriptor[] GetCompanyFieldDescriptors() => db.Fields(RecordType.Company, d => new CompanyFieldDescriptor(d)).ToArray();
        public CompanyFieldDescriptor[] GetCompanyFieldDescriptors(FieldDataType[] types) => GetCompanyFieldDescriptors().Where(f => types.Contains(f.ACTFieldType)).ToArray();
        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors() => GetCompanyFieldDescriptors();
        public CompanyFieldDescriptor GetCompanyFieldDescriptor(string name, FieldNameType type) => Db.FindField(GetCompanyFieldDescriptors(), name, type);
    }
}

namespace Act.Framework.Groups
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Group : MutableEntity
    {
        [JsonProperty("parentId")]
        internal Guid ParentId;

        [JsonProperty("contacts")]
        internal List<Guid> ContactIds = new List<Guid>();

        public string Name { get => Text("Group"); set => Fields["Group"] = value; }
        public bool HasSubGroups => Db.Groups.Any(g => g.ParentId == ID);
        public void SetParent(Group parent) => ParentId = parent?.ID ?? Guid.Empty;
    }

    public class GroupList : MutableEntityList
    {
        internal GroupList(IEnumerable records) : base(records) { }
        public Group this[int index] => (Group)items[index];
    }

    public class GroupFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal GroupFieldDescriptor(string[] def) : base(def, "Group") { }
    }

    public class GroupManager
    {
        readonly Db db;
        internal GroupManager(Db db) { this.db = db; }

        public Group CreateGroup() => new Group { Db = db };
        public GroupList GetGroups(SortCriteria[] sort) => new GroupList(Db.Sort(db.Groups, sort));
        public GroupList GetGroupsByID(SortCriteria[] sort, Guid[] ids) => new GroupList(Db.Sort(db.Groups.Where(g => ids.Contains(g.ID)), sort));
        public GroupList GetGroupAsGroupList(Group group) => new GroupList(new[] { group });
        public GroupList GetGroupsByStaticContact(Contact contact, SortCriteria[] sort) => new GroupList(Db.Sort(db.Groups.Where(g => g.ContactIds.Contains(contact.ID)), sort));
        public GroupList GetSubGroups(Group parent, SortCriteria[] sort) => new GroupList(Db.Sort(db.Groups.Where(g => g.ParentId == parent.ID), sort));
        public GroupFieldDescriptor[] GetGroupFieldDescriptors() => db.Fields(RecordType.Group, d => new GroupFieldDescriptor(d)).ToArray();
        public GroupFieldDescriptor[] GetGroupFieldDescriptors(FieldDataType[] types) => GetGroupFieldDescriptors().Where(f => types.Contains(f.ACTFieldType)).ToArray();
        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors() => GetGroupFieldDescriptors();
        public GroupFieldDescriptor GetGroupFieldDescriptor(string name, FieldNameType type) => Db.FindField(GetGroupFieldDescriptors(), name, type);
    }
}

namespace Act.Framework.Roles
{
    public class Role
    {
        internal Role(string name) { Name = name; }
        internal string Name;
        public Guid RoleID { get; } = Guid.NewGuid();
        internal static readonly Role Administrator = new Role("Administrator"), Manager = new Role("Manager"), Standard = new Role("Standard");
    }

    public class RoleManager
    {
        public Role Role_Administrator => Role.Administrator;
        public Role Role_Manager => Role.Manager;
        public Role Role_Standard => Role.Standard;
    }
}

namespace Act.Framework.Users
{
    [JsonObject(MemberSerialization.OptIn)]
    public class User
    {
        internal Db Db;

        [JsonProperty("id")] public Guid ID { get; internal set; } = Guid.NewGuid();
        [JsonProperty("logon")] public string UserLogOn { get; internal set; }
        [JsonProperty("password")] internal string Password;
        [JsonProperty("displayName")] public string DisplayName { get; internal set; }
        [JsonProperty("role")] internal string RoleName = "Standard";
        [JsonProperty("active")] internal bool Active = true;
        /// <summary>The user's own contact record ("my record").</summary>
        [JsonProperty("contactId")] internal Guid ContactId;

        public Roles.Role Role => new[] { Roles.Role.Administrator, Roles.Role.Manager, Roles.Role.Standard }.FirstOrDefault(r => Db.Same(r.Name, RoleName));
        public Contact Contact => Db.Contacts.FirstOrDefault(c => c.ID == ContactId);
    }

    public class UserManager
    {
        readonly Db db;
        internal UserManager(Db db) { this.db = db; }

        public User[] Users => db.Users.ToArray();
        public User[] ActiveUsers => db.Users.Where(u => u.Active).ToArray();
        public User GetUser(Guid id) => db.Users.FirstOrDefault(u => u.ID == id);
        public User GetUser(string logOn) => db.Users.FirstOrDefault(u => Db.Same(u.UserLogOn, logOn));
    }
}

namespace Act.Framework.Lookups
{
    public enum LogicalOperator { End = 0, And = 1, Or = 2, None = 3 }

    /// <summary>(OperatorEnum)3 is the equality test; the equality names all share it.</summary>
    public enum OperatorEnum
    {
        Matches = 0, TrimBegins = 1, EqualsWord = 2, Equals = 3, Equal = 3, EqualTo = 3, NotEmpty = 4,
        GreaterThan = 5, GreaterThanOrEquals = 6, GreaterOrEqual = 6, LessThan = 7, LessThanOrEquals = 8, LessOrEqual = 8,
    }

    public enum ValueEnum { NotEmpty }

    public class CriteriaColumn
    {
        internal readonly MutableEntityFieldDescriptor Field;
        internal CriteriaColumn(MutableEntityFieldDescriptor field) { Field = field; }
    }

    /// <summary>One lookup condition; its LogicalOperator joins it to the next one (And binds before Or).</summary>
    public class Criteria
    {
        readonly CriteriaColumn column;
        readonly OperatorEnum op;
        readonly object value;

        /// <summary>
        /// openParens and closeParens are ignored in this stub, so conditions are never grouped and
        /// And simply binds before Or. Act! uses the parentheses to group the conditions.
        /// </summary>
        public Criteria(LogicalOperator logicalOperator, byte openParens, byte closeParens, CriteriaColumn column, OperatorEnum op, object value)
        {
            LogicalOperator = logicalOperator;
            this.column = column;
            this.op = op;
            this.value = value;
        }

        public LogicalOperator LogicalOperator { get; set; }

        bool Test(MutableEntity record)
        {
            string have = Convert.ToString(column.Field.GetValue(record))?.Trim() ?? "", want = Convert.ToString(value)?.Trim() ?? "";
            switch (op)
            {
                case OperatorEnum.NotEmpty: return have.Length > 0;
                case OperatorEnum.Matches: return have.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                case OperatorEnum.TrimBegins: return have.StartsWith(want, StringComparison.OrdinalIgnoreCase);
                case OperatorEnum.EqualsWord: return Regex.IsMatch(have, "\\b" + Regex.Escape(want) + "\\b", RegexOptions.IgnoreCase);
                case OperatorEnum.GreaterThan: return Db.Compare(have, want) > 0;
                case OperatorEnum.GreaterThanOrEquals: return Db.Compare(have, want) >= 0;
                case OperatorEnum.LessThan: return Db.Compare(have, want) < 0;
                case OperatorEnum.LessThanOrEquals: return Db.Compare(have, want) <= 0;
                default: return Db.Compare(have, want) == 0;
            }
        }

        internal static bool Match(Criteria[] criteria, MutableEntity record)
        {
            bool all = true;
            for (int i = 0; i < criteria.Length; i++)
            {
                all &= criteria[i].Test(record);
                if (criteria[i].LogicalOperator != LogicalOperator.And || i == criteria.Length - 1)
                {
                    if (all)
                        return true;
                    all = true;
                }
            }
            return false;
        }
    }

    /// <summary>The records a lookup found.</summary>
    public class Lookup
    {
        readonly IEnumerable<MutableEntity> found;
        internal Lookup(IEnumerable<MutableEntity> found) { this.found = found.ToList(); }

        public ContactList GetContacts(SortCriteria[] sort) => new ContactList(Db.Sort(found.OfType<Contact>(), sort));
        public CompanyList GetCompanies(SortCriteria[] sort) => new CompanyList(Db.Sort(found.OfType<Company>(), sort));
        public GroupList GetGroups(SortCriteria[] sort) => new GroupList(Db.Sort(found.OfType<Group>(), sort));
        public OpportunityList GetOpportunities(SortCriteria[] sort) => new OpportunityList(Db.Sort(found.OfType<Opportunity>(), sort));
    }

    public class LookupManager
    {
        readonly Db db;
        internal LookupManager(Db db) { this.db = db; }

        public CriteriaColumn GetCriteriaColumn(MutableEntityFieldDescriptor field) => new CriteriaColumn(field);

        /// <summary>Contacts matching the criteria; user records ("my records") only when includeUsers.</summary>
        public Lookup LookupContactsReplace(Criteria[] criteria, bool includePrivate, bool includeUsers) =>
            new Lookup(db.Contacts.Where(c => Criteria.Match(criteria, c) && (includeUsers || !db.IsUserRecord(c))));

        public Lookup LookupCompaniesReplace(Criteria[] criteria) => new Lookup(db.Companies.Where(c => Criteria.Match(criteria, c)));
        public Lookup LookupCompaniesReplace(object value, OperatorEnum op, CompanyFieldDescriptor field) => LookupCompaniesReplace(One(value, op, field));
        public Lookup LookupGroupsReplace(Criteria[] criteria) => new Lookup(db.Groups.Where(g => Criteria.Match(criteria, g)));
        public Lookup LookupGroupsReplace(object value, OperatorEnum op, GroupFieldDescriptor field) => LookupGroupsReplace(One(value, op, field));
        /// <summary>
        /// This stub always finds nothing and ignores the criteria, whereas Act! looks up the
        /// opportunities that match them.
        /// </summary>
        public Lookup LookupOpportunitiesReplace(Criteria[] criteria) => new Lookup(new MutableEntity[0]);

        Criteria[] One(object value, OperatorEnum op, MutableEntityFieldDescriptor field) => new[] { new Criteria(LogicalOperator.End, 0, 0, GetCriteriaColumn(field), op, value) };
    }
}
