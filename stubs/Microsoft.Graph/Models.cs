// Stand-in for the Microsoft.Graph SDK (v1-3 style) model classes: plain classes that Newtonsoft.Json reads and
// writes under Microsoft Graph's JSON names (camelCase, "@odata.type"); members the callers do not name land in
// AdditionalData.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Entity
    {
        public string Id { get; set; }
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        [JsonProperty("address", NullValueHandling = NullValueHandling.Ignore)]
        public string Address { get; set; }
    }

    public class Recipient
    {
        [JsonProperty("emailAddress", NullValueHandling = NullValueHandling.Ignore)]
        public EmailAddress EmailAddress { get; set; }
    }

    public class ItemBody
    {
        [JsonProperty("content", NullValueHandling = NullValueHandling.Ignore)]
        public string Content { get; set; }
    }

    public class Message : Entity
    {
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public Recipient From { get; set; }
        public Recipient Sender { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
        public IEnumerable<Recipient> CcRecipients { get; set; }
        public IEnumerable<Recipient> BccRecipients { get; set; }
        public DateTimeOffset? ReceivedDateTime { get; set; }
        public DateTimeOffset? SentDateTime { get; set; }
        public IEnumerable<string> Categories { get; set; }
        public bool? HasAttachments { get; set; }
        [JsonConverter(typeof(PageConverter<MessageAttachmentsCollectionPage>))]
        public IMessageAttachmentsCollectionPage Attachments { get; set; }
    }

    public interface IMessageAttachmentsCollectionPage : IList<Attachment> { }
    public class MessageAttachmentsCollectionPage : List<Attachment>, IMessageAttachmentsCollectionPage { }

    /// <summary>An attachment; a "#microsoft.graph.fileAttachment" is read as a FileAttachment.</summary>
    [JsonConverter(typeof(AttachmentConverter))]
    public class Attachment : Entity
    {
        public string Name { get; set; }
        public bool? IsInline { get; set; }
    }

    public class FileAttachment : Attachment
    {
        public byte[] ContentBytes { get; set; }
    }

    public class MailFolder : Entity
    {
        public string DisplayName { get; set; }
    }

    public class Contact : Entity
    {
        public IEnumerable<string> Categories { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum CategoryColor
    {
        None = -1, Preset0, Preset1, Preset2, Preset3, Preset4, Preset5, Preset6, Preset7, Preset8, Preset9, Preset10, Preset11,
        Preset12, Preset13, Preset14, Preset15, Preset16, Preset17, Preset18, Preset19, Preset20, Preset21, Preset22, Preset23, Preset24
    }

    public class OutlookCategory : Entity
    {
        public string DisplayName { get; set; }
        public CategoryColor? Color { get; set; }
    }

    public class User : Entity { }
    public class Site : Entity { }
    public class Drive : Entity { }

    /// <summary>Reads a JSON array into the collection page type the property names.</summary>
    public class PageConverter<TPage> : JsonConverter where TPage : new()
    {
        public override bool CanConvert(Type objectType) => true;
        public override bool CanWrite => false;
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            TPage page = new TPage();
            serializer.Populate(reader, page);
            return page;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    /// <summary>Picks the attachment class by its "@odata.type".</summary>
    public class AttachmentConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(Attachment).IsAssignableFrom(objectType);
        public override bool CanWrite => false;
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject json = JObject.Load(reader);
            bool isFile = string.Equals((string)json["@odata.type"], "#microsoft.graph.fileAttachment", StringComparison.OrdinalIgnoreCase);
            // Other types, such as "#microsoft.graph.itemAttachment", stay a plain Attachment
            // here, while the real SDK reads them into their own subclasses.
            object attachment = Activator.CreateInstance(isFile && objectType == typeof(Attachment) ? typeof(FileAttachment) : objectType);
            serializer.Populate(json.CreateReader(), attachment);
            return attachment;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
