/*
 * Wraps the contact side of an Act! database for callers that need to find, sort, number and copy
 * contact records. Most lookups turn a field descriptor and a value into an array of Criteria,
 * whose last item carries LogicalOperator.End. They run it through
 * actfwk.Lookups.LookupContactsReplace and read the result with a list of SortCriteria. When no
 * sort field is named, the SortBy_ContactName property supplies the sort. Name helpers split a
 * Contact's FullName using its FirstName and LastName. nextID scans every contact to compute the
 * next numeric ID, and duplicateContact copies each writable field, the company link and limited
 * access onto a new contact.
 */
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Shared.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace IxviVex
{
    public class Contacts : MutableEntities
    {
        /// <summary>
        /// Public and static, so every instance and any caller reads, and may reassign, the same
        /// value.
        /// </summary>
        public static string MenuURN = "urn:19212:menu:detail:link";
        /// <summary>
        /// Passes RecordType.Contacts to the base, so the inherited helpers used below
        /// (getFieldDescriptor, GetCriteriaColumn, getField_String) resolve contact fields.
        /// </summary>
        public Contacts(ActLibrary actLibrary)
            : base(actLibrary, Act.Framework.RecordType.Contacts)
        {
        }
        #region Getter Methods ( returning DataList<>, DataList, ContactFieldDescripts, ContactFieldDescript...
        public Act.Framework.Contacts.ContactFieldDescriptor GetContactFieldDescriptor(string fieldName)
        {
            // The base returns a general descriptor, and the cast to ContactFieldDescriptor fails
            // at run time if the result is of another type.
            return (ContactFieldDescriptor)this.getFieldDescriptor(fieldName);
        }
        public Act.Framework.Contacts.ContactFieldDescriptor fdContactName
        {
            // Each read calls the lookup again; nothing is cached.
            get { return GetContactFieldDescriptor("PrimaryName"); }
        }
        public Act.Framework.Contacts.ContactFieldDescriptor fdCompanyName
        {
            get { return GetContactFieldDescriptor("CompanyName"); }
        }
        public Act.Framework.Contacts.ContactFieldDescriptor fdEmail
        {
            get { return GetContactFieldDescriptor("PrimaryEmail"); }
        }
        public Act.Framework.Contacts.ContactFieldDescriptor GetSecondaryContactFieldDescriptor(string fieldName)
        {
            ContactFieldDescriptor[] fdArray;
            // Only the secondary-contact descriptors are searched, so a name from the main contact
            // fields is not found here.
            fdArray = actfwk.Contacts.GetSecondaryContactFieldDescriptors();
            foreach(ContactFieldDescriptor field in fdArray)
            {
                // Matches on DisplayName without regard to case; the first match in array order
                // wins.
                if (fieldName.Equals(field.DisplayName, StringComparison.InvariantCultureIgnoreCase)) return field;
            }
            // No match raises an exception instead of returning null, so callers must catch it or
            // pass a known display name.
            throw new Exception(string.Format("Could not get secondary contact field named {0}.", fieldName));
        }
        public string Get_GivenNames(Contact c)
        {
            // Blank FullName gives an empty string, and a FullName with no LastName is returned
            // whole as the given names.
            if (string.IsNullOrWhiteSpace(c.FullName)) return "";
            if (string.IsNullOrWhiteSpace(c.LastName)) return c.FullName;
            // A name that is only a last name has no given names.
            if (c.FullName == c.LastName) return "";
            // The given names are what stands before the last name. For example, "Mary Ann Smith
            // Jr." with LastName "Smith" gives "Mary Ann". A full name that does not have the last
            // name after its start, such as "Smith, Mary", gives FirstName.
            int lastNameAt = c.FullName.LastIndexOf(c.LastName, StringComparison.Ordinal);
            return lastNameAt > 0 ? c.FullName.Substring(0, lastNameAt).Trim() : (c.FirstName ?? "");
        }
        public string GetMiddleName(Contact c)
        {
            // The middle name is what is left of FullName after cutting FirstName's length from
            // the front and LastName's length from the back. For example, "Mary Ann Smith" with
            // FirstName "Mary" and LastName "Smith" leaves " Ann ", which trims to "Ann".
            if (string.IsNullOrEmpty(c.FullName)) return string.Empty;
            string middleName = c.FullName;
            if (!string.IsNullOrEmpty(c.FirstName))
            {
                // The cut goes by length only and does not check that FullName really starts with
                // FirstName.
                middleName = middleName.Substring(c.FirstName.Length);
            }
            if (!string.IsNullOrEmpty(c.LastName))
            {
                middleName = middleName.Substring(0, middleName.Length - c.LastName.Length);
            }
            if (!string.IsNullOrEmpty(middleName))
            {
                return middleName.Trim();
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the next ID as a padded string. Callers pass the field, the lowest allowed ID,
        /// the width and the pad character.
        /// </summary>
        public string nextID(string _FieldName, int _Default, int _PaddingCount, char _PaddingCharacter)
        {
            // The field is sorted in descending order. If the field is stored as text, the sort is
            // by string, so "999" sorts ahead of "1000"; every contact is therefore read.
            ContactList contacts = actfwk.Contacts.GetContacts(new SortCriteria[] { new SortCriteria(getFieldDescriptor(_FieldName), System.ComponentModel.ListSortDirection.Descending) });
            int topID = _Default;
            int nextID;
            bool found = false;
            if (contacts != null && contacts.Count > 0)
            {
                foreach (Contact c in contacts)
                {
                    try
                    {
                        // The largest value that parses as an int sets topID. If no value parses,
                        // topID stays _Default.
                        int parsedID;
                        // A value that fails to parse, or a read that throws, is skipped, so
                        // non-numeric IDs never affect the result.
                        if (int.TryParse(getField_String(c, _FieldName), out parsedID) && (!found || parsedID > topID))
                        {
                            topID = parsedID;
                            found = true;
                        }
                    }
                    catch { }
                }
            }
            // The result is never below _Default. For example, with _Default 1000 and a largest ID
            // of 41, 42 < 1000 gives "1000". With a largest ID of 1500, the result is 1501, and
            // PadLeft(6, '0') turns it into "001501".
            if (topID + 1 >= _Default)
            {
                nextID = topID + 1;
            }
            else
            {
                // PadLeft does not shorten, so a number longer than _PaddingCount comes back
                // unpadded.
                return _Default.ToString().PadLeft(_PaddingCount, _PaddingCharacter);
            }
            return nextID.ToString().PadLeft(_PaddingCount, _PaddingCharacter);
        }
        public Contact GetContact(Act.Framework.Activities.Activity _Activity)
        {
            // The activity's contacts are sorted by contact name, so the contact returned is the
            // first by name, not by how it was linked.
            ContactList contacts = actfwk.Activities.ActivityContactsAsContactList((Act.Framework.Activities.IActivity)_Activity, this.SortBy_ContactName);
            if (contacts != null && contacts.Count > 0)
            {
                return contacts[0];
            }
            return null;
        }
        /// <summary>
        /// returns the company who employs this contact through the linked company relationship
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public Act.Framework.Companies.Company GetLinkedCompany(Contact c)
        {
            // get company linked data...
            if (c.CompanyID != Guid.Empty)
            {
                try
                {
                    // Any exception, including an empty result that has no index 0, is swallowed,
                    // and null is returned.
                    return (Act.Framework.Companies.Company)(c.GetLinkedCompany())[0];
                }
                catch { }
            }
            return null;
        }
        public ContactList GetContacts(ContactFieldDescriptor searchField, object searchValue, OperatorEnum searchOperation = OperatorEnum.Equals, Act.Shared.Collections.SortCriteria[] sortCriterias = null, Boolean includeUsers = true)
        {
            // Builds one criterion closed by End and passes true for includeUsers by default. A
            // null sortCriterias is handed on to GetContacts as it stands.
            return actfwk.Lookups.LookupContactsReplace(new Criteria[] {
                                                    new Criteria(LogicalOperator.End, 0, 0, this.GetCriteriaColumn(searchField), searchOperation, searchValue)
                                }, true, includeUsers).GetContacts(sortCriterias);
        }
        /// <summary>
        /// Get list of contacts whose field matches any value in the array
        /// </summary>
        /// <param name="searchField"></param>
        /// <param name="searchValues"></param>
        /// <returns></returns>
        public ContactList GetContacts(ContactFieldDescriptor searchField, object[] searchValues, OperatorEnum searchOperation = OperatorEnum.Equals, Act.Shared.Collections.SortCriteria[] sortCriterias = null, Boolean includeUsers = true)
        {
            List<Criteria> criteriaList = new List<Criteria>();
            CriteriaColumn criteriaColumn = GetCriteriaColumn(searchField);

            // Every value becomes an Or criterion on the same column, so a contact matching any
            // one value is returned.
            for (int v = 0; v < searchValues.Length; v++)
            {
                var searchValue = searchValues[v];
                criteriaList.Add(new Criteria(LogicalOperator.Or, 0, 0, criteriaColumn, searchOperation, searchValue));
            }
            if (criteriaList.Count > 0)
            {
                // The last criterion must close the group with End. For example, the values
                // {"A","B","C"} give Or, Or, End.
                criteriaList[criteriaList.Count - 1].LogicalOperator = LogicalOperator.End;
                return actfwk.Lookups.LookupContactsReplace(criteriaList.ToArray(), true, includeUsers).GetContacts(sortCriterias);
            }
            // An empty searchValues array makes no lookup and returns null, not an empty list.
            return null;
        }
        /// <summary>
        /// Get first contact found with searchField = searchValue
        /// </summary>
        /// <param name="searchField"></param>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        public Contact GetContact(ContactFieldDescriptor searchField, object searchValue, OperatorEnum searchOperation = OperatorEnum.Equals, Act.Shared.Collections.SortCriteria[] sortCriterias = null, Boolean includeUsers = true)
        {
            ContactList result;
            // Only a value whose text is not blank is searched. A non-string value such as a Guid
            // or a date is searched as it is.
            if (searchValue != null && !string.IsNullOrWhiteSpace(searchValue.ToString()))
            {
                // Delegates to the single-value GetContacts and keeps only the first contact in
                // the sort order given.
                result = this.GetContacts(searchField, searchValue, searchOperation, sortCriterias, includeUsers);

                if (result != null && result.Count > 0)
                {
                    return result[0];
                }
            }
            return null;
        }
        #endregion

        public Contact GetContactBy_Id(Guid contactId)
        {
            // Looks up by ID with null as the first argument, and returns null if no contact has
            // that ID.
            ContactList result = actfwk.Contacts.GetContactsByID(null, new Guid[1] { contactId });
            if (result != null && result.Count > 0)
            {
                return result[0];
            }
            return null;
        }

        public Contact GetContactBy_Id(String idStr)
        {
            // new Guid throws a FormatException when idStr is not in Guid format, and an
            // ArgumentNullException when it is null.
            return this.GetContactBy_Id(new Guid(idStr));
        }

        /// <summary>
        /// Return contacts where contact fieldName has value fieldValue
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <param name="operater"></param>
        /// <returns></returns>
        public ContactList lookupContacts(String fieldName, Object fieldValue, OperatorEnum operater = OperatorEnum.Equals, String sortByFieldName = null)
        {
            // The field is resolved by name through GetContactFieldDescriptor, so a name that is
            // not a contact field fails in that cast or lookup.
            return this.lookupContacts(this.GetContactFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);
        }
        /// <summary>
        /// Retuns contacts where field fd has a value = fieldValue
        /// </summary>
        /// <param name="fd"></param>
        /// <param name="fieldValue"></param>
        /// <param name="operater"></param>
        /// <returns></returns>
        public ContactList lookupContacts(ContactFieldDescriptor fd, Object fieldValue, OperatorEnum operater = OperatorEnum.Equals, String sortByFieldName = null )
        {
            Criteria[] criteria = null;
            // A null descriptor makes no criteria, and the method returns null.
            if(fd != null )
            {
                criteria = new Criteria[] { new Criteria(LogicalOperator.End, 0, 0, this.actfwk.Lookups.GetCriteriaColumn(fd), operater, fieldValue) };
            }
            if (criteria != null && fd != null)
            {
                // A named sort field is always sorted ascending; otherwise results come in
                // contact-name order.
                SortCriteria[] sortBy = (sortByFieldName != null) ? new SortCriteria[] { new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) } : SortBy_ContactName;
                return actfwk.Lookups.LookupContactsReplace(criteria, true, true).GetContacts(sortBy);
            }
            return null;
        }
        /// <summary>
        /// Get list of contacts that have a value field between (and including) the from and to dates.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <returns></returns>
        public ContactList lookupContacts_DateRange(String fieldName, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null)
        {
            // Resolves the field by name and hands it to the descriptor overload.
            return this.lookupContacts_DateRange(this.GetContactFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);
        }
        /// <summary>
        /// Get list of contacts that have a value field between (and including) the from and to dates.
        /// </summary>
        /// <param name="fd"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <returns></returns>
        public ContactList lookupContacts_DateRange(ContactFieldDescriptor fd, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null)
        {
            if (fd != null)
            {
                // Dates are sent as "yyyy-MM-dd" text, so the time of day in fromDate and toDate
                // is dropped.
                CriteriaColumn cc = actfwk.Lookups.GetCriteriaColumn(fd);
                Criteria[] criteria = null;
                // With only fromDate, one criterion selects values on or after that day.
                if (fromDate.HasValue && !toDate.HasValue)
                {
                    criteria = new Criteria[] {
                                        new Criteria(LogicalOperator.And, 0, 0, cc, OperatorEnum.GreaterThanOrEquals, fromDate.Value.ToString("yyyy-MM-dd"))
                                    };
                }
                else if (!fromDate.HasValue && toDate.HasValue)
                {
                    criteria = new Criteria[] {
                                        new Criteria(LogicalOperator.End, 0, 0, cc, OperatorEnum.LessThanOrEquals, toDate.Value.ToString("yyyy-MM-dd"))
                                    };
                }
                else if (fromDate.HasValue && toDate.HasValue)
                {
                    // When both dates fall on the same calendar day, one Equals criterion on that
                    // day replaces the range.
                    if(fromDate.Value.Date == toDate.Value.Date )
                    {
                        criteria = new Criteria[] {
                                            new Criteria(LogicalOperator.End, 0, 0, cc, OperatorEnum.Equals, fromDate.Value.ToString("yyyy-MM-dd"))
                                        };
                    }
                    else
                    {
                        // Otherwise two criteria joined by And bound the range at both ends,
                        // inclusive.
                        criteria = new Criteria[] {
                                            new Criteria(LogicalOperator.And, 0, 0, cc, OperatorEnum.GreaterThanOrEquals, fromDate.Value.ToString("yyyy-MM-dd")),
                                            new Criteria(LogicalOperator.End, 0, 0, cc, OperatorEnum.LessThanOrEquals, toDate.Value.ToString("yyyy-MM-dd"))
                                        };
                    }
                }
                // When neither date is given, criteria stays null, and the method returns null
                // without a lookup.
                if (criteria != null)
                {
                    SortCriteria[] sortBy = (sortByFieldName != null) ? new SortCriteria[] { new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) } : SortBy_ContactName;
                    return actfwk.Lookups.LookupContactsReplace(criteria, true, true).GetContacts(sortBy);
                }
            }
            return null;
        }
        /// <summary>
        /// Retrieves list of contacts whose company name and contact name match the given values
        /// </summary>
        /// <param name="companyName"></param>
        /// <param name="contactName"></param>
        /// <returns></returns>
        public ContactList lookupContactsBy_CompanyContact(string companyName, string contactName, string sortByFieldName = null)
        {
            ContactFieldDescriptor contactNameFD = fdContactName;
            ContactFieldDescriptor CompanyNameFD = fdCompanyName;
            if(contactNameFD != null && CompanyNameFD != null)
            {
                // The company name and the contact name must both equal the given values, joined
                // by And and closed by End.
                Criteria[] critRow = new Criteria[] { new Criteria(LogicalOperator.And, 0, 0, actfwk.Lookups.GetCriteriaColumn(CompanyNameFD), OperatorEnum.Equals, companyName),
                        new Criteria(LogicalOperator.End, 0, 0, actfwk.Lookups.GetCriteriaColumn(contactNameFD), OperatorEnum.Equals, contactName) };
                SortCriteria[] sortBy = (sortByFieldName != null) ? new SortCriteria[] { new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) } : SortBy_ContactName; 
                return actfwk.Lookups.LookupContactsReplace(critRow, true, true).GetContacts(sortBy);

            }
            return null;
        }
        /// <summary>
        /// Get list of contacts that were created after createDate
        /// </summary>
        /// <param name="createDate"></param>
        /// <returns></returns>
        public ContactList lookupContacts_CreatedAfter(DateTime createDate)
        {
            // Passes a fromDate with no toDate, so the date-range overload selects values on or
            // after that day. The field and sort names come from HiddenStrings.Get.
            return this.lookupContacts_DateRange(HiddenStrings.Get(5840), createDate, null, HiddenStrings.Get(5866));
        }
        /// <summary>
        /// Get list of contacts that were edited after editDate
        /// </summary>
        /// <param name="editDate"></param>
        /// <returns></returns>
        public ContactList lookupContacts_EditedAfter(DateTime editDate)
        {
            // Works the same way as lookupContacts_CreatedAfter, with a different field and sort
            // field from HiddenStrings.Get.
            return this.lookupContacts_DateRange(HiddenStrings.Get(5892), editDate, null, HiddenStrings.Get(5914));
        }

        /// <summary>
        /// Each SortBy property builds a new array on every read, so a caller may change the result
        /// without affecting other callers.
        /// </summary>
        public SortCriteria[] SortBy_ContactName
        {
            get
            {
                return new SortCriteria[] { new SortCriteria(this.actfwk.Contacts.GetContactFieldDescriptor(HiddenStrings.Get(5936), true), ListSortDirection.Ascending) };
            }
        }
        public SortCriteria[] SortBy_FirstNameSurname
        {
            get
            {
                // Sorts by two fields in turn, both ascending; the second field only orders
                // contacts that tie on the first.
                return new SortCriteria[] { new SortCriteria(this.actfwk.Contacts.GetContactFieldDescriptor(HiddenStrings.Get(5980), true), ListSortDirection.Ascending)
                    , new SortCriteria(this.actfwk.Contacts.GetContactFieldDescriptor(HiddenStrings.Get(6026), true), ListSortDirection.Ascending)};

            }
        }
        public SortCriteria[] SortBy_FirstName
        {
            get
            {
                return new SortCriteria[] { new SortCriteria(this.actfwk.Contacts.GetContactFieldDescriptor(HiddenStrings.Get(6070), true), ListSortDirection.Ascending) };
            }
        }
        public SortCriteria[] SortBy_Company
        {
            get
            {
                return new SortCriteria[] { new SortCriteria(this.actfwk.Contacts.GetContactFieldDescriptor(HiddenStrings.Get(6116), true), ListSortDirection.Ascending) };
            }
        }
        public SortCriteria[] SortBy_CreateDate
        {
            get
            {
                // The date sorts resolve their fields through the base getFieldDescriptor, unlike
                // the name sorts above, which use the contact manager's GetContactFieldDescriptor.
                return new SortCriteria[] { new SortCriteria(this.getFieldDescriptor(HiddenStrings.Get(6166)), ListSortDirection.Ascending) };
            }
        }
        public SortCriteria[] SortBy_EditDate
        {
            get
            {
                return new SortCriteria[] { new SortCriteria(this.getFieldDescriptor(HiddenStrings.Get(6192)), ListSortDirection.Ascending) };
            }
        }
        public SortCriteria[] SortBy_EditDate_Descending
        {
            get
            {
                // The same sort in descending order.
                return new SortCriteria[] { new SortCriteria(this.getFieldDescriptor(HiddenStrings.Get(6214)), ListSortDirection.Descending) };
            }
        }
        public Contact duplicateContact(Contact _Source)
        {
            Contact dest;

            // The new contact is filled field by field and is saved only by the Update calls
            // below.
            dest = actfwk.Contacts.CreateContact();

            ContactFieldDescriptor[] fds = this.actfwk.Contacts.GetContactFieldDescriptors();

            for (int cnt = 0; cnt < fds.Length; cnt++)
            {
                ContactFieldDescriptor fd = fds[cnt];

                // Read-only fields cannot be set, so they are skipped.
                if (fd.IsReadOnly)
                {
                    continue;
                }

                // The primary name is copied as FullName, not through its descriptor.
                if (fd.Name == "PrimaryName")
                {
                    dest.FullName = _Source.FullName;
                }
                else
                {
                    // A phone field is also copied through the PhoneManager descriptor with the
                    // same name, and then once more by the general SetValue below.
                    if (fd.ACTFieldType == Act.Framework.Database.FieldDataType.Phone)
                    {
                        var nd = this.actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(fd.Name);
                        nd.SetValue(dest, nd.GetValue(_Source));
                    }
                    fd.SetValue(dest, fd.GetValue(_Source));
                }
            }

            if (_Source.CompanyID != Guid.Empty)
            {
                // The company link is copied only when the source has a CompanyID, matching the
                // check in GetLinkedCompany above.
                dest.SetCompanyLink(this.actfwk.Contacts.GetLinkedCompany(_Source));
            }

            // For a limited-access source contact, the copy's access type is set to Public and
            // saved first, and only then are accessors set. The accessors list holds only the
            // current user, and the contact is saved again afterwards.
            if (_Source.IsLimitedAccess())
            {
                Guid[] userIds = new Guid[] { this.actfwk.CurrentUser.ID };
                Accessor[] userAccessors = this.actfwk.Contacts.GetAccessors(userIds);
                dest.AccessType = Act.Framework.MutableEntities.AccessType.Public;
                dest.Update();
                this.actfwk.Contacts.SetAccessors(dest, userAccessors);
            }

            // This final Update saves the copy, or saves it again after the accessors are set in
            // the branch above.
            dest.Update();

            return dest;
        }


        /// <summary>
        /// Returns value identifying if contact is a user's record
        /// </summary>
        /// <param name="CONTACT"></param>
        /// <returns></returns>
        public Boolean IsUserMyRecord(Contact CONTACT)
        {
            // Reads the list of contacts that belong to users and checks membership with Contains,
            // so the result depends on how Contact equality is defined.
            ContactList users = this.ac.actfwk.Contacts.GetContactsUsers(null);
            return users.Contains(CONTACT);
        }
    }
}
