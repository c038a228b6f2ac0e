using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;

namespace IxviVex
{
    public partial class ActWebApi
    {
        public async Task<List<WebApi.History>> GetContactHistoriesSinglePageAsync(string contactId = null, string filter = null, string orderBy = null, string select = null, int pageSize = 100, int requestPage = 0, int? retryCount = null)
        {
            await AuthoriseAsync(false);

            using (var httpClient = new HttpClient())
            {
                var skipCount = requestPage * pageSize;

                var result = new List<WebApi.History>();

                // Get data from the history entity in the Act! Web API
                var url = string.IsNullOrWhiteSpace(contactId)
                    ? this.BaseEndPoint + this.HistoryEndPoint + "?"
                    : this.BaseEndPoint + this.ContactEndPoint + "(" + contactId + ")" + "/" + this.HistoryEndPoint + "?";

                var paging = string.Format(PaginationAndSelection, pageSize, skipCount);

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    url += "$filter=" + filter + "&" + paging;
                }
                else
                {
                    url += paging;
                }

                if (!string.IsNullOrWhiteSpace(select))
                {
                    url += "&$select=" + select;
                }

                if (!string.IsNullOrWhiteSpace(orderBy))
                {
                    url += "&$orderby=" + orderBy;
                }

                url = url.TrimEnd(new char[] {'?'});

                // Add an Accept header for JSON format.
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Setup the WebApi to work in the concept of the active database
                httpClient.DefaultRequestHeaders.Add("ActiveDatabase", this.ActDatabaseName);

                // Use the delegated access token to connect to the Act! Web API.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                // Make a request and parse the response to extract the JSON.

                Logging.WriteLine(url);

                var response = await httpClient.GetAsync(url);
                var json = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    List<WebApi.History> data = JsonConvert.DeserializeObject<List<WebApi.History>>(json);

                    if (data != null && data.Count > 0)
                    {
                        result.AddRange(data);
                    }

                    return result;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    if (retryCount >= 5)
                    {
                        throw new Exception(string.Format("{0}: {1}", response.StatusCode, json));
                    }

                    if (!retryCount.HasValue)
                    {
                        retryCount = 1;
                    }
                    else
                    {
                        retryCount++; // Sometimes the flooring issue is sorted out after a retry or two, and the actual error gets masked, so add a couple of retries before raising the exception.
                    }

                    Thread.Sleep(1000 * retryCount.Value);

                    await AuthoriseAsync(true);

                    return await GetContactHistoriesSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, retryCount);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw new Exception(string.Format("{0}: {1}", response.StatusCode, json));
            }

        }

        public async Task<List<WebApi.Note>> GetContactNotesSinglePageAsync(string contactId = null, string filter = null, string orderBy = null, string select = null, int pageSize = 100, int requestPage = 0, int retryCount = 0)
        {
            using (var httpClient = new HttpClient())
            {
                var skipCount = requestPage * pageSize;

                // Get data from the note entity in the Act! Web API
                var url = this.BaseEndPoint + this.ContactEndPoint + "(" + contactId + ")" + "/" + NotesEndPoint;

                url += string.Format("?$top={0}&$skip={1}", pageSize, skipCount);

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    url += "&$filter=" + filter;
                }

                if (!string.IsNullOrWhiteSpace(select))
                {
                    url += "&$select=" + select;
                }

                if (!string.IsNullOrWhiteSpace(orderBy))
                {
                    url += "&$orderby=" + orderBy;
                }

                url = url.TrimEnd(new char[] { '?' });

                // Add an Accept header for JSON format.
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

#if Full_API
                // Setup the WebApi to work in the concept of the active database
                httpClient.DefaultRequestHeaders.Add("ActiveDatabase", this.ActDatabaseName);
#endif

                // Use the delegated access token to connect to the Act! Web API.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                // Make a request and parse the response to extract the JSON.

                var requestUri = new Uri(url);
                System.Diagnostics.Trace.WriteLine(url);
                var response = await httpClient.GetAsync(requestUri);
                var json = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    List<WebApi.Note> data = null;

                    try
                    {
                        // Pass a JSON representation of these records into another method that will deserialize it into a collection of objects and asynchronously add
                        // those objects to the collection sent into that method as a parameter.
                        data = JsonConvert.DeserializeObject<List<WebApi.Note>>(json);
                    }
                    catch (JsonReaderException e)
                    {
                        System.Diagnostics.Trace.WriteLine("JsonReaderException: " + e.Message);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("Exception: " + e.Message);
                    }

                    var result = new List<WebApi.Note>();

                    if (data != null)
                    {
                        if (data.Count > 0)
                        {
                            result.AddRange(data);
                        }
                        else
                        {
                            return result;
                        }
                    }
                    else
                    {
                        return null;
                    }

                    requestPage++;

                    result.AddRange(await GetContactNotesSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage) ?? new List<WebApi.Note>());

                    return result;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && retryCount < 5)
                {
                    await AuthoriseAsync(true);

                    return await GetContactNotesSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, retryCount + 1);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }
                else
                {
                    throw new Exception(string.Format("{0}: {1}", response.StatusCode, json));
                }
            }
        }
    }
}
