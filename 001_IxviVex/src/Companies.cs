/*
 * Wraps company record access over the Act framework: fetching a company by ID, by linked contact
 * or by field value, building lookups from criteria lists, generating the next sequential ID for a
 * field, and creating companies. Field names resolve to descriptors through the base class's
 * getFieldDescriptor, and those descriptors feed both lookup criteria and sort criteria. Each
 * name-based overload only resolves the descriptor and delegates to the descriptor overload. When
 * no sort field is given, results come back in ascending name order through SortBy_CompanyName.
 * Single-record lookups return the first match, or null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Lookups;
using Act.Framework.Contacts;
using Act.Framework.Activities;
using Act.Shared.Collections;


namespace IxviVex
{
    /// <summary>
    /// Company-specific layer over MutableEntities; the constructor passes RecordType.Company to
    /// the base, so every field descriptor resolved here is a company field.
    /// </summary>
    public class Companies : MutableEntities
    {
        public static string MenuURN = "IxviVex.getCompaniesList_1";

        public Companies(ActLibrary actLibrary) : base(actLibrary, Act.Framework.RecordType.Company)
        {
        }
        /// <summary>
        /// Casts whatever the base resolves for fieldName; a descriptor of another type would make
        /// the cast throw.
        /// </summary>
        public CompanyFieldDescriptor getCompanyFieldDescriptor(string fieldName)
        { return (CompanyFieldDescriptor)getFieldDescriptor(fieldName);}
        /// <summary>
        /// Resolves the "Name" descriptor again on each access; both name lookups and the default
        /// sort depend on it.
        /// </summary>
        public CompanyFieldDescriptor fdCompanyName { get {return (CompanyFieldDescriptor)getFieldDescriptor("Name");}}

        /// <summary>
        /// Scans every company, keeps the largest value of fieldName that parses as an int, and
        /// returns that value plus one, left-padded. defaultValue is used only when no value
        /// parses: it is not a floor, so the first parsed value replaces it even if smaller.
        /// Example: values "7", "12" and "abc" with padding 5 and '0' give 12, then 13, then
        /// "00013"; with no parseable values and defaultValue 100 the result is "101".
        /// </summary>
        public string nextID(string fieldName, int defaultValue, int paddingCount, char paddingCharacter)
        {
            int nID = defaultValue;
            bool found = false;

            CompanyList companies = null;
            // Sorted descending, but the sort works on the field's stored values, so if the field
            // is text, "9" sorts above "10"; every record is therefore read and the largest value
            // that parses is kept.
            companies = actfwk.Companies.GetCompanies(new Act.Shared.Collections.SortCriteria[]{ 
                    new Act.Shared.Collections.SortCriteria(ac.Companies.getCompanyFieldDescriptor(fieldName),ListSortDirection.Descending)});
            
            if(companies != null && companies.Count > 0)
            { 
                foreach(Company c in companies)
                {
                    try
                    {
                        int parsedID;
                        // found lets the first parsed value win regardless of the default; after
                        // that only strictly larger values replace nID, so duplicate values change
                        // nothing.
                        if(int.TryParse(ac.Companies.getField_String(c,fieldName,null,""), out parsedID) && (!found || parsedID > nID))
                        {
                            nID = parsedID;
                            found = true;
                        }
                    }
                    catch { }
                }
            }
            
            int nextID = nID + 1;

            // PadLeft only adds characters, so a number longer than paddingCount is returned at
            // full length.
            return nextID.ToString().PadLeft(paddingCount,paddingCharacter);

        }


        /// <summary>
        /// A string that is not a valid GUID throws here, before the lookup, because only the Guid
        /// overload catches.
        /// </summary>
        public Company getCompanyBy_Id(string idStr)
        { return getCompanyBy_Id(new Guid(idStr)); }
        /// <summary>
        /// Any failure, including an empty result that makes indexing [0] throw, comes back as
        /// null.
        /// </summary>
        public Company getCompanyBy_Id(Guid id)
        { try { return actfwk.Companies.GetCompaniesByID(null, new Guid[] { id })[0]; } catch { return null; } }


        public Company getCompany(Contact actContact)
        {
            // A contact with no linked company has an empty CompanyID; checking it first avoids a
            // lookup that cannot match.
            if(actContact == null || actContact.CompanyID == Guid.Empty)
                return null;

            return getCompanyBy_Id(actContact.CompanyID);
        }

        /// <summary>
        /// The loop body runs once: it returns the first match or falls through to the break, so a
        /// name with no match yields null.
        /// </summary>
        public Company getCompany(string companyName)
        {
            while(true)
            {
                // Uses the Matches operator on the Name field; with several matches, which one
                // comes first depends on the lookup's own order, since no sort is passed.
                CompanyList companies = actfwk.Lookups.LookupCompaniesReplace(companyName,OperatorEnum.Matches, fdCompanyName).GetCompanies(null);
                if(companies != null && companies.Count > 0)
                    return companies[0];

                break;
            }
            return null;
        }

        /// <summary>
        /// Same single-pass pattern as the name overload, but against any company field descriptor.
        /// </summary>
        public Company getCompany(CompanyFieldDescriptor fd, string fieldValue)
        {
            while (true)
            {
                CompanyList companies = actfwk.Lookups.LookupCompaniesReplace(fieldValue,OperatorEnum.Matches, fd).GetCompanies(null);

                if (companies != null)
                {
                    if (companies.Count > 0)
                        return companies[0];
                }

                break;
            }
            return null;
        }


        /// <summary>
        /// Like getCompany(Contact), but sorts by name and does not catch lookup errors.
        /// </summary>
        public Company getLinkedCompany(Contact c)
        {
            if (c.CompanyID != Guid.Empty)
            {
                CompanyList companies = actfwk.Companies.GetCompaniesByID(SortBy_CompanyName, new Guid[] {c.CompanyID});

                if(companies != null && companies.Count > 0)
                {
                    return companies[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers the contacts of every given company, skipping any ID already collected so a
        /// contact shared by several companies appears once, then fetches them all in one call.
        /// Returns null for a null or empty list, or when no company has contacts.
        /// </summary>
        public ContactList getLinkedContacts(CompanyList companies)
        {
            if (companies == null || companies.Count == 0)
                return null;

            List<Guid> contactIDs = new List<Guid>();
            foreach(Company c in companies)
            {
                ContactList clist = c.GetContacts(null);
                if (clist == null || clist.Count == 0)
                    continue;
                foreach(Contact cc in clist)
                {
                    if (contactIDs.Contains(cc.ID))
                        continue;
                    contactIDs.Add(cc.ID);
                }
            }

            if(contactIDs.Count > 0)
                return actfwk.Contacts.GetContactsByID(null,contactIDs.ToArray());
            else
                return null;
        }

        #region Lookups

        public CompanyList lookupCompanies(string fieldName, object fieldValue, OperatorEnum operater = OperatorEnum.Matches, string sortByFieldName = null)
        {
            return lookupCompanies(getCompanyFieldDescriptor(fieldName),fieldValue,operater,sortByFieldName);
        }

        public CompanyList lookupCompanies(CompanyFieldDescriptor fd, object fieldValue, OperatorEnum operater = OperatorEnum.Matches, string sortByFieldName = null)
        {
            // An explicit sort field is applied ascending; otherwise the list is ordered by
            // company name.
            Act.Shared.Collections.SortCriteria[] s = (sortByFieldName != null) ?
                new Act.Shared.Collections.SortCriteria[]{ new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName),ListSortDirection.Ascending)}
                : SortBy_CompanyName;

            return  actfwk.Lookups.LookupCompaniesReplace(fieldValue,operater,fd).GetCompanies(s);
        }


        public CompanyList getCompanies(string fieldName, string[] fieldValues, OperatorEnum operater = OperatorEnum.Matches, string sortByFieldName = null)
        {
            return getCompanies(getCompanyFieldDescriptor(fieldName),fieldValues,operater,sortByFieldName);
        }

        /// <summary>
        /// Builds one Matches criterion per value, chained with Or, so a company matching any value
        /// is returned. Example: values "A" and "B" give A Or B, then the last criterion's operator
        /// is cleared. Returns null if the descriptor or its criteria column is missing, or if no
        /// values are given.
        /// </summary>
        public CompanyList getCompanies(CompanyFieldDescriptor fd, string[] fieldValues, OperatorEnum operater = OperatorEnum.Matches, string sortByFieldName = null)
        {
            if (fd != null)
            {
                CriteriaColumn fieldColumn = actfwk.Lookups.GetCriteriaColumn(fd);
                if (fieldColumn != null)
                {
                    List<Criteria> valueCriteria = new List<Criteria>();
                    foreach (string val in fieldValues)
                    {
                        valueCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, fieldColumn, OperatorEnum.Matches, val));
                    }
                    if (valueCriteria.Count > 0)
                    {
                        Act.Shared.Collections.SortCriteria[] s = (sortByFieldName != null) ?
                            new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) }
                            : SortBy_CompanyName;
                        // The final criterion must not carry a trailing logical operator, so it is
                        // set to None after the list is built.
                        valueCriteria[valueCriteria.Count - 1].LogicalOperator = LogicalOperator.None;

                        return actfwk.Lookups.LookupCompaniesReplace(valueCriteria.ToArray()).GetCompanies(s);
                    }
                }
            }
            return null;
        }

        public CompanyList lookupCompanies_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null )
        {
            return lookupCompanies_DateRange(getCompanyFieldDescriptor(fieldName),fromDate,toDate,sortByFieldName);
        }
        /// <summary>
        /// Bounds are exclusive and compared as yyyy-MM-dd text. Only fromDate gives "after from";
        /// only toDate gives "before to"; both on the same calendar day give an exact match on that
        /// day; otherwise "after from And before to". With neither date, no criteria are built and
        /// null is returned.
        /// </summary>
        public CompanyList lookupCompanies_DateRange(CompanyFieldDescriptor fd, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null )
        {
            if(fd != null)
            {
                CriteriaColumn fieldColumn = actfwk.Lookups.GetCriteriaColumn(fd);

                Criteria[] criteria = null;
                if(fromDate.HasValue && !toDate.HasValue)
                    criteria  = new Criteria[]{ new Criteria(LogicalOperator.And,0,0,fieldColumn,OperatorEnum.GreaterThan,fromDate.Value.ToString("yyyy-MM-dd"))};
                else if(!fromDate.HasValue && toDate.HasValue)
                    criteria = new Criteria[]{ new Criteria(LogicalOperator.None,0,0,fieldColumn,OperatorEnum.LessThan,toDate.Value.ToString("yyyy-MM-dd"))};
                else if(fromDate.HasValue && toDate.HasValue)
                {
                    // Comparing .Date ignores time of day, so two moments on the same day fall
                    // into the exact-match branch.
                    if(fromDate.Value.Date == toDate.Value.Date)
                        criteria = new Criteria[]{ new Criteria(LogicalOperator.None,0,0,fieldColumn,OperatorEnum.Matches,fromDate.Value.ToString("yyyy-MM-dd"))};
                    else
                    criteria = new Criteria[]{ new Criteria(LogicalOperator.And, 0, 0, fieldColumn, OperatorEnum.GreaterThan, fromDate.Value.ToString("yyyy-MM-dd"))
                                , new Criteria(LogicalOperator.None, 0, 0, fieldColumn, OperatorEnum.LessThan, toDate.Value.ToString("yyyy-MM-dd"))};
                }

                if(criteria != null)
                {
                    Act.Shared.Collections.SortCriteria[] s = (sortByFieldName != null) ?
                        new Act.Shared.Collections.SortCriteria[]{ new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName),ListSortDirection.Ascending)}
                        : SortBy_CompanyName;

                    return  actfwk.Lookups.LookupCompaniesReplace(criteria).GetCompanies(s);
                }
            }
            return null;
        }

        public CompanyList getCompanies_EditedAfter(DateTime editDate)
        {
            // The range is strictly after the day before editDate's day, so edits later that
            // same day are kept. The result is sorted by name.
            return lookupCompanies_DateRange("Edit_date",editDate.Date.AddDays(-1), null, "Name");
        }
        #endregion

        /// <summary>
        /// Name is set before Update so the company is saved with its name; the returned object is
        /// the updated record.
        /// </summary>
        public Company new_Company(string _CompanyName)
        {
            Company newCompany = (Company)actfwk.Companies.CreateCompany();
            newCompany.Name = _CompanyName;
            newCompany.Update();

           return newCompany; 
        }


        /// <summary>
        /// Builds a new array on each access, so callers can change the result without affecting
        /// later calls.
        /// </summary>
        public SortCriteria[] SortBy_CompanyName
        { get {
            return new SortCriteria[]{ new SortCriteria(fdCompanyName,ListSortDirection.Ascending) };
        }}

        /// <summary>
        /// Ascending by the "Create_date" field, resolved through the base class on each access.
        /// </summary>
        public SortCriteria[] SortBy_CreateDate
        { get {
            return new SortCriteria[]{ new SortCriteria(getFieldDescriptor("Create_date"),ListSortDirection.Ascending) };
        }}
    }

}
