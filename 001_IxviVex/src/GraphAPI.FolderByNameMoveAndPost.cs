using System;
using System.Drawing.Design;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Threading.Tasks;


using Microsoft.Graph;
using Microsoft.Graph.Auth;

using Microsoft.Identity.Client;
using Newtonsoft.Json;

using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Text;
using Newtonsoft.Json.Schema;
namespace IxviVex
{
    public partial class GraphAPI
    {
        #region MailFolders

        // Doesn't seem to be a method in Graph to find a single folder by name
        public async Task<MailFolder> GetMicrosoftFolderByName(string folderName)
        {
            {
                // This sets the protocol for every connection in the process, not only this
                // request, and it must run before the request is sent.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Construct the Graph API endpoint for the folder
                string endpoint = GetEndPointURL(graphAPIEndpoint_MailFolders, true) + $"?$filter=displayName eq '{folderName}'";

                Logging.WriteLine($"GetMicrosoftFolderByName: Folder Name={folderName}", null, true, false, false, null);

                // Send a GET request
                HttpResponseMessage response = await GetHttpResponseWithToken(endpoint, false, false);
                if (response == null)
                    return null;

                // The body is read before the status is checked so that it can still be logged
                // when the call fails.
                string responseBody = await response.Content.ReadAsStringAsync();

                // Check if request was successful
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // Any status other than 200 is logged, including other 2xx codes, which still
                    // go on to be parsed below.
                    Logging.Write($"Search All Folders request success={response.IsSuccessStatusCode}, status={response.StatusCode}", false, false, false);
                }

                // If the response was successful
                if (response.IsSuccessStatusCode)
                {
                    // Parse the response
                    var responseHandler = new ResponseHandler(new Serializer());
                    // The response is a collection of the folders with that name, and the first
                    // one is returned.
                    var item = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);
                    return item?.Value?.FirstOrDefault();
                }
                else
                {
                    // Print the response
                    Logging.WriteLine();
                    Logging.WriteLine(responseBody, null, true, true, false, null);
                    // Null tells the caller that the lookup failed; the error body has already
                    // been logged.
                    return null;
                }
            }
        }
        #endregion MailFolders
        #region Messages, attachments

        // Move a message to a folder by ID - it doesn't use native Graph methods
        public async Task<Message> MoveMessage(Message message, string destinationFolderId)
        {
            {
                // Create the JSON payload
                var jsonPayload = new
                {
                    destinationId = $"{destinationFolderId}"
                };

                // Convert the JSON payload to a string
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(jsonPayload);

                // Build the move endpoint URL
                string requestUrl = string.Format(GetEndPointURL(graphAPIEndpoint_MoveMessage, true), message.Id);

                // The payload has the form {"destinationId":"<id>"}, and the message ID is placed
                // into the endpoint template.
                HttpResponseMessage response = await PostHttpResponseWithToken(requestUrl, jsonString);
                if (response == null)
                    return null;

                if (response.IsSuccessStatusCode)
                {
                    var responseHandler = new ResponseHandler(new Serializer());
                    return await responseHandler.HandleResponse<Message>(response);
                }
                else
                {
                    await response.Content.ReadAsStringAsync();
                    return null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Sends an authorised JSON POST. It returns the raw response whatever the status, and
        /// returns null only when sending throws.
        /// </summary>
        public async Task<HttpResponseMessage> PostHttpResponseWithToken(string url, string json)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // This must finish before the header is built, because the header reads
            // authResult.AccessToken.
            await ValidateAccessToken();

            // Each call creates its own HttpClient, so no headers are shared between requests.
            HttpClient client = new HttpClient();

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, url);

            // Create the request content
            requestMessage.Content = new StringContent(json, Encoding.UTF8, HttpJson);

            // Add Authorisation Header
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
            // Asks the service to return date and time values in this zone rather than UTC.
            requestMessage.Headers.Add("Prefer", "outlook.timezone=\"Pacific Standard Time\"");

            try
            {
                // Send request
                return await client.SendAsync(requestMessage);
            }
            catch (Exception ex)
            {
                // Callers receive null instead of an exception, so a null result means nothing was
                // received.
                return null;
            }
        }
    }
}
