using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;
using Google.Apis;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Util.Store;
using Microsoft.Graph;
using Microsoft.Graph.Auth;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Microsoft.Exchange.WebServices.Data;

namespace IxviVex
{
    /// <summary>
    /// Handles all communication with the Microsoft Graph API.
    /// </summary>
    public partial class GraphAPI
    {
        /// <summary>
        /// Checks the <c>ExpiresOn</c> property that was returned with the <c>authResult</c> object to verify that the token is valid. If it's not valid this function refreshes the token automatically.
        /// </summary>
        /// <returns>Always true.</returns>
        private async Task<bool> VerifyTokenGraph()
        {
            // Refreshes once the token is within one minute of ExpiresOn, not after it lapses, so
            // a call started now does not reach the server with an expired token. A null
            // authResult skips the refresh entirely.
            if (authResult != null && DateTimeOffset.Now >= authResult.ExpiresOn.AddMinutes(-1))
            {
                // Reuses the account's username and current access token to fetch a new one;
                // authResult is expected to be replaced by Authenticate when it succeeds.
                bool success = await Authenticate(authResult.Account.Username, authResult.AccessToken, false, false);
                if (success)
                    Logging.WriteLine("Fetching a new access token...", null, true, false, false, null);
            }

            // The result of the refresh is not passed on: callers get true even when Authenticate
            // fails, so they cannot use this value to detect a stale token.
            return true;
        }
    }

    /// <summary>
    /// Encompasses the several individual requests that can be batched together for a single POST request to Microsoft Graph.
    /// </summary>
    public class BatchRequest
    {
        /// <summary>
        /// Property names are lower-case to match the JSON field names of a Graph batch payload
        /// when serialized with Newtonsoft.Json.
        /// </summary>
        public List<BatchStep> requests { get; set; }
    }

    /// <summary>
    /// Encompasses all the responses that were returned for the batched requests made in JSONBatchRequest.
    /// </summary>
    public class BatchResponse
    {
        public List<BatchResult> responses { get; set; }

        /// <summary>
        /// Constructor than initializes the List of BatchResult objects.
        /// </summary>
        public BatchResponse()
        {
            // Starts empty so callers can add or enumerate results without a null check, even when
            // no responses came back.
            responses = new List<BatchResult>();
        }
    }

    /// <summary>
    /// Defines a specific step of a batched request. A step is an individual API call.
    /// </summary>
    public class BatchStep
    {
        public string id { get; set; }
        public string method { get; set; }
        public string url { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public object body { get; set; }
        /// <summary>
        /// Ids of other steps in the same batch that must finish before this one runs.
        /// </summary>
        public string[] dependsOn { get; set; }
    }

    /// <summary>
    /// Defines the result for an individual batch API call.
    /// </summary>
    public class BatchResult
    {
        public string id { get; set; }
        public string status { get; set; }
        public Dictionary<string, string> headers { get; set; }
        /// <summary>
        /// Deserialized as a contact so a successful step yields contact fields directly, while a
        /// failed step fills status and error instead.
        /// </summary>
        public BatchContactResponseBoday body { get; set; }
    }

    /// <summary>
    /// Body of a batched contact response, with its status and error.
    /// </summary>
    public class BatchContactResponseBoday : Microsoft.Graph.Contact
    {
        public string status { get; set; }
        public Error error { get; set; }

    }

    /// <summary>
    /// Wraps an error returned by Microsoft Graph.
    /// </summary>
    public class BatchError
    {
        public Error error { get; set; }
    }

    /// <summary>
    /// Code and message of an error returned by Microsoft Graph.
    /// </summary>
    public class Error
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
