using IxviVex;
using Act.Framework;
using Act.Shared;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Google.Apis.Gmail.v1;
using System.Net.Http;
using Drive = Microsoft.Graph.Drive;
using Contacts = Microsoft.Graph.Contact;
using Microsoft.Graph.Auth;
using Microsoft.Exchange.WebServices.Data;
using System.Net;

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        /// Uses url as given when it is a continuation link; otherwise builds the contacts endpoint
        /// and appends urlParameters, so urlParameters is ignored whenever url is set.
        /// </summary>
        private async Task<UserContactsCollectionResponse> GetUserContacts_Internal(string url, string urlParameters)
        {
            string myUrl = url;

            if ((string.IsNullOrWhiteSpace(myUrl)))
                myUrl = GetEndPointURL(graphAPIEndpoint_Contacts, true) + urlParameters;

            // for consistency's sake, we're going to use the 
            // HttpResponseMessage response object instead of the
            // GraphServiceClient._httpProvider.SendAsync() method
            // that just returns a response body to the caller

            Microsoft.Graph.ResponseHandler responseHandler = new Microsoft.Graph.ResponseHandler(new Serializer());
            HttpResponseMessage response = await GetHttpResponseWithToken(myUrl, false);
            if (response == null)
                return (null);

            await response.Content.ReadAsStringAsync();

            // A failed send or status yields null rather than an exception, so callers must check
            // for null before reading the collection.
            if (response.IsSuccessStatusCode)
            {
                return await responseHandler.HandleResponse<UserContactsCollectionResponse>(response);
            }
            else
            {
                return (null);
            }
        }

        /// <summary>
        /// Follows NextLink page by page until a page comes back without one, gathering every drive
        /// of the site into a single list; an empty site yields an empty list, and a failed send or
        /// error status yields null.
        /// </summary>
        private async Task<List<Microsoft.Graph.Drive>> GetSiteDrives_Internal(string siteId)
        {
            Logging.Write("\t\tGetSiteDrives()", null, false);
            List<Microsoft.Graph.Drive> drives = new List<Microsoft.Graph.Drive>();

            string myUrl = GetEndPointURL(string.Format(graphAPIEndpoint_Drives, siteId), false);

            // for consistency's sake, we're going to use the 
            // HttpResponseMessage response object instead of the
            // GraphServiceClient._httpProvider.SendAsync() method
            // that just returns a response body to the caller
            while (true)
            {
                Microsoft.Graph.ResponseHandler responseHandler = new Microsoft.Graph.ResponseHandler(new Serializer());
                HttpResponseMessage response = await GetHttpResponseWithToken(myUrl, false);
                if (response == null || !response.IsSuccessStatusCode)
                    return (null);

                await response.Content.ReadAsStringAsync();

                SiteDrivesCollectionResponse drivesPage = await responseHandler.HandleResponse<SiteDrivesCollectionResponse>(response);
                if (drivesPage != null && drivesPage.Value != null && drivesPage.Value.Count > 0)
                    drives.AddRange(drivesPage.Value);

                // The loop ends only when NextLink is null or empty, so a page without a link is
                // the last one, e.g. 3 pages of 200, 200 and 50 drives give 450.
                myUrl = drivesPage?.NextLink;
                if (string.IsNullOrEmpty(myUrl))
                {
                    // Adds the plural "s" unless exactly one drive was found, so 0 reads "0
                    // drives".
                    Logging.WriteLine(string.Format("ts returned {0} drive{1}", drives.Count, (drives.Count == 1) ? "" : "s"), null, true, false, false, null);
                    return (drives);
                }
            }
        }
        /// <summary>
        /// Returns the folder whose DisplayName matches folderName exactly (case-sensitive,
        /// ordinal), or null when none matches or the mailbox has no folders; only the folder list
        /// returned by Get_MailFolders is searched.
        /// </summary>
        private async Task<MailFolder> GetMailFolderByName_Local(string folderName)
        {
            // Get a list of mail folders.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            Logging.WriteLine("\t\tSearching mail folders for the folder " + folderName + "...", null, true, false, false, null);

            List<Microsoft.Graph.MailFolder> folders = await Get_MailFolders();

            // if no folders returned, quit now
            if ((folders != null) && (folders.Count == 0))
            {
                Logging.WriteLine("\t\tNo mail folders found in the mailbox.", false, true, false, false, null);
                return (null);
            }

            // Only the first match is taken when several folders share the same display name.
            var mailFolder = folders.FirstOrDefault(fldr => fldr.DisplayName == folderName);

            if (mailFolder != null)
            {

                Logging.WriteLine("\t\tmail folder " + folderName + " has been retrieved.", false, true, false, false, null);
            }
            else
            {
                Logging.WriteLine("\t\t!!! mail folder " + folderName + " was not found.", false, true, false, false, null);

                // Lists every folder name on a miss so a wrong or differently cased name can be
                // spotted in the log.
                Logging.WriteLine(string.Format("\t\tThe mailbox returned {0} mail folder{1}", folders.Count, (folders.Count == 1) ? "" : "s"), null, true, false, false, null);

                foreach (var child in folders)
                {
                    Logging.WriteLine("\t\t\tFolder: " + child.DisplayName, false, true, false, false, null);
                }
            }

            return (mailFolder);
        }
    }
}
