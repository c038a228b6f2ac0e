/*
 * Sends GET, POST, PATCH, PUT and DELETE requests and returns the response, using static helpers
 * that build an Authorization header and pass it to one core builder per verb. A helper can build
 * that header from a username and password, from pre-encoded credentials or from a token. Each
 * core builder creates its own HttpClient and request, sets the Accept header, adds the optional
 * authorization and extra headers, and attaches a UTF-8 string body when one is given. A few
 * wrappers read the response body into a string, which lets callers skip handling the
 * HttpResponseMessage.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace IxviVex
{
    /// <summary>
    /// Holds no instance state: every member is static, and each call builds a fresh client and
    /// request, so calls do not share headers or bodies.
    /// </summary>
    class RestAPI
    {
        /// <summary>
        /// Plain GET with no Authorization header and no extra headers; only the JSON Accept header
        /// is sent.
        /// </summary>
        static public async Task<HttpResponseMessage> GetHttpResponse(string url)
        {
            try
            {
                // Passing null as the third argument means no extra headers are added, whichever
                // core GET overload takes the call.
                return await GetHttpResponse(url, null, null);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// GET with Basic authentication built from a username and password.
        /// </summary>
        static public async Task<HttpResponseMessage> GetHttpResponseWithBasicAuth(string url, string username, string password)
        {
            try
            {
                // The credentials are joined with a colon before going through Base64.Encode, so
                // user "user" and password "pass" become the string "user:pass" ahead of encoding.
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Basic", Base64.Encode($"{username}:{password}"));
                return await GetHttpResponse(url, authHeader, null);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Overload for callers that already hold the encoded credentials.
        /// </summary>
        static public async Task<HttpResponseMessage> GetHttpResponseWithBasicAuth(string url, string encodedCredentials)
        {
            try
            {
                // The string is used verbatim as the Basic parameter, so it must already be in the
                // encoded user:password form the server expects.
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Basic", encodedCredentials);
                return await GetHttpResponse(url, authHeader, null);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// GET with a Bearer token plus at most one optional extra header, forwarded to the
        /// single-header core builder.
        /// </summary>
        static public async Task<HttpResponseMessage> GetHttpResponseWithBearerToken(string url, string token, string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Bearer", token);
                return await GetHttpResponse(url, authHeader, additionalHeader, additionalHeaderValue);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Core GET builder for a single optional extra header, and the bearer-token GET relies on
        /// it for that header.
        /// </summary>
        static private async Task<HttpResponseMessage> GetHttpResponse(string url, AuthenticationHeaderValue authHeader, string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpClient client = new HttpClient();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                // JSON is always requested here, whatever the server can return.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (authHeader != null)
                    request.Headers.Authorization = authHeader;

                // A blank or whitespace header name skips the header. A name that .NET treats as a
                // content header, such as Content-Type, makes Headers.Add throw
                // InvalidOperationException.
                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    request.Headers.Add(additionalHeader, additionalHeaderValue);
                }

                var task = client.SendAsync(request);
                task.Wait();
                return task.Result;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Core GET builder for any number of extra headers given as a name-to-value dictionary.
        /// </summary>
        static public async Task<HttpResponseMessage> GetHttpResponse(string url, AuthenticationHeaderValue authHeader, Dictionary<string, string> additionalHeaderValues = null)
        {
            try
            {
                HttpClient client = new HttpClient();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (authHeader != null)
                    request.Headers.Authorization = authHeader;

                // A null dictionary adds nothing. An empty dictionary also adds nothing.
                if (additionalHeaderValues != null)
                {
                    foreach (string key in additionalHeaderValues.Keys)
                    {
                        // Entries whose value is null, empty or whitespace are skipped rather than
                        // sent blank. For example, {"X-Trace": "", "X-Id": "7"} adds only X-Id: 7.
                        if (!string.IsNullOrWhiteSpace(additionalHeaderValues[key]))
                        {
                            request.Headers.Add(key, additionalHeaderValues[key]);
                        }
                    }
                }

                var task = client.SendAsync(request);
                task.Wait();
                return task.Result;
            }
            catch(Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a GET and returns the body as text. A null third argument is passed, so only the
        /// Accept and optional Authorization headers are sent.
        /// </summary>
        static private async Task<string> GetHttpResponseContent(string url, AuthenticationHeaderValue authHeader)
        {
            try
            {
                HttpResponseMessage response = await GetHttpResponse(url, authHeader, null);

                // SendAsync does not throw on 4xx or 5xx statuses, so an error response's body is
                // returned as text just like a success body.
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// POST whose headers come from a dictionary rather than an AuthenticationHeaderValue, plus
        /// one optional extra header.
        /// </summary>
        static public async Task<HttpResponseMessage> PostHttpResponse(string url, Dictionary<string, string> headers, string content,
                                                                       string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpClient client = new HttpClient();
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
                // The headers dictionary must not be null, or this loop throws. Unlike the GET
                // builder, this loop does not skip blank values.
                foreach (string key in headers.Keys)
                    request.Headers.Add(key, headers[key]);

                // The Accept header is added after the caller's headers, so a caller-supplied
                // Accept entry gets application/json alongside it.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    request.Headers.Add(additionalHeader, additionalHeaderValue);
                }

                // A null, empty or whitespace-only body such as "  " sends no content at all, so
                // there is no Content-Type header either.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // The content type and the UTF-8 charset go on the body's Content-Type header.
                    // A malformed contentType makes the StringContent constructor throw.
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                }

                var task = client.SendAsync(request);
                task.Wait();
                return task.Result;
            }
            catch (Exception e)
            {
                throw;
            }
        }


        /// <summary>
        /// POST with Basic authentication. The credential encoding is the same as for the Basic
        /// GET, and no extra header is sent.
        /// </summary>
        static public async Task<HttpResponseMessage> PostHttpResponseWithBasicAuth(string url, string username, string password,
                                                                                                    string content, string contentType = "application/json")
        {
            try
            {
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Basic", Base64.Encode($"{username}:{password}"));
                return await PostHttpResponse(url, authHeader, content, contentType, null, null);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Core POST builder, used by both the Basic and Bearer POST helpers and by the POST
        /// content reader.
        /// </summary>
        static public async Task<HttpResponseMessage> PostHttpResponse(string url, AuthenticationHeaderValue authHeader, string content,
                                                                       string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpClient client = new HttpClient(new HttpClientHandler());
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
                // A null authHeader simply leaves the Authorization header unset, so this builder
                // also serves unauthenticated POSTs.
                if (authHeader != null)
                    request.Headers.Authorization = authHeader;

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    request.Headers.Add(additionalHeader, additionalHeaderValue);
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                }

                var task = client.SendAsync(request);
                task.Wait();

                return task.Result;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// POST with a Bearer token. The token is placed after the Bearer scheme unchanged, and any
        /// extra header is forwarded as given.
        /// </summary>
        static public async Task<HttpResponseMessage> PostHttpResponseWithBearerToken(string url, string token, string content,
                                                                                      string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Bearer", token);
                return await PostHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a POST through the core builder and returns the response body as text, whatever the
        /// status code.
        /// </summary>
        static private async Task<string> PostHttpResponseContent(string url, AuthenticationHeaderValue authHeader, string content,
                                                                  string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpResponseMessage response = await PostHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// PATCH with a Bearer token, forwarding the body, content type and optional extra header
        /// to the core PATCH builder.
        /// </summary>
        static public async Task<HttpResponseMessage> PatchHttpResponseWithBearerToken(string url, string token, string content, string contentType = "application/json",
                                                                                       string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Bearer", token);
                return await PatchHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Core PATCH builder. Apart from the verb, it applies the same header and body rules as
        /// the core POST builder.
        /// </summary>
        static public async Task<HttpResponseMessage> PatchHttpResponse(string url, AuthenticationHeaderValue authHeader, string content,
                                                                        string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpClient client = new HttpClient();
                // PATCH is built from its method name string instead of a predefined HttpMethod
                // member.
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                if (authHeader != null)
                    request.Headers.Authorization = authHeader;

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    request.Headers.Add(additionalHeader, additionalHeaderValue);
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                }

                var task = client.SendAsync(request);
                task.Wait();

                return task.Result;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Core PUT builder, shared by the Bearer PUT helper and the PUT content reader. It applies
        /// the same header and body rules as POST.
        /// </summary>
        static private async Task<HttpResponseMessage> PutHttpResponse(string url, AuthenticationHeaderValue authHeader, string content,
                                                                       string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpClient client = new HttpClient();
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url);
                if (authHeader != null)
                    request.Headers.Authorization = authHeader;

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    request.Headers.Add(additionalHeader, additionalHeaderValue);
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                }

                // Unlike the other builders, this one awaits the send directly and returns the
                // response once it arrives.
                return await client.SendAsync(request);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a PUT and returns the response body as text, whatever the status code.
        /// </summary>
        static public async Task<string> PutHttpResponseContent(string url, AuthenticationHeaderValue authHeader, string content,
                                                              string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpResponseMessage response = await PutHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// PUT with a Bearer token, passed through the private core PUT builder.
        /// </summary>
        static public async Task<HttpResponseMessage> PutHttpResponseWithBearerToken(string url, string token, string content,
                                                                                     string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Bearer", token);
                return await PutHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// DELETE with Basic authentication that still allows a request body. The contentType goes
        /// to the core builder, which uses it for both Accept and the body.
        /// </summary>
        static public async Task<HttpResponseMessage> DeleteHttpResponseWithBasicAuth(string url, string username,
                                                                                      string password, string content, string contentType = "application/json")
        {
            try
            {
                AuthenticationHeaderValue authHeader = new AuthenticationHeaderValue("Basic", Base64.Encode($"{username}:{password}"));
                return await DeleteHttpResponse(url, authHeader, content, contentType, null, null);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Core DELETE builder. Unlike the other verbs, its Accept header comes from contentType
        /// instead of a fixed application/json.
        /// </summary>
        static public async Task<HttpResponseMessage> DeleteHttpResponse(string url, AuthenticationHeaderValue authHeader, string content,
                                                                         string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            try
            {
                HttpClient client = new HttpClient();
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, url);
                if (authHeader != null)
                    request.Headers.Authorization = authHeader;

                // With the default contentType, Accept is application/json. A blank contentType
                // sends no Accept header at all.
                if (!string.IsNullOrWhiteSpace(contentType))
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));

                if (!string.IsNullOrWhiteSpace(additionalHeader))
                {
                    request.Headers.Add(additionalHeader, additionalHeaderValue);
                }

                // A DELETE body is attached only when content has non-whitespace text, so most
                // DELETE calls can pass null here.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                }

                var task = client.SendAsync(request);
                task.Wait();

                return task.Result;
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
