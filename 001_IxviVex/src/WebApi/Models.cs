using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviVex.WebApi
{
    /// <summary>
    /// A contact record (the Web API's "Company" entity). CompanyID is the id as a Guid.
    /// </summary>
    public class Contact : ActRecord
    {
        public Contact() { }
        public Contact(ActWebApi api, string name, string searchAcc) { Name = name; SearchAcc = searchAcc; }
        /// <summary>
        /// Each column is set by its column name, and DBNull is passed on as null.
        /// </summary>
        public Contact(DataRow row)
        {
            foreach (DataColumn column in row.Table.Columns)
                ActWebApi.setFieldValue(this, column.ColumnName, row[column] is DBNull ? null : row[column]);
        }
        [JsonIgnore]
        public Guid CompanyID { get => Guid.TryParse(id, out Guid g) ? g : Guid.Empty; set => id = value == Guid.Empty ? null : value.ToString(); }
        public string Name { get; set; }
        public string SearchAcc { get; set; }
        public bool IsUser { get; set; }
        public string GroupJunctionID { get; set; }
        /// <summary>
        /// A new contact starts with an empty list rather than null.
        /// </summary>
        public List<string> AssociatedContacts { get; set; } = new List<string>();
        /// <summary>
        /// json must be a JToken at run time, or the cast throws.
        /// </summary>
        public static Contact FromJSON(ActWebApi api, dynamic json) => ((JToken)json).ToObject<Contact>();
        /// <summary>
        /// Properties marked JsonIgnore, such as CompanyID, are not written.
        /// </summary>
        public JObject ToJSON() => JObject.FromObject(this);
    }

    /// <summary>
    /// A history record, linked to contacts (Contacts) and companies (AssociatedCompany) by id.
    /// </summary>
    public class History : Activity
    {
        [JsonIgnore]
        public Guid ID { get => Guid.TryParse(id, out Guid g) ? g : Guid.Empty; set => id = value == Guid.Empty ? null : value.ToString(); }
        /// <summary>
        /// The raw id string, even when it is not a Guid.
        /// </summary>
        [JsonIgnore]
        public string historyId => id;
        public int HistoryTypeID { get; set; }
        public DateTime StartTime { get; set; }
        public string Regarding { get; set; }
        public string Details { get; set; }
        public string UserID { get; set; }
        public string Contact { get; set; }
        public string AuthorText { get; set; }
        /// <summary>
        /// These lists have no initializer, so they stay null when the JSON lacks them.
        /// </summary>
        public List<string> Contacts { get; set; }
        public List<string> AssociatedCompany { get; set; }
        public Attachment Attachment { get; set; }
        public static History FromJSON(ActWebApi api, dynamic json) => ((JToken)json).ToObject<History>();
        public JObject ToJSON() => JObject.FromObject(this);
    }

    public class HistoryType
    {
        public int id { get; set; }
        public string name { get; set; }
        public static HistoryType FromJSON(ActWebApi api, dynamic json) => ((JToken)json).ToObject<HistoryType>();
    }

    public class User : ActRecord
    {
        public string username { get; set; }
        public string logonName { get; set; }
        public string displayName { get; set; }
        public string email { get; set; }
    }

    public class Group : ActRecord
    {
        public static Group FromJSON(ActWebApi api, dynamic json) => ((JToken)json).ToObject<Group>();
    }

    public class Activity : ActRecord
    {
        public bool IsHistorical { get; set; }
    }

    public class Note : ActRecord { }

    public class Attendee : ActRecord { }

    public class Address { }

    public class DropDown : ActRecord { }

    public class Field
    {
        public DropDown picklist { get; set; }
    }

    public class Attachment : ActRecord
    {
        public string fileName { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
        public object parent { get; set; }
    }

    /// <summary>
    /// The body of a refused sign-in or request.
    /// </summary>
    public class AuthoriseException
    {
        public string message { get; set; }
        public string exceptionMessage { get; set; }
    }

    public class ErrorResponse
    {
        public string type { get; set; }
        public string message { get; set; }
        public ModelState modelState { get; set; }

        public class ModelState
        {
            public string[] Keys { get; set; }
            public string[] relationships { get; set; }
        }
    }
}
