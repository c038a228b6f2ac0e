/*
 * Reads mail data from Microsoft Graph through this partial GraphAPI class, using its helpers
 * GetEndPointURL for endpoint addresses and GetHttpResponseWithToken for authorized requests. Mail
 * folders are fetched page by page. Each successful page is logged raw, parsed, and added to one
 * list, and its next link drives the following request. A single message is fetched by formatting
 * its id into an endpoint template, and its body comes back as text.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>
    /// Client-facing API calls to Microsoft Graph API
    /// </summary>
    public partial class GraphAPI
    {
        #region Get Mail Folders

        public async Task<List<MailFolder>> GetMailFoldersAsync()
        {
            try
            {
                Logging.Write("GetMailFoldersAsync: retrieving mail folders");

                // Prepare the HTTP response handler.
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                var requestURL = GetEndPointURL(graphAPIEndpoint_MailFolders, true);

                // List to add mail folders to
                List<MailFolder> listOfMailFolders = new List<MailFolder>();

                // While there are next links, keep looping to get mail folders until no additional next link.
                while (!string.IsNullOrEmpty(requestURL))
                {

                    var httpResponse = await GetHttpResponseWithToken(requestURL);
                    // Only non-OK statuses are logged here, so a 200 writes nothing at this step.
                    if (httpResponse.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        Logging.Write($"GetMailFoldersAsync: HTTP response SUCCESS={httpResponse.IsSuccessStatusCode} STATUSCODE={httpResponse.StatusCode}");
                    }

                    // Handove the the next request URL. This is typically null
                    requestURL = null;

                    // If mail folder returned
                    if (httpResponse.IsSuccessStatusCode)
                    {
                        string respStr = httpResponse.Content.ReadAsStringAsync().Result;

                        Logging.WriteLine();

                        Logging.WriteLine(respStr, timestamped: true);

                        // Parse the response and return mail folder
                        var graphResponse = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(httpResponse);

                        // A null or empty page adds no folders, and paging still follows its next
                        // link.
                        if (graphResponse != null && graphResponse.Value != null && graphResponse.Value.Count > 0)
                        {
                            listOfMailFolders.AddRange(graphResponse.Value);
                        }

                        // The next page's URL comes from the response, and when Graph sends none
                        // the loop stops. A failed status skips this line, leaving requestURL
                        // null, so the method returns the folders gathered so far.
                        requestURL = graphResponse.NextLink;
                    }
                }

                // The suffix is picked by count: 1 gives "1 mail folder", and 3 gives "3 mail
                // folders".
                Logging.WriteLine($"GetMailFoldersAsync: listOfMailFolders - found {listOfMailFolders.Count} mail folder{(listOfMailFolders.Count == 1 ? "" : "s")}");

                return listOfMailFolders;
            }

            finally { }
        }
        #endregion

        #region Get single message and return body content
        public async Task<string> GetSingleMessageValueAsync( string messageId )
        {
            Logging.WriteLine($"GetSingleMessageAsync: messageId=[{messageId}]");

            // messageId fills the template's placeholder, and the body text is returned whatever
            // the status code.
            var httpResponse = await GetHttpResponseWithToken(string.Format(GetEndPointURL(graphAPIEndpoint_SingleMessageValue, true), messageId));

            return await httpResponse.Content.ReadAsStringAsync();
        }
        #endregion
    }
}
