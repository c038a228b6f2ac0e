/*
 * Turns plain-text lead emails into key/value pairs, one pair per line split at fieldSeparator,
 * and copies chosen values onto Act contacts. GetKeyValuePairs builds the dictionary. GetValue is
 * the shared lookup that returns null for absent keys, and GetEmail, GetName, GetPhone and
 * UpdateContact all use it. GetFieldMapping picks the mapping list for an email subject from map,
 * and UpdateContact then applies that list one field at a time.
 */
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Notes;
using Act.Shared.Collections;
using IxviVex.LeadCapture;
using System;
using System.Collections.Generic;

namespace IxviVex.LeadCapture
{
    internal class LeadCaptureEWS : ActLibrary
    {
        private Act.Framework.Histories.HistoryType htNewEnquiry;
        private Act.Framework.Activities.ActivityType atPhoneCall;
        private ContactFieldDescriptor fdContactEmail;
        private ContactFieldDescriptor fdLastResults;
        private char fieldSeparator;
        private SortCriteria[] contactSort;
        private bool CreateOnMatch;

        /// <summary>
        /// Keyed by email subject; the entry under the empty-string key serves subjects with no
        /// entry of their own, and if that entry is absent too, the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, List<FieldMapping>> map;

        private List<FieldMapping> GetFieldMapping(string emailSubject)
        {
            if (map.ContainsKey(emailSubject))
                return map[emailSubject];

            return map[""];
        }

        private void UpdateContact(Contact c, List<FieldMapping> fieldMap, Dictionary<string, string> data)
        {
            string firstname = null;
            string lastname = null;

            //completes fullname.
            foreach (FieldMapping fm in fieldMap)
            {
                if (fm.actFieldName == "FIRSTNAME")
                {
                    firstname = this.GetValue(data, fm.dataFieldName);
                }
                else if (fm.actFieldName == "LASTNAME")
                {
                    lastname = this.GetValue(data, fm.dataFieldName);
                }
                else if (fm.actFieldName == "FULLNAME")
                {
                    c.FullName = this.GetValue(data, fm.dataFieldName);
                }
                else
                {
                    this.Contacts.setField(c, fm.actFieldName, this.GetValue(data, fm.dataFieldName), null);
                }
            }

            // Runs after the loop, so a FIRSTNAME or LASTNAME mapping overrides any FULLNAME
            // value; with first name "Ann" and no last name, "Ann " trims to "Ann".
            if (firstname != null || lastname != null)
            {
                c.FullName = (firstname + " " + lastname).Trim();
            }
        }

        //------------------------------------------------------------

        private Dictionary<string, string> GetKeyValuePairs(string text)
        {
            //break apart separate lines. assumes one key value pair per line.

            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();

            // RemoveEmptyEntries drops the empty strings that splitting leaves between '\r' and
            // '\n' in CRLF text.
            string[] lines = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines != null && lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    // A count of 2 splits only at the first separator, so "Time: 10:30" gives key
                    // "Time" and value "10:30" after trimming; lines with no separator are
                    // skipped.
                    string[] keyvalue = line.Split(new char[] { fieldSeparator }, 2);
                    if (keyvalue != null && keyvalue.Length > 1)
                    {
                        try
                        {
                            // The check uses the untrimmed key, but the trimmed key is stored, so
                            // " Email" after "Email" reaches Add and throws; the empty catch
                            // swallows that and the first value is kept.
                            if (!keyValuePairs.ContainsKey(keyvalue[0]))
                                keyValuePairs.Add(keyvalue[0].Trim(), keyvalue[1].Trim());
                        }
                        catch { }
                    }
                }
            }
            return keyValuePairs;
        }

        //------------------------------------------------------------

        private string GetValue(Dictionary<string, string> keyValuePairs, string key)
        {
            if (keyValuePairs.ContainsKey(key))
                return keyValuePairs[key];

            return null;
        }

        private string GetEmail(Dictionary<string, string> keyValuePairs)
        {
            // The labels are tried in order, and the first one present wins.
            string email = GetValue(keyValuePairs, "Email");
            if (email == null)
                email = GetValue(keyValuePairs, "Email Address");

            if (email == null)
                email = GetValue(keyValuePairs, "E-mail Address");

            return email;
        }

        private string GetName(Dictionary<string, string> keyValuePairs, out string salutation)
        {
            salutation = null;
            string name = GetValue(keyValuePairs, "Name");
            // Without "Name", first and last names are joined untrimmed, so a missing part leaves
            // a stray space, as in "Jo "; if both are missing the result is " ".
            if (name == null)
            {
                salutation = GetValue(keyValuePairs, "Title");
                string firstname = GetValue(keyValuePairs, "First Name");
                string lastname = GetValue(keyValuePairs, "Last Name");

                return firstname + " " + lastname;
            }
            else
                return name;
        }

        private string GetPhone(Dictionary<string, string> keyValuePairs)
        {
            // "Mobile Phone" takes precedence over "Phone".
            string phone = GetValue(keyValuePairs, "Mobile Phone");
            if (phone == null)
                phone = GetValue(keyValuePairs, "Phone");

            return phone;
        }

    }

    
}
