/*
 * Deletes contacts, downloads a contact's attached file to disk and lists users over HTTP. Each
 * method builds its own HttpClient with a JSON Accept header, the database header and a bearer
 * token, all read from state held elsewhere on the ActWebApi instance. Only GetUsers calls
 * AuthoriseAsync first, so DeleteContact and DownloadFile depend on BearerToken already being set.
 * A non-success HTTP status makes each method throw a plain Exception rather than return a value.
 */
using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>
    /// A client for the Act! WebAPI with endpoints for Authorising, Contacts and Users.
    /// </summary>
    public partial class ActWebApi
    {
        /// <summary>
        /// Returns true only when the delete succeeds and the body is empty or whitespace; a
        /// successful response that carries any text returns false.
        /// </summary>
        public async Task<bool> DeleteContact(string contactId)
        {
            // Null or empty IDs are rejected before any HTTP request is made.
            if (string.IsNullOrEmpty(contactId))
                throw new Exception("ActWebApi: DeleteContact; contactId filter not provided");

            using (HttpClient client = new HttpClient())
            {
                string url = BaseEndPoint + ContactEndPoint + contactId;
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));
                // The token is used as it stands, with no authorisation call in this method.
                client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                HttpResponseMessage response = await client.DeleteAsync(url);
                // The body is read before the status is checked so it can decide the boolean
                // result on success and fill the exception message on failure.
                string content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    if (string.IsNullOrWhiteSpace(content))
                        return true;
                    else
                        return false;
                }
                else
                    throw new Exception(string.Format("ActWebApi: Http Status {0} from Web Request WebApi.Tasks.Delete. Result = {1}",
                        response.StatusCode, content));
            }
        }

        /// <summary>
        /// Download a File from Act
        /// </summary>
        /// <param name="parentRecordType"></param>
        /// <param name="recordId"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public async Task<string> DownloadFile(string parentRecordType, string recordId, string fileName)
        {
            string url = null;
            // Lower-casing makes the match case-insensitive, so "Contact" and "CONTACT" both take
            // the contact branch; a null type throws a NullReferenceException here.
            switch (parentRecordType.ToLower())
            {
                case "contact":
                {
                    // This URL starts from BaseUrl and MetaDataEndPoint rather than BaseEndPoint,
                    // and recordId identifies the file record whose contents are fetched.
                    url = BaseUrl + MetaDataEndPoint + ContactFileEndPoint + "/" + recordId + "/file-contents";
                    using (HttpClient client = new HttpClient())
                    {
                        var hc = client.DefaultRequestHeaders.Accept;
                        hc.Clear(); hc.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);
                        client.DefaultRequestHeaders.Authorization = 
                            new AuthenticationHeaderValue("Bearer", BearerToken);
                        HttpResponseMessage response = await client.GetAsync(url);
                        if (response.IsSuccessStatusCode)
                        {
                            byte[] fileContents = await response.Content.ReadAsByteArrayAsync();
                            // The downloaded bytes are written unchanged to fileName, and that
                            // path is returned.
                            FileSystem.setBinaryContents(fileName, fileContents);
                            return fileName;
                        }
                        else
                        {
                            // The error body is read as bytes and decoded as UTF-8 so it can go
                            // into the message text.
                            throw new Exception(string.Format("ActWebApi: Http Status {0} from Web Request WebApi.Tasks.Delete. Result = {1}",
                                response.StatusCode, System.Text.Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync())));
                        }
                    }
                }

                // Every record type other than contact throws before any request is sent.
                default:
                    throw new Exception(string.Format("Unexpected ParentRecordType in OverwriteSave; {0}", parentRecordType));
            }
        }

        /// <summary>
        /// Get a List of Users.
        /// </summary>
        /// <returns>List of User objects</returns>
        public async Task<List<User>> GetUsers()
        {
            // Authorisation runs before the user request, passing false, so the bearer token set
            // below comes from that call.
            await AuthoriseAsync(false);
            using (HttpClient client = new HttpClient())
            {
                string url = BaseEndPoint + UserEndPoint;
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                HttpResponseMessage response = await client.GetAsync(url);
                // On failure an Exception with no message is thrown, so the status code and
                // response body are lost.
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // The body is expected to be a JSON array that maps onto User objects.
                    return JsonConvert.DeserializeObject<List<User>>(content);
                }
                else
                    throw new Exception();
            }
        }
    }
}
