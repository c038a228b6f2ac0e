// Stand-in for the Gmail API client library (Google.Apis.Gmail.v1, not served here): the Gmail service
// on the served Google.Apis base classes. The base URI is IXVIVEX_GMAIL_URL when
// set, Google's otherwise.
using System;
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    public class GmailService : BaseClientService
    {
        public GmailService(Initializer initializer) : base(initializer)
        {
            Users = new UsersResource(this);
        }

        public virtual UsersResource Users { get; }

        public override string Name => "gmail";
        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable("IXVIVEX_GMAIL_URL") ?? "https://gmail.googleapis.com/";
        public override string BasePath => "";
        public override string BatchUri => BaseUri + "batch";
        public override string BatchPath => "batch";
        public override IList<string> Features => new string[0];

        public class Scope
        {
            public static string GmailModify = "https://www.googleapis.com/auth/gmail.modify";
            public static string GmailLabels = "https://www.googleapis.com/auth/gmail.labels";
        }
    }
}
