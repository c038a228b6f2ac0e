/*
 * Sends requests to Microsoft Graph through the class's token-authenticated post and patch
 * helpers. One serializes a batch to the $batch endpoint and parses the reply. The other rewrites
 * a message's category list and patches it. Both return null on an unsuccessful status and read
 * the error body without using it.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using static IxviVex.scrOut;
using Message = Microsoft.Graph.Message;

namespace IxviVex
{
    public partial class GraphAPI
    {
        public async Task<BatchResponse> PostBatchResponseWithToken(BatchRequest batchRequest)
        {
#nullable enable
            BatchResponse? batchResponse = null;

            string url = $"{graphAPIEndpoint}/$batch";
            // Null properties are omitted, and dates are written in UTC to the second with a
            // trailing Z.
            var json = JsonConvert.SerializeObject(batchRequest, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy-MM-ddTHH:mm:ssZ"
            });
            HttpResponseMessage? response = await PostHttpResponseWithToken(url, json);
            // A null response or a failed status leaves batchResponse null, so callers must check
            // for null.
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    string responseRaw = await response.Content.ReadAsStringAsync();
                    batchResponse = JsonConvert.DeserializeObject<BatchResponse>(responseRaw);
                }
                else
                {
                    await response.Content.ReadAsStringAsync();
                }
            }

            return batchResponse;
        }

        /// <summary>
        /// Updates the categories of a Graph Message
        /// </summary>
        /// <param name="message">Graph Message to update</param>
        /// <returns>Updated Graph Message</returns>
        public async Task<Message?> UpdateMessage(Message message, string removeCategory, string newCategory)
        {
            StringBuilder finalPatchBack = new StringBuilder();
            finalPatchBack.Append($"{{\"categories\":[");
            // Existing categories are kept unless they match removeCategory, ignoring case; a
            // blank removeCategory keeps them all. For example, ["A","b"] with remove "B" and new
            // "C" gives {"categories":["A","C"]}.
            foreach (string item in message.Categories)
                if (string.IsNullOrWhiteSpace(removeCategory) || !item.Equals(removeCategory, StringComparison.CurrentCultureIgnoreCase))
                    finalPatchBack.Append($"\"{item}\",");
            // newCategory is always appended last, so it can appear twice if it was already
            // present and not removed.
            finalPatchBack.Append($"\"{newCategory}\"");
            finalPatchBack.Append($"]}}");

            var responseHandler = new ResponseHandler(new Serializer());
            // The message Id is substituted into the single-message endpoint template through
            // string.Format.
            var response = await PatchHttpResponseWithToken(string.Format(GetEndPointURL(graphAPIEndpoint_SingleMessage, true), message.Id), finalPatchBack.ToString());
            // A successful reply is deserialized into a Message by the Graph response handler.
            if (response.IsSuccessStatusCode)
                return await responseHandler.HandleResponse<Message>(response);
            else
            {
                await response.Content.ReadAsStringAsync();
            }
            return null;
        }
    }
}
