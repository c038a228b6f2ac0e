// Stand-in for the Gmail API client library (Google.Apis.Gmail.v1, not served here): the Gmail REST v1
// resources the importer reads and sends, with their JSON names.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
    public class Label
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("name")] public virtual string Name { get; set; }
    }

    public class ListLabelsResponse
    {
        [JsonProperty("labels")] public virtual IList<Label> Labels { get; set; }
    }

    public class Message
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("labelIds")] public virtual IList<string> LabelIds { get; set; }
        [JsonProperty("internalDate")] public virtual long? InternalDate { get; set; }
        [JsonProperty("payload")] public virtual MessagePart Payload { get; set; }
        [JsonProperty("raw")] public virtual string Raw { get; set; }
    }

    public class ListMessagesResponse
    {
        [JsonProperty("messages")] public virtual IList<Message> Messages { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class MessagePart
    {
        [JsonProperty("mimeType")] public virtual string MimeType { get; set; }
        [JsonProperty("filename")] public virtual string Filename { get; set; }
        [JsonProperty("headers")] public virtual IList<MessagePartHeader> Headers { get; set; }
        [JsonProperty("body")] public virtual MessagePartBody Body { get; set; }
        [JsonProperty("parts")] public virtual IList<MessagePart> Parts { get; set; }
    }

    public class MessagePartHeader
    {
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class MessagePartBody
    {
        [JsonProperty("attachmentId")] public virtual string AttachmentId { get; set; }
        [JsonProperty("data")] public virtual string Data { get; set; }
    }

    public class ModifyMessageRequest
    {
        /// <summary>
        /// Only addLabelIds is mapped here. The library's ModifyMessageRequest also carries
        /// RemoveLabelIds.
        /// </summary>
        [JsonProperty("addLabelIds")] public virtual IList<string> AddLabelIds { get; set; }
    }
}
