/*
 * Looks up a mail folder by display name, the organization's root site, and the full list of sites
 * through Graph HTTP calls. Each method builds its URL with GetEndPointURL, sends it through
 * GetHttpResponseWithToken and turns the response into Graph objects with a new ResponseHandler
 * for each request. The folder search and the site listing follow nextLink paging until a page has
 * no next link. The root site lookup sends a single request. When no HTTP response comes back, the
 * site methods return null at once, while the folder search stops paging, logs and returns null.
 */
using Act.Framework;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxviVex
{
	public partial class GraphAPI
	{
        /// <summary>
        /// Returns the first folder whose display name equals folderName, ignoring case, or null
        /// once every page has been read without a match. Pages after the one holding the match are
        /// never requested.
        /// </summary>
        public async Task<MailFolder> SearchMailFoldersByName(string folderName)
        {
            Logging.Write("Searching for mail folder by name '" + folderName + "'");

            List<MailFolder> allFolders = new List<MailFolder>();

            string getMailFoldersURL = GetEndPointURL(graphAPIEndpoint_MailFolders, true);

            do
            {
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                // When no response comes back, the loop ends and the method falls through to the
                // not-found logging, so it still returns null.
                HttpResponseMessage response = await GetHttpResponseWithToken(getMailFoldersURL);
                if (response == null)
                    break;

                string responseAsString = await response.Content.ReadAsStringAsync();

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Debug info
                    Logging.Write($"Search child folders by name: response.IsSuccessStatusCode:'" + response.IsSuccessStatusCode
                                            + "', response.StatusCode:'" + response.StatusCode + "', responseAsString:'" + responseAsString + "', "
                                            + ", ");
                }

                // A non-OK status is only logged above; this handler still runs on the same
                // response, and when it yields null the search ends.
                MailFolderChildFoldersCollectionResponse childFolders = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);

                // Add the folders of this page to the ones collected so far
                if ((childFolders != null) && (childFolders.Value != null) && (childFolders.Value.Count > 0))
                {
                    allFolders.AddRange(childFolders.Value);
                }

                // The whole collected list is scanned after each page. Folders from earlier pages
                // already failed to match, so only the new page can produce a hit.
                foreach (MailFolder folder in allFolders)
                {
                    // Search the folders collected so far
                    if (folder.DisplayName.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                    {
                        return folder;
                    }
                }

                // Get the nextLink URL
                getMailFoldersURL = childFolders?.NextLink;

            } while (!string.IsNullOrEmpty(getMailFoldersURL));

            // Not found in any folders, return null
            Logging.WriteLine($"Enumerated through " + allFolders.Count + " folders in mailbox without hit on '" + folderName + "'"
                    + ((allFolders.Count == 1) ? "" : ", which means all three top-level folders no longer exist"));
            // Logs each examined folder name, so a failed search shows exactly which folders were
            // compared.
            foreach (MailFolder searchedInFolder in allFolders)
            {
                Logging.WriteLine("Searched in... " + searchedInFolder.DisplayName);
            }

            return null;
        }

        public async Task<Site> GetRootSiteOfOrganization()
        {
            Logging.Write($"Get Root Site of the Organization");

            // Appending "/root" to the sites endpoint addresses the organization's root site
            // rather than the site collection.
            string getSiteEndPoint = GetEndPointURL(graphAPIEndpoint_Sites, false) + "/root";

            // Every path through the body returns, so exactly one request is sent.
            while (true)
            {
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                HttpResponseMessage response = await GetHttpResponseWithToken(getSiteEndPoint);
                if (response == null)
                    return null;

                await response.Content.ReadAsStringAsync();

                // A non-success status yields null without deserializing the body, which leads to
                // the permission message below.
                Site site = response.IsSuccessStatusCode ? await responseHandler.HandleResponse<Site>(response) : null;

                getSiteEndPoint = null;
                if (site != null)
                {
                    Logging.WriteLine("Found Root Site - Id=" + site.Id);
                }
                else
                {
                    Logging.WriteLine($"Site could not be retrieved from the org. Access to sites.read.all (read from all Sharepoint sites is required");
                }

                return site;
            }
        }

        /// <summary>
        /// Collects every site across all result pages. An empty result gives an empty list, and a
        /// failed send or error status gives null.
        /// </summary>
        public async Task<List<Site>> GetAllSites()
        {
            Logging.Write($"Get All Sites");

            List<Site> allSites = new List<Site>();

            string getSitesEndPoint = GetEndPointURL(graphAPIEndpoint_Sites, false);

            do
            {
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                HttpResponseMessage response = await GetHttpResponseWithToken(getSitesEndPoint);
                // A failure on any page discards the sites gathered from earlier pages and returns
                // null for the whole call.
                if (response == null || !response.IsSuccessStatusCode)
                    return null;

                await response.Content.ReadAsStringAsync();

                // A null response here ends the loop like a page without a next link.
                SiteSitesCollectionResponse siteSitesCollectionResponse = await responseHandler.HandleResponse<SiteSitesCollectionResponse>(response);

                // A page with a null or empty Value adds nothing, but its NextLink is still
                // followed.
                if (siteSitesCollectionResponse != null)
                {
                    if (siteSitesCollectionResponse.Value != null)
                    {
                        if (siteSitesCollectionResponse.Value.Count > 0)
                        {
                            allSites.AddRange(siteSitesCollectionResponse.Value);
                        }
                    }
                }

                // Get the nextLink URL
                getSitesEndPoint = siteSitesCollectionResponse?.NextLink;

            } while (!string.IsNullOrEmpty(getSitesEndPoint));

            // The count picks singular or plural: 1 logs "Found 1 site", while 0 or 3 log "Found 0
            // sites" or "Found 3 sites".
            Logging.WriteLine("Found " + allSites.Count + " site" + ((allSites.Count == 1) ? "" : "s"));

            return allSites;
        }
    }
}
