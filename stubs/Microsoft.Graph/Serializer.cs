// Stand-in for the Microsoft.Graph SDK (v1-3 style) Serializer, ResponseHandler and the "...CollectionResponse"
// classes, over Newtonsoft.Json.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public class Serializer
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public string SerializeObject(object value) => JsonConvert.SerializeObject(value, settings);
    }

    public class ResponseHandler
    {
        readonly Serializer serializer;

        public ResponseHandler(Serializer serializer) { this.serializer = serializer; }

        /// <summary>
        /// Reads the body as T (default when empty); as the SDK does, a JSON object also gets the response's
        /// "statusCode" and "responseHeaders", which land in AdditionalData.
        /// </summary>
        public async Task<T> HandleResponse<T>(HttpResponseMessage response)
        {
            string content = response.Content == null ? null : await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(content))
                return default(T);
            JToken token = JToken.Parse(content);
            if (token is JObject json)
            {
                json["statusCode"] = response.StatusCode.ToString();
                json["responseHeaders"] = JObject.FromObject(response.Headers.ToDictionary(h => h.Key, h => h.Value));
            }
            return serializer.DeserializeObject<T>(token.ToString());
        }
    }

    public class CollectionResponse<T>
    {
        [JsonProperty("value")]
        public List<T> Value { get; set; }
        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class OutlookUserMasterCategoriesCollectionResponse : CollectionResponse<OutlookCategory> { }
    public class MailFolderChildFoldersCollectionResponse : CollectionResponse<MailFolder> { }
    public class MailFolderMessagesCollectionResponse : CollectionResponse<Message> { }
    public class UserContactsCollectionResponse : CollectionResponse<Contact> { }
    public class SiteDrivesCollectionResponse : CollectionResponse<Drive> { }
    public class SiteSitesCollectionResponse : CollectionResponse<Site> { }
}
