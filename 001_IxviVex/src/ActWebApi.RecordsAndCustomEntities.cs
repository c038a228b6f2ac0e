/*
 * Reads data from a REST service with bearer-token requests: contacts fetched page by page, rows
 * of a named custom entity, and picklists looked up by name or by a field's picklist id. Each
 * method builds its own HttpClient, sends a JSON Accept header, the ActDatabaseName header and
 * BearerToken, then parses the body with Json.NET. Non-success statuses become exceptions carrying
 * the status and body text. Only the contact paging retries after a 401, once per call, by calling
 * AuthoriseAsync(true). The by-name picklist lookup goes through the custom-entity query with
 * entity "Picklist".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Advances skipCount by pageSize after each successful page and concatenates every page.
        /// With pageSize 50 and skipCount 0 it requests skip 0, 50, 100 and so on, until a page
        /// comes back null or empty.
        /// </summary>
        public async Task<List<WebApi.Contact>> GetRecordsAsync(int pageSize, int skipCount, string Filter, bool requestSinglePage)
        {
            // Called with false before any request; after a 401 the loop calls it with true.
            await AuthoriseAsync(false);

            // Caps token renewal at one per call, so a second 401 throws instead of looping.
            int authCount = 0;

            List<WebApi.Contact> result = new List<WebApi.Contact>();

            bool iRefreshedAccessToken = false;

            using (HttpClient client = new HttpClient())
            {
                List<WebApi.Contact> lstCurrentPage = null;
                // A pass that renewed the token repeats the same skip, since skipCount only moves
                // on success.
                do
                {
                    iRefreshedAccessToken = false;
                    string requestUrl = $"{BaseEndPoint}{ContactEndPoint}";
                    string paging = $"$top={pageSize}&$skip={skipCount}";
                    if (!string.IsNullOrWhiteSpace(Filter))
                    {
                        // Filter is inserted as raw query text ahead of the paging parameters, so
                        // it must already be in name=value form.
                        requestUrl = $"{requestUrl}?{Filter}&{paging}";
                    }
                    else
                    {
                        requestUrl = $"{requestUrl}?{paging}";
                    }

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Headers stay on the reused client between passes, so the old value is
                    // removed before adding, which avoids a repeated header.
                    client.DefaultRequestHeaders.Remove("ActDatabaseName");
                    client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", BearerToken);

                    var responseMessage = await client.GetAsync(requestUrl);

                    string data = await responseMessage.Content.ReadAsStringAsync();
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        lstCurrentPage = JsonConvert.DeserializeObject<List<WebApi.Contact>>(data);
                        if (lstCurrentPage != null && lstCurrentPage.Count > 0)
                        {
                            result.AddRange(lstCurrentPage);
                        }
                        // A short page still advances the skip; the next request then returns
                        // empty and ends the loop.
                        skipCount += pageSize;
                    }
                    else if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // The Authorization header is rebuilt from BearerToken on the next pass.
                        if (authCount == 0)
                        {
                            authCount++;
                            await AuthoriseAsync(true);
                            iRefreshedAccessToken = true;
                        }
                        else
                        {
                            throw new Exception($"Error while calling Get REST API - StatusCode: {responseMessage.StatusCode} Message: {data}");
                        }
                    }
                    else
                    {
                        throw new Exception(String.Format("Server error (HTTP {0}: {1}).", responseMessage.StatusCode, data));
                    }

                    // Single-page mode stops after the first request, including one that only
                    // renewed the token.
                    if (requestSinglePage)
                    {
                        break;
                    }

                } while ((lstCurrentPage != null && lstCurrentPage.Count > 0) || iRefreshedAccessToken == true);
            }
            return result;
        }
        /// <summary>
        /// Makes one request, with no paging and no 401 retry. Extra filter text is joined with
        /// "and". For example, entity "Picklist" and filter "name eq 'X'" give "$filter=entityname
        /// eq 'Picklist' and name eq 'X'".
        /// </summary>
        public async Task<List<T>> GetCustomEntityRecordsAsync<T>(string entityName, string filter)
        {
            if (string.IsNullOrWhiteSpace(entityName))
            {
                // The appended entityName is null or blank at this point.
                throw new Exception("EntityName should not be null or empty while retrieving data from Custom Entity." + entityName);
            }

            using (HttpClient client = new HttpClient())
            {
                string requestUrl = $"{BaseEndPoint}{CustomTableEndPoint}?$filter=entityname eq '{entityName}'";
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    requestUrl = $"{requestUrl} and {filter}";
                }

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", BearerToken);

                var responseMessage = await client.GetAsync(requestUrl);

                string data = await responseMessage.Content.ReadAsStringAsync();
                if (responseMessage.IsSuccessStatusCode)
                {
                    // Json.NET returns null for a body of "null", so callers check for null as
                    // well as count.
                    return JsonConvert.DeserializeObject<List<T>>(data);
                }
                else
                {
                    throw new Exception(String.Format("Server error (HTTP {0}: {1}).", responseMessage.StatusCode, data));
                }
            }
        }
        /// <summary>
        /// Returns null unless the field has a picklist with a non-blank id.
        /// </summary>
        public async Task<WebApi.DropDown> GetDropDownAsync(WebApi.Field field)
        {
            if (field != null && field.picklist != null && !string.IsNullOrWhiteSpace(field.picklist.id))
            {
                return await GetDropDownAsync_ById(field.picklist.id);
            }
            return null;
        }
        public async Task<WebApi.DropDown> GetDropDownAsync(string pickListName)
        {
            string EntityName = "Picklist";
            // Single quotes are doubled for the OData literal, so O'Brien becomes 'O''Brien'. A
            // null name gives name eq ''.
            string Filter = $"name eq '{pickListName?.Replace("'", "''")}'";

            var res = await GetCustomEntityRecordsAsync<WebApi.DropDown>(EntityName, Filter);
            // Only the first match is used, and null is returned when nothing matches.
            return res != null && res.Count > 0 ? res[0] : null;
        }
    }
}
