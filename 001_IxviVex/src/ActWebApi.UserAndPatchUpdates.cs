using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using IxviVex.WebApi;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>
    /// This class uses a standard set of http requests to perform common Act actions over the WebApi class.
    /// </summary>
    public partial class ActWebApi
    {
        /// <summary>
        /// Search the database for a user record, using the user's logonName, and return details of the first
        /// record that matches.
        /// </summary>
        /// <param name="userLogonName">The logon name of the user.</param>
        /// <returns>The first matching user, or null if not found.</returns>
        public async Task<User> GetUser(string userLogonName)
        {
            string endPoint = BaseEndPoint + UserEndPoint;

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The database name is sent in the ACT-Client header to select which database the
                // request targets.
                httpClient.DefaultRequestHeaders.Add("ACT-Client", ActDatabaseName);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                var response = await httpClient.GetAsync(endPoint);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var users = JsonConvert.DeserializeObject<List<User>>(content);

                    // Exact, case-sensitive match on logon name wins; only when none matches is
                    // the e-mail compared, ignoring case under the current culture. A record with
                    // a null logonName or email makes the lambda throw.
                    var user = users.FirstOrDefault(u => u.logonName.Equals(userLogonName)); // try first at logonName
                    if (user == null) // try if there is an email that matches a logonName
                        user = users.FirstOrDefault(u => u.email.Equals(userLogonName, StringComparison.CurrentCultureIgnoreCase)); // try if there is an email that matches a logonName

                    return user;
                }
                else
                {
                    // Any non-success status, including Unauthorized, throws without a message; no
                    // re-authorisation is tried here.
                    throw new Exception();
                }
            }
        }

        /// <summary>
        /// This function updates a Record in the database. A Record can be any of the following record types:
        /// Companies, Contacts, Groups, Opportunities, NotesLogs, Tasks, Users, UserGroups.
        /// RecordChanges is a JSON class of the record (with some properties excluded, e.g. not all properties can be updated, 
        /// or all properties need to be filled out) to update the record with.
        /// If the update was successful then this function will return true, otherwise it will throw with the error.
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="recordId"></param>
        /// <param name="recordChanges"></param>
        /// <param name="datesUTC"></param>
        /// <returns>true if successful</returns>
        public async Task<bool> UpdateRecord(string recordType, string recordId, object recordChanges, bool datesUTC, int? retryCount = 1)
        {
            Logging.WriteLogLine("Update Record: " + recordType + ":" + recordId);

            await AuthoriseAsync();

            HttpResponseMessage response = await RestAPI.PatchHttpResponseWithBearerToken(BaseEndPoint + UpdateEndPoint(recordType, recordId), BearerToken, JsonConvert.SerializeObject(recordChanges, new JsonSerializerSettings { DateFormatString = "yyyy-MM-ddTHH:mm:ss" + (datesUTC ? "Z" : "") }));

            if (response == null) return false;
            // A null response is reported as failure rather than thrown.
            if (response.IsSuccessStatusCode) return true; // all good, no response content to deserial

            if(response.StatusCode == HttpStatusCode.Unauthorized && retryCount > 0)
            {
                await AuthoriseAsync(true);
                // The retry passes one retry fewer, so with the default of 1 a second Unauthorized
                // response is not retried. The token from the re-authorisation is not passed on;
                // the nested call authorises itself.
                if (await UpdateRecord(recordType, recordId, recordChanges, datesUTC, retryCount - 1))  // recursion
                    return true;  // all good
            }

            // Reached for any failure other than Unauthorized, for Unauthorized once no retry is
            // left, and also when the retried update returns false, in which case the original
            // 401 response body is read.
            var content = await response.Content.ReadAsStringAsync();
            var errResponse = JsonConvert.DeserializeObject<ErrorResponse>(content);

            if (errResponse != null)
            {
                if (errResponse.message == "Validation Failed")
                {
                    if (errResponse.modelState != null)
                        if (errResponse.modelState.relationships.Length > 0)
                        {
                            var relations = errResponse.modelState.relationships;
                            for(var i = 0; i < relations.Length; i++)
                            {
                                if (relations[i] == "CAN_NOT_CHANGE")
                                {
                                    // Replaces the raw response text with a message naming the
                                    // first public property of the change object, found by
                                    // reflection; the order of GetProperties is not guaranteed.
                                    content = "Can not change the type of an database field - Field to change is " + recordChanges.GetType().GetProperties().FirstOrDefault();
                                    break;
                                }
                            }
                        }
                }
            }
            else content = "Error detected.";

            // Without a CAN_NOT_CHANGE relation the raw response body becomes the exception
            // message.
            throw new Exception(content);
        }

        /// <summary>
        /// Updates a history record in the database with the given changes.
        /// </summary>
        /// <param name="historyChanges"></param>
        /// <param name="datesUTC"></param>
        /// <returns>true if successful</returns>
        public async Task<bool> PatchHistoryAsync(History historyChanges, bool datesUTC = true, int? retryCount = 1)
        {
            await AuthoriseAsync(false);

            Logging.WriteLine("BaseUrl: " + BaseUrl, null, true, false, false, null);
            Logging.WriteLine("BaseEndPoint: " + BaseEndPoint, null, true, false, false, null);
            Logging.WriteLine("HistoryEndPoint: " + HistoryEndPoint, null, true, false, false, null);

            // The record id follows "(.Save())" directly, e.g. id 42 gives ".../(.Save())42".
            var patchUrl = BaseEndPoint + HistoryEndPoint + "(.Save())" + historyChanges.id;
            var jsonHistoryChanges = JsonConvert.SerializeObject(historyChanges, Formatting.Indented,
                                        new JsonSerializerSettings
                                        {
                                            NullValueHandling = NullValueHandling.Ignore,
                                            DateFormatHandling = DateFormatHandling.IsoDateFormat,
                                            DateFormatString = "yyyy-MM-ddTHH:mm:ss" + (datesUTC? "Z" : "") // add Z here which means all dates are in UTC
                                        });
            // Uses the BearerToken property, which AuthoriseAsync is expected to have refreshed,
            // rather than a returned token.
            var response = await RestAPI.PatchHttpResponseWithBearerToken(patchUrl, BearerToken, jsonHistoryChanges, "application/json", null, null);

            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode) return true; // all good

            if(response.StatusCode == HttpStatusCode.Unauthorized && retryCount > 0)
            {
                await AuthoriseAsync(true);
                // The retry passes one retry fewer, so with the default of 1 a second
                // Unauthorized response is not retried and throws below.
                return await PatchHistoryAsync(historyChanges, datesUTC, retryCount - 1);  // recursion
            }

            var errResponse = JsonConvert.DeserializeObject<ErrorResponse>(content);
            var message = "";

            if (errResponse != null && errResponse.message == "Validation Failed")
            {
                if (errResponse.modelState != null && errResponse.modelState.relationships != null && errResponse.modelState.relationships.Length > 0)
                {
                    var relations = errResponse.modelState.relationships;
                    for (var i = 0; i < relations.Length; i++)
                    {
                        if (relations[i] == "CAN_NOT_CHANGE")
                            message = "Can not change the type of an database field";
                    }
                }
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
                message = "Error detected.";

            throw new Exception(message);
        }
    }
}
