/*
 * Turns a named field of an object into display text, reading it by name through
 * Reflection.getProperty. GetValue.AsString formats Int32, decimal and DateTime values with a
 * caller-given format string. ActRecord.getField_String accepts either a plain field name or a
 * parent/child path. In a path, the child is read by key from a dictionary parent or by name from
 * any other parent, and dates are formatted in fixed styles. A null object or value gives an empty
 * string.
 */
using System;
using System.Collections.Generic;

namespace IxviVex.WebApi {
    public class GetValue {
        public static string AsString(object entity, string fieldname, string valueFormatting, TimeZoneInfo displayInTimezone) {
            if (entity == null)
                return "";
            var value = Reflection.getProperty(entity, fieldname);
            if (value == null)
                return "";
            if (value is Int32) {
                var x = (Int32)value;
                return x.ToString(valueFormatting);
            } else if (value is decimal) {
                var x = (decimal)value;
                return x.ToString(valueFormatting);
            } else if (value is DateTime) {
                var x = (DateTime)value;
                // Only Activity dates are shifted: the zone's UTC offset for that date is added,
                // e.g. an offset of -05:00 turns 15:00 into 10:00.
                if (entity is Activity && displayInTimezone != null) {
                    x += displayInTimezone.GetUtcOffset(x);
                }
                return x.ToString(valueFormatting);
            } else
                return value.ToString();
        }
    }
    public class ContactID {
        public string id { get; set;}

    }
    public class ActRecord {
        public string id { get; set; }
        public string getField_String(string fieldName,bool? includeTime=null,bool? displayAsTimeOnly=null) {
            object o = null;
            if (!string.IsNullOrEmpty(fieldName))
            {
                if (fieldName.Contains(IxviVexPortal.ParentChildSplitter))
                {
                    // The split is at the first '/' only, so "Group/a/b" gives parent "Group" and
                    // child "a/b"; with no '/' the length is 1 and the whole name is read
                    // directly.
                    string[] parentAndfield = fieldName.Split(new char[] { '/' }, 2);
                    if (parentAndfield.Length > 1)
                    {
                        var group = Reflection.getProperty(this, parentAndfield[0]);
                        // For a dictionary parent, a missing key leaves o null; any other parent,
                        // null included, goes to getProperty.
                        if (group != null && group is Dictionary<string, object>)
                        {
                            if (((Dictionary<string, object>)group).ContainsKey(parentAndfield[1]))
                                o = ((Dictionary<string, object>)group)[parentAndfield[1]];
                        }
                        else
                            o = Reflection.getProperty(group, parentAndfield[1]);
                    }
                    else
                        o = Reflection.getProperty(this, fieldName);
                }
                else
                    o = Reflection.getProperty(this, fieldName);
            }
            if (o != null && o is DateTime)
            {
                bool withTime = (includeTime == null) ? false : includeTime.Value;
                bool justTime = (displayAsTimeOnly == null) ? false : displayAsTimeOnly.Value;
                // Null flags count as false; includeTime wins over displayAsTimeOnly, and with
                // neither set the short date is used.
                if(withTime)
                    return ((DateTime)o).ToString("M/d/yyyy h:mmtt");
                if(justTime)
                    return ((DateTime)o).ToShortTimeString();
                return ((DateTime)o).ToShortDateString();
            }
            // A null or empty fieldName also ends here, since o was never assigned.
            if (o == null)
                return "";
            return o.ToString();
        }
    }
}
