/*
 * Fetches a group's associated contacts from a REST service and deserializes them into lists of
 * Contact. Each overload first awaits AuthoriseAsync so that BearerToken is set. It then builds a
 * URI from the group id, optional $filter and $select options, and paging options. The first
 * overload loops through fixed pages of 50 and accumulates them until a page comes back null or
 * empty. The second makes a single request with a page size and start index supplied by the
 * caller. Both send a JSON Accept header, an seSessionToken header holding ActDatabaseName and a
 * bearer token, and throw with the response body on any non-success status.
 */
using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class ActWebApi
    {
        // get all the group contacts, fetched in batches
        public async Task<List<Contact>> GetGroupContactsAsync(string groupId, string filter = null, string select = null)
        {
            // first ensure that we are authenticated and have an access token set
            await AuthoriseAsync(false);

            // make the HttpClient request
            using (HttpClient http = new HttpClient())
            {
                // use batching to get all the contacts
                const int pageSizeLimit = 50;
                // startIdx is the $skip offset, so successive requests skip 0, 50, 100 and so on.
                int startIdx = 0;
                var retValue = new List<Contact>();
                // This is declared outside the loop because the while condition tests the last
                // page received; a full final page therefore costs one extra request that returns
                // empty.
                List<Contact> contacts = null;

                do
                {
                    // The URI is rebuilt on every pass because the $skip value changes.
                    var uri = BaseEndPoint + GroupEndPoint + @"/" + groupId + AssociatedContactsEndPoint;

                    string selection = "";
                    if (!string.IsNullOrWhiteSpace(filter))
                        selection += "$filter=" + filter + "&";

                    if (!string.IsNullOrWhiteSpace(select))
                        selection += "$select=" + select + "&";

                    // add in pagination
                    selection += "$top=" + pageSizeLimit + "&" + "$skip=" + startIdx;

                    // TrimEnd removes a trailing '&'; for example, filter "x" at offset 50 gives
                    // "?$filter=x&$top=50&$skip=50".
                    uri += "?" + selection.TrimEnd('&');

                    http.DefaultRequestHeaders.Accept.Clear();
                    http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    // The client is reused across pages, and Add appends a value, so the header is
                    // removed first to keep a single value.
                    http.DefaultRequestHeaders.Remove("seSessionToken");
                    http.DefaultRequestHeaders.Add("seSessionToken", ActDatabaseName);

                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);

                    // rest api call to get a batch of the group's contacts
                    HttpResponseMessage response = await http.GetAsync(uri);

                    // The body is read before the status check so that the exception message can
                    // include it.
                    string result = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception(string.Format(@"Error Http returned {0}, message {1}", response.StatusCode, result));

                    contacts = JsonConvert.DeserializeObject<List<Contact>>(result);

                    if (contacts != null && contacts.Count > 0)
                        retValue.AddRange(contacts);

                    // The offset also advances after the empty last page, but the loop ends there
                    // anyway.
                    startIdx += pageSizeLimit;

                    response = null;
                } while (contacts != null && contacts.Count > 0);

                return retValue;
            }
        }

        // get a collection of group contacts
        public async Task<List<Contact>> GetGroupContactsAsync(string groupId, int pageSize, int startIndex, string filter, string select)
        {
            // first ensure that we are authenticated and have an access token set
            await AuthoriseAsync(false);

            // make the HttpClient request
            using (HttpClient http = new HttpClient())
            {
                List<Contact> contactsList = null;

                var uri = BaseEndPoint + GroupEndPoint + @"/" + groupId + AssociatedContactsEndPoint;

                // The PaginationAndSelection format receives pageSize as {0} and startIndex as
                // {1}.
                var paging = string.Format(PaginationAndSelection, pageSize, startIndex);
                string selection = "";
                if (!string.IsNullOrWhiteSpace(filter))
                    selection += @"$filter=" + filter + "&";

                if (!string.IsNullOrWhiteSpace(select))
                    selection += @"$select=" + select + "&";

                selection += paging;

                uri += "?" + selection.TrimEnd('&');

                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // Each call creates a new client, so no Remove is needed before this Add.
                http.DefaultRequestHeaders.Add("seSessionToken", ActDatabaseName);

                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);

                HttpResponseMessage response = await http.GetAsync(uri);

                string result = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception(string.Format(@"Error Http returned {0}, message {1}", response.StatusCode, result));

                contactsList = JsonConvert.DeserializeObject<List<Contact>>(result);

                // An empty or null page is returned as null here, whereas the batching overload
                // returns an empty list, so callers must check for null.
                if (contactsList == null || contactsList.Count <= 0)
                    return null;

                return contactsList;
            }
        }
    }
}
