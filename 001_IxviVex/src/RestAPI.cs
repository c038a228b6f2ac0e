/*
 * Sends HTTP GET, POST, PATCH, PUT and DELETE requests built from a URL, an optional Authorization
 * header, extra headers and an optional string body. It returns either the raw HttpResponseMessage
 * or, in the content helpers, the body read as text. The public wrappers only build a Basic or
 * Bearer AuthenticationHeaderValue, or pass null, and hand it to a per-verb core method. Each core
 * creates a new HttpClient, sets the Accept header, attaches any body as UTF-8 StringContent and
 * sends the request. All cores except PUT wait on SendAsync synchronously, so their returned task
 * is already complete. Apart from the process-wide ServicePointManager protocol list written by
 * the GET cores, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace IxviVex
{
    /// <summary>
    /// Holds only static members, so callers use it without creating an instance.
    /// </summary>
    internal class RestAPI
    {
        //認証なしでHttpResponseを返す
        public static async Task<HttpResponseMessage> GetHttpResponse(string url) {
            // With three arguments, C# overload resolution picks the public dictionary overload,
            // because the string-header overload would need its fourth parameter filled by a
            // default; the request goes out with no Authorization header.
            return await RestAPI.GetHttpResponse(url, null, null);
        }
        //Basic認証してHttpResponseを返す
        public static async Task<HttpResponseMessage> GetHttpResponseWithBasicAuth(string url, string username, string password) {
            // The credentials are joined with a colon before encoding, e.g. "user" and "pass"
            // become "user:pass" and then pass through Base64.Encode; like the no-auth call, this
            // resolves to the dictionary overload with no extra headers.
            return await RestAPI.GetHttpResponse(url,
                new AuthenticationHeaderValue(Constants.BasicAuthHeader, Base64.Encode(username + ":" + password)),
                null);
        }

        /// <summary>
        /// Expects credentials that are already encoded and places them unchanged after the Basic
        /// scheme name.
        /// </summary>
        public static async Task<HttpResponseMessage> GetHttpResponseWithBasicAuth(string url,string encodedCredentials)
        {
            return await RestAPI.GetHttpResponse(url, new AuthenticationHeaderValue(Constants.BasicAuthHeader, encodedCredentials), null);
        }

        public static async Task<HttpResponseMessage> GetHttpResponseWithBearerToken(string url, string token, string additionalHeader = null, string additionalHeaderValue = null)
        {
            // Passing four arguments selects the private single-header overload, so the extra
            // header is only sent when its name is not blank.
            return await RestAPI.GetHttpResponse(url, new AuthenticationHeaderValue(Constants.BearerAuthHeader, token), additionalHeader, additionalHeaderValue);
        }

        /// <summary>
        /// Core GET for at most one extra header; the Accept header is always the JSON media type
        /// from Constants.
        /// </summary>
        private static async Task<HttpResponseMessage> GetHttpResponse(string url, AuthenticationHeaderValue authHeader, string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                // This setting applies to the whole process, not just this request, and is
                // rewritten on every GET; the other verbs here do not set it and use whatever
                // value is current.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Get, url);
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ContentTypeApplicationJson));
                if (authHeader != null)
                {
                    msg.Headers.Authorization = authHeader;
                }
                // Only the header name is checked; the value is passed to Headers.Add as given.
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    msg.Headers.Add(additionalHeader,additionalHeaderValue);
                }
                var task = httpClient.SendAsync(msg);
                // Failures during Wait arrive wrapped in an AggregateException, and the catch
                // rethrows that wrapper to the caller.
                task.Wait();
                // Any status code, including 4xx and 5xx, is returned as a normal response;
                // SendAsync does not throw for them.
                response = task.Result;
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }

        /// <summary>
        /// Core GET that takes any number of extra headers; a null dictionary simply means none.
        /// </summary>
        public static async Task<HttpResponseMessage> GetHttpResponse(string url, AuthenticationHeaderValue authHeader, Dictionary<string,string> additionalHeaderValues = null)
        {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Get, url);
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ContentTypeApplicationJson));
                if (authHeader != null)
                {
                    msg.Headers.Authorization = authHeader;
                }
                if (additionalHeaderValues != null)
                {
                    foreach (string key in additionalHeaderValues.Keys)
                    {
                        // Entries with a null, empty or whitespace value are skipped, e.g.
                        // {"X-A":"1","X-B":""} sends only X-A.
                        if (!string.IsNullOrWhiteSpace(additionalHeaderValues[key]))
                        {
                            msg.Headers.Add(key, additionalHeaderValues[key]);
                        }
                    }
                }
                var task = httpClient.SendAsync(msg);
                task.Wait();
                response = task.Result;
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }
        /// <summary>
        /// Reads the body as text whatever the status code, so an error page or error JSON comes
        /// back as an ordinary string.
        /// </summary>
        private static async Task<string> GetHttpResponseContent(string url, AuthenticationHeaderValue authHeader) {
            string content;
            try
            {
                var response = await 
                    RestAPI.GetHttpResponse(url, authHeader, null);
                content = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                throw e;
            }
            return content;
        }

        /// <summary>
        /// Here headers must not be null, because its keys are enumerated without a check; each
        /// entry is added with no filtering of blank values.
        /// </summary>
        public static async Task<HttpResponseMessage> PostHttpResponse(string url, Dictionary<string,string> headers, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue= null) {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, url);
                foreach (var key in headers.Keys)
                {
                    // These go into the request header collection, which rejects content headers
                    // such as Content-Type; a body's type must come through contentType.
                    msg.Headers.Add(key, headers[key]);
                }
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ContentTypeApplicationJson));
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    msg.Headers.Add(additionalHeader, additionalHeaderValue);
                }
                // A null or whitespace body means the request is sent without content, and
                // contentType is then unused.
                if( !string.IsNullOrWhiteSpace(content) )
                {
                    msg.Content = new StringContent(content, Encoding.UTF8, contentType);
                }
                var task = httpClient.SendAsync(msg);
                task.Wait();
                response = task.Result;
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }

        public static async Task<HttpResponseMessage> PostHttpResponseWithBasicAuth(string url, string username, string password, string content, string contentType = Constants.ContentTypeApplicationJson)
        {
            // Resolves to the AuthenticationHeaderValue overload below, with no extra header.
            return await RestAPI.PostHttpResponse(url, new AuthenticationHeaderValue(Constants.BasicAuthHeader,Base64.Encode(username + ":" + password)), content, contentType);
        }

        /// <summary>
        /// Core POST: sets the Authorization header only when one is given, always asks for JSON,
        /// and attaches the body with contentType as its media type.
        /// </summary>
        public static async Task<HttpResponseMessage> PostHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, url);
                if (authHeader != null)
                {
                    msg.Headers.Authorization = authHeader;
                }
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ContentTypeApplicationJson));
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    msg.Headers.Add(additionalHeader, additionalHeaderValue);
                }
                if (!string.IsNullOrWhiteSpace(content))
                {
                    msg.Content = new StringContent(content, Encoding.UTF8, contentType);
                }
                var task = httpClient.SendAsync(msg);
                task.Wait();
                response = task.Result;
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }

        public static async Task<HttpResponseMessage> PostHttpResponseWithBearerToken(string url, string token,string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null) {
            // Passes the optional extra header through unchanged; it is dropped when its name is
            // blank.
            return await RestAPI.PostHttpResponse(url, new AuthenticationHeaderValue(Constants.BearerAuthHeader,token), content, contentType, additionalHeader, additionalHeaderValue);
        }

        private static async Task<string> PostHttpResponseContent(string url, AuthenticationHeaderValue authHeader, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null) {
            // The inner await gets the response and the outer await reads its body, so the text is
            // returned even for non-success statuses.
            return await (await RestAPI.PostHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue)).Content.ReadAsStringAsync();
        }

        public static async Task<HttpResponseMessage> PatchHttpResponseWithBearerToken(string url, string token, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null) {
            // Same shape as the Bearer POST wrapper, routed to the PATCH core.
            return await RestAPI.PatchHttpResponse(url, new AuthenticationHeaderValue(Constants.BearerAuthHeader, token), content, contentType, additionalHeader, additionalHeaderValue);
        }

        public static async Task<HttpResponseMessage> PatchHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                // The method is built from its name rather than from a predefined HttpMethod
                // value; the rest mirrors the POST core.
                HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                if (authHeader != null)
                {
                    msg.Headers.Authorization = authHeader;
                }
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ContentTypeApplicationJson));
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    msg.Headers.Add(additionalHeader, additionalHeaderValue);
                }
                if (!string.IsNullOrWhiteSpace(content))
                {
                    msg.Content = new System.Net.Http.StringContent(content, System.Text.Encoding.UTF8,contentType);
                }
                var task = httpClient.SendAsync(msg);
                task.Wait();
                response = task.Result;
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }

        /// <summary>
        /// Core PUT; unlike the other cores it awaits SendAsync instead of waiting on it.
        /// </summary>
        private static async Task<HttpResponseMessage> PutHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Put, url);
                if (authHeader != null)
                {
                    msg.Headers.Authorization = authHeader;
                }
                msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ContentTypeApplicationJson));
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    msg.Headers.Add(additionalHeader, additionalHeaderValue);
                }
                if (!string.IsNullOrWhiteSpace(content))
                {
                    msg.Content = new StringContent(content, Encoding.UTF8, contentType);
                }
                // Because this is awaited, a send failure reaches the caller as the original
                // exception rather than inside an AggregateException.
                response = await httpClient.SendAsync(msg);
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }

        public static async Task<string> PutHttpResponseContent(string url, AuthenticationHeaderValue authHeader, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null) {
            // Returns only the body text, so callers cannot see the status code from this helper.
            return await (await RestAPI.PutHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue)).Content.ReadAsStringAsync();
        }

        public static async Task<HttpResponseMessage> PutHttpResponseWithBearerToken(string url, string token, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null) {
            // Returns the full response, status included, unlike PutHttpResponseContent.
            return await RestAPI.PutHttpResponse(url, new AuthenticationHeaderValue(Constants.BearerAuthHeader,token),content, contentType, additionalHeader, additionalHeaderValue);
        }

        public static async Task<HttpResponseMessage> DeleteHttpResponseWithBasicAuth(string url, string username, string password, string content, string contentType = Constants.ContentTypeApplicationJson)
        {
            // Sends no extra header; contentType sets both the Accept header and the body type in
            // the core.
            return await RestAPI.DeleteHttpResponse(url, 
                new AuthenticationHeaderValue(Constants.BasicAuthHeader, Base64.Encode(username + ":" + password)), 
                content, contentType);
        }

        /// <summary>
        /// Core DELETE: unlike the other verbs, the Accept header comes from contentType instead of
        /// always being JSON.
        /// </summary>
        public static async Task<HttpResponseMessage> DeleteHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = Constants.ContentTypeApplicationJson, string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpResponseMessage response = null;
            try
            {
                HttpClient httpClient = new HttpClient();
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Delete, url);
                if (authHeader != null)
                {
                    msg.Headers.Authorization = authHeader;
                }
                // A blank contentType leaves the request with no Accept header at all.
                if (!string.IsNullOrWhiteSpace(contentType))
                {
                    msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                }
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    msg.Headers.Add(additionalHeader, additionalHeaderValue);
                }
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // A DELETE body is attached only when content is non-blank; otherwise the
                    // request carries no content.
                    msg.Content = new StringContent(content, Encoding.UTF8, contentType);
                }
                var task = httpClient.SendAsync(msg);
                task.Wait();
                // As in the other waiting cores, the finished response is returned without
                // checking its status code.
                response = task.Result;
            }
            catch (Exception e)
            {
                throw e;
            }
            return response;
        }

    }
}
