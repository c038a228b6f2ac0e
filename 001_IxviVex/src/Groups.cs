/*
 * Wraps the Act! framework's group records: looking groups up by ID, name, field value or date
 * range, creating them, walking their subgroup trees and making the next sequential ID for a
 * numeric text field. Lookups pass one or more criteria to the framework's lookup service and read
 * the result sorted ascending by group name unless a sort field is named. The two nextId overloads
 * read existing field values, take the highest number they find, add one and pad the result. Field
 * descriptors are fetched by name through the base class on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;


using Act.Framework;
using Act.Shared.Collections;
using Act.Framework.Companies;
using Act.Framework.Groups;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;

namespace IxviVex
{
    /// <summary>
    /// Entity helper for groups, tied to the group record type through the base constructor.
    /// </summary>
    public class Groups : MutableEntities
    {
        public Groups(ActLibrary actLibrary) : base(actLibrary, RecordType.Group) { }

        public Act.Framework.Groups.GroupFieldDescriptor getGroupFieldDescriptor(string fieldName) { return (Act.Framework.Groups.GroupFieldDescriptor)getFieldDescriptor(fieldName); }
        public Act.Framework.Groups.GroupFieldDescriptor fdGroupName { get { return getGroupFieldDescriptor("GroupName"); } }

        /// <summary>
        /// Builds prefix + padded number for field fd. Example: prefix "G", length 4, pad '0',
        /// initialNumber 1, and "G0042" is the first value in descending order: its suffix "0042"
        /// parses to 42, giving "G0043". With no matching group, or when that first parsable number
        /// is below initialNumber, the result is "G0001".
        /// </summary>
        public string nextId(Act.Framework.Groups.GroupFieldDescriptor fd, string prefix, char padChar, int valueLength, int initialNumber)
        {
            string newId;
            string id;

            // start with the initialNumber
            newId = initialNumber.ToString().PadLeft(valueLength, padChar);

            // no match for Entity field
            if (fd == null)
                throw new Exception("'" + fd.DisplayName + "' must be set up in Groups library");

            // lookup with prefix
            //
            SortCriteria[] sorts = new SortCriteria[] { new SortCriteria(fd, ListSortDirection.Descending) };

            GroupList groups;

            // An empty prefix matches every group whose field is not empty; otherwise only values
            // starting with the prefix are matched.
            if (prefix == string.Empty)
                groups = actfwk.Lookups.LookupGroupsReplace(ValueEnum.NotEmpty, OperatorEnum.NotEmpty, fd).GetGroups(sorts);
            else
                groups = actfwk.Lookups.LookupGroupsReplace(prefix, OperatorEnum.TrimBegins, fd).GetGroups(sorts);

            if (groups.Count > 0)
            {
                int n = initialNumber;

                foreach (Group group in groups)
                {
                    // The prefix is cut off so that only the numeric part is parsed.
                    if (prefix != string.Empty)
                        id = getField_String(group, fd).Substring(prefix.Length);
                    else
                        id = getField_String(group, fd);

                    // Only the first group whose value parses decides the result, because the loop
                    // stops here whether or not the number reached initialNumber; groups with
                    // unparsable values are passed over.
                    if (int.TryParse(id, out n))
                    {
                        if (n >= initialNumber)
                        {
                            newId = (n + 1).ToString().PadLeft(valueLength, padChar);
                        }
                        break;
                    }
                }
            }

            // add the prefix
            return prefix + newId;

        }

        /// <summary>
        /// Returns the largest parsable value of fieldName, plus one, padded.
        /// With no parsable value it returns defaultValue + 1. Example: defaultValue 0, paddingCount
        /// 5, '0' gives "00001".
        /// </summary>
        public string nextId(string fieldName, int defaultValue, int paddingCount, char paddingCharacter)
        {
            // Holds the best number seen so far, starting at defaultValue.
            int n;
            // Lets the first parsed value replace defaultValue even if it is smaller, so
            // defaultValue counts only when nothing parses. Example: values "9", "10", "x" give 9,
            // then 10, then skip "x", and the method returns "11" padded.
            bool found = false;

            GroupList lookup;

            lookup = actfwk.Groups.GetGroups(new SortCriteria[] { new SortCriteria(getFieldDescriptor(fieldName), ListSortDirection.Descending) });

            n = defaultValue;

            if (lookup != null && lookup.Count > 0)
            {
                foreach (Group group in lookup)
                {
                    // A group whose field cannot be read is passed over, so the scan goes on to
                    // the next group. Every group is read, as a text field sorts "9" above "10".
                    try
                    {
                        int parsed;
                        if (int.TryParse(getField_String(group, fieldName), out parsed) && (!found || parsed > n))
                        {
                            n = parsed;
                            found = true;
                        }
                    }
                    catch
                    {

                    }
                }
            }

            n += 1;

            return n.ToString().PadLeft(paddingCount, paddingCharacter);
        }

        /// <summary>
        /// Returns the first group the framework finds for the ID, or null when none is found.
        /// </summary>
        public Group getGroupBy_Id(Guid groupId)
        {
            var groups = actfwk.Groups.GetGroupsByID(null, new Guid[] { groupId });

            if (groups != null && groups.Count > 0)
            {
                return (Group) groups[0];
            }

            return null;
        }

        /// <summary>
        /// The string must be in a GUID format; otherwise the Guid constructor throws a
        /// FormatException.
        /// </summary>
        public Group getGroupBy_Id(string idStr) { return getGroupBy_Id(new Guid(idStr)); }

        /// <summary>
        /// A call with only a name binds here, not to the overload with optional parameters,
        /// because C# prefers the overload that needs no defaults filled in.
        /// </summary>
        public Group getGroup(string groupName) { return getGroup(fdGroupName, groupName, OperatorEnum.Equal); }
        /// <summary>
        /// Runs a lookup on one field with the given operator and returns the first group in
        /// unsorted order, or null when the lookup yields nothing.
        /// </summary>
        public Group getGroup(Act.Framework.Groups.GroupFieldDescriptor fd, string fieldValue, OperatorEnum operater = OperatorEnum.Equal)
        {
            GroupList groups;

            groups = actfwk.Lookups.LookupGroupsReplace(fieldValue, operater, fd).GetGroups(null);
            if (groups != null)
            {
                if (groups.Count > 0)
                {
                    return (Group)groups[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a group by exact name. When none exists and create is true, it makes one, sets its
        /// name and optional parent and saves it with Update. With create false, it only finds and
        /// never creates.
        /// </summary>
        public Group getGroup(string groupName, bool create=false, Group parentGroup = null)
        {
            Group group;

            group = getGroup(fdGroupName, groupName, OperatorEnum.Equal);

            if (group == null && create)
            {
                group = actfwk.Groups.CreateGroup();
                group.Name = groupName;

                if (parentGroup != null)
                {
                    group.SetParent(parentGroup);
                }

                group.Update();
            }

            return group;
        }
        

        /// <summary>
        /// Resolves the field by name and passes the work to the descriptor overload.
        /// </summary>
        public GroupList lookupGroups(string fieldName, object fieldValue, OperatorEnum operater=OperatorEnum.Equal, string sortByFieldName = null) { return lookupGroups(getGroupFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName); }
        /// <summary>
        /// Builds a single criterion for fd compared to fieldValue and sorts by sortByFieldName
        /// ascending, or by group name by default. Returns null when fd is null.
        /// </summary>
        public GroupList lookupGroups(Act.Framework.Groups.GroupFieldDescriptor fd, object fieldValue, OperatorEnum operater = OperatorEnum.Equal, string sortByFieldName = null)
        {
            if (fd != null)
            {
                Criteria[] criteria = new Criteria[] { new Criteria(LogicalOperator.None, 0, 0, actfwk.Lookups.GetCriteriaColumn(fd), operater, fieldValue) };

                SortCriteria[] sorts = sortByFieldName == null ? SortBy_Name : new SortCriteria[] { new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) };

                return (GroupList)actfwk.Lookups.LookupGroupsReplace(criteria).GetGroups(sorts);
            }

            return null;
        }

        public GroupList lookupGroups_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null) { return lookupGroups_DateRange(getGroupFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName); }
        /// <summary>
        /// Turns an optional from/to pair into criteria on fd. A from date alone gives &gt;=, a to
        /// date alone gives &lt;=, and both dates give a range. When both dates fall on the same
        /// day, one Equal test on the day string is used and the times are dropped; for example,
        /// 09:00 to 17:00 on one day matches that whole day's date. With neither date, or a null
        /// fd, it returns null.
        /// </summary>
        public GroupList lookupGroups_DateRange(Act.Framework.Groups.GroupFieldDescriptor fd, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null)
        {
            if (fd != null)
            {
                var criteria_Column = actfwk.Lookups.GetCriteriaColumn(fd);

                Criteria[] fromTo = null;

                if (fromDate.HasValue && !toDate.HasValue)
                {
                    // we have fromdate only
                    fromTo = new Criteria[] { new Criteria(LogicalOperator.And, 0, 0, criteria_Column, OperatorEnum.GreaterOrEqual, fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss")) };
                }
                else if (!fromDate.HasValue && toDate.HasValue)
                {
                    // we have todate only
                    fromTo = new Criteria[] { new Criteria(LogicalOperator.None, 0, 0, criteria_Column, OperatorEnum.LessOrEqual, toDate.Value.ToString("yyyy-MM-dd HH:mm:ss")) };
                }
                else if (fromDate.HasValue && toDate.HasValue)
                {
                    if (fromDate.Value.Date == toDate.Value.Date)
                    {
                        // we have from & to date on the same date so show this date only
                        fromTo = new Criteria[] { new Criteria(LogicalOperator.None, 0, 0, criteria_Column, OperatorEnum.Equal, fromDate.Value.ToString("yyyy-MM-dd")) };
                    }
                    else
                    {
                        // we have from & to date on different dates so show the range
                        fromTo = new Criteria[]
                        {
                            new Criteria(LogicalOperator.And, 0, 0, criteria_Column, OperatorEnum.GreaterOrEqual, fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss")),
                            new Criteria(LogicalOperator.None, 0, 0, criteria_Column, OperatorEnum.LessOrEqual, toDate.Value.ToString("yyyy-MM-dd HH:mm:ss"))
                        };
                    }
                }

                // The lookup runs only when at least one bound was given.
                if (fromTo != null)
                {
                    SortCriteria[] sortCriteria = sortByFieldName != null ? new SortCriteria[] { new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) } : SortBy_Name;

                    return (GroupList)actfwk.Lookups.LookupGroupsReplace(fromTo).GetGroups(sortCriteria);
                }
            }

            return null;
        }

        /// <summary>
        /// Matches groups created at or after createDate, because the from bound is inclusive,
        /// sorted by creation date.
        /// </summary>
        public GroupList lookupGroups_CreatedAfter(DateTime createDate) { return lookupGroups_DateRange("CreateDate", createDate, null, "CreateDate"); }
        /// <summary>
        /// Matches groups edited at or after editDate, sorted by edit date.
        /// </summary>
        public GroupList lookupGroups_EditedAfter(DateTime editDate) { return lookupGroups_DateRange("EditDate", editDate, null, "EditDate"); }
        /// <summary>
        /// Returns the groups that contain the contact as a static member, sorted by name.
        /// </summary>
        public GroupList getContactsGroups(Act.Framework.Contacts.Contact c) { return (GroupList)actfwk.Groups.GetGroupsByStaticContact(c, SortBy_Name); }

        /// <summary>
        /// Creates and saves a group with no check for an existing group of the same name, unlike
        /// getGroup with create set.
        /// </summary>
        public Group new_Group(string groupName)
        {
            var group = actfwk.Groups.CreateGroup();
            group.Name = groupName;
            group.Update();

            return group;
        }

        /// <summary>
        /// Each of these sort properties builds a new ascending SortCriteria array on every call.
        /// </summary>
        public SortCriteria[] SortBy_Name { get { return new SortCriteria[] { new SortCriteria(getFieldDescriptor("GroupName"), ListSortDirection.Ascending) }; } }
        public SortCriteria[] SortBy_CreateDate { get { return new SortCriteria[] { new SortCriteria(getFieldDescriptor("CreateDate"), ListSortDirection.Ascending) }; } }
        public SortCriteria[] SortGroups_ByField(string _FieldName) { return new SortCriteria[] { new SortCriteria(getFieldDescriptor(_FieldName), ListSortDirection.Ascending) }; }

        /// <summary>
        /// Walks the tree depth first: Parent comes first, then each subgroup's own subtree in name
        /// order. The result always includes Parent itself, so a group with no subgroups yields a
        /// list of one.
        /// </summary>
        public List<Group> GetAllSubGroups(Group Parent)
        {
            List<Group> groups = new List<Group>();

            groups.Add(Parent);

            if (Parent.HasSubGroups)
            {
                foreach (Group group in actfwk.Groups.GetSubGroups(Parent, SortBy_Name))
                {
                    groups.AddRange(GetAllSubGroups(group));
                }
            }

            return groups;
        }




    }
}
