/*
 * Wraps the Act.Framework activity API for one ActLibrary: looking up and creating activity types,
 * turning activity fields into display strings, querying activities by date and type, scheduling
 * single activities and activity series, and deleting open activities. The methods work through
 * the ActFramework held by the library passed to the constructor. Most scheduling overloads follow
 * one pattern. CreateActivity builds a template from the type, the start, the start plus the
 * duration and the scheduled-for user's ID; contacts, companies, groups or opportunities, text,
 * the timeless flag and alarm settings are then applied, and Update saves it. GetField_String
 * switches on the same "Activity@@@" keys that GetActivityFieldnames lists. The series methods can
 * write a series ID into each item's Regarding, and clear_ActivitySeriesActivities later compares
 * Regarding against that form to choose which open activities to delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

using Act.Framework;

namespace IxviVex
{
    public partial class Activities
    {
        /// <summary>
        /// The library this instance serves; a few methods reach the framework through ac.actfwk
        /// instead of through the cached field below.
        /// </summary>
        ActLibrary ac;
        /// <summary>
        /// Framework handle copied from the library in the constructor and used for most lookups,
        /// queries and saves.
        /// </summary>
        ActFramework actfwk;
        /// <summary>
        /// Hook called first thing by the constructor; it has no body, so the call compiles away.
        /// </summary>
        partial void CreateDummyClassInstance(object instance);
        #region Constructors
        /// <summary>
        /// Needs a library whose actfwk is already available, because the constructor reads it once
        /// and keeps the reference.
        /// </summary>
        public Activities(ActLibrary actLibrary)
        {
            CreateDummyClassInstance(this);

            ac = actLibrary;
            // Read once here; if ac.actfwk is later replaced, this field still holds the old
            // reference, while the ac.actfwk calls elsewhere see the new one.
            actfwk = ac.actfwk;
        }
        #endregion

        #region ActivityType methods
        /// <summary>
        /// Queries the actfwk Activities manager for the specified activity type name.
        /// </summary>
        public Act.Framework.Activities.ActivityType GetActivityType(string activityTypeName)
        {
            // The direct lookup is tried first. A null result and any exception it throws both
            // fall through to the scan below, and the exception is swallowed.
            try //try to find the activity quickly and return it
            {
                Act.Framework.Activities.ActivityType actType = actfwk.Activities.GetActivityType(activityTypeName);
                if (actType != null)
                    return actType;
            }
            catch { } //fail and loop through list instead

            //but if that fails, loop through manually
            Act.Framework.Activities.ActivityType[] activities = actfwk.Activities.GetActivityTypes(true);
            Act.Framework.Activities.ActivityType at = null;
            // Linear scan with an exact, case-sensitive comparison: the first type whose Name
            // equals activityTypeName is returned.
            for (int i = 0; i < activities.Length; i++)
            {
                at = activities[i];
                if (at.Name == activityTypeName)
                    return at;
            }
            // Reached when no name matches, including when the framework returns an empty type
            // list.
            return null;
        }

        /// <summary>
        /// Defines and returns a custom activity type.
        /// </summary>
        public Act.Framework.Activities.ActivityType newCustomActivityType(string _ActivityName, string[] _ActivityResults)
        {
            // One outcome per result string, so an empty _ActivityResults gives a type with no
            // outcomes.
            Act.Framework.Activities.BareCustomHistoryType[] outcomes = new Act.Framework.Activities.BareCustomHistoryType[_ActivityResults.Length];

            // Outcome flags depend on position: index 0 gets HistoryClearType 1 and true, the last
            // index gets 2 and false, and every index in between gets 0 and false. For
            // {"Done","Later","Dropped"} that is 1/true, 0/false, 2/false. A single result matches
            // the i == 0 branch first, so it gets 1/true and never the last-outcome values.
            for (int i = 0; i < _ActivityResults.Length; i++)
            {
                //loop through outcomes
                if (i == 0)
                {
                    //First outcome
                    outcomes[i] = new Act.Framework.Activities.BareCustomHistoryType(_ActivityResults[i], "", (Act.Framework.Histories.HistoryClearType)1, true);
                }
                else if (i == _ActivityResults.Length - 1)
                {
                    //Last outcome
                    outcomes[i] = new Act.Framework.Activities.BareCustomHistoryType(_ActivityResults[i], "", (Act.Framework.Histories.HistoryClearType)2, false);
                }
                else
                {
                    //Other outcomes
                    outcomes[i] = new Act.Framework.Activities.BareCustomHistoryType(_ActivityResults[i], "", (Act.Framework.Histories.HistoryClearType)0, false);
                }
            }

            // An existing type is looked up only to borrow its Image for the new type. The chain
            // tries "Email (Incoming)", then "Phone Call", then the first type the framework
            // lists.
            Act.Framework.Activities.ActivityType act = this.GetActivityType("Email (Incoming)"); //arbitrarily selected

            if (act == null)
                act = this.GetActivityType("Phone Call"); //if email doesn't exist for some reason

            // Indexing [0] needs at least one activity type to exist.
            if (act == null)
                act = ac.actfwk.Activities.GetActivityTypes()[0]; //fall back to the first activity type

            // act?.Image passes a null image if act is still null here. After the insert, the new
            // type is read back by name through GetActivityType, so the caller receives whatever
            // that lookup finds, which can be null.
            actfwk.Activities.InsertCustomActivityType(_ActivityName, "", act?.Image, true, outcomes);
            return this.GetActivityType(_ActivityName);
        }
        /// <summary>
        /// Returns an ActivityType using a StandardActivityType, e.g. Meeting, Call, Fax, Appointment.
        /// </summary>
        public Act.Framework.Activities.ActivityType GetActivityType(Act.Framework.Activities.StandardActivityType standardActivityType)
        {
            // Direct pass-through to the framework; unlike the string overload, this one has no
            // fallback scan and no exception handling.
            return actfwk.Activities.GetActivityType(standardActivityType);
        }
        #endregion

        #region activity fieldnames and activity data

        /// <summary>
        /// Each call builds a new list, so callers may change it freely. Every key has the form
        /// "Activity@@@&lt;field&gt;" and is meant for GetField_String.
        /// </summary>
        public List<string> GetActivityFieldnames()
        {
            return new List<string>
            {
                "Activity@@@Regarding",
                "Activity@@@Details",
                "Activity@@@Date (ymd)",
                "Activity@@@End Date",
                "Activity@@@Scheduled with",
                "Activity@@@Scheduled with: Company",
                "Activity@@@Scheduled with: Phone",
                "Activity@@@Scheduled with: Title",
                "Activity@@@Scheduled for",
                "Activity@@@Scheduled for: Phone",
                "Activity@@@Scheduled by",
                "Activity@@@Time (12hr)",
                "Activity@@@Time (24hr)",
                "Activity@@@End Time",
                "Activity@@@Time and Duration",
                "Activity@@@Time Zone Name",
                "Activity@@@Time Zone (Initials)",
                "Activity@@@Time Zone UTC-offset",
                "Activity@@@Activity Type",
                "Activity@@@Duration",
                "Activity@@@Priority",
                "Activity@@@Location",
            };
        }

        /// <summary>
        /// Maps one key to a display string. Text fields are copied from the activity, dates and
        /// times are shifted into myTimezone by Converters.ChangeTimezone and formatted with the
        /// current culture's short patterns, and the time zone keys describe myTimezone at the
        /// activity's OccurTime.
        /// </summary>
        public string GetField_String(Act.Framework.Activities.IActivity activity, string fieldName, TimeZoneInfo myTimezone = null)
        {
            string result = null;
            TimeSpan tzoffset;
            // Keys match exactly and case-sensitively. An unknown key goes to default and yields
            // an empty string. "Scheduled with: Title", "Scheduled for: Phone" and "Time (24hr)"
            // are in the field list but have no case here, so they also yield an empty string.
            switch (fieldName)
            {
                case "Activity@@@Regarding": result = activity.Regarding; break;
                // Details goes through Converters.ToPlainText rather than being returned as
                // stored.
                case "Activity@@@Details":  result = Converters.ToPlainText(activity.Details); break;

                case "Activity@@@Date (ymd)":
                    {
                        // Start and end are converted separately, so End Date and End Time come
                        // from OccurEndTime, not from OccurTime plus Duration.
                        var startDateTime = Converters.ChangeTimezone(activity.OccurTime, myTimezone);
                        result = startDateTime.ToShortDateString();
                        break;
                    }
                case "Activity@@@End Date":
                    {
                        var endDateTime = Converters.ChangeTimezone(activity.OccurEndTime, myTimezone);
                        result = endDateTime.ToShortDateString();
                        break;
                    }

                case "Activity@@@Scheduled with": result = activity.ScheduledWith; break;
                case "Activity@@@Scheduled with: Company": result = activity.ScheduledWithCompany; break;
                case "Activity@@@Scheduled with: Phone": result = activity.ScheduledWithPhone; break;

                case "Activity@@@Scheduled for": result = activity.ScheduledFor; break;

                case "Activity@@@Scheduled by": result = activity.ScheduledBy; break;

                // ToShortTimeString follows the current culture's short time pattern, so whether
                // this shows 12- or 24-hour time depends on the culture, not on the key's label.
                case "Activity@@@Time (12hr)":
                    {
                        var startDateTime = Converters.ChangeTimezone(activity.OccurTime, myTimezone);
                        result = startDateTime.ToShortTimeString();
                        break;
                    }
                case "Activity@@@End Time":
                    {
                        var endDateTime = Converters.ChangeTimezone(activity.OccurEndTime, myTimezone);
                        result = endDateTime.ToShortTimeString();
                        break;
                    }

                // Returned as the framework's preformatted text; myTimezone is not applied to it.
                case "Activity@@@Time and Duration": result = activity.TimeAndDurationString; break;

                // The three time zone keys dereference myTimezone, so a caller who asks for them
                // must pass a zone. The daylight or standard name is chosen by whether OccurTime
                // falls in daylight saving time in that zone.
                case "Activity@@@Time Zone Name":
                    if (myTimezone.IsDaylightSavingTime(activity.OccurTime))
                        result = myTimezone.DaylightName;
                    else
                        result = myTimezone.StandardName;
                    break;
                case "Activity@@@Time Zone (Initials)":
                    // Same daylight or standard choice as above, shortened by
                    // Converters.ToInitials.
                    if (myTimezone.IsDaylightSavingTime(activity.OccurTime))
                        result = Converters.ToInitials(myTimezone.DaylightName);
                    else
                        result = Converters.ToInitials(myTimezone.StandardName);
                    break;
                case "Activity@@@Time Zone UTC-offset":
                    // Offset of myTimezone at the activity's OccurTime, expressed as a TimeSpan
                    // and then written in hours.
                    tzoffset = myTimezone.GetUtcOffset(activity.OccurTime);
                    // Only a positive offset gets an explicit "+"; a negative value already prints
                    // its own minus sign. With a period as the decimal separator, 5.5 hours gives
                    // "UTC+5.5", -4 gives "UTC-4" and zero gives "UTC0".
                    result = string.Format("UTC{0}{1}", tzoffset.TotalHours > 0 ? "+" : "", tzoffset.TotalHours);
                    break;

                // Type and Priority are objects, so their Name is what gets returned.
                case "Activity@@@Activity Type": result = activity.Type.Name; break;
                case "Activity@@@Duration": result = activity.Duration; break;
                case "Activity@@@Priority": result = activity.Priority.Name; break;
                case "Activity@@@Location": result = activity.Location; break;

                default:
                    result = "";
                    break;
            }

            return result;
        }



        #endregion

        #region get activities
        /// <summary>
        /// Retrieves a list of activities in a date range.
        /// </summary>
        /// <param name="scheduledFrom"> Start DateTime. When null then all activities from now on.</param>
        /// <param name="scheduledTo"> End DateTime. When null then all activities after 'scheduledFrom'.</param>
        /// <param name="activityTypes"> List of selected Activity types to include in search.  When null or empty, then all types selected.</param>
        public Act.Framework.Activities.ActivityList GetActivities(DateTime? scheduledFrom, DateTime? scheduledTo, List<Act.Framework.Activities.ActivityType> activityTypes)
        {
            // Ids of the requested types. The list stays empty when activityTypes is null or
            // empty, and in that case no type filter is added.
            List<int> selectedTypeIds = new List<int>();

            if (activityTypes != null && activityTypes.Count > 0)
            {
                foreach (Act.Framework.Activities.ActivityType aType in activityTypes)
                {
                    selectedTypeIds.Add(aType.ActivityTypeId);
                }
            }

            // With no start date, the list runs from the current local time up to
            // MAX_SMALL_DATE_TIME, and scheduledTo is ignored; only the optional type filter
            // applies.
            if (scheduledFrom == null)
            {
                Act.Framework.Activities.IActivityFilterCriteria[] filterActivities = selectedTypeIds.Count > 0 ?
                                                                    new Act.Framework.Activities.IActivityFilterCriteria[]
                                                                    {
                                                                        new Act.Framework.Activities.ActivityInFilterCriteria
                                                                        (new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.ActivityTypeId)
                                                                            , selectedTypeIds.ToArray())
                                                                    } :
                                                                    new Act.Framework.Activities.IActivityFilterCriteria[] { };
                // Both branches sort the results by StartTime in ascending order.
                return actfwk.Activities.GetActivityList(
                        new Act.Framework.Activities.ActivitySortCriteria(new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.StartTime),
                                                                    System.ComponentModel.ListSortDirection.Ascending)
                        , filterActivities, System.DateTime.Now, actfwk.Activities.MAX_SMALL_DATE_TIME);
            }
            else
            {
                // An open end is closed at MAX_SMALL_DATE_TIME so that the StartTime filter always
                // has two bounds.
                if (scheduledTo == null)
                    scheduledTo = actfwk.Activities.MAX_SMALL_DATE_TIME;

                // Both arrays carry a StartTime range from scheduledFrom to scheduledTo; the type
                // filter is put in front only when type ids were collected.
                Act.Framework.Activities.IActivityFilterCriteria[] filterActivities = selectedTypeIds.Count > 0 ?
                                                                    new Act.Framework.Activities.IActivityFilterCriteria[]
                                                                    {
                                                                        new Act.Framework.Activities.ActivityInFilterCriteria(
                                                                            new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.ActivityTypeId)
                                                                            , selectedTypeIds.ToArray())
                                                                        , new Act.Framework.Activities.ActivityDateFilterCriteria(
                                                                            new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.StartTime)
                                                                            , scheduledFrom.Value, scheduledTo.Value)
                                                                    } :
                                                                    new Act.Framework.Activities.IActivityFilterCriteria[]
                                                                    {
                                                                        new Act.Framework.Activities.ActivityDateFilterCriteria(
                                                                            new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.StartTime)
                                                                            , scheduledFrom.Value, scheduledTo.Value)
                                                                    };
                // The list call itself spans scheduledFrom to MAX_SMALL_DATE_TIME; the tighter
                // upper bound comes from the StartTime filter above.
                return actfwk.Activities.GetActivityList(
                        new Act.Framework.Activities.ActivitySortCriteria(new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.StartTime),
                                                                System.ComponentModel.ListSortDirection.Ascending)
                        , filterActivities, scheduledFrom.Value, actfwk.Activities.MAX_SMALL_DATE_TIME);
            }
        }
        /// <summary>
        /// Selects by EndTime rather than StartTime, restricted to the given calendar accessors and
        /// optionally to activity types, and returns an array instead of an ActivityList.
        /// </summary>
        public Act.Framework.Activities.Activity[] GetActivitiesEnding(DateTime endDateStart, DateTime endDateEnd, List<Act.Framework.Activities.ActivityType> activityTypes, Act.Framework.ActivityAccessors.ActivityAccessor[] activityAccessors)
        {
            // Same type-id collection as in GetActivities: a null or empty activityTypes leaves
            // the list empty.
            List<int> selectedTypeIds = new List<int>();

            if (activityTypes != null && activityTypes.Count > 0)
            {
                foreach (Act.Framework.Activities.ActivityType aType in activityTypes)
                {
                    selectedTypeIds.Add(aType.ActivityTypeId);
                }
            }
            // The type filter is included only when at least one id was collected; the EndTime
            // range filter is always present.
            Act.Framework.Activities.IActivityFilterCriteria[] filterActivities = selectedTypeIds.Count > 0 ?
                                                                    new Act.Framework.Activities.IActivityFilterCriteria[]
                                                                    {
                                                                        new Act.Framework.Activities.ActivityInFilterCriteria
                                                                        (new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.ActivityTypeId)
                                                                            , selectedTypeIds.ToArray())
                                                                        , new Act.Framework.Activities.ActivityDateFilterCriteria(
                                                                            new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.EndTime)
                                                                            , endDateStart, endDateEnd)
                                                                    } :
                                                                    new Act.Framework.Activities.IActivityFilterCriteria[]
                                                                    {
                                                                        new Act.Framework.Activities.ActivityDateFilterCriteria(
                                                                            new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.EndTime)
                                                                            , endDateStart, endDateEnd)
                                                                    };

            // The calendar window runs from midnight of endDateStart's day to midnight after
            // endDateEnd's day. Only activities inside that window and inside the EndTime filter
            // range are returned. For example, an endDateStart of 3 May 14:00 and an endDateEnd of
            // 5 May 09:00 give a window from 3 May 00:00 to 6 May 00:00.
            return actfwk.Activities.GetActivitiesForCalendar(filterActivities, activityAccessors, false, endDateStart.Date, endDateEnd.Date.AddHours(24));

        }

        /// <summary>
        /// Finds the activity that a history entry cleared, through the history's
        /// ActivityClearedId.
        /// </summary>
        public Act.Framework.Activities.Activity GetActivity(Act.Framework.Histories.History history)
        {
            Guid activityId = history.ActivityClearedId;
            // Guid.Empty means the history did not clear an activity, so null is returned.
            // Otherwise the first instance found is returned, or null when the activity no longer
            // exists.
            if (activityId != Guid.Empty)
                return actfwk.Activities.GetActivityInstancesByActivityId(new Guid[] { history.ActivityClearedId }).Cast<Act.Framework.Activities.Activity>().FirstOrDefault();
            return null;
        }


        #endregion

        #region schedule activities

        /// <summary>
        /// Returns the first contact associated with the activity.
        /// </summary>
        public Act.Framework.Contacts.Contact GetFirstAcivityContact(Act.Framework.Activities.IActivity a)
        {
            // ActivityContactsAsContactList is called with a null second argument. A null list and
            // an empty list both lead to a null return.
            Act.Framework.Contacts.ContactList activityContactsList = actfwk.Activities.ActivityContactsAsContactList(a, null);
            if (activityContactsList != null)
                if (activityContactsList.Count > 0)
                    return activityContactsList[0];
            return null;
        }
        /// <summary>
        /// Returns the framework's list as is, so the result can be null; GetFirstAcivityContact is
        /// the same call reduced to its first entry.
        /// </summary>
        public Act.Framework.Contacts.ContactList GetAcivityContact(Act.Framework.Activities.IActivity a)
        {
            return actfwk.Activities.ActivityContactsAsContactList(a, null);
        }
        /// <summary>
        /// Builds each name as FirstName, a space and LastName, and joins the names with " and ".
        /// Two contacts give "First1 Last1 and First2 Last2". No contacts give an empty string, and
        /// a missing first or last name leaves a stray space.
        /// </summary>
        public string GetContactNames(Act.Framework.Activities.IActivity activity)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Act.Framework.Activities.ActivityContact contact in activity.ActivityContacts)
            {
                // The separator is added before every name except the first, detected by the
                // builder still being empty.
                if (sb.Length > 0)
                    sb.Append(" and ");

                sb.Append(contact.FirstName + " " + contact.LastName);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Schedule a meeting for an activity.
        /// </summary>
        /// <param name="_C">Activity_Contact</param>
        /// <param name="_StartDateTime">DateTime</param>
        /// <param name="_DurationMinutes">Int (minutes)</param>
        public Act.Framework.Activities.ActivityTemplate schedule_Meeting(Act.Framework.Contacts.Contact _C, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor)
        {
            // Resolves the standard Meeting type and hands off to the single-contact,
            // seven-argument schedule_Activity, which saves with the timeless flag off and no
            // alarm.
            Act.Framework.Activities.ActivityType MeetingType = this.actfwk.Activities.GetActivityType(Act.Framework.Activities.StandardActivityType.Meeting);

            return schedule_Activity(_C, MeetingType, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor);     
        }

        /// <summary>
        /// Schedule an activity.
        /// </summary>
        /// <param name="_C">ContactList</param>
        /// <param name="_Type">ActivityType</param>
        /// <param name="_StartDateTime">DateTime</param>
        /// <param name="_DurationMinutes">Int (minutes)</param>
        /// <param name="_Regarding">string</param>
        /// <param name="_Details">String</param>
        /// <param name="_ScheduleFor">User</param>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.ContactList _C, Act.Framework.Opportunities.Opportunity opportunity, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor, Color? colour = null, string location = null)
        {


            // The end is the start plus _DurationMinutes, so 90 minutes from 10:00 gives 11:30.
            // Every contact in _C is attached.
            var act = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            //Set Contact
            foreach (Act.Framework.Contacts.Contact contact in _C)
                act.ActivityContacts.Add(contact);

            act.Regarding = _Regarding;
            act.Details = _Details;
            // A zero duration marks the activity timeless. Alarms are always off in this overload.
            act.IsTimeless = (_DurationMinutes == 0);
            act.IsAlarmed = false;

            // Banner colour and location are set only when supplied; otherwise the template keeps
            // what CreateActivity gave it.
            if (colour != null)
                act.BannerColor = (Color)colour;
            if (location != null)
                act.Location = location;

            // Saved before the opportunity link, which is applied to an instance fetched back by
            // ActivityId.
            act.Update();

            if (opportunity != null)
            {
                // Any failure while linking is swallowed. The activity then stays saved without
                // the opportunity, and the caller gets no sign of it. Only the first instance
                // returned receives the link.
                try
                {
                    var act_cre = actfwk.Activities.GetActivityInstancesByActivityId(new Guid[] { act.ActivityId });
                    if (act_cre != null && act_cre.Count > 0)
                    {
                        act_cre[0].SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                        act_cre[0].Update();
                    }
                }
                catch (Exception)
                {
                }
            }

            // Returns the template that was saved, not the re-read instance that carries the
            // opportunity link.
            return act;
        }
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.ContactList _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor)
        {
            // Delegates to the ContactList overload below with the timeless flag off, no alarm and
            // zero lead minutes.
            return schedule_Activity(_C, _Type, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor, false, false, 0);
        }
        /// <summary>
        /// Builds, fills and saves one activity for all contacts in _C. LeadMinutes is written only
        /// when the alarm is on.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.ContactList _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            Act.Framework.Activities.ActivityTemplate actTemplate = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            foreach (Act.Framework.Contacts.Contact contact in _C)
                actTemplate.ActivityContacts.Add(contact);

            actTemplate.Regarding = _Regarding;
            actTemplate.Details = _Details;
            actTemplate.IsTimeless = _isTimeless;
            actTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                actTemplate.LeadMinutes = _AlarmLeadMinutes;

            actTemplate.Update();

            return actTemplate;
        }
        /// <summary>
        /// Returns an existing activity instead of creating one when, for _C, an activity exists
        /// with exactly the same StartTime, is not cleared and has the same type id. Only the first
        /// match is used.
        /// </summary>
        public Act.Framework.Activities.IActivity schedule_Activity(Act.Framework.Contacts.Contact _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, DateTime _EndDateTime, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, string _ExternalId)
        {
            // A null sort criteria is passed, so the order of the matches, and with it which one
            // comes first, is left to the framework.
            Act.Framework.Activities.ActivityList activities = actfwk.Activities.GetActivitiesForContact(
                null
                , new Act.Framework.Activities.IActivityFilterCriteria[]
                {
                    new Act.Framework.Activities.ActivityComparisonFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.StartTime)
                        , Act.Framework.ComparisonFilterCriteria.Operation.Equal
                        , _StartDateTime),
                    new Act.Framework.Activities.ActivityComparisonFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.IsCleared)
                        , Act.Framework.ComparisonFilterCriteria.Operation.Equal
                        , 0),
                    new Act.Framework.Activities.ActivityComparisonFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.ActivityTypeId)
                        , Act.Framework.ComparisonFilterCriteria.Operation.Equal
                        , _Type.ActivityTypeId)
                }
                , _C, Act.Framework.Activities.FirstInstanceRestriction.Activity);


            Act.Framework.Activities.ActivityTemplate act;
            // On a match, only ExternalId is set, in memory. None of the other arguments is
            // applied, and Update is not called on the match.
            if (activities != null && activities.Count > 0)
            {
                activities[0].ExternalId = _ExternalId;
                return activities[0];
            }
            else
            {
                // The new activity uses _EndDateTime directly rather than a duration.
                act = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _EndDateTime, _ScheduleFor.ID);
            }

            act.ActivityContacts.Add(_C);
            act.Regarding = _Regarding;
            act.Details = _Details;
            act.IsTimeless = _isTimeless;
            act.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                act.LeadMinutes = _AlarmLeadMinutes;

            // Update is not called here, so the caller decides when to save the returned activity.
            return act;
        }
        /// <summary>
        /// Looks for open activities for _C with the same Regarding text and type. When none exist,
        /// a new activity is scheduled; otherwise the matches are moved to _StartDateTime instead
        /// of adding a duplicate.
        /// </summary>
        public void schedule_Activity_NoDuplicate(Act.Framework.Contacts.Contact _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor)
        {
            Act.Framework.Activities.ActivityList activities = actfwk.Activities.GetActivitiesForContact(
                null
                , new Act.Framework.Activities.IActivityFilterCriteria[]
                {
                    new Act.Framework.Activities.ActivityComparisonFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.IsCleared)
                        , Act.Framework.ComparisonFilterCriteria.Operation.Equal
                        , 0),
                    new Act.Framework.Activities.ActivityComparisonFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.Regarding)
                        , Act.Framework.ComparisonFilterCriteria.Operation.Equal
                        , _Regarding),
                    new Act.Framework.Activities.ActivityComparisonFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.ActivityTypeId)
                        , Act.Framework.ComparisonFilterCriteria.Operation.Equal
                        , _Type.ActivityTypeId)
                }
                , _C, Act.Framework.Activities.FirstInstanceRestriction.Activity);

            // A null or empty result creates a new activity through the seven-argument Contact
            // overload, which saves it with no alarm and the timeless flag off.
            if (activities == null || activities.Count <= 0)
                schedule_Activity(_C, _Type, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor);
            else
                foreach (Act.Framework.Activities.Activity activity in activities)
                {
                    // Each match gets the new start and is saved. Only StartTime is written, so
                    // the details, duration and user arguments are not applied to existing
                    // activities.
                    activity.StartTime = _StartDateTime;
                    activity.Update();
                }
        }


        /// <summary>
        /// Shortcut to the full single-contact overload with the timeless flag off, no alarm and
        /// zero lead minutes.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.Contact _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor)
        {
            return schedule_Activity(_C, _Type, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor, false, false, 0);
        }
        /// <summary>
        /// Single-contact version of the create, fill and save pattern; the end is the start plus
        /// _DurationMinutes.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.Contact _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes,
                                                                            string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                            bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            activityTemplate.Update();

            return activityTemplate;
        }
        /// <summary>
        /// Links the activity to a company through SetCompanies instead of adding contacts, so no
        /// contact is attached here.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Companies.Company _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes,
                                                                                string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                                bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.IsTimeless = _isTimeless;
            // The company is wrapped into a one-item list because SetCompanies takes a list.
            activityTemplate.SetCompanies(ac.actfwk.Companies.GetCompanyAsCompanyList(_C));
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;

            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            activityTemplate.Update();

            return activityTemplate;
        }
        /// <summary>
        /// Links the opportunity. When _LinkToContacts is true, the contacts returned by
        /// _O.GetContacts(null) are added as well, and a null contact list is skipped.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Opportunities.Opportunity _O, bool _LinkToContacts,
                                                                            Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes,
                                                                            string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                            bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                                    _Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.SetOpportunities(ac.actfwk.Opportunities.GetOpportunityAsOpportunityList(_O));
            if (_LinkToContacts)
            {
                Act.Framework.Contacts.ContactList _C = _O.GetContacts(null);
                if (_C != null)
                    foreach (Act.Framework.Contacts.Contact contact in _C)
                        activityTemplate.ActivityContacts.Add(contact);
            }

            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;

            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            activityTemplate.Update();

            return activityTemplate;
        }
        /// <summary>
        /// Same as the single-contact overload plus Location, which is always written, even when it
        /// is null.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.Contact _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                                bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, string _Location)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;

            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.Location = _Location;
            activityTemplate.Update();

            return activityTemplate;
        }
        /// <summary>
        /// Adds priority and an optional banner colour; this overload creates the activity through
        /// ac.actfwk instead of the cached actfwk.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.Contact _C, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                                bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes,
                                                                                Act.Framework.Activities.ActivityPriority _Priority, Color? colour)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = ac.actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.Priority = _Priority;
            // The colour is applied only when supplied, so the default banner colour stays
            // otherwise.
            if (colour != null)
                activityTemplate.BannerColor = (Color)colour;

            activityTemplate.Update();

            return activityTemplate;
        }
        /// <summary>
        /// Opportunities are linked only when the list is non-null; the contact is always added.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Contacts.Contact _C, Act.Framework.Opportunities.OpportunityList _Opportunities, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                                bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                               _Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            if (_Opportunities != null)
                activityTemplate.SetOpportunities(_Opportunities);
            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.Update();

            return activityTemplate;
        }
        /// <summary>
        /// Links the group. When _Contacts is null, the scheduled-for user's own Contact is
        /// attached instead; a non-null but empty list attaches no contacts.
        /// </summary>
        public Act.Framework.Activities.ActivityTemplate schedule_Activity(Act.Framework.Groups.Group _G, Act.Framework.Contacts.ContactList _Contacts, Act.Framework.Activities.ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, Act.Framework.Users.User _ScheduleFor,
                                                                                bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            Act.Framework.Activities.ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                               _Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.SetGroups(ac.actfwk.Groups.GetGroupAsGroupList(_G));
            if (_Contacts != null)
            {
                foreach (Act.Framework.Contacts.Contact _c in _Contacts)
                    activityTemplate.ActivityContacts.Add(_c);
            }
            else
            {
                activityTemplate.ActivityContacts.Add(_ScheduleFor.Contact);
            }
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.Update();

            return activityTemplate;
        }
        #endregion  //schedule activities

        #region schedule activity series
        /// <summary>
        /// Linear search of the series templates by exact, case-sensitive name. The first match is
        /// returned, or null when none matches.
        /// </summary>
        public Act.Framework.ActivitySeries.ActivitySeries get_ActivitySeries(string _SeriesName)
        {
            foreach (Act.Framework.ActivitySeries.ActivitySeries activityTemplate in actfwk.ActivitySeries.GetActivitySeriesTemplates())
                if (activityTemplate.Name == _SeriesName)
                    return activityTemplate;
            return null;
        }
        /// <summary>
        /// Does nothing unless the framework reports the name exists and the lookup above finds it.
        /// Each item of the template is edited before scheduling: an organizer is filled in only
        /// where it is missing, and the item's contacts are replaced with _Contacts.
        /// </summary>
        public void schedule_ActivitySeries(Act.Framework.Users.User _RecordManager, string _SeriesName, Act.Framework.Contacts.ContactList _Contacts, DateTime _AnchorDate)
        {
            if (actfwk.ActivitySeries.ActivitySeriesNameExists(_SeriesName))
            {
                Act.Framework.ActivitySeries.ActivitySeries activityTemplate = get_ActivitySeries(_SeriesName);
                if (activityTemplate != null)
                {
                    for (int i = 0; i < activityTemplate.Items.Count; i++)
                    {
                        if (activityTemplate.Items[i].Organizer == null)
                            activityTemplate.Items[i].Organizer = actfwk.CalendarDelegates.GetCalendarDelegateGrantorByAccessorId(_RecordManager.ID);

                        // Contacts already on the template item are cleared first, so the series
                        // is scheduled for exactly _Contacts.
                        activityTemplate.Items[i].ActivityContacts.Clear();

                        foreach (Act.Framework.Contacts.Contact contact in _Contacts)
                            activityTemplate.Items[i].ActivityContacts.Add(contact);
                    }


                    // Schedules the edited template anchored at _AnchorDate.
                    actfwk.ActivitySeries.ScheduleActivitySeries(activityTemplate, _AnchorDate);
                }
            }
        }
        /// <summary>
        /// Same as the overload above, and when _SeriesID is non-empty it also rewrites each item's
        /// Regarding to carry the series ID, which clear_ActivitySeriesActivities later compares
        /// against.
        /// </summary>
        public void schedule_ActivitySeries(Act.Framework.Users.User _RecordManager, string _SeriesName, string _SeriesID, Act.Framework.Contacts.ContactList _Contacts, DateTime _AnchorDate)
        {
            if (actfwk.ActivitySeries.ActivitySeriesNameExists(_SeriesName))
            {
                Act.Framework.ActivitySeries.ActivitySeries activityTemplate = get_ActivitySeries(_SeriesName);
                if (activityTemplate != null)
                {
                    for (int i = 0; i < activityTemplate.Items.Count; i++)
                    {
                        if (activityTemplate.Items[i].Organizer == null)
                            activityTemplate.Items[i].Organizer = actfwk.CalendarDelegates.GetCalendarDelegateGrantorByAccessorId(_RecordManager.ID);

                        activityTemplate.Items[i].ActivityContacts.Clear();
                        foreach (Act.Framework.Contacts.Contact contact in _Contacts)
                            activityTemplate.Items[i].ActivityContacts.Add(contact);

                        // A null or empty _SeriesID leaves Regarding unchanged.
                        if (!string.IsNullOrEmpty(_SeriesID))
                        {
                            if (activityTemplate.Items[i].Regarding.StartsWith(""))
                                activityTemplate.Items[i].Regarding = string.Concat("", _SeriesID, activityTemplate.Items[i].Regarding.Substring(1));
                            else
                                activityTemplate.Items[i].Regarding = $" - {_SeriesID} - {activityTemplate.Items[i].Regarding}";
                        }
                    }
                    actfwk.ActivitySeries.ScheduleActivitySeries(activityTemplate, _AnchorDate);
                }
            }
        }

        #endregion  //schedule activity series


        #region delete activities
        /// <summary>
        /// Deletes the activity only when it is not cleared; a cleared activity is left as is. The
        /// deletion runs as the current user's delegation grantor.
        /// </summary>
        public void delete_Activity(Act.Framework.Activities.Activity ACTIVITY)
        {
            Act.Framework.ActivityAccessors.ActivityAccessor ActivityAccessor = actfwk.CalendarDelegates.UserAsDelegationGrantor();

            if (!ACTIVITY.IsCleared)
                actfwk.Activities.DeleteActivity(ACTIVITY, ActivityAccessor, true);
        }
        public void delete_ActivitySeries_OpenActivities(Act.Framework.Contacts.ContactList _Contacts, Guid _SeriesKey)
        {
            // The current user acts as the delegation grantor for every deletion in this method.
            Act.Framework.ActivityAccessors.ActivityAccessor ActivityAccessor = actfwk.CalendarDelegates.UserAsDelegationGrantor();
            // The query already limits the results to activities where IsCleared is false; the
            // loop checks IsCleared again before deleting.
            Act.Framework.Activities.IActivityFilterCriteria[] activityFilters = new Act.Framework.Activities.IActivityFilterCriteria[]
                {
                    new Act.Framework.Activities.ActivityInFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.IsCleared)
                        , new bool[] { false })
                };
            Act.Framework.Activities.ActivitySortCriteria actSortCriteria = new Act.Framework.Activities.ActivitySortCriteria(
                                                                                        new Act.Framework.Activities.ActivityFieldDescriptor(
                                                                                            Act.Framework.Activities.ActivityField.StartTime)
                                                                                            , System.ComponentModel.ListSortDirection.Ascending);

            // For each contact, open activities are fetched sorted by StartTime. Only those whose
            // ActivitySeriesAppliedId equals _SeriesKey are deleted, so activities from other
            // series, or from no series, are kept.
            foreach (Act.Framework.Contacts.Contact _c in _Contacts)
            {
                Act.Framework.Activities.ActivityList activities = actfwk.Activities.GetActivitiesForContact(
                    actSortCriteria, activityFilters, _c, Act.Framework.Activities.FirstInstanceRestriction.Activity);
                _ = activities.Count;

                foreach (Act.Framework.Activities.Activity activity in activities)
                {
                    if (!activity.IsCleared && activity.ActivitySeriesAppliedId == _SeriesKey)
                    {
                        actfwk.Activities.DeleteActivity(activity, ActivityAccessor, true);
                    }
                }
            }
        }

        /// <summary>
        /// This method deletes the non-cleared activities whose regarding line is marked with the series ID
        /// </summary>
        public void clear_ActivitySeriesActivities(Act.Framework.Contacts.ContactList _Contacts, string _SeriesID)
        {
            // Uses the same open-activity query as delete_ActivitySeries_OpenActivities, but
            // chooses activities by their Regarding text instead of by series id.
            Act.Framework.ActivityAccessors.ActivityAccessor ActivityAccessor = actfwk.CalendarDelegates.UserAsDelegationGrantor();
            Act.Framework.Activities.IActivityFilterCriteria[] activityFilters = new Act.Framework.Activities.IActivityFilterCriteria[]
                {
                    new Act.Framework.Activities.ActivityInFilterCriteria(
                        new Act.Framework.Activities.ActivityFieldDescriptor(Act.Framework.Activities.ActivityField.IsCleared)
                        , new bool[] { false })
                };
            Act.Framework.Activities.ActivitySortCriteria actSortCriteria = new Act.Framework.Activities.ActivitySortCriteria(
                                                                                        new Act.Framework.Activities.ActivityFieldDescriptor(
                                                                                            Act.Framework.Activities.ActivityField.StartTime)
                                                                                            , System.ComponentModel.ListSortDirection.Ascending);

            foreach (Act.Framework.Contacts.Contact _c in _Contacts)
            {
                Act.Framework.Activities.ActivityList activities = actfwk.Activities.GetActivitiesForContact(
                    actSortCriteria, activityFilters, _c, Act.Framework.Activities.FirstInstanceRestriction.Activity);
                _ = activities.Count;

                foreach (Act.Framework.Activities.Activity activity in activities)
                {
                    // && binds tighter than ||, so the test groups as IsCleared || ((first ||
                    // second) && third). Cleared activities are always skipped. The others are
                    // judged by their Regarding against the "[Series]" prefix and the " -
                    // {_SeriesID} - " form written by schedule_ActivitySeries.
                    if (activity.IsCleared
                        || (activity.Regarding.StartsWith("") || !activity.Regarding.StartsWith("[Series]"))
                        && !activity.Regarding.StartsWith($" - {_SeriesID} - "))
                        continue;
                    else
                        actfwk.Activities.DeleteActivity(activity, ActivityAccessor, true);
                }
            }
        }

        #endregion
    }
}
