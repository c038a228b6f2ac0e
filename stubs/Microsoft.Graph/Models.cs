// Stand-in for the Microsoft.Graph SDK (v1-3 style) model classes: plain classes that Newtonsoft.Json reads under
// Microsoft Graph's JSON names. Only the mail classes QuavoRaActSDK reads.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class EmailAddress
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
    }

    public class Recipient
    {
        [JsonProperty("emailAddress")]
        public EmailAddress EmailAddress { get; set; }
    }

    public class ItemBody
    {
        [JsonProperty("content")]
        public string Content { get; set; }
    }

    public class Message
    {
        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("body")]
        public ItemBody Body { get; set; }

        [JsonProperty("from")]
        public Recipient From { get; set; }

        [JsonProperty("toRecipients")]
        public IEnumerable<Recipient> ToRecipients { get; set; }

        [JsonProperty("ccRecipients")]
        public IEnumerable<Recipient> CcRecipients { get; set; }

        [JsonProperty("bccRecipients")]
        public IEnumerable<Recipient> BccRecipients { get; set; }

        [JsonProperty("receivedDateTime")]
        public DateTimeOffset? ReceivedDateTime { get; set; }

        [JsonProperty("sentDateTime")]
        public DateTimeOffset? SentDateTime { get; set; }
    }
}
