using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace IxviVex
{
	public partial class ActWebApi
    {

        #region Activities 

        /// <summary>
        /// Gets a single page of activities for a contact, or of tasks when no contact is given
        /// </summary>
        /// <returns>List<Activity></returns>
        public async Task<List<Activity>> GetContactActivitiesSinglePageAsync( 
            // the contactid
            string contactId, 
            // a parameter string that contains the filters
            string filter,
            // a parameter string that contains the sort order fields
            string orderBy,
            // a parameter string that contains the fields to be returned when selecting a single row of data
            string select,
            // a variable for the size of the result returned, the number of rows
            int pageSize,
            // a variable for the number of the page that needs to be returned
            int requestPage,
            // in extreme cases that we have a failure here we need a sensible retryControl
            int retryCount = 0
            )
        {

            await AuthoriseAsync();

            using (HttpClient httpClient = new HttpClient())
            {
                // The number of rows to skip, not a page number: requestPage 3 with pageSize 50
                // gives skip=150, so requestPage counts from zero.
                int skipCount = requestPage * pageSize;
                var accumulator = new List<Activity>();

                // Without a contact the tasks endpoint is used. Both forms end in "db=" with no
                // value, so the parameters appended below follow an empty db value.
                string requestUri = string.IsNullOrWhiteSpace(contactId)
                    ? this.BaseEndPoint + this.TasksEndPoint + "?db="
                    : this.BaseEndPoint + this.ContactEndPoint + "?contactid=" + contactId + "&db=";

                string paging = string.Format("&take={0}&skip={1}", pageSize, skipCount);

                // The paging parameters are always added, whether or not a filter is present; only
                // the filter segment is optional.
                if (!string.IsNullOrWhiteSpace(filter))
                    requestUri = requestUri + "&filter=" + Uri.EscapeDataString(filter) + paging;
                else
                    requestUri = requestUri + paging
                        ;

                if (!string.IsNullOrWhiteSpace(select))
                    requestUri = requestUri + "&select=" + select;

                if (!string.IsNullOrWhiteSpace(orderBy))
                    requestUri = requestUri + "&orderby=" + Uri.EscapeDataString(orderBy);

                // Only a trailing '?' is removed; a URI that already ends in paging parameters is
                // left unchanged.
                requestUri = requestUri.TrimEnd(new char[] { '?' });

                httpClient
                    .DefaultRequestHeaders
                    .Accept
                    .Clear();

                httpClient
                    .DefaultRequestHeaders
                    .Accept
                    .Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The activities and tasks requests carry the database name as a header, which the
                // attachment and contact requests do not send.
                httpClient.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", BearerToken);

                HttpResponseMessage response = await httpClient.GetAsync(requestUri);
                // The body is read before the status is checked, so it can be included in the
                // exception message on failure.
                string responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var resultsPage = JsonConvert.DeserializeObject<List<Newtonsoft.Json.Linq.JObject>>(responseJson);
                    // A null result or an empty page both yield an empty list, so callers can stop
                    // paging when the count is zero.
                    if (resultsPage != null && resultsPage.Count > 0)
                    {
                        // Activities flagged IsHistorical are read a second time, as History
                        foreach (var item in resultsPage)
                        {
                            Activity activity = item.ToObject<Activity>();
                            accumulator.Add(activity.IsHistorical ? JsonToHistory(item) : activity);
                        }
                    }
                    return accumulator;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Up to five re-authorise-and-retry rounds follow the first attempt; the
                        // sixth 401 in a row throws instead of recursing again.
                        if (retryCount < 5)
                        {
                            retryCount = retryCount + 1;
                            // The wait grows with each attempt: 1 s, 2 s, 3 s, 4 s, then 5 s,
                            // about 15 s in total before the final failure.
                            await Task.Delay(1000 * retryCount);
                            // 401 returned: reauthenticate session
                            await this.AuthoriseAsync(forceNew: true);
                            return await this.GetContactActivitiesSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, retryCount);
                        }
                        else
                        {
                            throw new Exception(string.Format("HTTP error '{0}' received when requesting contacts", response.StatusCode));
                        }
                    }
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 returns null rather than an empty list, so callers must test for
                        // null separately from an empty page.
                        return null;
                    }
                    throw new Exception(string.Format("HTTP error '{0}' received when requesting contacts. Error code {1}.", response.StatusCode, responseJson));
                }
            }
        }

        /// <summary>
        /// Gets a contact from the contacts endpoint
        /// </summary>
        /// <returns>Task<Contact></returns>
        public async Task<Contact> GetContacts(
            // the contactid
            Guid contactId, 
            // a parameter string that contains the filters
            string filter, 
            // a parameter string that contains the sort order fields
            string orderBy, 
            // a parameter string that contains the fields to be returned when selecting a single row of data
            string select, 
            // a variable for the size of the result returned, the number of rows
            int pageSize,
            // a variable for the number of the page that needs to be returned
            int requestPage)
        {
            await AuthoriseAsync();

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                    // The contact, paging, filter, select and ordering parameters are added as for
                    // the activities above, with requestPage counted from zero.
                    string requestUri = this.BaseEndPoint + this.ContactEndPoint + "?contactid=" + contactId + string.Format("&take={0}&skip={1}", pageSize, requestPage * pageSize);
                    if (!string.IsNullOrWhiteSpace(filter))
                        requestUri = requestUri + "&filter=" + Uri.EscapeDataString(filter);
                    if (!string.IsNullOrWhiteSpace(select))
                        requestUri = requestUri + "&select=" + select;
                    if (!string.IsNullOrWhiteSpace(orderBy))
                        requestUri = requestUri + "&orderby=" + Uri.EscapeDataString(orderBy);

                    HttpResponseMessage response = await httpClient.GetAsync(requestUri);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseJson = await response.Content.ReadAsStringAsync();
                        DataTable results = JsonConvert.DeserializeObject<DataTable>(responseJson);
                        // Only the first row is used; an empty result makes Rows[0] throw.
                        return new Contact(results.Rows[0]);
                    }
                    else
                    {
                        // The session is renewed here, but the request is not retried, so the
                        // caller still gets the exception and must call again.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // 401 returned: reauthenticate session
                            await this.AuthoriseAsync(forceNew: true);
                        }
                        throw new Exception(string.Format("HTTP error '{0}' received when requesting contacts for user '{1}'", response.StatusCode, this.UserId));
                    }
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }


        #endregion

    }
}
