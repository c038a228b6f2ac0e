using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace IxviVex
{
    /// <summary>
    /// The connection state, the endpoints and the short names the sync calls; most of these lean on a longer
    /// member of the other GraphAPI files.
    /// </summary>
    public partial class GraphAPI
    {
        public AuthenticationResult authResult;
        public string[] scopes = { "User.Read", "Mail.ReadWrite", "Mail.ReadBasic", "Mail.Send" };
        /// <summary>The mailbox the calls work on; null means the token's own mailbox (/me).</summary>
        public string accountName;

        // The base address; IXVIVEX_GRAPH_URL points it elsewhere (the stand-in server).
        public string graphAPIEndpoint = (Environment.GetEnvironmentVariable("IXVIVEX_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');
        public string graphAPIEndpoint_Categories = "/outlook/masterCategories";
        public string graphAPIEndpoint_Contacts = "/contacts";
        public string graphAPIEndpoint_MailFolders = "/mailFolders";
        public string graphAPIEndpoint_ChildFolders = "/mailFolders/{0}/childFolders";
        public string graphAPIEndpoint_Messages = "/mailFolders/{0}/messages";
        public string graphAPIEndpoint_SingleMessage = "/messages/{0}";
        public string graphAPIEndpoint_SingleMessageValue = "/messages/{0}/$value";
        public string graphAPIEndpoint_MoveMessage = "/messages/{0}/move";
        public string graphAPIEndpoint_Sites = "/sites";
        public string graphAPIEndpoint_Drives = "/sites/{0}/drives";
        public string AppGraphApiEndpoint => GetEndPointURL("/mail");
        public string HttpGraph => GetEndPointURL("");
        public const string HttpSlash = "/", HttpContentType = "Content-Type", HttpJson = "application/json", HttpPost = "POST", HttpPatch = "PATCH";

        /// <summary>The endpoint's address, under the mailbox (/me or /users/{accountName}) when userScoped.</summary>
        public string GetEndPointURL(string endpoint, bool userScoped = true)
        {
            return graphAPIEndpoint + (userScoped ? (string.IsNullOrWhiteSpace(accountName) ? "/me" : "/users/" + accountName) : "") + endpoint;
        }

        /// <summary>
        /// Takes the access token stored in the settings (the settings app's Authorise button gets it) and fails
        /// without one; no sign-in service is called here. Its expiry is unknown, so the token is used until Graph
        /// refuses it.
        /// </summary>
        public Task<bool> Authenticate(string userAccount, string accessToken, bool sendScope, bool interactive = false)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
                return Task.FromResult(false);
            authResult = new AuthenticationResult(accessToken, false, null, DateTimeOffset.MaxValue, DateTimeOffset.MaxValue, null, null, null, scopes, Guid.NewGuid());
            return Task.FromResult(true);
        }

        public Task<IAccount> GetAccount(string userAccount) => GetCachedAccountAsync(userAccount);

        public Task<bool> ValidateAccessToken() => VerifyTokenGraph();

        public string GetNextPageUrl(IDictionary<string, object> additionalData)
        {
            return additionalData != null && additionalData.TryGetValue("@odata.nextLink", out object link) ? link?.ToString() : null;
        }

        public async Task<HttpResponseMessage> PatchHttpResponseWithToken(string url, string json)
        {
            await ValidateAccessToken();
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(HttpPatch), url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
            request.Content = new StringContent(json, Encoding.UTF8, HttpJson);
            try
            {
                return await new HttpClient().SendAsync(request);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task<bool> Add_OutlookCategory(string displayName, string colourPreset) => CreateCategoryIfMissing(displayName, colourPreset);

        public async Task<MailFolder> Get_WellKnownMailFolder(string wellKnownName)
        {
            HttpResponseMessage response = await GetHttpResponseWithToken(GetEndPointURL(graphAPIEndpoint_MailFolders) + HttpSlash + wellKnownName);
            return response != null && response.IsSuccessStatusCode ? await new ResponseHandler(new Serializer()).HandleResponse<MailFolder>(response) : null;
        }

        public Task<List<MailFolder>> Get_MailFolders() => GetMailFoldersAsync();

        public Task<List<MailFolder>> Get_ChildMailFolders(string parentFolderId) => GetChildMailFoldersAsync(parentFolderId);

        /// <summary>One page of a folder's messages since the given date; nextLink, when set, is the page to read.</summary>
        public Task<MailFolderMessagesCollectionResponse> Get_MailMessages(string folderId, string inActCategory, DateTimeOffset? receivedSince, string nextLink, bool isReceived, bool plainTextBody, bool includeAttachments)
            => Get_MailsFromFolder(nextLink, folderId, receivedSince, isReceived, includeAttachments, plainTextBody);

        /// <summary>Adds newCategory to the message, dropping removeCategory.</summary>
        public Task<Message> Update_MessagesCategory(Message message, string newCategory, string removeCategory) => UpdateMessage(message, removeCategory, newCategory);

        public Task<string> Get_MailMessage_MIME(string messageId) => GetSingleMessageValueAsync(messageId);
    }
}
