/*
 * Reads mail over Graph REST calls: it fetches a page of messages from a folder, finds a top-level
 * folder by display name, and resolves a path such as "Inbox/Projects/Alpha" to a folder.
 * Get_ChildMailFolder resolves the first path segment with Get_MailFolder, then walks down one
 * level per remaining segment with Get_ChildMailFolders. Every request goes through
 * GetHttpResponseWithToken, and each response is deserialized by a ResponseHandler built over a
 * Serializer. Each method returns null instead of throwing when a request fails or a folder is not
 * found.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Linq;
using Microsoft.Graph;
using Attachment = Microsoft.Graph.Attachment;

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        /// Uses url unchanged when it is non-blank, for example a next-page link from an earlier
        /// response. Otherwise it builds the URL from folderId and the optional date filter.
        /// Returns null when the status code is not a success, so callers must check the result.
        /// </summary>
        public async Task<MailFolderMessagesCollectionResponse> Get_MailsFromFolder(string url,
                                                                                    string folderId,
                                                                                    DateTimeOffset? receivedSince,
                                                                                    bool isReceived,
                                                                                    bool includeAttachments,
                                                                                    bool plainTextBody)
        {
            // The false argument truncates the file, so the log holds only the most recent call.
            // The relative path is resolved against the process working directory.
            StreamWriter streamWriter = new StreamWriter(@".\log_Graph_HttpRequest.log", false);
            streamWriter.AutoFlush = true;

            streamWriter.WriteLine(string.Format("REQUEST DDATE: {0} {1}", DateTime.Now, url));
            if (string.IsNullOrWhiteSpace(url))
            {
                // folderId is substituted into the format placeholder of the endpoint string
                // returned by GetEndPointURL.
                url = string.Format(GetEndPointURL(graphAPIEndpoint_Messages, true), folderId);
                if (receivedSince != null)
                {
                    // isReceived selects whether ReceivedDateTime or CreatedDateTime is filtered.
                    // The timestamp is converted to UTC and suffixed with Z, so a local 14:00 at
                    // +02:00 becomes 12:00:00Z. The $top=100 page size is added only when a date
                    // filter is present.
                    if (isReceived)
                        url += "?$filter=ReceivedDateTime ge " + receivedSince.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss") + "Z" + "&$top=100";
                    else
                        url += "?$filter=CreatedDateTime ge " + receivedSince.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss") + "Z" + "&$top=100";
                    // The query string already started with "?" above, so the expand option is
                    // joined with "&". Without a date filter, the branch below starts the query
                    // with "?" instead.
                    if (includeAttachments)
                        url += "&$expand=attachments";
                }
                else
                    if (includeAttachments)
                    url += "?$expand=attachments";
            }

            streamWriter.WriteLine(string.Format("{0}, {1}", DateTime.Now, url));

            ResponseHandler responseHandler = new ResponseHandler(new Serializer());
            try
            {
                HttpResponseMessage httpResponse = await GetHttpResponseWithToken(url, true, false, plainTextBody);

                if (httpResponse.IsSuccessStatusCode)
                {
                    // The body is deserialized into a collection response, whose Value holds the
                    // messages.
                    MailFolderMessagesCollectionResponse responseResult = await responseHandler.HandleResponse<MailFolderMessagesCollectionResponse>(httpResponse);

                    streamWriter.WriteLine(string.Format("{0} :: {1}", DateTime.Now, httpResponse.StatusCode));
                    streamWriter.WriteLine(string.Format("{0} :: {1}", DateTime.Now, responseResult.Value));

                    return responseResult;
                }
                else
                {
                    // On failure the error body is read only so it can be logged before null is
                    // returned.
                    var content = await httpResponse.Content.ReadAsStringAsync();
                    streamWriter.WriteLine(string.Format("{0} :: {1}", DateTime.Now, httpResponse.StatusCode));
                    streamWriter.WriteLine(string.Format("{0} :: {1}", DateTime.Now, content));
                    return null;
                }
            }
            finally
            {
                // Runs on both returns and on any exception from the request, so the log file is
                // always closed.
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Returns null when any segment is missing or a lookup fails. A blank path also yields
        /// null, because foundFolder stays unset. For "Inbox/Projects/Alpha", Inbox is found by
        /// name, then Projects is searched among Inbox's children, then Alpha among Projects'
        /// children.
        /// </summary>
        public async Task<MailFolder> Get_ChildMailFolder(string folderPath)
        {
            MailFolder foundFolder = null;
            string[] mailFolders = null;
            int i = 0;

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                // Both separators are accepted, and empty entries are dropped, so "/Inbox//Alpha/"
                // gives two segments. A path made only of separators gives none, which the length
                // check below handles.
                mailFolders = folderPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

                if (mailFolders != null && mailFolders.Length > 0)
                {
                    Logging.WriteLine(@"Root Folder : " + mailFolders[0], null, true, false, false);

                    MailFolder rootFolder = await Get_MailFolder(mailFolders[0]);
                    if (rootFolder != null)
                    {
                        foundFolder = rootFolder;
                        string searchedPath = foundFolder.DisplayName;

                        if (mailFolders.Length > 1)
                        {
                            i = 1;
                            // foundFolder is replaced at each level, and i moves to the next
                            // segment after each match. The loop ends once the last segment is
                            // matched.
                            while (true)
                            {
                                Logging.Write(@"Searching [" + searchedPath + "] for [" + mailFolders[i] + "] ", null, false, false);
                                List<MailFolder> childFolders = await Get_ChildMailFolders(foundFolder.Id);
                                if (childFolders != null)
                                {
                                    if (childFolders.Count > 0)
                                    {
                                        Logging.Write(String.Format("Child Folder : count [{0}]", childFolders.Count), false, false, false);
                                        // The comparison ignores case and surrounding spaces on
                                        // both sides. If siblings share a name, the first one
                                        // returned wins.
                                        foundFolder = childFolders.FirstOrDefault(f => f.DisplayName.ToUpper().Trim() == mailFolders[i].ToUpper().Trim());
                                        if (foundFolder != null)
                                        {
                                            searchedPath = searchedPath + " => " + foundFolder.DisplayName;
                                            Logging.WriteLine(@" found", false, true, false, false);
                                        }
                                        else
                                        {
                                            Logging.WriteLine(@" not found : " + mailFolders[i], false, true, true, false);
                                            return null;
                                        }
                                    }
                                    else
                                    {
                                        Logging.WriteLine(@" not found", false, true, true, false);
                                        return null;
                                    }
                                }
                                else
                                {
                                    Logging.WriteLine(@" not found", false, true, true, false);
                                    return null;
                                }
                                i++;
                                if (i >= mailFolders.Length)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        Logging.WriteLine(@"Inbox Folder : [" + mailFolders[0] + "] not found", null, true, false, false);
                        return null;
                    }
                }
            }
            return foundFolder;
        }

        /// <summary>
        /// Filters on the server by exact display name, then checks the name again on the client,
        /// ignoring case and trimming spaces. Returns null when the request fails or no folder
        /// matches.
        /// </summary>
        public async Task<MailFolder> Get_MailFolder(string folderName)
        {
            // folderName is placed between the quote that ends this fragment and the quote that
            // starts urlComplement, forming the OData string literal.
            string[] folderFilterUrlParts = new string[] { "mail", "folders", "?$filter=displayname eq '" };
            // $select limits the result to the id, parent folder id and display name, so other
            // MailFolder properties arrive unset.
            string urlComplement = "'" + "&$select=id,parentFolderID,displayname";
            MailFolderChildFoldersCollectionResponse folders = null;

            MailFolder responseResult = null;
            ResponseHandler responseHandler = new ResponseHandler(new Serializer());
            // The "mail" segment of AppGraphApiEndpoint is replaced with
            // folderFilterUrlParts[0].
            HttpResponseMessage httpResponse = await GetHttpResponseWithToken(AppGraphApiEndpoint.Replace("mail", folderFilterUrlParts[0]) + folderFilterUrlParts[1] + folderFilterUrlParts[2] + folderName + urlComplement, false, false);
            if (httpResponse.IsSuccessStatusCode)
            {
                folders = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(httpResponse);
                if (folders != null)
                {
                    // The null-conditional operator means a missing Value gives a null folder,
                    // which is logged as not found.
                    MailFolder folder = folders.Value?.FirstOrDefault(f => f.DisplayName.ToUpper().Trim() == folderName.ToUpper().Trim());
                    if (folder != null)
                    {
                        Logging.WriteLine(string.Format(@"Folder : Display Name [{0}] found", folderName), false, true, true, false);
                        responseResult = folder;
                    }
                    else
                    {
                        Logging.WriteLine(@"Folder : Path [" + folderName + @"] not found", false, true, true, true);
                    }
                }
            }
            else
            {
                Logging.WriteLine(@"Folder : [" + folderName + @"] not found", false, true, true, true);
            }
            return responseResult;
        }
    }
}
