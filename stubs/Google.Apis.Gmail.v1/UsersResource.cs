// Stand-in for the Gmail API client library (Google.Apis.Gmail.v1, not served here): the users.labels,
// users.messages and users.messages.attachments requests, sending the Gmail REST v1 calls.
using Google.Apis.Discovery;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
    /// <summary>A request on gmail/v1/users/{userId}/... with its path and query parameters.</summary>
    public abstract class UserRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string method, path;
        private readonly object body;

        protected UserRequest(IClientService service, string method, string path, string userId, object body = null) : base(service)
        {
            this.method = method;
            this.path = path;
            this.body = body;
            UserId = userId;
            InitParameters();
        }

        [RequestParameter("userId", RequestParameterType.Path)]
        public virtual string UserId { get; private set; }

        /// <summary>
        /// The stub uses the path as the method name. The library gives the API method's name
        /// instead, such as "list" or "get".
        /// </summary>
        public override string MethodName => path;
        public override string HttpMethod => method;
        public override string RestPath => "gmail/v1/users/{userId}/" + path;
        protected override object GetBody() => body;

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var p in GetType().GetProperties())
            {
                var a = (RequestParameterAttribute)System.Attribute.GetCustomAttribute(p, typeof(RequestParameterAttribute));
                if (a != null)
                    RequestParameters.Add(a.Name, new Parameter { Name = a.Name, IsRequired = a.Type == RequestParameterType.Path, ParameterType = a.Type == RequestParameterType.Path ? "path" : "query" });
            }
        }
    }

    public class UsersResource
    {
        public UsersResource(IClientService service)
        {
            Labels = new LabelsResource(service);
            Messages = new MessagesResource(service);
        }

        public virtual LabelsResource Labels { get; }
        public virtual MessagesResource Messages { get; }

        public class LabelsResource
        {
            private readonly IClientService service;
            public LabelsResource(IClientService service) { this.service = service; }

            public virtual ListRequest List(string userId) => new ListRequest(service, userId);
            public virtual CreateRequest Create(Label body, string userId) => new CreateRequest(service, body, userId);

            public class ListRequest : UserRequest<ListLabelsResponse>
            {
                public ListRequest(IClientService service, string userId) : base(service, "GET", "labels", userId) { }
            }

            public class CreateRequest : UserRequest<Label>
            {
                public CreateRequest(IClientService service, Label body, string userId) : base(service, "POST", "labels", userId, body) { }
            }
        }

        public class MessagesResource
        {
            private readonly IClientService service;
            public MessagesResource(IClientService service)
            {
                this.service = service;
                Attachments = new AttachmentsResource(service);
            }

            public virtual AttachmentsResource Attachments { get; }

            public virtual ListRequest List(string userId) => new ListRequest(service, userId);
            public virtual GetRequest Get(string userId, string id) => new GetRequest(service, userId, id);
            public virtual ModifyRequest Modify(ModifyMessageRequest body, string userId, string id) => new ModifyRequest(service, body, userId, id);

            public class ListRequest : UserRequest<ListMessagesResponse>
            {
                public ListRequest(IClientService service, string userId) : base(service, "GET", "messages", userId) { }

                [RequestParameter("includeSpamTrash", RequestParameterType.Query)]
                public virtual bool? IncludeSpamTrash { get; set; }

                [RequestParameter("labelIds", RequestParameterType.Query)]
                public virtual string LabelIds { get; set; }

                [RequestParameter("q", RequestParameterType.Query)]
                public virtual string Q { get; set; }

                [RequestParameter("pageToken", RequestParameterType.Query)]
                public virtual string PageToken { get; set; }
            }

            public class GetRequest : UserRequest<Message>
            {
                public GetRequest(IClientService service, string userId, string id) : base(service, "GET", "messages/{id}", userId) { Id = id; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                [RequestParameter("format", RequestParameterType.Query)]
                public virtual FormatEnum? Format { get; set; }

                public enum FormatEnum
                {
                    [StringValue("minimal")] Minimal,
                    [StringValue("full")] Full,
                    [StringValue("raw")] Raw,
                    [StringValue("metadata")] Metadata,
                }
            }

            public class ModifyRequest : UserRequest<Message>
            {
                public ModifyRequest(IClientService service, ModifyMessageRequest body, string userId, string id) : base(service, "POST", "messages/{id}/modify", userId, body) { Id = id; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }
            }

            public class AttachmentsResource
            {
                private readonly IClientService service;
                public AttachmentsResource(IClientService service) { this.service = service; }

                public virtual GetRequest Get(string userId, string messageId, string id) => new GetRequest(service, userId, messageId, id);

                public class GetRequest : UserRequest<MessagePartBody>
                {
                    public GetRequest(IClientService service, string userId, string messageId, string id) : base(service, "GET", "messages/{messageId}/attachments/{id}", userId)
                    {
                        MessageId = messageId;
                        Id = id;
                    }

                    [RequestParameter("messageId", RequestParameterType.Path)]
                    public virtual string MessageId { get; private set; }

                    [RequestParameter("id", RequestParameterType.Path)]
                    public virtual string Id { get; private set; }
                }
            }
        }
    }
}
