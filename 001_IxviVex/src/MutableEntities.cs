using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.Phones;
using Act.Framework.PickLists;
using Act.Framework.Teams;
using Act.Framework.Users;
using Act.Shared.Collections;

namespace IxviVex
{
    public partial class MutableEntities
    {
        internal ActLibrary ac;
        internal ActFramework actfwk;

        List<string> TrueValues;

        public RecordType recordType { get; private set; }

        public MutableEntities(ActLibrary actlibrary)
        {
            ac = actlibrary;
            actfwk = ac.actfwk;

            // Membership is case-sensitive, so "Yes" counts as true but "YES" and "yes" do not,
            // unless bool.TryParse already accepted them.
            TrueValues = new List<string>() { "1", "T", "Y", "t", "y", "TRUE", "true", "Yes"};
        }

        #region Public Methods
        /// <summary>
        /// Returns the lookup criteria column of the named field.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public CriteriaColumn GetCriteriaColumn(string fieldName)
        {
            return GetCriteriaColumn(getFieldDescriptor(fieldName));
        }
        /// <summary>
        /// Returns the lookup criteria column of the given field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public CriteriaColumn GetCriteriaColumn(MutableEntityFieldDescriptor field)
        {
            return actfwk.Lookups.GetCriteriaColumn(field);
        }

