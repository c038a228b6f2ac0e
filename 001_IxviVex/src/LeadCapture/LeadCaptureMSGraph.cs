/*
 * Turns an enquiry email into contact records. ImportEmail parses the body into key/value lines,
 * takes the sender address from them and looks up a contact by that address. It then creates and
 * fills a contact through the subject's field mapping, or marks the existing one, and finally
 * records a history and schedules a phone call. The history type, activity type, field
 * descriptors, separator, sort order, create flag and mapping table are instance fields read here
 * but not set, so they must be filled before ImportEmail runs.
 */
using System;
using System.Collections.Generic;

using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.Lookups;

using IxviVex.UI;

namespace IxviVex.LeadCapture
{
    class LeadCaptureMSGraph : ActLibrary
    {
        HistoryType htNewEnquiry;
        ActivityType atPhoneCall;

        ContactFieldDescriptor fdContactEmail;
        ContactFieldDescriptor fdLastResults;

        /// <summary>
        /// Character that splits each body line into key and value; only its first occurrence on a
        /// line splits.
        /// </summary>
        char fieldSeparator;

        Act.Shared.Collections.SortCriteria[] contactSort;

        /// <summary>
        /// When true, a new contact is created even if one already has the enquiry's email address.
        /// </summary>
        private bool CreateOnMatch;

        /// <summary>
        /// Field mappings keyed by exact email subject; the empty-string key holds the fallback
        /// list.
        /// </summary>
        private Dictionary<String, List<FieldMapping>> map;

