/*
 * Extends the partial ActWebApi class with two read helpers: one fetches contacts, optionally
 * limited to those edited since a given time, and one fetches a single page of notes, either for
 * one contact or across all notes. The notes method authorises first, builds an OData-style URL
 * from the paging, filter, select and order arguments, and sends one GET with headers drawn from
 * the shared class state (database name and bearer token). It turns an Unauthorized reply into a
 * forced re-authorisation followed by a recursive retry.
 */
using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class ActWebApi
    {
        #region Contact

        /// <summary>
        /// Get a list of contact records that are in the database.
        /// Optionally an edit date filter can be supplied to allow the caller to select only
        /// Contacts modified since a certain date.
        /// </summary>
        public async Task<List<Contact>> GetContactsSinceAsync(DateTime? editedSince)
        {
            // Stays empty when editedSince is null, so no edit-date filter is built.
            string qFilter = "";

            if (editedSince != null)
            {
                // The time is formatted to the minute, so seconds are dropped, and the whole
                // filter text is then URL-escaped.
                qFilter = Uri.EscapeDataString(
                    string.Format(EditSinceFilter, ((DateTime)editedSince).ToString("yyyy-MM-ddTHH:mm")));
            }

            // Requests a page of 50 contacts starting at offset 0.
            return await GetContactsAsync(qFilter, 50, 0, false);
        }
        #endregion

        #region Notes
        public async Task<List<Note>> GetContactNoteSinglePageAsync(string contactId, string filter, string orderBy, string select,
            int pageSize, int requestPage, int retryCount = 0)
        {
            // The skip offset treats requestPage as zero-based: pageSize 50 and requestPage 2 skip
            // 100 records.
            int recordsRetrieved = requestPage * pageSize;

            List<Note> AllNotes = new List<Note>();

            List<Note> notesChunk = null;

            // Runs before the headers are built, because the Authorization header reads
            // BearerToken.
            await AuthoriseAsync();

            using (HttpClient httpClient = new HttpClient())
            {
                string requestUrl;
                if (!string.IsNullOrWhiteSpace(contactId))
                    requestUrl = BaseEndPoint + ContactEndPoint + "?contactId=" + contactId + "&$pagesize=";
                else
                    requestUrl = BaseEndPoint + NotesEndPoint + "?$pagesize=";

                // This text follows "$pagesize=" directly; a filter comes after it.
                string paging = string.Format("{0}&$skip={1}", pageSize, recordsRetrieved);

                if (!string.IsNullOrWhiteSpace(filter))
                    requestUrl += paging + "&$filter=" + Uri.EscapeDataString(filter);
                else
                    requestUrl += paging;
                if (!string.IsNullOrWhiteSpace(select))
                    requestUrl += "&$select=" + select;

                if (!string.IsNullOrWhiteSpace(orderBy))
                    requestUrl += "&$orderBy=" + Uri.EscapeDataString(orderBy);

                requestUrl = requestUrl.TrimEnd(new char[] { '?' });

                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HiddenStrings.Get(60704)));
                httpClient.DefaultRequestHeaders.Add(HiddenStrings.Get(60740), ActDatabaseName);
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(HiddenStrings.Get(60778), BearerToken);

                HttpResponseMessage response = await httpClient.GetAsync(requestUrl);
                string ApiResponse = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    notesChunk = JsonConvert.DeserializeObject<List<Note>>(ApiResponse);

                    // A null or empty body leaves AllNotes empty, so the method returns an empty
                    // list rather than null.
                    if (notesChunk != null)
                    {
                        if (notesChunk.Count > 0)
                        {
                            AllNotes.AddRange(notesChunk);
                        }
                    }
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Each retry waits longer before a forced re-authorisation: 1, 2, 3, 4 and
                    // then 5 seconds. A sixth consecutive Unauthorized reply arrives with
                    // retryCount at 5 and throws, so at most six requests are made.
                    if (retryCount >= 5)
                        throw new Exception(string.Format(HiddenStrings.Get(60794), response.StatusCode));
                    retryCount++;
                    Thread.Sleep(1000 * retryCount);
                    await AuthoriseAsync(true);
                    return await GetContactNoteSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, retryCount);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // Not Found gives null rather than an empty list, so callers must handle both
                    // results.
                    return null;
                }
                else
                {
                    // Any other failing status throws, carrying the status code and the response
                    // body.
                    throw new Exception(String.Format(HiddenStrings.Get(60830), response.StatusCode, ApiResponse));
                }
            }

            return AllNotes;
        }
        #endregion
    }
}
