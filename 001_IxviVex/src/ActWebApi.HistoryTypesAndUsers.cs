/*
 * Fetches history types, the caller's own contact record and a user by logon name from a web API
 * over HTTP. Each method creates its own HttpClient and sets three headers: a bearer token taken
 * from BearerToken, a JSON Accept header, and an x-act-parameters header carrying ActDatabaseName.
 * It then sends one GET to BaseEndPoint joined with a specific endpoint path and deserializes the
 * body with Newtonsoft.Json. Three of the four methods await AuthoriseAsync(false) before
 * BearerToken is read. The methods differ on a failed response: two deserialize whatever body
 * returns, one throws and one returns null.
 */
using IxviVex.WebApi;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Returns a single HistoryType matched by name through a $filter query; the body is
        /// deserialized whatever the status code.
        /// </summary>
        public async Task<WebApi.HistoryType> GetHistoryTypeAsync(string historyTypeName)
        {
            // Awaited before the Authorization header is built, so BearerToken is read only after
            // this call completes.
            await AuthoriseAsync(false);
            
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                // For historyTypeName "Call" the appended query is ?$filter=name eq 'Call'; the
                // name is inserted as given between single quotes.
                string endPoint = BaseEndPoint + HistoryTypeEndPoint + "?$filter=name eq '" + historyTypeName + "'";

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("x-act-parameters", ActDatabaseName);

                HttpResponseMessage response = await client.GetAsync(endPoint);

                string jsonString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<WebApi.HistoryType>(jsonString);
            }
        }

        /// <summary>
        /// Returns every history type from the unfiltered endpoint, deserialized as a list.
        /// </summary>
        public async Task<List<WebApi.HistoryType>> GetHistoryTypeListAsync()
        {
            await AuthoriseAsync(false);

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("x-act-parameters", ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                string endPoint = BaseEndPoint + HistoryTypeEndPoint;

                HttpResponseMessage response = await client.GetAsync(endPoint);

                string jsonString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<WebApi.HistoryType>>(jsonString);
            }
        }

        /// <summary>
        /// Does not call AuthoriseAsync, so BearerToken must already hold a usable token when this
        /// runs.
        /// </summary>
        public async Task<WebApi.Contact> GetMyUserRecordAsync()
        {
            using (HttpClient client = new HttpClient())
            {
                string endPoint = BaseEndPoint + MyRecordEndPoint;

                client.DefaultRequestHeaders.Accept.Clear();

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                client.DefaultRequestHeaders.Add("x-act-parameters", ActDatabaseName);

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                // Logs the endpoint URL before the request is sent.
                Logging.WriteLine(endPoint, null, true, false, false, null);

                HttpResponseMessage response = await client.GetAsync(endPoint);

                // A non-success status throws a plain Exception with no message, so callers get no
                // status or body detail.
                if (response.IsSuccessStatusCode)
                {
                    string jsonString = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<WebApi.Contact>(jsonString);
                }
                else
                    throw new Exception();
            }
        }

        /// <summary>
        /// Looks up one user by logon name and returns null either on a non-success status or when
        /// any exception is thrown.
        /// </summary>
        public async Task<WebApi.User> GetUserByLogonNameAsync
            (string userLogonName)
        {
            try
            {
                await AuthoriseAsync(false);

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("x-act-parameters", ActDatabaseName);

                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", BearerToken);

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // For logon name "admin" the appended query is ?$filter=logonname eq 'admin'.
                    string endPoint = BaseEndPoint + UserEndPoint + $"?$filter=logonname eq '{userLogonName}'";

                    // The response is disposed here, unlike in the other methods of this class.
                    using (HttpResponseMessage response = await client.GetAsync(endPoint))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string jsonString = await response.Content.ReadAsStringAsync();

                            return JsonConvert.DeserializeObject<WebApi.User>(jsonString);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here with this fixed message, whether it came from
                // AuthoriseAsync, the request or deserialization.
                String message = $"Zero records found using '{userLogonName}' as a filter on the act web-api users table !";

                Logging.WriteLine(message);

                return (null);
            }

            // Reached only when the response status is not successful.
            return (null);
        }
    }
}