        /// <summary>
        /// Returns false when the body has no email value or any step throws; exceptions are
        /// logged, not rethrown.
        /// </summary>
        public bool ImportEmail(String sender, String subject, String body, DateTime receivedDateTime)
        {
            bool result = true;

            try
            {
                String email;

                List<FieldMapping> fieldMap;

                Contact c;
                string activitySummary = "New Enquiry";

                Dictionary<String, String> keyValuePairs = GetKeyValuePairs(body);

                email = GetEmail(keyValuePairs);

                if (String.IsNullOrWhiteSpace(email))
                {
                    Logging.WriteLine("No email address in new enquiry html email.");
                    return false;
                }

                Logging.Write("Looking for contact with email address : " + email);

                fieldMap = GetFieldMapping(subject);
                c = Contacts.GetContact(fdContactEmail, email, OperatorEnum.EqualTo, contactSort, true);

                if (c != null)
                {
                    // Set on any match, so with CreateOnMatch the newly created contact's call is
                    // still summarised as a repeat.
                    activitySummary = "Repeat Enquiry";
                }

                if ((c == null) || CreateOnMatch)
                {
                    Logging.WriteLine("Creating new contact for unmatched inbound email enquiry.", false);
                    c = actfwk.Contacts.CreateContact();
                    UpdateContact(c, fieldMap, keyValuePairs);
                    c.Update(); // Save the contact - doesn't get saved in create otherwise.
                    Logging.WriteLine("Created contact: " + c.FullName);
                }
                else
                {
                    Logging.WriteLine("Updating existing contact: " + c.FullName + " (" + c.Company + ")");
                    // An existing contact is not remapped from the email; only the fdLastResults
                    // field is set before saving.
                    Contacts.setField(c, fdLastResults, "New Enquiry", null);
                    c.Update();
                }

                Logging.Write("Recording enquiry history... ");
                // Stamped with the email's received time, carrying the subject and full body,
                // linked to this contact alone.
                Histories.NewHistory(htNewEnquiry, receivedDateTime, 0.0, subject, body, false, null, false, actfwk.Contacts.GetContactAsContactList(c), null, null, null, null);
                Logging.WriteLine("done.", false);

                Logging.Write("Scheduling follow up call... ");
                // The follow-up call is set for the current time, not the received time, and
                // assigned to the current user.
                Activities.schedule_Activity(c, atPhoneCall, DateTime.Now, 0, activitySummary, body, actfwk.CurrentUser);
                Logging.WriteLine("done.", false);
            }
            catch (Exception ex)
            {
                Logging.WriteLine("Error in LeadCaptureMSGraph: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Falls back to the empty-string entry; if that entry is absent the indexer throws
        /// KeyNotFoundException, which ImportEmail reports as failure.
        /// </summary>
        private List<FieldMapping> GetFieldMapping(string emailSubject)
        {
            if (map.ContainsKey(emailSubject))
            {
                return map[emailSubject];
            }
            else
            {
                return map[""];
            }
        }

        /// <summary>
        /// A data key absent from the email writes null to its field. FirstName and LastName are
        /// held back and combined after the loop, overriding any FullName mapping: first name Ann
        /// with no last name gives "Ann " trimmed to "Ann".
        /// </summary>
        private void UpdateContact(Contact c, List<FieldMapping> fieldMap, Dictionary<String, String> data)
        {
            String firstName = null;
            String lastName = null;

            foreach (var v in fieldMap)
            {
                if (v.actFieldName == "FirstName")
                {
                    firstName = GetValue(data, v.dataFieldName);
                }
                else if (v.actFieldName == "LastName")
                {
                    lastName = GetValue(data, v.dataFieldName);
                }
                else if (v.actFieldName == "FullName")
                {
                    c.FullName = GetValue(data, v.dataFieldName);
                }
                else
                {                    
                    Contacts.setField(c, v.actFieldName, GetValue(data, v.dataFieldName), null);
                }
            }

            if ((firstName != null) || (lastName != null))
            {
                c.FullName = (firstName + " " + lastName).Trim();
            }

        }

        /// <summary>
        /// Splitting on CR and LF with empty pieces dropped leaves no blank lines from CRLF
        /// endings; lines without the separator are ignored.
        /// </summary>
        private Dictionary<String, String> GetKeyValuePairs(String text)
        {
            var result = new Dictionary<String, String> { };

            var lines = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            if ((lines != null) && (lines.Length > 0))
            {
                foreach (var v in lines)
                {
                    // The key is the text before the first separator and the value all the rest.
                    // With ':' as separator, "Time: 10:30" gives key "Time" and value "10:30".
                    var kvPair = v.Split(new char[] { fieldSeparator }, 2);
                    if ((kvPair != null) && (kvPair.Length > 1))
                    {
                        try
                        {
                            // The check uses the untrimmed key but Add the trimmed one, so a later
                            // key that trims to an existing one throws in Add; the empty catch
                            // drops it and the first value stays.
                            if (!result.ContainsKey(kvPair[0]))
                                result.Add(kvPair[0].Trim(), kvPair[1].Trim());
                        }
                        catch
                        { }
                    }
                }
            }

            return result;
        }

        private String GetValue(Dictionary<String, String> keyValuePairs, String key)
        {
            if (keyValuePairs.ContainsKey(key))
            {
                return keyValuePairs[key];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Tries Email, then EmailAddress, then Email Address; the first key present wins even if
        /// its value is blank, which ImportEmail then rejects.
        /// </summary>
        private String GetEmail(Dictionary<String, String> keyValuePairs)
        {
            String email = GetValue(keyValuePairs, "Email");
            if (email == null)
            {
                email = GetValue(keyValuePairs, "EmailAddress");
            }
            if (email == null)
            {
                email = GetValue(keyValuePairs, "Email Address");
            }
            return email;
        }

        /// <summary>
        /// Uses Name when present; otherwise joins First Name and Last Name untrimmed, so missing
        /// parts give " Smith" or " ". Salutation is set only on that path.
        /// </summary>
        private String GetName(Dictionary<String, String> keyValuePairs, out String salutation)
        {
            salutation = null;

            var name = GetValue(keyValuePairs, "Name");
            if (name == null)
            {
                salutation = GetValue(keyValuePairs, "Salutation");
                String firstName = GetValue(keyValuePairs, "First Name");
                String lastName = GetValue(keyValuePairs, "Last Name");
                return firstName + " " + lastName;
            }
            else
            {
                return name;
            }
        }

        private String GetPhone(Dictionary<String, String> keyValuePairs)
        {
            String phone = GetValue(keyValuePairs, "Phone");
            if (phone == null)
            {
                phone = GetValue(keyValuePairs, "PhoneNumber");
            }
            return phone;
        }
    }
}
