using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviVex
{
    public partial class ActWebApi
    {
        private const string NewContactEndPoint = "eto/Company";
        private const string MetaDataEndPoint = "/api/metadata";
        private const string ContactFileEndPoint = "/eto/ContactFile";
        private const string HeaderDatabase = "Act-Database-Name";
        private const string AuthorizationHeaderBearer = "Bearer";
        /// <summary>
        /// {0} is the page size and {1} the number of records to skip.
        /// </summary>
        private const string PaginationAndSelection = "$top={0}&$skip={1}";

        private string UserId => ActUsername;

        public void Authorise() => AuthoriseAsync().GetAwaiter().GetResult();

        private static string UpdateEndPoint(string recordType, string recordId) => "/eto/" + recordType + "/" + recordId;

        /// <summary>
        /// A client whose BaseAddress is the endpoint (relative to the database, or a full URL
        /// taken from a link), sending JSON and the bearer token. method names the verb the
        /// caller sends.
        /// </summary>
        private HttpClient GetHttpClient(string method, string endpoint)
        {
            HttpClient client = new HttpClient { BaseAddress = new Uri(Uri.IsWellFormedUriString(endpoint, UriKind.Absolute) ? endpoint : BaseEndPoint + "/" + endpoint) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthorizationHeaderBearer, BearerToken);
            return client;
        }

        private async Task<string> SendAsync(string method, string endpoint, string json = null)
        {
            using (HttpClient client = GetHttpClient(method, endpoint))
            using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), client.BaseAddress))
            {
                if (json != null) request.Content = new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType);
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new Exception(string.Format(TextStrings.genericError, response.StatusCode, body));
                    return body;
                }
            }
        }

        /// <summary>
        /// A list endpoint: the records are the "items" of the response.
        /// </summary>
        private async Task<List<T>> Get<T>(string endpoint) => JObject.Parse(await SendAsync("GET", endpoint))["items"].ToObject<List<T>>();

        private async Task<T> GetAsync<T>(string endpoint) => JsonConvert.DeserializeObject<T>(await SendAsync("GET", endpoint));

        /// <summary>
        /// Creates the record at the endpoint named after its type (e.g. "attachments").
        /// </summary>
        private async Task<T> Post<T>(T record) => JsonConvert.DeserializeObject<T>(await SendAsync("POST", typeof(T).Name.ToLower() + "s", JsonConvert.SerializeObject(record)));

        private async Task<T> PutJsonAsync<T>(string endpoint, string json, Type type) => (T)JsonConvert.DeserializeObject(await SendAsync("PUT", endpoint, json), type);

        private Task<WebApi.Attendee> GetAttendeeAsync(string attendeeId) => GetAsync<WebApi.Attendee>("attendees/" + attendeeId);
    }
}
