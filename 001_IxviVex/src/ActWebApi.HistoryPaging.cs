using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WebApi = IxviVex.WebApi;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Get History
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="pageSize"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<List<History>> GetHistoryAsync(string contactId, int pageSize, string filter)
        {
            var histories = new List<History>();

            using (var client = new HttpClient())
            {
                var skip = 0;
                var hasError = false;
                var errorCount = 0;

                List<History> paged = null;
                do
                {
                    // Reset on every pass so that a page fetched after a re-login ends the loop
                    // normally instead of repeating because of an earlier 401.
                    hasError = false;

                    string url;
                    if (string.IsNullOrWhiteSpace(contactId))
                        url = BaseEndPoint + HistoryEndPoint;
                    else
                        url = BaseEndPoint + ContactEndPoint + contactId + "/histories";

                    // $skip counts records, not pages, so skip advances by pageSize each time;
                    // with pageSize 50 the offsets run 0, 50, 100 until an empty page comes back.
                    var paging = $"$top={pageSize}&$skip={skip}";

                    // The filter is placed before the paging terms and joined to them with '&', so
                    // it must be a bare query fragment without a leading '?'.
                    if (string.IsNullOrWhiteSpace(filter))
                        url += "?" + paging;
                    else
                        url += "?" + filter + "&" + paging;

                    // The client is reused across pages, so Accept is cleared and the database
                    // header removed first to keep each holding a single value.
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Remove("ActDatabaseName");
                    client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    var response = await client.GetAsync(url);
                    var result = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            // A 404 yields null rather than an empty list, and any records
                            // gathered from earlier pages are dropped, so callers must check for
                            // null.
                            histories = null;
                            break;
                        }

                        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                            throw new Exception($"{response.StatusCode} : {result}");

                        // A 401 is retried only once; a second refusal in the same call throws.
                        if (errorCount != 0)
                        {
                            // 401 only one time can retry
                            throw new Exception(string.Format("API Error. Url:{0}, Response:{1}", response.StatusCode, result));
                        }

                        errorCount += 1;
                        // Force a fresh sign-in, then loop again without moving the offset so the
                        // same page is requested with the new token.
                        await AuthoriseAsync(true);
                        hasError = true;
                    }
                    else
                    {
                        // A body that deserializes to null or an empty list ends the loop, because
                        // the while condition needs a non-empty page.
                        paged = JsonConvert.DeserializeObject<List<WebApi.History>>(result);

                        if (paged != null && paged.Count > 0)
                            histories.AddRange(paged);

                        skip = skip + pageSize;
                    }
                } while ((paged != null && paged.Count > 0) || hasError);
            }

            return histories;
        }

        /// <summary>
        /// Get History with retry
        /// </summary>
        /// <param name="requestPage"></param>
        /// <param name="pageSize"></param>
        /// <param name="contactId"></param>
        /// <param name="filter"></param>
        /// <param name="select"></param>
        /// <param name="orderBy"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        public async Task<List<History>> GetHistoryAsync(int requestPage, int pageSize, string contactId, string filter, string select, string orderBy, int? retryCount)
        {
            var histories = new List<History>();

            using (var client = new HttpClient())
            {
                // Paging starts at the caller's offset rather than zero.
                var skip = requestPage;
                var hasError = false;
                var errorRetries = 0;

                List<History> paged = null;
                do
                {
                    // Reset on every pass, as above, so a page fetched after a re-login ends the
                    // loop normally.
                    hasError = false;

                    string url;
                    if (string.IsNullOrWhiteSpace(contactId))
                        url = BaseEndPoint + HistoryEndPoint;
                    else
                        url = BaseEndPoint + ContactEndPoint + contactId + "/histories";

                    // Sign in before every request so each page goes out with the current
                    // BearerToken.
                    await AuthoriseAsync();

                    // As above, the filter is a bare query fragment placed before the paging terms;
                    // $skip moves on by pageSize from the caller's offset.
                    url += "?" + (string.IsNullOrWhiteSpace(filter) ? "" : filter + "&") + $"$top={pageSize}&$skip={skip}";

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Remove("ActDatabaseName");
                    client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    var response = await client.GetAsync(url);

                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        histories = null;
                        break;
                    }

                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        hasError = true;
                        errorRetries += 1;

                        // A null retryCount allows one retry; after retryCount fresh sign-ins the
                        // next 401 throws.
                        if (errorRetries > (retryCount ?? 1))
                        {
                            // 401 only one time can retry
                            throw new Exception($"API Error. Url:{url}, Response:{await response.Content.ReadAsStringAsync()}");
                        }

                        // Sign in afresh and request the same page again.
                        await AuthoriseAsync(true);
                        continue;
                    }

                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"{response.StatusCode} : {await response.Content.ReadAsStringAsync()}");

                    var result = await response.Content.ReadAsStringAsync();
                    paged = JsonConvert.DeserializeObject<List<WebApi.History>>(result);

                    if (paged != null && paged.Count > 0)
                        histories.AddRange(paged);

                    skip += pageSize;
                } while ((paged != null && paged.Count > 0) || hasError);
            }

            return histories;
        }
    }
}
