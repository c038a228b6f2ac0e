using IxviVex.WebApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// This counter is shared by every instance. It limits the extra sign-in attempts in
        /// AuthoriseAsync and is reset to 0 only when that limit is reached.
        /// </summary>
        private static int RetryCount;

        private string ActUsername { get; set; }
        private string ActPassword { get; set; }
        private string ActDatabaseName { get; set; }
        public string BearerToken { get; set; }
        public DateTime? BearerTokenExpiry { get; set; }
        private string BaseUrl { get; set; }
        private string BaseEndPoint { get; set; }

        private const string AttachmentEndPoint = "/eto/Attachment";
        private const string AuthoriseEndPoint = "/api/Auth";
        private string TasksEndPoint => "/eto/Task/Wizard";
        /// <summary>
        /// This is the only endpoint with a trailing slash, so an ID can be appended directly, as
        /// in the get, delete and PUT calls.
        /// </summary>
        private string ContactEndPoint => "/eto/Company/";
        private const string NotesEndPoint = "/eto/Notes";
        private const string DocumentsEndPoint = "/eto/Document";
        private const string GroupEndPoint = "/eto/CompanyGroup";
        private const string CustomTableEndPoint = "/eto/CustomTable/UserView";
        private const string AssociatedContactsEndPoint = "/eto/JCompanyGroup";
        private const string DropDownEndPoint = "/eto/Address/Autocomplete";
        private const string FieldEndPoint = "/eto/Field";
        private string HistoryEndPoint => "/eto/History";
        private const string HistoryTypeEndPoint = "/eto/HistoryType";
        private const string UserEndPoint = "/eto/User";
        private const string MyRecordEndPoint = "/eto/MyRecord";
        /// <summary>
        /// {0} receives the round-trip formatted UTC timestamp, which ends in Z, for use after
        /// "&amp;filter=".
        /// </summary>
        private const string EditSinceFilter = "(EditDate ge {0})";
        private const string SortByName = "Name-asc";

        public ActWebApi(string baseUrl, string actDatabasename, string actUsername, string actPassword)
        {
            // A blank baseUrl leaves BaseUrl and ActDatabaseName null, so every request URL then
            // begins with the endpoint path alone.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                BaseEndPoint = "";
            }
            else
            {
                ActDatabaseName = actDatabasename;
                BaseUrl = baseUrl;
                BaseEndPoint = baseUrl + "/" + actDatabasename;
            }
            ActUsername = actUsername;
            ActPassword = actPassword;
            // BearerToken has no value yet in a new instance, so the sign-in call is always made
            // during construction.
            if (string.IsNullOrWhiteSpace(BearerToken)) Authorise(); //authorise if this is a fresh session

        }
        public async Task<string> AuthoriseAsync(bool forceNew = false)
        {
            // The sign-in uses the password grant with form-encoded fields. forceNew is sent as
            // "True" or "False".
            var Content = new FormUrlEncodedContent(new[]
                                {
                                    new KeyValuePair<string, string>("grant_type", "password"),
                                    new KeyValuePair<string, string>("Username", ActUsername),
                                    new KeyValuePair<string, string>("Password", ActPassword),
                                    new KeyValuePair<string, string>("ApplicationToken",
                                        "YOUR-APPLICATION-TOKEN"),
                                    new KeyValuePair<string, string>("NewToken", forceNew.ToString()),

                                });
            var Response = await HttpClientManager.Instance.HttpClient.PostAsync(BaseUrl + AuthoriseEndPoint, Content);

            var ResponseJson = await Response.Content.ReadAsStringAsync();
            // A body that is not JSON makes Parse throw out of this method, because there is no
            // catch here.
            var JSON = Newtonsoft.Json.Linq.JObject.Parse(ResponseJson);
            // Casting a JToken to string yields null when access_token is absent or JSON null,
            // which sends control to the retry branch.
            if ((string)JSON["access_token"] != null)
            {
                BearerToken = (string)JSON["access_token"];
                HttpClientManager.Instance.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                // expires_in is in seconds. For example, 1200 puts the expiry 20 minutes after the
                // current UTC time. A missing expires_in converts to 0, which makes the expiry
                // equal to the current time.
                double ExpireSeconds = Convert.ToDouble(JSON["expires_in"]);
                BearerTokenExpiry = DateTime.UtcNow.AddSeconds(ExpireSeconds);
            }
            else
            {
                // At most three extra sign-in attempts are made, and the last one's result, the
                // server's message when all fail, is returned. The counter is raised before each.
                if (RetryCount < 3)
                {  //allow 3 tries for Authorise rather than just one
                    RetryCount += 1;
                    return await AuthoriseAsync();
                }
                else
                {
                    RetryCount = 0;
                    // This is null when the response carries no message property.
                    return (string)JSON["message"];  //return an error, probably authentication failed
                }
            }
            return "OK";
        }



        #region WebApi Contact Methods

        #region WebApi Contact Helpers

        /// <summary>
        /// Converts a single Contact JSON object to a Contact
        /// </summary>
        /// <param name="ContactJson">Serialised Contact object</param>
        /// <returns>A Contact</returns>
        private Contact JsonToContact(dynamic ContactJson)
        {
            return Contact.FromJSON(this, ContactJson);
        }

        /// <summary>
        /// requestUri is appended after "?sort=Name-asc", which is always sent. Callers therefore
        /// pass either nothing or parameters that begin with '&amp;'. A parse error or a body
        /// without a value array is printed and the contacts gathered so far are returned. An
        /// empty list can therefore mean either no matches or a failed request.
        /// </summary>
        private async Task<List<Contact>> GetContactsListAsync(string requestUri)
        {
            List<Contact> ContactList = new List<Contact>();

            var Response = await HttpClientManager.Instance.HttpClient.GetAsync(BaseUrl + ContactEndPoint + "?sort=" + SortByName + requestUri);
            var ResponseContent = await Response.Content.ReadAsStringAsync();
            dynamic ResponseJson;
            try
            {
                ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                foreach (var JC in ResponseJson.value)
                {
                    Contact C = JsonToContact(JC);
                    if (C != null) ContactList.Add(C);
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);
            }

            return ContactList;
        }
        #endregion

        /// <summary>
        /// Performs a Delete Contact Web Api request asynchronously
        /// </summary>
        /// <param name="contactId">The GUID to delete (old value instead of updated value if)</param>
        /// <returns>True if Delete Successful (otherwise false)</returns>
        public async Task<bool> DeleteContactAsync(string contactId)
        {
            bool DeleteSuccess = false;
            var Response = await HttpClientManager.Instance.HttpClient.DeleteAsync(BaseUrl + ContactEndPoint + contactId);

            // Only status 200 counts as deleted, so another success code such as 204 returns
            // false.
            if (Response.StatusCode == HttpStatusCode.OK)
            {
                DeleteSuccess = true;
            }
            else if (Response.StatusCode == HttpStatusCode.Unauthorized)  //not authorised, try to authorise
            {
                // A 401 forces a new token and retries the delete once. Other statuses return
                // false without a retry.
                await AuthoriseAsync(true);

                Response = await HttpClientManager.Instance.HttpClient.DeleteAsync(BaseUrl + ContactEndPoint + contactId);

                if (Response.StatusCode == HttpStatusCode.OK)
                {
                    DeleteSuccess = true;
                }
            }

            return DeleteSuccess;
        }

        /// <summary>
        /// Performs a General Contact Queries with optional filter and Ascending Name Sort Order Filter Input asynchronously
        /// </summary>
        /// <param name="editedSince">The date to filter, or null (not supplied).  Must be supplied in UTC format.</param>
        /// <returns>A list of contacts of null (not supplied)</returns>
        public Task<List<Contact>> GetContactsAsync(DateTime? editedSince = null)
        {
            //query build based on user inputs
            string QueryBuilder = "";

            // The value is taken as UTC whatever its Kind, so the "O" format ends it in a single Z.
            if (editedSince != null)
            {
                //the Z on the end of the filter sends the time filter through to the server correctly - but means we are requesting UTC timed versions.  
                //we convert all date filters correctly to UTC when performing queries.
                QueryBuilder += "&filter=" + string.Format(EditSinceFilter, DateTime.SpecifyKind((DateTime)editedSince, DateTimeKind.Utc).ToString("O"));
            }
            return GetContactsListAsync(QueryBuilder);
        }

        /// <summary>
        /// Performs a Contact Query with optional filter Filter Input, pageSize and skipCount asynchronously
        /// </summary>
        /// <param name="Filter">Optional filter string such as x eq 1. Strings should be provided with single quotes such as y eq '1'</param>
        /// <param name="pageSize">Optional page size to restrict filter to (not currently implemented in server)</param>
        /// <param name="skipCount">Optional position to start from within filtered result set (not currently implemented in server)</param>
        /// <param name="requestSinglePage">Optional flag to request a single page in situations where the calling app manages multiple pages</param>
        /// <returns>A list of contacts of null (not supplied)</returns>
        public async Task<List<Contact>> GetContactsAsync(string Filter, int pageSize = 50, int skipCount = 0, bool requestSinglePage = false)
        {
            List<Contact> FullContactList = new List<Contact>();

            //query build based on user inputs
            string QueryBuilder = "";
            int PageNo = 1;
            bool EndFound = false;

            if (!string.IsNullOrWhiteSpace(Filter))
            {
                QueryBuilder += "&filter=" + Filter;
            }

            while (!EndFound)
            {
                // Pages start at 1 and are always requested with size 50. The loop stops at the
                // first empty page. For example, 120 matching contacts come back as pages of 50,
                // 50 and 20, and a fourth, empty request ends the loop. A page that fails also
                // comes back empty, so it ends paging early.
                var PageData = await GetContactsListAsync(QueryBuilder + "&page=" + PageNo.ToString() + "&size=50");
                if (PageData.Count > 0)
                {
                    FullContactList.AddRange(PageData);
                    PageNo += 1;
                }
                else
                {
                    EndFound = true;
                }
                // With requestSinglePage only page 1 is fetched, and the caller is left to page
                // further.
                if (requestSinglePage) EndFound = true;
            }

            return FullContactList;
        }


        /// <summary>
        /// Performs an Update Contact Web Api request asynchronously
        /// </summary>
        /// <param name="EditedContact">The Edited Contact to create, with a companyID otherwise an exception will occur</param>
        /// <returns>The new Contact as stored in the Web Api database if it exists where the ID will be updated</returns>
        public async Task<Contact> UpdateContactAsync(Contact EditedContact)
        {
            // This local hides the static RetryCount, so sign-in attempts in AuthoriseAsync are
            // not affected by it.
            int RetryCount = 0;
            string RequestJson = EditedContact.ToJSON().ToString();
            var Content = new StringContent(RequestJson, Encoding.UTF8, "application/json");

            HttpClientManager.Instance.HttpClient.DefaultRequestHeaders.Accept.Clear();
            HttpClientManager.Instance.HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            HttpResponseMessage Response = null;
            if (EditedContact.CompanyID == new Guid())
            {
                // A contact with an empty ID is PUT to the endpoint without an ID.
                Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + ContactEndPoint, Content);
            }
            else
            {
                Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + ContactEndPoint + EditedContact.CompanyID, Content);
            }

            var ResponseContent = await Response.Content.ReadAsStringAsync();
            dynamic ResponseJson;
            Contact updatedContact = null;
            try
            {
                ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                if (Response.StatusCode == HttpStatusCode.OK)
                {
                    updatedContact = JsonToContact(ResponseJson);
                    EditedContact.CompanyID = updatedContact.CompanyID;
                }
                else
                {
                    updatedContact = null;
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);
            }
            // After a failure other than 401, the contact is PUT again with AssociatedContacts
            // emptied. The Clear also empties the caller's object, and the second response
            // decides what is returned.
            if (Response.StatusCode != HttpStatusCode.OK && Response.StatusCode != HttpStatusCode.Unauthorized)  //try again without associated records
            {
                EditedContact.AssociatedContacts.Clear();
                RequestJson = EditedContact.ToJSON().ToString();
                Content = new StringContent(RequestJson, Encoding.UTF8, "application/json");
                RetryCount = 3;
                Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + ContactEndPoint + EditedContact.CompanyID, Content);

                ResponseContent = await Response.Content.ReadAsStringAsync();
                try
                {
                    ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        updatedContact = JsonToContact(ResponseJson);
                        EditedContact.CompanyID = updatedContact.CompanyID;
                    }
                    else
                    {
                        updatedContact = null;
                    }
                }
                catch (Exception Ex)
                {
                    Debug.Print(Ex.Message);
                }
            }
            else if (Response.StatusCode == HttpStatusCode.Unauthorized && (RetryCount == 0))
            { //not authorised, try to authorise
                await AuthoriseAsync(true);
                Content = new StringContent(RequestJson, Encoding.UTF8, "application/json");
                Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + ContactEndPoint + EditedContact.CompanyID, Content);

                ResponseContent = await Response.Content.ReadAsStringAsync();
                try
                {
                    ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        updatedContact = JsonToContact(ResponseJson);
                        EditedContact.CompanyID = updatedContact.CompanyID;
                    }
                    else
                    {
                        updatedContact = null;
                    }
                }
                catch (Exception Ex)
                {
                    Debug.Print(Ex.Message);
                }
                RetryCount = 2;
            }
            return updatedContact;
        }


        #endregion

        #region WebApi Group Methods

        #region WebApi Group Helpers
        /// <summary>
        /// Converts a single CompanyGroup JSON object to a Group
        /// </summary>
        /// <param name="GroupJson">Serialised Group object</param>
        /// <returns>Group</returns>
        private Group JsonToGroup(dynamic GroupJson)
        {
            return Group.FromJSON(this, GroupJson);
        }




        private async Task<List<Group>> GetGroupsListAsync(string requestUri)
        {
            List<Group> GroupList = new List<Group>();
            var Response = await HttpClientManager.Instance.HttpClient.GetAsync(BaseUrl + GroupEndPoint + "?sort=" + SortByName + requestUri);
            var ResponseContent = await Response.Content.ReadAsStringAsync();
            dynamic ResponseJson;
            try
            {
                ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                foreach (var JC in ResponseJson.value)
                {
                    Group GP = JsonToGroup(JC);
                    if (GP != null) GroupList.Add(GP);
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);
            }

            return GroupList;
        }

        #endregion

        /// <summary>
        /// Performs a GroupContact Query Filter Input asynchronously
        /// </summary>
        /// <param name="Filter">Optional filter string such as x eq 1. Strings should be provided with single quotes such as y eq '1'</param>
        /// <returns>A list of contacts of null (not supplied)</returns>
        public Task<List<Group>> GetGroupsAsync(string Filter)
        {
            //query build based on user inputs
            string QueryBuilder = "";

            if (!string.IsNullOrWhiteSpace(Filter))
            {
                QueryBuilder += "&filter=" + Filter;
            }
            return GetGroupsListAsync(QueryBuilder);
        }

        #endregion

        #region WebApi Group Contact Methods
        #region WebApi Group Contact Helpers
        private async Task<List<Contact>> GetGroupContactsListAsync(string groupId, string pagingFilters)
        {
            List<Contact> ContactList = new List<Contact>();
            // The OData $expand pulls in each member's Company, so its Name and SearchAcc are read
            // from a single request, sorted by company name. pagingFilters must begin with '&'.
            var Response = await HttpClientManager.Instance.HttpClient.GetAsync(BaseUrl + AssociatedContactsEndPoint + "/" + groupId + "?$expand=Company&$orderby=Company/Name" + pagingFilters);
            var ResponseContent = await Response.Content.ReadAsStringAsync();
            try
            {
                dynamic ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                foreach (var JC in ResponseJson.value)
                {
                    string name = JC.Company.Name;
                    string searchAcc = JC.Company.SearchAcc;
                    Contact C = new Contact(this, name, searchAcc);
                    // Only Name, SearchAcc and the junction record's ID are read from the response
                    // for each member.
                    C.GroupJunctionID = JC.JCompanyGroupID;

                    if (C != null) ContactList.Add(C);
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);
            }

            return ContactList;
        }
        #endregion

        public Task<List<Contact>> GetGroupContactsAsync(string groupId, DateTime? editedSince = null)
        {
            //query build based on user inputs
            string PagingBuilder = "";

            if (editedSince != null)
            {
                // As in GetContactsAsync, editedSince is taken as UTC, so "o" ends it in a single Z.
                PagingBuilder += "&filter=" + Uri.EscapeDataString(string.Format(EditSinceFilter, DateTime.SpecifyKind(Convert.ToDateTime(editedSince), DateTimeKind.Utc).ToString("o")));
            }
            return GetGroupContactsListAsync(groupId, PagingBuilder);
        }

        public Task<List<Contact>> GetGroupContactsAsync(string groupId, string filter = null, string select = null, int startIndex = 0, int pageSize = 50)
        {
            string Filters = "";

            if (!string.IsNullOrWhiteSpace(filter))
            {
                Filters += "&filter=" + filter;
            }
            // The page number comes from integer division. With pageSize 50, a startIndex of 0 to
            // 49 gives page 0, and 120 gives page 2. A pageSize of 0 throws DivideByZeroException.
            Filters += "&page=" + (startIndex / pageSize).ToString() + "&size=" + pageSize.ToString();


            return GetGroupContactsListAsync(groupId, Filters);
        }

        #endregion

        #region WebApi History Methods

        #region WebApi History Helpers
        /// <summary>
        /// Converts a single History JSON object to a History
        /// </summary>
        /// <param name="HistoryJson">Serialised History object</param>
        /// <returns>History</returns>
        private History JsonToHistory(dynamic HistoryJson)
        {
            return History.FromJSON(this, HistoryJson);
        }

        private async Task<List<History>> GetHistoriesListAsync(string requestUri)
        {
            List<History> HistoryList = new List<History>();
            var Response = await HttpClientManager.Instance.HttpClient.GetAsync(BaseUrl + HistoryEndPoint + "?sort=" + SortByName + requestUri);
            var ResponseContent = await Response.Content.ReadAsStringAsync();
            dynamic ResponseJson;
            try
            {
                ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                foreach (var historyJson in ResponseJson.value)
                {
                    History H = JsonToHistory(historyJson);
                    if (H != null) HistoryList.Add(H);
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);
            }

            return HistoryList;
        }
        #endregion

        /// <summary>
        /// Performs a Get ContactHistory Queries Input asynchronously
        /// </summary>
        /// <param name="contactId">The Company ID as a string that the history records have a foreign key for (usually a contact)</param>
        /// <param name="filter">Additional filter</param>
        /// <param name="pageSize">Incrementing pages of results until no results</param>
        /// <returns>A list of Histories or null (not supplied)</returns>
        public async Task<List<History>> GetContactHistoriesAsync(string contactId, string filter, int pageSize = 50)
        {
            List<History> FullHistoryList = new List<History>();

            //query build based on user inputs
            string QueryBuilder = "";
            int PageNo = 1;
            bool EndFound = false;

            // filter is only applied together with a contactId. When contactId is blank, filter is
            // dropped and no Company clause is sent.
            if (!string.IsNullOrWhiteSpace(contactId))
            {
                if (string.IsNullOrWhiteSpace(filter))
                {
                    QueryBuilder += "(Company eq " + contactId + ")";
                }
                else
                {
                    QueryBuilder += "(Company eq " + contactId + " and " + filter + ")";
                }
            }

            while (!EndFound)
            {
                // The paging works as in GetContactsAsync: size is fixed at 50, pages are counted
                // from 1, and paging stops at the first empty or failed page. A blank contactId
                // sends an empty filter value.
                var PageData = await GetHistoriesListAsync("&filter=" + QueryBuilder + "&page=" + PageNo.ToString() + "&size=50");
                if (PageData.Count > 0)
                {
                    FullHistoryList.AddRange(PageData);
                    PageNo += 1;
                }
                else
                {
                    EndFound = true;
                }
            }

            return FullHistoryList;
        }

        public async Task<List<History>> GetContactDocumentSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage, int retryCount = 0)
        {
            List<History> FullHistoryList = new List<History>();

            //query build based on user inputs

            int PageNo = 1;
            bool EndFound = false;

            string QueryBuilder = "";

            // Blank contactId, filter or select are skipped. One request is made to the history
            // endpoint for the requested page.
            if (!string.IsNullOrWhiteSpace(contactId))
            {
                if (string.IsNullOrWhiteSpace(filter))
                {
                    QueryBuilder += "(Company eq " + contactId + ")";
                }
                else
                {
                    QueryBuilder += "(Company eq " + contactId + " and " + filter + ")";
                }
            }
            if (!string.IsNullOrWhiteSpace(select))
            {
                QueryBuilder += "&$select=" + select;
            }
            string orderByString = string.IsNullOrWhiteSpace(orderBy) ? "" : $"&orderby={orderBy}";
            string query = $"&filter={QueryBuilder}{orderByString}&page={requestPage.ToString()}&size={pageSize.ToString()}";
            var PageData = await GetHistoriesListAsync(query);
            if (PageData.Count > 0)
            {
                FullHistoryList.AddRange(PageData);
                PageNo += 1;
            }
            else
            {
                EndFound = true;
                if (retryCount > 1)
                {
                    EndFound = false;
                    retryCount -= 1;
                }
            }


            return FullHistoryList;
        }

        #endregion

        #region WebApi History Type Methods

        public async Task<List<HistoryType>> GetHistoryTypesAsync()
        {
            List<HistoryType> HistoryTypeList = new List<HistoryType>();

            // The always-true filter "1 eq 1" requests every history type. No page or size
            // parameters are sent, so a single response is all that is read.
            var Response = await HttpClientManager.Instance.HttpClient.GetAsync(BaseUrl + HistoryTypeEndPoint + "?$filter=" + WebUtility.UrlEncode("1 eq 1"));
            var ResponseContent = await Response.Content.ReadAsStringAsync();
            dynamic ResponseJson;
            try
            {
                ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                foreach (var HS in ResponseJson.value)
                {
                    HistoryType H = HistoryType.FromJSON(this, HS);
                    if (H != null)
                    {
                        HistoryTypeList.Add(H);
                    }
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);

            }
            return HistoryTypeList;
        }

        /// <summary>
        /// Performs a Get ContactHistories Queries Input asynchronously
        /// </summary>
        /// <param name="historyId">The History ID to find as a string</param>
        /// <returns>A list of History or null (not supplied)</returns>
        public async Task<History> GetHistoryAsync(Guid historyId)
        {
            string QueryBuilder = "";

            if (historyId != Guid.Empty)
            {
                QueryBuilder += "(ID eq " + historyId.ToString() + ")";
            }
            var PageData = await GetHistoriesListAsync("&filter=" + QueryBuilder);

            return PageData.Count > 0 ? PageData[0] : null;
        }

        #endregion

        #region WebApi History Methods

        #region WebApi History Helpers

        /// <summary>
        /// searchAccOrID must not be null, because Replace runs before the try block. The input is
        /// returned unchanged when nothing matches, when the status is not a success, or when an
        /// exception occurs. The request blocks on .Result.
        /// </summary>
        private string GetSearchAcc(string searchAccOrID)
        {
            // Single quotes are doubled so the value stays inside the OData string literal, and
            // the result is then URL-escaped. For example, O'Brien becomes O''Brien before
            // escaping.
            string SearchAccReplacement = Uri.EscapeDataString(searchAccOrID.Replace("'", "''"));

            // The newest edit is listed first, so when several contacts share the SearchAcc, the
            // most recently edited one supplies the value.
            string sqlquery = $@"$filter=SearchAcc eq '{SearchAccReplacement}'&$select=SearchAcc&$orderby=EditDate desc";

            string RequestURI = $"{BaseUrl}{ContactEndPoint}?{sqlquery}";

            try
            {
                var Result = HttpClientManager.Instance.HttpClient.GetAsync(RequestURI).Result;


                Newtonsoft.Json.Linq.JObject Results = Newtonsoft.Json.Linq.JObject.Parse(Result.Content.ReadAsStringAsync().Result);
                if (Result.IsSuccessStatusCode)
                {
                    if (Results.Count > 0)
                    {
                        Newtonsoft.Json.Linq.JArray valueArray = (Newtonsoft.Json.Linq.JArray)Results["value"];

                        if (valueArray.Count > 0)
                        {
                            searchAccOrID = valueArray[0]["SearchAcc"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($@"Exception Caught {ex.ToString()}");
                Debug.Print(ex.Message);
            }
            return searchAccOrID;
        }

        #endregion

        #endregion
        #region WebApi UpdateHistory Methods

        /// <summary>
        /// Performs an Update History Web Api request asynchronously
        /// </summary>
        /// <param name="editedHistory">The Edited History to create, with a HistoryID otherwise an exception will occur</param>
        /// <returns>The new History as stored in the Web Api database if it exists where the ID will be updated</returns>
        public async Task<History> UpdateHistoryAsync(History editedHistory)
        {
            int RetryCount = 0;
            string RequestJson = editedHistory.ToJSON().ToString();
            var Content = new StringContent(RequestJson, Encoding.UTF8, "application/json");

            HttpClientManager.Instance.HttpClient.DefaultRequestHeaders.Accept.Clear();
            HttpClientManager.Instance.HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));



            var Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + HistoryEndPoint + "/" + editedHistory.ID, Content);

            var ResponseContent = await Response.Content.ReadAsStringAsync();
            dynamic ResponseJson;
            History updatedHistory = null;
            try
            {
                ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                if (Response.StatusCode == HttpStatusCode.OK)
                {
                    updatedHistory = JsonToHistory(ResponseJson);
                    editedHistory.ID = updatedHistory.ID;
                }
                else
                {
                    updatedHistory = null;
                }
            }
            catch (Exception Ex)
            {
                Debug.Print(Ex.Message);
            }
            if (Response.StatusCode != HttpStatusCode.OK && Response.StatusCode != HttpStatusCode.Unauthorized)  //try again without associated records
            {
                // After a failure other than 401, the second PUT without associated companies is
                // made only when AssociatedCompany is non-null and non-empty. Otherwise the first
                // result stands.
                if (!(editedHistory.AssociatedCompany is null))
                {
                    if (editedHistory.AssociatedCompany.Count > 0)
                    {

                        editedHistory.AssociatedCompany.Clear();
                        RequestJson = editedHistory.ToJSON().ToString();
                        Content = new StringContent(RequestJson, Encoding.UTF8, "application/json");
                        Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + HistoryEndPoint + "/" + editedHistory.ID, Content);

                        ResponseContent = await Response.Content.ReadAsStringAsync();
                        try
                        {
                            ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                            if (Response.StatusCode == HttpStatusCode.OK)
                            {
                                updatedHistory = JsonToHistory(ResponseJson);
                                editedHistory.ID = updatedHistory.ID;
                            }
                            else
                            {
                                updatedHistory = null;
                            }
                        }
                        catch (Exception Ex)
                        {
                            Debug.Print(Ex.Message);
                        }
                    }
                }
                RetryCount = 3;
            }
            else if (Response.StatusCode == HttpStatusCode.Unauthorized && (RetryCount == 0))
            { //not authorised, try to authorise
                await AuthoriseAsync(true);
                Content = new StringContent(RequestJson, Encoding.UTF8, "application/json");
                Response = await HttpClientManager.Instance.HttpClient.PutAsync(BaseUrl + HistoryEndPoint + "/" + editedHistory.ID, Content);

                ResponseContent = await Response.Content.ReadAsStringAsync();
                try
                {
                    ResponseJson = Newtonsoft.Json.Linq.JObject.Parse(ResponseContent);
                    if (Response.StatusCode == HttpStatusCode.OK)
                    {
                        updatedHistory = JsonToHistory(ResponseJson);
                        editedHistory.ID = updatedHistory.ID;
                    }
                    else
                    {
                        updatedHistory = null;
                    }
                }
                catch (Exception Ex)
                {
                    Debug.Print(Ex.Message);
                }
                RetryCount = 2;
            }
            return updatedHistory;
        }
        #endregion
    }
}