        public List<string> GetFieldNames()
        {
            MutableEntityFieldDescriptor[] fields = getFieldDescriptors(this.recordType);
            var fieldNames = new List<string>();
            // Fields with blank display names are left out. The names are sorted with the current
            // culture.
            foreach (var fd in fields)
            {
                if (!string.IsNullOrWhiteSpace(fd.DisplayName))
                {
                    fieldNames.Add(fd.DisplayName);
                }
            }
            
            if (fieldNames.Count > 0)
            {
                 fieldNames.Sort();
            }

            return fieldNames;
        }
        public MutableEntityFieldDescriptor getFieldDescriptor(MutableEntity ExampleRecord, string fieldName)
        {
            // Types are tested in this order and the first match wins. A null record reaches the
            // throw, and "NULL" is shown in the message.
            if (ExampleRecord is Act.Framework.Groups.Group)
            {
                return getFieldDescriptor(RecordType.Group, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Opportunities.Opportunity)
            {
                return getFieldDescriptor(RecordType.Opportunity, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Companies.Company)
            {
                return getFieldDescriptor(RecordType.Company, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Contacts.Contact)
            {
                return getFieldDescriptor(RecordType.Contact, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Opportunities.OpportunityProduct)
            {
                return getFieldDescriptor(RecordType.Product, fieldName);
            }
            else throw new Exception("Record Type Not Supported for getFieldDescriptor type = [" + (ExampleRecord?.GetType().ToString() ?? "NULL") + "], fieldname = [" + fieldName);
        }

        /// <summary>
        /// Looks up a field by the name of its record type;
        /// unknown names are treated as Contact
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public MutableEntityFieldDescriptor getFieldDescriptor(string recordTypeName, string fieldName)
        {
            RecordType rt = GetRecordType(recordTypeName);
            return getFieldDescriptor(rt, fieldName);
        }
        public RecordType GetRecordType(string recordTypeName)
        {
            // Names must match exactly and case-sensitively. "Product" and any unknown or null
            // name return default(RecordType).
            if (recordTypeName == "Contact")
                return RecordType.Contact;

            if (recordTypeName == "Group")
                return RecordType.Group;

            if (recordTypeName == "Company")
                return RecordType.Company;

            if (recordTypeName == "Opportunity")
                return RecordType.Opportunity;

            return default(RecordType);
        }

        /// <summary>
        /// Direct equivalent of ContactManager.GetContactFieldDescriptor in Act Code
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public MutableEntityFieldDescriptor getFieldDescriptor(RecordType rt, string fieldName)
        {
            // names written like TABLE.COLUMN are looked up by their database name,
            // all others by their alias
            bool checkcaps;
            // Names that contain a dot and whose second character is an uppercase letter are
            // looked up by database name; all others go by alias. For example, "CT.FIELD" has 'T'
            // at index 1 and takes the database path. Only index 1 is tested, wherever the dot
            // sits.
            if (fieldName.IndexOf('.') > -1)
                checkcaps = char.IsUpper(fieldName[1]);
            else
                checkcaps = false;

            MutableEntityFieldDescriptor fd = null;

            // Note: These calls can throw errors that are ok,
            // a failed lookup falls through to the search by display name.
            try
            {
                switch (rt)
                {
                    case RecordType.Contact:
                        if (checkcaps)
                        {
                            fd = actfwk.Contacts.GetContactFieldDescriptor(fieldName, FieldNameType.Database);
                            break;
                        }
                        // Only the Contact alias lookup adds the "Contact." table prefix to the
                        // name. The other record types pass the name through unchanged.
                        fd = actfwk.Contacts.GetContactFieldDescriptor("Contact." + fieldName, FieldNameType.Alias); break;
                    case RecordType.Company:
                        if (checkcaps)
                        {
                            fd = actfwk.Companies.GetCompanyFieldDescriptor(fieldName, FieldNameType.Database);
                            break;
                        }
                        fd = actfwk.Companies.GetCompanyFieldDescriptor(fieldName, FieldNameType.Alias); break;
                    case RecordType.Product:
                        if (checkcaps)
                        {
                            fd = actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.Database);
                            break;
                        }
                        fd = actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.Alias); break;
                    case RecordType.Opportunity:
                        if (checkcaps)
                        {
                            fd = actfwk.Opportunities.GetOpportunityFieldDescriptor(fieldName, FieldNameType.Database);
                            break;
                        }
                        fd = actfwk.Opportunities.GetOpportunityFieldDescriptor(fieldName, FieldNameType.Alias); break;
                    case RecordType.Group:
                        if (checkcaps)
                        {
                            fd = actfwk.Groups.GetGroupFieldDescriptor(fieldName, FieldNameType.Database);
                            break;
                        }
                        fd = actfwk.Groups.GetGroupFieldDescriptor(fieldName, FieldNameType.Alias);
                        break;
                    default:
                        break;
                }
            } catch(Exception)
            { }

            if (fd != null) return fd;


            // next approach searches all fields by display name
            MutableEntityFieldDescriptor[] fieldDescriptors = getFieldDescriptors(rt);

            // This is null only when rt is none of the five record types handled in
            // getFieldDescriptors.
            if (fieldDescriptors == null)
            {
                throw new NullReferenceException("getFieldDescriptors(rt) returned null");
            }

            foreach (MutableEntityFieldDescriptor descriptor in fieldDescriptors)
            {
                // The display name is matched case-insensitively with the invariant culture. The
                // first matching descriptor in manager order wins.
                if (fieldName.Equals(descriptor.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                        return descriptor;
            }

            // if we have got here we haven't found our result, so throw an exception
            throw new Exception(recordType + " Manager Field not found: " + fieldName);
        }
        /// <summary>
        /// Direct equivalent of ContactManager.GetContactFieldDescriptor in Act Code
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public MutableEntityFieldDescriptor getFieldDescriptor(string fieldName)
        {
            return getFieldDescriptor(recordType, fieldName);
        }

        /// <summary>
        /// Return a PhoneNumberFieldDescriptor object used to retrieve PhoneNumber objects from entities.
        /// </summary>
        /// <param name="fd"></param>
        /// <returns></returns>
        public PhoneNumberFieldDescriptor getPhoneNumberFieldDescriptor(MutableEntityFieldDescriptor fd)
        {
            // The phone descriptor is keyed by "TABLE.COLUMN", built from the field descriptor.
            return ac.actfwk.PhoneManager.GetPhoneNumberFieldDescriptor($"{fd.TableName}.{fd.ColumnName}");
        }

        /// <summary>
        /// Gets a list of all fields in the specified entity table and type
        /// that were set as Address Fields when creating them.
        /// </summary>
        /// <param name="addressTemplate">Type of Address Field: Address1, Address2, City etc</param>
        /// <returns></returns>
        public FieldDescriptor[] getAddressFields(AddressTemplate addressTemplate)
        {
            return getAddressFields(recordType, addressTemplate);
        }

        /// <summary>
        /// Gets a list of all fields in the specified entity table and type
        /// that were set as Address Fields when creating them.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="addressTemplate">Type of Address Field: Address1, Address2, City etc</param>
        /// <returns></returns>
        public FieldDescriptor[] getAddressFields(RecordType entityType, AddressTemplate addressTemplate)
        {
            var addresses = new List<FieldDescriptor>();

            IEnumerator fds = actfwk.Fields.GetFields(entityType).GetEnumerator();

            while (fds.MoveNext())
            {
                var fd = (FieldDescriptor)fds.Current;
                try
                {
                    // Only fields whose virtual type matches the template ID are kept. Descriptors
                    // whose check throws are skipped.
                    if (fd.VirtualTypeID != addressTemplate.ID) continue;
                    addresses.Add(fd);
                }
                catch { }
            }

            return addresses.ToArray();
        }
        #endregion


        #region Private Methods

        /// <summary>
        /// Returns all field descriptors of the given record type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        MutableEntityFieldDescriptor[] getFieldDescriptors(RecordType type)
        {
            switch (type)
            {
                case RecordType.Contact:
                    return actfwk.Contacts.GetContactFieldDescriptors();
                case RecordType.Company:
                    return actfwk.Companies.GetCompanyFieldDescriptors();
                case RecordType.Product:
                    return actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors();
                case RecordType.Opportunity:
                    return actfwk.Opportunities.GetMutableEntityFieldDescriptors();
                case RecordType.Group:
                    return actfwk.Groups.GetGroupFieldDescriptors();
            }
            return null;
        }
        /// <summary>
        /// Returns the field descriptors of the given data types for the current record type
        /// </summary>
        /// <param name="fieldDataTypes"></param>
        /// <returns></returns>
        public MutableEntityFieldDescriptor[] getFieldDescriptors(FieldDataType[] fieldDataTypes)
        {
            switch (recordType)
            {
                case RecordType.Contact:
                    return actfwk.Contacts.GetContactFieldDescriptors(fieldDataTypes);
                case RecordType.Company:
                    return actfwk.Companies.GetCompanyFieldDescriptors(fieldDataTypes);
                case RecordType.Product:
                    return actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors(fieldDataTypes);
                case RecordType.Opportunity:
                    return actfwk.Opportunities.GetOpportunityFieldDescriptors(fieldDataTypes);
                case RecordType.Group:
                    return actfwk.Groups.GetGroupFieldDescriptors(fieldDataTypes);
            }
            return null;                    
        }
        #endregion

        #region Legacy Support
        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors()
        {
            switch (recordType)
            {
                case RecordType.Company:
                    return actfwk.Companies.GetPrimaryFieldDescriptors();
                case RecordType.Contact:
                    return actfwk.Contacts.GetPrimaryFieldDescriptors();
                case RecordType.Group:
                    return actfwk.Groups.GetPrimaryFieldDescriptors();
                case RecordType.Opportunity:
                    return actfwk.Opportunities.GetPrimaryFieldDescriptors();
                case RecordType.Product:
                    return actfwk.Products.OpportunityProductManager.GetPrimaryFieldDescriptors();
                default:
                    return null;
            }
        }
        /// <summary>
        /// To simplify creation of command buttons
        /// by only needing a partial snippet like Second Contact 
        /// instead of Company.SecondContact
        /// 
        /// assume there is only one column name that contains the snippet
        /// and return that match if found
        /// 
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public MutableEntityFieldDescriptor getFieldDescriptor_ColumnName_StartsWith(string columnName)
        {
            MutableEntityFieldDescriptor[] fds;
            int scanindex;
            MutableEntityFieldDescriptor fd;

            try
            {
                fds = GetPrimaryFieldDescriptors();
                scanindex = 0;
                fd = null;
                // The first primary descriptor whose column name starts with the snippet, ignoring
                // case, wins, so a shorter snippet can match an earlier field.
                do
                {
                    fd = fds[scanindex];
                    if (fd.ColumnName.StartsWith(columnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return fd;
                    }
                    scanindex++;
                } while (scanindex < fds.Length);
            }
            catch
            {
                fds = null;
                scanindex = 0;
            } 

            throw new Exception("Requested ColumnName not Found :" + columnName);
        }

        /// <summary>
        /// always check this before calling getField, setField, etc. to avoid manual exception handling
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool FieldExists(string fieldName)
        {
            // Every lookup exception is reported as false, so this never throws for a bad name.
            try
            {
                if (getFieldDescriptor(fieldName) != null)
                    return true;
                else
                    return false;
            } catch
            {
                return false;
            }
        }

        public object getField(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            return fd.GetValue(entity);
        }

        public object getField(MutableEntity entity, string fieldName)
        {
            return getField(entity, getFieldDescriptor(entity, fieldName));
        }

        public bool getField_Bool(MutableEntity entity, string fieldName)
        {
            return getField_Bool(entity, getFieldDescriptor(entity, fieldName));
        }

        public bool getField_Bool(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // The checks run in a fixed order: a missing entity or descriptor, then DBNull, then
            // null, and then the value's runtime type. Each of these returns false, and so does
            // any type not listed.
            if (fd is null || entity == null) return false;

            object o = getField(entity, fd);

            if (o == DBNull.Value) return false;

            if (o == null) return false;

            if (o is bool)
                return (bool)o;

            // Only positive numbers are true. For example, 0.5m gives true while 0 and -1 give
            // false.
            if (o is decimal)
                return ((decimal)o > decimal.Zero);

            if (o is int)
                return ((int)o > 0);

            if (o is string)
            {
                bool resultBool;
                // bool.TryParse accepts "True" or "false" in any letter case, with surrounding
                // whitespace. Other strings fall back to the TrueValues list.
                if (Boolean.TryParse(o.ToString(), out resultBool)) 
                    return resultBool;

                return TrueValues.Contains((string)o);
            }

            return false;
        }

        /// <summary>
        /// Convert Y/N,1/0 etc to TrueValue or False value
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <param name="trueValue"></param>
        /// <param name="falseValue"></param>
        /// <returns></returns>
        public string getField_Bool(MutableEntity entity, string fieldName, string trueValue, string falseValue)
        {
            return getField_Bool(entity, fieldName) ? trueValue : falseValue;
        }

        /// <summary>
        /// Convert Y/N,1/0 etc to TrueValue or False value
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <param name="trueValue"></param>
        /// <param name="falseValue"></param>
        /// <returns></returns>
        public string getField_Bool(MutableEntity entity, MutableEntityFieldDescriptor fd, string trueValue, string falseValue)
        {
            return getField_Bool(entity, fd) ? trueValue : falseValue;
        }

        public DateTime getField_DateTime(MutableEntity entity, string fieldName)
        {
            return getField_DateTime(entity, getFieldDescriptor(fieldName));
        }

        public DateTime getField_DateTime(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // DateTime.MinValue stands for "no value" on every failure path: a missing entity or
            // descriptor, DBNull, null, a non-string type or unparsable text.
            if (fd is null || entity == null) return DateTime.MinValue;

            object o = getField(entity, fd);
            if (o == DBNull.Value) return DateTime.MinValue;

            if (o == null) return DateTime.MinValue;

            if (o is DateTime)
            {
                return (DateTime)o;
            } else if (o.GetType() != typeof(string))
                return DateTime.MinValue;

            // The string is parsed with the current culture, so the same text can give a different
            // date on another machine.
            if (DateTime.TryParse(o.ToString(), out DateTime result))
                return result;

            return DateTime.MinValue;
        }

        public DateTime? getField_DateTimeN(MutableEntity entity, string fieldName)
        {
            return getField_DateTimeN(entity, getFieldDescriptor(fieldName));

        }
        /// <summary>
        /// getField_DateTimeN()
        /// -- return DateTime's with null support (DateTimeN)
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <returns></returns>
        public DateTime? getField_DateTimeN(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            DateTime d = getField_DateTime(entity, fd);

            // A field that really stores DateTime.MinValue is indistinguishable from an empty
            // field here, and both come back as null.
            if (d == DateTime.MinValue) return null;

            return d;
        }


        public decimal getField_Decimal(MutableEntity entity, string fieldName, decimal defaultValue = 0)
        {
            return getField_Decimal(entity, getFieldDescriptor(entity, fieldName), defaultValue);
        }

        public decimal getField_Decimal(MutableEntity entity, MutableEntityFieldDescriptor fd, decimal defaultValue = 0)
        {
            var value = getField_DecimalN(entity, fd);
            if (value.HasValue) return value.Value;
            return defaultValue;
        }

        public decimal? getField_DecimalN(MutableEntity entity, string fieldName)
        {
            MutableEntityFieldDescriptor fd = getFieldDescriptor(entity, fieldName);
            return getField_DecimalN(entity, fd);
        }
        public decimal? getField_DecimalN(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            if (fd != null && entity != null)
            {
                object o = fd.GetValue(entity);
                if (o != null)
                {
                    // Only decimal, int and numeric strings convert. DBNull, double, long and
                    // every other type return null.
                    if (o is decimal)
                    {
                        return (decimal)o;
                    }
                    if (o is int)
                    {
                        return (int)o;
                    }
                    // decimal.TryParse uses the current culture, so "1,5" parses differently
                    // across locales.
                    if (o is string && decimal.TryParse((string)o, out var number))
                    {
                        return number;
                    }
                }
            }

            return null;
        }

        public Guid getField_Guid(MutableEntity entity, string fieldName, string stringFormat = null)
        {
            // "Address.ID" is not a real field lookup; it returns the record's own ID.
            if (fieldName.Equals("Address.ID", StringComparison.CurrentCultureIgnoreCase))
            {
                return entity.ID;
            }

            return getField_Guid(entity,getFieldDescriptor(fieldName), stringFormat);
        }

        public Guid getField_Guid(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            string str;
            if ((fd != null) && (entity != null) & (((str = this.getField_StringN(entity, fd, stringFormat)) != null)))
            {
                try
                {
                    // Any text the Guid constructor rejects becomes Guid.Empty instead of an
                    // exception.
                    return new Guid(str);
                }
                catch
                {
                    return Guid.Empty;
                }
            }

            return Guid.Empty;
        }

        public int getField_Int(MutableEntity entity, string fieldName)
        {
            return getField_Int(entity, getFieldDescriptor(fieldName));
        }

        public int getField_Int(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Null from getField_IntN becomes 0, so an empty field and a stored zero look the same
            // to callers.
            int? value = getField_IntN(entity, fd);
            if (value.HasValue) return value.Value;

            return 0;
        }

        public int? getField_IntN(MutableEntity entity, string fieldName)
        {
            return getField_IntN(entity, getFieldDescriptor(fieldName));
        }
        public int? getField_IntN(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            if (fd != null && entity != null)
            {
                object o = fd.GetValue(entity);
                if (o != null)
                {
                    if (o is int)
                    {
                        return (int?)o;
                    }
                    if (o is decimal)
                    {
                        // Convert.ToInt32 rounds to the nearest even integer, so 2.5 gives 2 and
                        // 3.5 gives 4. A decimal outside the int range throws OverflowException.
                        return Convert.ToInt32((decimal)o);
                    }
                    // A string such as "2.5" fails int.TryParse and yields null rather than a
                    // rounded number.
                    if (o is string && int.TryParse((string)o, out var number))
                    {
                        return number;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieve a PhoneNumber object from any ACT entity field.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public PhoneNumber getField_Phone(MutableEntity entity, string fieldName)
        {
            return getField_Phone(entity, getFieldDescriptor(fieldName));
        }

        /// <summary>
        /// Retrieve a PhoneNumber object from any ACT entity field.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <returns></returns>
        public PhoneNumber getField_Phone(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            PhoneNumberFieldDescriptor pnfd = null;
            // If the descriptor is null, the method returns null instead of throwing.
            if (fd != null)
                pnfd = getPhoneNumberFieldDescriptor(fd);
            if (pnfd != null && entity != null)
                return (PhoneNumber)pnfd.GetValue(entity);
            return null;
        }

        public string getField_String(MutableEntity entity, string fieldName, string stringFormat = null, string emptyValue = "")
        {
           // "Address.ID" returns the record ID in "B" format, with braces, without looking up any
           // field.
           if (fieldName.Equals("Address.ID", StringComparison.CurrentCultureIgnoreCase))
            {
                return entity.ID.ToString("B");
            }

            return getField_String(entity, getFieldDescriptor(entity,fieldName), stringFormat, emptyValue);
        }

        public string getField_String(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null, string emptyValue = "")
        {
            string value = getField_StringN(entity, fd, stringFormat);

            // Whitespace-only values are treated as empty and replaced by emptyValue, which
            // defaults to "".
            if (string.IsNullOrWhiteSpace(value))
                return emptyValue;

            return value;
        }

        public string getField_StringN(MutableEntity entity, string fieldName, string stringFormat = null)
        {
            return getField_StringN(entity, getFieldDescriptor(fieldName), stringFormat);
        }

        public string getField_StringN(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            bool hasFormat = !string.IsNullOrWhiteSpace(stringFormat);

            if (fd != null && entity != null)
            {
                object o = getField(entity, fd);
                if (o != null)
                {
                    if (o is string) return (string)o;

                    if (o is DateTime)
                    {
                        DateTime d = (DateTime)o;
                        // A MinValue date is rendered as an empty string before any format is
                        // applied.
                        if (d == DateTime.MinValue)
                            return string.Empty;

                        // A caller's format takes priority over the field's date/time type.
                        if (hasFormat)
                        {
                            return d.ToString(stringFormat);
                        }

                        if (fd.ACTFieldType == FieldDataType.DateTime)
                        {
                            return d.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else if (fd.ACTFieldType == FieldDataType.Time)
                        {
                            return d.ToShortTimeString();
                        } else
                        {
                            return d.ToShortDateString();
                        }
                    }

                    if (o is decimal)
                    {
                        decimal resultConverted = (decimal)o;

                        // Currency fields always use "C2" in the current culture and ignore
                        // stringFormat. For example, 1234.5 gives "$1,234.50" under en-US.
                        if (fd.ACTFieldType == FieldDataType.Currency)
                        {
                            return resultConverted.ToString("C2");
                        }

                        if (hasFormat)
                        {
                            return resultConverted.ToString(stringFormat);
                        }
                    }

                    // Numbers without a format, and any other type, use the default ToString of
                    // the current culture.
                    return o.ToString();
                }
            }

            return null;
        }

        public string getField_StringHTML(MutableEntity entity, string fieldName, string stringFormat = null)
        {
            return getField_StringHTML(entity, getFieldDescriptor(fieldName), stringFormat);
        }

        public string getField_StringHTML(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            string notesValue = getField_StringN(entity, fd, stringFormat);

            if (!string.IsNullOrEmpty(notesValue))
            {
                // Only one line-break style is replaced. Environment.NewLine is tried first;
                // otherwise the two-character text backslash-n is replaced.
                if (notesValue.Contains(Environment.NewLine)) notesValue = notesValue.Replace(Environment.NewLine, "<p />");
                else if (notesValue.Contains("\\n")) notesValue = notesValue.Replace("\\n", "<p />");
            }

            return notesValue;
        }
        /// <summary>
        /// return the string value of the PickListDescription instead of value.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <param name="returnListDescription"></param>
        /// <returns></returns>
        public string getField_String(MutableEntity entity, string fieldName, bool returnListDescription)
        {
            return getField_String(entity, getFieldDescriptor(fieldName), returnListDescription);
        }

        /// <summary>
        /// Return the actual string description of a PickListItem instead of returning the value.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <param name="returnListDescription"></param>
        /// <returns></returns>
        public string getField_String(MutableEntity entity, MutableEntityFieldDescriptor fd, bool returnListDescription)
        {
            // if the description can't be found, the value itself is returned

            string value = getField_String(entity, fd);

            // If the description can't be found, the value itself is returned. A description is
            // returned only when the value is non-blank, returnListDescription is true and the
            // matched item has a non-blank description.
            PickList pickList = actfwk.PickLists.GetPickList(fd);
            if (pickList != null)
            {
                PickListItem pli = pickList.Items.FindByStringValue(value, true);
                if (pli != null)
                {
                    if (!string.IsNullOrWhiteSpace(value) & returnListDescription)
                    {
                        if (!string.IsNullOrWhiteSpace(pli.Description))
                        {
                            return pli.Description;
                        }
                    }
                }
            }

            return value;
        }

        public string getField_String_ToUpper(MutableEntity entity, string fieldName)
        {
            return getField_String_ToUpper(entity, getFieldDescriptor(fieldName));
        }

        public string getField_String_ToUpper(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string value = getField_String(entity, fd);

            return string.IsNullOrEmpty(value) ? string.Empty : value.ToUpper();
        }

        public string getField_String_ToLower(MutableEntity entity, string fieldName)
        {
            return getField_String_ToLower(entity, getFieldDescriptor(fieldName));
        }

        public string getField_String_ToLower(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string value = getField_String(entity, fd);

            return string.IsNullOrEmpty(value) ? string.Empty : value.ToLower();
        }

        public string getField_String_ToInitialCaps(MutableEntity entity, string fieldName)
        {
            return getField_String_ToInitialCaps(entity, getFieldDescriptor(fieldName));
        }

        public string getField_String_ToInitialCaps(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string value = getField_String(entity, fd);

            return string.IsNullOrEmpty(value) ? string.Empty : ActLibrary.ToInitialCaps(value);
        }

        /// <summary>
        /// Retrieve value from field as a List of string values.  Should be used with MultiSelect type fields.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public List<string> getField_MultiSelect(MutableEntity entity, string fieldName)
        {
            return getField_MultiSelect(entity, getFieldDescriptor(fieldName));
        }

        /// <summary>
        /// Retrieve value from field as a List of string values.  Should be used with MultiSelect type fields.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <returns></returns>
        public List<string> getField_MultiSelect(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            List<string> list;

            string value = getField_String(entity, fd);

            if (!string.IsNullOrWhiteSpace(value))
            {
                // Empty entries are removed before trimming. For example, "A; B;;C" gives
                // ["A","B","C"], but a segment of spaces alone survives as "".
                list = new List<string>(value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                if (list.Count > 0)
                {
                    for (int x = 0; x < list.Count; x++)
                    {
                        list[x] = list[x].Trim();
                    }
                }
            }
            else list = new List<string>();

            return list;
        }

        /// <summary>
        /// Builds a single line address from the address columns of the entity.  The column names are made of the
        /// contact or company prefix, the address part and the given address field prefix.
        /// </summary>
        /// <param name="addressFieldPrefix">column prefix of specific address field (ie; mailing, shipping, billing)</param>
        /// <param name="includeBlankValues">when true, even blank values will be appended to the address and lineSeparator wil be included between lines</param>
        /// <param name="lineSeparator">char value of separator placed between the parts of the address</param>
        /// <returns></returns>
        public string GetSingleLineAddress_ByColumnName(MutableEntity entity, string addressFieldPrefix, out string countryName, bool includeCountry = false, char lineSeparator = ',', bool includeBlankValues = false)
        {
            string prefix;

            // Company records use the "CO_" column prefix; every other entity type uses "CT_".
            if (entity is Act.Framework.Companies.Company)
            {
                prefix = "CO_";
            }
            else prefix = "CT_";

            StringBuilder sb = new StringBuilder();

            // Add each piece of the overall address as defined by its template:
            // address1 street1 
            // address2 street2
            // address3 street3
            // city, state, zip
            // addressCountry locale

            if (!string.IsNullOrWhiteSpace(addressFieldPrefix))
            {
                // Column names are built as prefix + part + addressFieldPrefix + "_~". For
                // example, a contact with "Mailing" looks up "CT_Address1Mailing_~". With a blank
                // prefix the name becomes "CT_Address1~".
                addressFieldPrefix += "_";
            }

            // Each address part sits in its own try block, so a part whose field is missing is
            // skipped and the rest of the address is still built.
            try
            {
                var tempstr1 = getField_String(entity, prefix + "Address1" + addressFieldPrefix + "~") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr1) || includeBlankValues)
                {
                    sb.Append(tempstr1);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            { 
                var tempstr2 = getField_String(entity, prefix + "Address2" + addressFieldPrefix + "~") ?? ""; 
                if (!string.IsNullOrWhiteSpace(tempstr2) || includeBlankValues)
                {
                    sb.Append(tempstr2);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr3 = getField_String(entity, prefix + "Address3" + addressFieldPrefix + "~") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr3) || includeBlankValues)
                {
                    sb.Append(tempstr3);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                string tempstr4 = null;
                try
                {
                    // The default city field is preferred. The plain city field is used when the
                    // default is empty or its lookup throws.
                    tempstr4 = getField_String(entity, prefix + "AddressCityDefault" + addressFieldPrefix + "~") ?? "";
                    if (string.IsNullOrEmpty(tempstr4))
                    {
                        try
                        {
                            tempstr4 = getField_String(entity, prefix + "AddressCity" + addressFieldPrefix + "~") ?? "";
                        }
                        catch { }
                    }
                }
                catch
                {
                    tempstr4 = getField_String(entity, prefix + "AddressCity" + addressFieldPrefix + "~") ?? "";
                }
                if (!string.IsNullOrWhiteSpace(tempstr4) || includeBlankValues)
                {
                    sb.Append(tempstr4);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr5 = getField_String(entity, prefix + "AddressState" + addressFieldPrefix + "~") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr5) || includeBlankValues)
                {
                    sb.Append(tempstr5);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr6 = getField_String(entity, prefix + "AddressZip" + addressFieldPrefix + "~") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr6) || includeBlankValues)
                {
                    sb.Append(tempstr6);
                    sb.Append(lineSeparator);
                }
            }
            catch { }

            countryName = "";

            try
            {
                // countryName is always filled in for the caller, even when includeCountry is
                // false and the country is left out of the text.
                countryName = getField_String(entity, prefix + "AddressCountry" + addressFieldPrefix + "~") ?? "";
                if (includeCountry)
                {
                    if (!string.IsNullOrWhiteSpace(countryName) || includeBlankValues)
                    {
                        sb.Append(countryName);
                        sb.Append(lineSeparator);
                    }
                }
            }
            catch { }

            // With includeBlankValues the trailing separator is kept, so the parts stay
            // positional. For example, with every part empty the result is ",,,,,".
            if (includeBlankValues) return sb.ToString();

            // TrimEnd removes every trailing separator. For example, "1 Main,Town,123," becomes "1
            // Main,Town,123". No space is added after a separator.
            return sb.ToString().TrimEnd(lineSeparator);
        }


        /// <summary>
        /// Assumes the Address Fieldname like CompanyAddress1, CompanyAddressCity.  The address mapping system must use a 
        /// recursive mapping system
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="addressFieldPrefix">a prefix to require that the field starts with before "Address1" but leave it as just the prefix if you don't want that requirement</param>
        /// <param name="includeBlankValues">when true, even blank values will be appended to the address and lineSeparator wil be included between lines</param>
        /// <param name="lineSeparator">char value of separator placed between the parts of the address</param>
        /// <returns></returns>
        public string GetSingleLineAddress(MutableEntity entity, string addressFieldPrefix, out string countryName, bool includeCountry = false, char lineSeparator = ',', bool includeBlankValues = false)
        {
            StringBuilder sb = new StringBuilder();

            // Add each piece of the overall address as defined by its template:
            // address1 street1 
            // address2 street2
            // address3 street3
            // city, state, zip
            // addressCountry locale

            if (!string.IsNullOrWhiteSpace(addressFieldPrefix))
            {
                // A non-blank prefix always ends in "*" before the part name is appended. For
                // example, "Mailing" gives "Mailing*Address1". A blank prefix leaves names like
                // "Address1".
                if (!addressFieldPrefix.EndsWith("*"))
                    addressFieldPrefix += "*";
            }

            try
            {
                var tempstr = getField_String(entity, addressFieldPrefix + "Address1") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr) || includeBlankValues)
                {
                    sb.Append(tempstr);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr = getField_String(entity, addressFieldPrefix + "Address2") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr) || includeBlankValues)
                {
                    sb.Append(tempstr);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr = getField_String(entity, addressFieldPrefix + "Address3") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr) || includeBlankValues)
                {
                    sb.Append(tempstr);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                string tempstr = null;
                try
                {
                    // The same precedence as above applies here: CityDefault first, then City.
                    tempstr = getField_String(entity, addressFieldPrefix + "CityDefault") ?? "";
                    if (string.IsNullOrEmpty(tempstr))
                    {
                        try
                        {
                            tempstr = getField_String(entity, addressFieldPrefix + "City") ?? "";
                        }
                        catch { }
                    }
                }
                catch
                {
                    tempstr = getField_String(entity, addressFieldPrefix + "City") ?? "";
                }
                if (!string.IsNullOrWhiteSpace(tempstr) || includeBlankValues)
                {
                    sb.Append(tempstr);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr = getField_String(entity, addressFieldPrefix + "State") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr) || includeBlankValues)
                {
                    sb.Append(tempstr);
                    sb.Append(lineSeparator);
                }
            }
            catch { }
            try
            {
                var tempstr = getField_String(entity, addressFieldPrefix + "Zip") ?? "";
                if (!string.IsNullOrWhiteSpace(tempstr) || includeBlankValues)
                {
                    sb.Append(tempstr);
                    sb.Append(lineSeparator);
                }
            }
            catch { }

            countryName = "";
            try
            {
                countryName = getField_String(entity, addressFieldPrefix + "Country") ?? "";
                // The country is read for the out parameter whether or not it is appended.
                if (includeCountry)
                {
                    if (!string.IsNullOrWhiteSpace(countryName) || includeBlankValues)
                    {
                        sb.Append(countryName);
                        sb.Append(lineSeparator);
                    }
                }
            }
            catch { }

            if (includeBlankValues) return sb.ToString();

            return sb.ToString().TrimEnd(lineSeparator);
        }
        #endregion


        #region setField methods using a Field Descriptor
        /// <summary>
        /// Sets the record manager of the entity to the user with the given logon name.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="userLogon"></param>
        public void setRecordManager(MutableEntity entity, string userLogon)
        {
            User user = actfwk.Users.GetUser(userLogon);
            // An unknown logon leaves the record manager unchanged without an error.
            if (user != null)
            {
                entity.SetRecordManager(user);
            }
        }

        /// <summary>
        /// Set any entity field with the specified value, optionally providing a formatting mask for the string version
        /// of the field.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        /// <param name="formatString"></param>

        public void setField(MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            // special processing for Opportunity Manager:
            if (entity is Act.Framework.Opportunities.Opportunity)
            {
                // Stage and Status always return here. A value of the wrong type is dropped
                // silently and never reaches the generic setter.
                if (fieldName == "Stage")
                {
                    if (value is Act.Framework.Opportunities.Stage)
                    {
                        ((Act.Framework.Opportunities.Opportunity)entity).Stage = (Act.Framework.Opportunities.Stage)value;
                    }
                    return;
                }

                if (fieldName == "Status")
                {
                    if (value is Act.Framework.Opportunities.OpportunityStatus)
                    {
                        ((Act.Framework.Opportunities.Opportunity)entity).Status = (Act.Framework.Opportunities.OpportunityStatus)value;
                    }
                    return;
                }
            }

            // special processing for the record manager
            if (fieldName == "RecordManager")
            {
                // A null or empty value is not ignored. It falls through to the generic field
                // setter below.
                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                {
                    setRecordManager(entity, value.ToString());
                    return;
                }
            }

            // handle all other fields
            setField(entity, getFieldDescriptor(entity,fieldName), value, formatString);
        }


        /// <summary>
        /// Changes the value of the specified field only if the new value given is not blank.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        /// <param name="formatString"></param>
        public bool setField_IfValueNotBlank(MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            // Null and whitespace-only values never write. Otherwise the write still happens only
            // when the text differs, as in setField_IfDifferent.
            return value != null && !string.IsNullOrWhiteSpace(value.ToString()) && setField_IfDifferent(entity, getFieldDescriptor(fieldName), value, formatString);
        }

        /// <summary>
        /// Changes the value of the specified field only if the new value given is not blank.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <param name="value"></param>
        public bool setField_IfValueNotBlank(MutableEntity entity, MutableEntityFieldDescriptor fd, object value)
        {
            return value != null && !string.IsNullOrWhiteSpace(value.ToString()) && setField_IfDifferent(entity, fd, value);
        }


        /// <summary>
        /// Changes the value of the specified field only if the existing field data is empty.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        /// <param name="formatString"></param>
        public void setField_IfFieldBlank(MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            setField_IfFieldBlank(entity, getFieldDescriptor(entity,fieldName), value, formatString);
        }

        /// <summary>
        /// Changes the value of the specified field only if the existing field data is empty.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <param name="value"></param>
        /// <param name="formatString"></param>
        public bool setField_IfFieldBlank(MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null)
        {
            // A whitespace-only field counts as blank, because getField_String maps it to "".
            if (string.IsNullOrEmpty(getField_String(entity, fd)))
            {
                setField(entity, fd, value, formatString);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the value of the underlying field only if it is different than the existing value.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        /// <param name="notBlank">skip processing if an empty value is provided.  This parameter is optional, and if not provided will use the default behavior specified (true)</param>
        /// <param name="formatString"></param>
        /// <param name="addFieldChangeHistory">set to true to add a history entry when the value is changed by this routine</param>
        /// <returns></returns>
        public bool setField_IfDifferent(MutableEntity entity, string fieldname, object value, bool notBlank = true, string formatString = null, bool addFieldChangeHistory = false)
        {
            // By default blank values are skipped. Pass notBlank = false to allow clearing a
            // field.
            if (notBlank && (value is null || string.IsNullOrWhiteSpace(value.ToString())))
            {
                return false;
            }

            MutableEntityFieldDescriptor fd = getFieldDescriptor(fieldname);
            if (fd == null) return false;

            return setField_IfDifferent(entity, fd, value, formatString, addFieldChangeHistory);
        }

        /// <summary>
        /// Replaces the value of the underlying field only if it is different than the existing value.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fd"></param>
        /// <param name="value"></param>
        /// <param name="formatString"></param>
        /// <param name="addFieldChangeHistory">set to true to add a history entry when the value is changed by this routine</param>
        /// <returns></returns>
        public bool setField_IfDifferent(MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null, bool addFieldChangeHistory = false)
        {
            // Set the value only if it's different than the current.
            string currentval = getField_String(entity, fd);

            string newval;
            // A null value is compared as "" but is passed unchanged to setField.
            if (value is null) 
            { 
                newval = "";
            }
            else
            {
                newval = value.ToString();
            }

            // Values are compared as strings, case-insensitively. Writing "ABC" over "abc" does
            // nothing. A currency field showing "$5.00" compared with 5 does differ, because the
            // formatted text is compared with "5".
            if (!newval.Equals(currentval, StringComparison.InvariantCultureIgnoreCase))
            {
                // The change is logged before the write, so the log entry appears even if setField
                // throws.
                Logging.WriteLine(fd.DisplayName + " value has changed: Current value is [" + currentval + "], new value is [" + newval + "]", null, true, false, false, null);

                setField(entity, fd, value, formatString);

                // A history entry is created only for contacts. It uses the "Other" history type,
                // with start and end both set to the current time.
                if (addFieldChangeHistory && entity is Act.Framework.Contacts.Contact)
                {
                    actfwk.Histories.CreateHistory((Act.Framework.Contacts.Contact)entity, Guid.Empty, actfwk.Histories.GetHistoryType("Other"), false, DateTime.Now, DateTime.Now, "Saved", fd.DisplayName + " value has changed: Current value was [" + currentval + "], new value is [" + newval + "]");
                }

                // indicate we actually changed the value.
                return true;
            }

            // Don't Save if no change
            return false;
        }

        public bool isLimitList(MutableEntityFieldDescriptor FD)
        {
            // This assumes the picklist manager implements IPickListControlSupport; otherwise the
            // cast throws InvalidCastException.
            return ((IPickListControlSupport)actfwk.PickLists).GetPickListBindingInfo(FD).IsLimitToList;
        }

        #endregion

        #region Set and Add field Descriptors
        FieldDescriptor newFieldDescriptor(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory)
        {
            FieldDescriptor fd = new FieldDescriptor(fieldName, fieldAlias, recordType, fieldType)
            {
                AllowEmpty = allowBlank,
                IsPrimary = isPrimaryField,
            };
            fd.IsTracked = generateHistory;

            return fd;
        }

        void addField(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory)
        {
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);
            actfwk.Fields.Save(fd);
        }

        public PickListAttribute newPickListAttribute(string pickListName, string pickListDescription, List<PickListItem> pickListItems)
        {
            PickListAttribute plAttribute = null;
            // A null or empty picklist name returns null, and no picklist is created.
            if (pickListName != null && pickListName != string.Empty)
            {
                PickList pl = ac.PickLists.getPickList( pickListName, true, pickListDescription, pickListItems, PickListType.Standard);
                if (pl != null)
                {
                    plAttribute = new PickListAttribute(pl, false, false, true, false);
                }
            }

            return plAttribute;
        }

        public void addField_Character(string fieldName, int fieldLength, FieldDataType fieldType = FieldDataType.Character, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, string defaultValue = null, string fieldMask = null, PickListAttribute dropdownList = null)
        {
            // The alias is always the same as the field name.
            string fieldAlias = fieldName;
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);
            // Default, length, mask and picklist are set only for text types. Any other type is
            // saved with just the base descriptor.
            switch (fieldType)
            {
                case FieldDataType.Character:
                case FieldDataType.InitialCaps:
                case FieldDataType.Lowercase:
                case FieldDataType.Uppercase:
                    fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultValue);
                    fd.Attributes[FieldProperty.Length] = new LengthAttribute(fieldLength);
                    fd.Attributes[FieldProperty.Mask] = new MaskAttribute(fieldMask);
                    if (dropdownList != null)
                    {
                        fd.Attributes[FieldProperty.PickListAttribute] = dropdownList;
                    }
                    break;
                default:
                    break;
            }
            

            actfwk.Fields.Save(fd);
        }


        public void addField_Currency(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, decimal defaultValue = 0)
        {
            addField_Decimal(fieldName, fieldName, FieldDataType.Currency, allowBlank, isPrimaryField, generateHistory, defaultValue, 16, 2, null);
        }

        public void addField_Date(string fieldname, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false)
        {
            addField(fieldname, fieldname, FieldDataType.Date, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_DateTime(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false)
        {
            addField(fieldName, fieldName, FieldDataType.DateTime, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_Time(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false)
        {
            addField(fieldName, fieldName, FieldDataType.Time, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_Decimal(string fieldName, int leftPrecision = 16, int rightPrecision = 9)
        {
            addField_Decimal(fieldName, fieldName, FieldDataType.Decimal, true, false, false, decimal.Zero, leftPrecision, rightPrecision, null);

        }

        private void addField_Decimal(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory, decimal defaultValue, int leftPrecision, int rightPrecision, PickListAttribute dropdownList)
        {
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);
            // Precision, default and picklist are applied only to Decimal and Currency fields. For
            // example, the public defaults of 16 and 9 allow 16 digits before the point and 9 after it.
            if (fieldType == FieldDataType.Decimal || fieldType == FieldDataType.Currency)
            {
                fd.Attributes[FieldProperty.DecimalPrecision] = new DecimalPrecisionAttribute(leftPrecision, rightPrecision);
                fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultValue);
                if (dropdownList != null)
                {
                    fd.Attributes[FieldProperty.PickListAttribute] = dropdownList;
                }
            }

            actfwk.Fields.Save(fd);
        }



        public void addField_YesNo(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, bool defaultValue = false)
        {
            addField_YesNo(fieldName, fieldName, allowBlank, isPrimaryField, generateHistory, defaultValue);
        }

        private void addField_YesNo(string fieldName, string fieldAlias, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, bool defaultValue = false)
        {

            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, FieldDataType.YesNo, allowBlank, isPrimaryField, generateHistory);
            // The default value is stored as a bool attribute on the Yes/No field.
            fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultValue);
            actfwk.Fields.Save(fd);
        }

    #endregion

    #region Validation
    /// <summary>
    /// GetAccessor in action using the default account manager privmode.
    /// 
    /// 
    /// call actfwk.Accessors.GetAccessors to get a listing of all accessors 
    /// (Users and Teams).  Subsequent calls may be configured to retrieve from cache 
    /// instead of issuing a database command
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public Accessor getAccessor_ForTeam(Team t)
        {
            return getAccessor_ForTeam(t.Name);
        }

        /// <summary>
        /// GetAccessorby Team Name
        /// 
        /// call actfwk.Accessors.GetAccessors to get a listing of all accessors 
        /// (Users and Teams).  Subsequent calls may be configured to retrieve from cache 
        /// instead of issuing a database command
        /// </summary>
        /// <param name="teamName"></param>
        /// <returns></returns>
        public Accessor getAccessor_ForTeam(string teamName)
        {
            string matchString;

            if (!string.IsNullOrEmpty(teamName))
            {
                Accessor[] accessors = actfwk.Contacts.GetAccessors();
                matchString = "TEAM : " + teamName;

                for (int x = 0; x < accessors.Length; x++)
                {
                    AccessorType at = accessors[x].AccessorType;
                    if (at.ToString().Trim() + " : " + accessors[x].Name == matchString)
                    {
                        return accessors[x];
                    }
                }
            }

            // Accessor.Empty is returned for a null or empty team name and whenever no accessor
            // matches.
            return Accessor.Empty;
        }

        /// <summary>
        /// GetAccessor in action using the default account manager privmode.
        /// 
        /// 
        /// call actfwk.Accessors.GetAccessors to get a listing of all accessors 
        /// (Users and Teams).  Subsequent calls may be configured to retrieve from cache 
        /// instead of issuing a database command
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        public Accessor getAccessor_ForUser(User u)
        {
            return getAccessor_ForUser(u.DisplayName);
        }

        /// <summary>
        /// getAccessor via name
        /// 
        /// call actfwk.Accessors.GetAccessors to get a listing of all accessors 
        /// (Users and Teams).  Subsequent calls may be configured to retrieve from cache 
        /// instead of issuing a database command
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public Accessor getAccessor_ForUser(string userName)
        {
            Accessor[] accessors = actfwk.Contacts.GetAccessors();
            string matchString = "USER : " + userName;

            for (int x = 0; x < accessors.Length; x++)
            {
                AccessorType at = accessors[x].AccessorType;
                if (at.ToString().Trim() + " : " + accessors[x].Name == matchString)
                {
                    return accessors[x];
                }
            }

            // Accessor.Empty is returned when no accessor matches.
            return Accessor.Empty;
        }


        public Accessor getAccessor_ForUser_FromField(MutableEntity entity, string fieldName)
        {
            return getAccessorForUser_FromField(entity, getFieldDescriptor(fieldName));
        }

        public Accessor getAccessorForUser_FromField(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string username = null;
            if (fd != null)
            {
                username = getField_String(entity, fd);
                // getField_String never returns null here, so only an empty field skips the user
                // lookup.
                if (username != string.Empty)
                {
                    // A failed user lookup is swallowed and results in Accessor.Empty.
                    try
                    {
                        User u = ac.Users.getUser(username, null, true);
                        if (u != null)
                        {
                            return getAccessor_ForUser(u);
                        }
                    }
                    catch { }
                }
            }

            return Accessor.Empty;
        }

        /// <summary>
        /// returns list of fields 
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="emptyFields"></param>
        /// <returns></returns>
        public bool check_AllPrimaryFieldsHaveValues(MutableEntity entity, out List<string> emptyFields)
        {
            emptyFields = new List<string>();

            MutableEntityFieldDescriptor[] fds = GetPrimaryFieldDescriptors();
            for (int x = 0; x < fds.Length; x++)
            {
                MutableEntityFieldDescriptor fd = fds[x];

                // Only a null value counts as missing. Empty strings and DBNull are reported as
                // filled.
                if (fd.GetValue(entity) == null)
                {
                    emptyFields.Add(fd.DisplayName);
                }
            }

            // The result is true when no primary field is null, and also when there are no primary
            // fields.
            return emptyFields.Count == 0;
        }

        #endregion

        #region Conversion Routines
        public ContactList ConvertToContactList(MutableEntityList meList)
        {
            List<Guid> guids = new List<Guid>();
            // Every item must be a MutableEntity, or the cast throws InvalidCastException. The IDs
            // are passed in list order.
            foreach (var meRecord in meList)
            {
                guids.Add(((MutableEntity)meRecord).ID);
            }


            // An empty list produces an empty ID array for the lookup.
            return actfwk.Contacts.GetContactsByID(null, guids.ToArray());
        }

        public CompanyList ConvertToCompanyList(MutableEntityList meList)
        {
            List<Guid> ids = new List<Guid>();
            // The same cast rule applies here. The IDs are collected in list order.
            foreach (var meRecord in meList)
            {
                ids.Add(((MutableEntity)meRecord).ID);
            }

            return actfwk.Companies.GetCompaniesByID(null, ids.ToArray());
        }

        public GroupList ConvertToGroupList(MutableEntityList meList)
        {
            List<Guid> ids = new List<Guid>();
            // The same cast rule applies here. The IDs are collected in list order.
            foreach (var meRecord in meList)
            {
                ids.Add(((MutableEntity)meRecord).ID);
            }

            return actfwk.Groups.GetGroupsByID(null, ids.ToArray());
        }

        /// <summary>
        /// Converts a MutableEntityList into an OpportunityList.
        /// </summary>
        /// <param name="meList">The MutableEntityList to be converted.</param>
        /// <returns>An OpportunityList object from the given MutableEntityList.</returns>
        public OpportunityList ConvertToOpportunityList(MutableEntityList meList)
        {
            List<Guid> ids = new List<Guid>();
            IEnumerator entities = meList.GetEnumerator();
            // The same cast rule applies here. The IDs are collected in list order.
            while (entities.MoveNext())
            {
                MutableEntity entity = (MutableEntity)entities.Current;
                ids.Add(entity.ID);
            }
            return actfwk.Opportunities.GetOpportunitiesByID(null, ids.ToArray());
        }
        #endregion


    }

}
