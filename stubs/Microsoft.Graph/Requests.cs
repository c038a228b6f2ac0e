// Stand-in for the Microsoft.Graph SDK (v1-3 style) client: GraphServiceClient, DelegateAuthenticationProvider,
// the request builders, requests and collection pages that the callers use. They send real HTTP to the Graph base
// URL, which the IXVIVEX_GRAPH_URL environment variable replaces (https://graph.microsoft.com/v1.0 by default).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        readonly Func<HttpRequestMessage, Task> authenticate;
        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate) { this.authenticate = authenticate; }
        public Task AuthenticateRequestAsync(HttpRequestMessage request) => authenticate(request);
    }

    public class HeaderOption
    {
        public HeaderOption(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider, HttpClient httpClient = null)
        {
            AuthenticationProvider = authenticationProvider;
            // Without a client given, a plain HttpClient is made, lacking the retry and redirect
            // handlers of the real SDK's default pipeline.
            HttpClient = httpClient ?? new HttpClient();
            BaseUrl = (Environment.GetEnvironmentVariable("IXVIVEX_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');
        }

        public IAuthenticationProvider AuthenticationProvider { get; }
        public HttpClient HttpClient { get; }
        public string BaseUrl { get; set; }
        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);
        public UsersCollectionRequestBuilder Users => new UsersCollectionRequestBuilder(BaseUrl + "/users", this);
    }

    #region request builders
    public class RequestBuilder
    {
        public RequestBuilder(string requestUrl, GraphServiceClient client) { RequestUrl = requestUrl; Client = client; }
        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }
        protected string Url(string segment) => RequestUrl + "/" + Uri.EscapeDataString(segment);
    }

    public class UsersCollectionRequestBuilder : RequestBuilder
    {
        public UsersCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public UserRequestBuilder this[string id] => new UserRequestBuilder(Url(id), Client);
    }

    public class UserRequestBuilder : RequestBuilder
    {
        public UserRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IUserRequest Request() => new UserRequest(RequestUrl, Client);
        public UserMailFoldersCollectionRequestBuilder MailFolders => new UserMailFoldersCollectionRequestBuilder(Url("mailFolders"), Client);
        public OutlookUserRequestBuilder Outlook => new OutlookUserRequestBuilder(Url("outlook"), Client);
        public UserContactsCollectionRequestBuilder Contacts => new UserContactsCollectionRequestBuilder(Url("contacts"), Client);
    }

    public class UserMailFoldersCollectionRequestBuilder : RequestBuilder
    {
        public UserMailFoldersCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public UserMailFoldersCollectionRequest Request() => new UserMailFoldersCollectionRequest(RequestUrl, Client);
        public MailFolderRequestBuilder this[string id] => new MailFolderRequestBuilder(Url(id), Client);
    }

    public class MailFolderRequestBuilder : RequestBuilder
    {
        public MailFolderRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IMailFolderRequest Request() => new MailFolderRequest(RequestUrl, Client);
        public MailFolderChildFoldersCollectionRequestBuilder ChildFolders => new MailFolderChildFoldersCollectionRequestBuilder(Url("childFolders"), Client);
        public MailFolderMessagesCollectionRequestBuilder Messages => new MailFolderMessagesCollectionRequestBuilder(Url("messages"), Client);
    }

    public class MailFolderChildFoldersCollectionRequestBuilder : RequestBuilder
    {
        public MailFolderChildFoldersCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public MailFolderChildFoldersCollectionRequest Request() => new MailFolderChildFoldersCollectionRequest(RequestUrl, Client);
    }

    public class MailFolderMessagesCollectionRequestBuilder : RequestBuilder
    {
        public MailFolderMessagesCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public MailFolderMessagesCollectionRequest Request() => new MailFolderMessagesCollectionRequest(RequestUrl, Client);
        public MessageDeltaRequestBuilder Delta() => new MessageDeltaRequestBuilder(Url("delta"), Client);
    }

    public class MessageDeltaRequestBuilder : RequestBuilder
    {
        public MessageDeltaRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public MessageDeltaRequest Request() => new MessageDeltaRequest(RequestUrl, Client);
    }

    public class OutlookUserRequestBuilder : RequestBuilder
    {
        public OutlookUserRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public OutlookUserMasterCategoriesCollectionRequestBuilder MasterCategories => new OutlookUserMasterCategoriesCollectionRequestBuilder(Url("masterCategories"), Client);
    }

    public class OutlookUserMasterCategoriesCollectionRequestBuilder : RequestBuilder
    {
        public OutlookUserMasterCategoriesCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public OutlookUserMasterCategoriesCollectionRequest Request() => new OutlookUserMasterCategoriesCollectionRequest(RequestUrl, Client);
    }

    public class UserContactsCollectionRequestBuilder : RequestBuilder
    {
        public UserContactsCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public UserContactsCollectionRequest Request() => new UserContactsCollectionRequest(RequestUrl, Client);
        public ContactRequestBuilder this[string id] => new ContactRequestBuilder(Url(id), Client);
    }

    public class ContactRequestBuilder : RequestBuilder
    {
        public ContactRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public EntityRequest<Contact> Request() => new EntityRequest<Contact>(RequestUrl, Client);
    }
    #endregion

    #region requests
    public class BaseRequest
    {
        readonly List<string> queryOptions = new List<string>();

        public BaseRequest(string requestUrl, GraphServiceClient client) { RequestUrl = requestUrl; Client = client; }
        public string RequestUrl { get; internal set; }
        public GraphServiceClient Client { get; }
        public List<HeaderOption> Headers { get; } = new List<HeaderOption>();
        /// <summary>The user a sign-in provider gets a token for (Microsoft.Graph.Auth's WithUsernamePassword).</summary>
        public string UserName { get; set; }

        protected void AddQueryOption(string name, string value) => queryOptions.Add(name + "=" + Uri.EscapeDataString(value));

        /// <summary>Sends the request through the client's authentication provider; an error status throws.</summary>
        protected async Task<T> SendAsync<T>(HttpMethod method, object body = null)
        {
            string url = RequestUrl + (queryOptions.Count == 0 ? "" : (RequestUrl.Contains("?") ? "&" : "?") + string.Join("&", queryOptions));
            Serializer serializer = new Serializer();
            using (HttpRequestMessage request = new HttpRequestMessage(method, url))
            {
                foreach (HeaderOption header in Headers)
                    request.Headers.TryAddWithoutValidation(header.Name, header.Value);
                if (body != null)
                    request.Content = new StringContent(serializer.SerializeObject(body), Encoding.UTF8, "application/json");
                if (UserName != null)
                    request.Properties["UserName"] = UserName;
                if (Client.AuthenticationProvider != null)
                    await Client.AuthenticationProvider.AuthenticateRequestAsync(request);
                using (HttpResponseMessage response = await Client.HttpClient.SendAsync(request))
                {
                    // An error status throws HttpRequestException carrying the status, reason and
                    // body, where the real SDK throws ServiceException.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync()}");
                    return await new ResponseHandler(serializer).HandleResponse<T>(response);
                }
            }
        }
    }

    public interface IEntityRequest<T> { Task<T> GetAsync(); }

    public class EntityRequest<T> : BaseRequest, IEntityRequest<T>
    {
        public EntityRequest(string url, GraphServiceClient client) : base(url, client) { }
        public Task<T> GetAsync() => SendAsync<T>(HttpMethod.Get);
    }

    public interface IUserRequest : IEntityRequest<User> { }
    public class UserRequest : EntityRequest<User>, IUserRequest { public UserRequest(string url, GraphServiceClient client) : base(url, client) { } }
    public interface IMailFolderRequest : IEntityRequest<MailFolder> { }
    public class MailFolderRequest : EntityRequest<MailFolder>, IMailFolderRequest { public MailFolderRequest(string url, GraphServiceClient client) : base(url, client) { } }

    public interface ICollectionPage<T, TRequest> : IList<T>
    {
        IList<T> CurrentPage { get; }
        TRequest NextPageRequest { get; }
    }

    public class CollectionPage<T, TRequest> : List<T>, ICollectionPage<T, TRequest>
    {
        public IList<T> CurrentPage => this;
        public TRequest NextPageRequest { get; set; }
    }

    public interface ICollectionRequest<TRequest, TPage>
    {
        List<HeaderOption> Headers { get; }
        TRequest Filter(string value);
        TRequest OrderBy(string value);
        TRequest Top(int value);
        Task<TPage> GetAsync();
    }

    /// <summary>A collection GET ($filter, $orderby, $top) read a page at a time; NextPageRequest follows "@odata.nextLink".</summary>
    public class CollectionRequest<T, TRequest, TPage, TPageClass> : BaseRequest, ICollectionRequest<TRequest, TPage>
        where TRequest : class where TPageClass : CollectionPage<T, TRequest>, TPage, new()
    {
        public CollectionRequest(string url, GraphServiceClient client) : base(url, client) { }

        public TRequest Filter(string value) { AddQueryOption("$filter", value); return this as TRequest; }
        public TRequest OrderBy(string value) { AddQueryOption("$orderby", value); return this as TRequest; }
        public TRequest Top(int value) { AddQueryOption("$top", value.ToString()); return this as TRequest; }

        public async Task<TPage> GetAsync()
        {
            CollectionResponse<T> response = await SendAsync<CollectionResponse<T>>(HttpMethod.Get);
            TPageClass page = new TPageClass();
            if (response?.Value != null)
                page.AddRange(response.Value);
            if (!string.IsNullOrEmpty(response?.NextLink))
                page.NextPageRequest = (TRequest)Activator.CreateInstance(GetType(), response.NextLink, Client);
            return page;
        }

        public Task<T> AddAsync(T item) => SendAsync<T>(HttpMethod.Post, item);
    }

    public interface IUserMailFoldersCollectionRequest : ICollectionRequest<IUserMailFoldersCollectionRequest, IUserMailFoldersCollectionPage> { }
    public interface IUserMailFoldersCollectionPage : ICollectionPage<MailFolder, IUserMailFoldersCollectionRequest> { }
    public class UserMailFoldersCollectionPage : CollectionPage<MailFolder, IUserMailFoldersCollectionRequest>, IUserMailFoldersCollectionPage { }
    public class UserMailFoldersCollectionRequest : CollectionRequest<MailFolder, IUserMailFoldersCollectionRequest, IUserMailFoldersCollectionPage, UserMailFoldersCollectionPage>, IUserMailFoldersCollectionRequest
    { public UserMailFoldersCollectionRequest(string url, GraphServiceClient client) : base(url, client) { } }

    public interface IMailFolderChildFoldersCollectionRequest : ICollectionRequest<IMailFolderChildFoldersCollectionRequest, IMailFolderChildFoldersCollectionPage> { }
    public interface IMailFolderChildFoldersCollectionPage : ICollectionPage<MailFolder, IMailFolderChildFoldersCollectionRequest> { }
    public class MailFolderChildFoldersCollectionPage : CollectionPage<MailFolder, IMailFolderChildFoldersCollectionRequest>, IMailFolderChildFoldersCollectionPage { }
    public class MailFolderChildFoldersCollectionRequest : CollectionRequest<MailFolder, IMailFolderChildFoldersCollectionRequest, IMailFolderChildFoldersCollectionPage, MailFolderChildFoldersCollectionPage>, IMailFolderChildFoldersCollectionRequest
    { public MailFolderChildFoldersCollectionRequest(string url, GraphServiceClient client) : base(url, client) { } }

    public interface IMailFolderMessagesCollectionRequest : ICollectionRequest<IMailFolderMessagesCollectionRequest, IMailFolderMessagesCollectionPage> { }
    public interface IMailFolderMessagesCollectionPage : ICollectionPage<Message, IMailFolderMessagesCollectionRequest> { }
    public class MailFolderMessagesCollectionPage : CollectionPage<Message, IMailFolderMessagesCollectionRequest>, IMailFolderMessagesCollectionPage { }
    public class MailFolderMessagesCollectionRequest : CollectionRequest<Message, IMailFolderMessagesCollectionRequest, IMailFolderMessagesCollectionPage, MailFolderMessagesCollectionPage>, IMailFolderMessagesCollectionRequest
    { public MailFolderMessagesCollectionRequest(string url, GraphServiceClient client) : base(url, client) { } }

    public interface IMessageDeltaRequest : ICollectionRequest<IMessageDeltaRequest, IMessageDeltaCollectionPage> { }
    public interface IMessageDeltaCollectionPage : ICollectionPage<Message, IMessageDeltaRequest> { }
    public class MessageDeltaCollectionPage : CollectionPage<Message, IMessageDeltaRequest>, IMessageDeltaCollectionPage { }
    public class MessageDeltaRequest : CollectionRequest<Message, IMessageDeltaRequest, IMessageDeltaCollectionPage, MessageDeltaCollectionPage>, IMessageDeltaRequest
    { public MessageDeltaRequest(string url, GraphServiceClient client) : base(url, client) { } }

    public interface IOutlookUserMasterCategoriesCollectionRequest : ICollectionRequest<IOutlookUserMasterCategoriesCollectionRequest, IOutlookUserMasterCategoriesCollectionPage> { }
    public interface IOutlookUserMasterCategoriesCollectionPage : ICollectionPage<OutlookCategory, IOutlookUserMasterCategoriesCollectionRequest> { }
    public class OutlookUserMasterCategoriesCollectionPage : CollectionPage<OutlookCategory, IOutlookUserMasterCategoriesCollectionRequest>, IOutlookUserMasterCategoriesCollectionPage { }
    public class OutlookUserMasterCategoriesCollectionRequest : CollectionRequest<OutlookCategory, IOutlookUserMasterCategoriesCollectionRequest, IOutlookUserMasterCategoriesCollectionPage, OutlookUserMasterCategoriesCollectionPage>, IOutlookUserMasterCategoriesCollectionRequest
    { public OutlookUserMasterCategoriesCollectionRequest(string url, GraphServiceClient client) : base(url, client) { } }

    public interface IUserContactsCollectionRequest : ICollectionRequest<IUserContactsCollectionRequest, IUserContactsCollectionPage> { }
    public interface IUserContactsCollectionPage : ICollectionPage<Contact, IUserContactsCollectionRequest> { }
    public class UserContactsCollectionPage : CollectionPage<Contact, IUserContactsCollectionRequest>, IUserContactsCollectionPage { }
    public class UserContactsCollectionRequest : CollectionRequest<Contact, IUserContactsCollectionRequest, IUserContactsCollectionPage, UserContactsCollectionPage>, IUserContactsCollectionRequest
    { public UserContactsCollectionRequest(string url, GraphServiceClient client) : base(url, client) { } }
    #endregion
}
