using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Graph;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace IxviVex
{
    public partial class GraphAPI
    {
        #region GRAPH API methods
        /// <summary>
        /// Issue a GET Graph request and return the non-parsed response
        /// </summary>
        /// <param name="url">Relative or Absolute API Url</param>
        /// <returns>GET method output in string format</returns>
        public async Task<string> GraphGetRequest(string url)
        {
            string output = "";

            HttpClient httpClient = new HttpClient();

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.authResult.AccessToken);

                var response = await httpClient.SendAsync(request);
                output = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // On failure the exception text is returned in place of a response body, so
                // callers cannot tell errors from content by type alone.
                output = ex.ToString();
            }

            return output;
        }

        /// <summary>
        /// Get Get request response
        /// </summary>
        /// <param name="url"></param>
        /// <param name="preferImmutableId">use ImmutableIDs for messages</param>
        /// <returns>Return the response or null</returns>
        public async Task<HttpResponseMessage> GetHttpResponseWithToken(string url, bool doClientNegotiationRetry = true, bool preferImmutableId = true, bool preferPlainTextBody = false)
        {
            HttpResponseMessage response;

            // TLS 1.2 is set process-wide before each request, which also affects any other
            // connection the process opens.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The token is validated before the header is built so the Bearer value below is the
            // current one.
            await ValidateAccessToken();
            HttpClient httpClient = new HttpClient();
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.authResult.AccessToken);
                // Only one Prefer header is added: when immutable ids are requested, the
                // plain-text body preference is ignored.
                if (preferImmutableId)
                {
                    request.Headers.Add("Prefer", "IdType=\"ImmutableId\"");
                }
                else if (preferPlainTextBody)
                {
                    request.Headers.Add("Prefer", "outlook.body-content-type=\"text\"");
                }
                response = await httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                // Any send failure is reported as null rather than thrown, so callers must check
                // for null before reading the content.
                response = null;
            }
            return response;
        }

        public async Task<List<Microsoft.Graph.MailFolder>> GetChildMailFoldersAsync(string parentFolderId)
        {
            List<Microsoft.Graph.MailFolder> resultList = new List<Microsoft.Graph.MailFolder>();
            ResponseHandler responseHandler = new ResponseHandler(new Serializer());
            HttpResponseMessage response = null;
            // The endpoint template is expected to hold a {0} placeholder that receives the parent
            // folder id.
            String url = String.Format(this.GetEndPointURL(this.graphAPIEndpoint_ChildFolders, true), parentFolderId);
            do
            {
                MailFolderChildFoldersCollectionResponse folderChildrenResponse = null;

                // Passing false for both preferImmutableId and preferPlainTextBody means no Prefer
                // header is sent, so folder ids come back in the default format.
                response = await this.GetHttpResponseWithToken(url, false, false);
                // A send that failed gives no response and ends paging like a failed page.
                if (response == null)
                    break;

                // The body is read before the status check so a failed page can be logged with the
                // service's error text.
                string responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    Logging.WriteLine("Error: " + responseString, null, true, false, false, null);
                    // A failed page stops paging but keeps the folders already collected, so
                    // callers may get a partial list without an exception.
                    break;
                }

                folderChildrenResponse =
                    await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);
                if (folderChildrenResponse == null)
                {
                    // A response that cannot be deserialised ends the loop the same way as
                    // reaching the last page.
                    url = null;
                }
                else
                {
                    if (folderChildrenResponse.Value != null && folderChildrenResponse.Value.Count > 0)
                    {
                        resultList.AddRange(folderChildrenResponse.Value);
                    }

                    if (!string.IsNullOrWhiteSpace(folderChildrenResponse.NextLink))
                    {
                        url = folderChildrenResponse.NextLink;
                    }
                    else
                    {
                        // When NextLink is empty, the next page URL is looked up in the response's
                        // additional data instead; an empty result there ends the loop.
                        url = this.GetNextPageUrl(folderChildrenResponse.AdditionalData);
                    }
                }
            } while (!string.IsNullOrWhiteSpace(url));

            return resultList;
        }
        #endregion

        #region Microsoft Graph Contacts
        /// <summary>
        /// Gets contacts
        /// </summary>
        /// <param name="urlParameters">OData URL Parameters</param>
        /// <returns>Returns the contacts response or null</returns>
        public async Task<UserContactsCollectionResponse> GetUserContacts(string urlParameters)
        {
            ResponseHandler responseHandler = new ResponseHandler(new Serializer());
            HttpResponseMessage response = null;
            String url = String.Format(this.GetEndPointURL(this.graphAPIEndpoint_Contacts, false), urlParameters);
            response = await this.GetHttpResponseWithToken(url);
            // A null response means the send itself failed; HTTP error statuses still reach the
            // response handler.
            if (response == null)
                return null;
            return await responseHandler.HandleResponse<UserContactsCollectionResponse>(response);
        }
        #endregion
    }
}
