/*
 * Authenticates against a web API, then posts a new contact using the token it got. Login sends
 * basic credentials and the database-name header to the authorise endpoint and keeps the response
 * body in BearerToken. It reports failures as returned strings, with null meaning success or an
 * existing token. AddContact sends BearerToken as its authorization, so it expects Login to have
 * succeeded first. It returns the deserialized contact, or null after logging a failure. Each
 * method builds its URL by joining BaseEndPoint and an endpoint with one slash, and creates and
 * disposes its own HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IxviVex.WebApi;
using Newtonsoft.Json;
using Act.Shared.Collections;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Returns null on success and a user-facing error message otherwise, so callers tell the
        /// two apart with a null check rather than by catching exceptions.
        /// </summary>
        public async Task<string> Login(bool forceNew = false)
        {
            // A token already held ends the call at once, so forceNew is the only way to replace
            // it; nothing here checks whether the stored token still works.
            if (BearerToken != null && !forceNew) return null;
            using (var client = new HttpClient())
            {
                // BaseEndPoint already begins with BaseUrl. The slash is checked after it so the
                // endpoint parts join cleanly.
                var url = BaseEndPoint;
                // Example: BaseEndPoint "base" and AuthoriseEndPoint "auth" give "base/auth", and
                // a BaseEndPoint of "base/" gives the same result instead of a double slash.
                if (!url.EndsWith("/")) url += "/";
                url += AuthoriseEndPoint;
                Logging.WriteLine(url);

                // Always request the "application/json" data
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Adding the Act-Database-Name:<database> line to the header from ActDatabaseName
                client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);

                // Authenticate using the Basic encoded authorisation
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("IxviVex_basic",
                        Base64.Encode($"{ActUsername}:{ActPassword}"));

                try
                {
                    // Awaiting throws a network failure as the HttpRequestException itself, which
                    // the catch block below unpicks.
                    HttpResponseMessage response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        // The whole response body is stored as the token without any parsing, and
                        // AddContact later sends it as is in its authorization header.
                        BearerToken = await response.Content.ReadAsStringAsync();
                        return null;
                    }
                    else
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                        // A 404 is split by reason phrase. The standard "Not Found" phrase is
                        // logged and gets the publisher message, while a 404 with any other phrase
                        // is reported as an unauthorised or missing database.
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            if (response.ReasonPhrase == "Not Found")
                            {
                                Logging.WriteLine($"ERROR Reason: {response.StatusCode} {response.ReasonPhrase}");
                                Logging.WriteLine(url);
                                Logging.WriteLine(responseBody);
                                return $"ERROR Authorising User to use {BaseUrl}/{ActDatabaseName}. " +
                                       $"Refer to your publishers website or Antares contacts.";
                            }
                            return "The selected Database is either Unauthorised, or does not exist.";
                        }

                        // A body that is not JSON makes DeserializeObject throw, which lands in
                        // the catch below and comes back as exception text. An empty body
                        // deserializes to null and falls through to the reason-phrase checks.
                        var exception = JsonConvert.DeserializeObject<AuthoriseException>(responseBody);
                        if (exception != null)
                        {
                            Logging.WriteLine($"ERROR Reason: {response.StatusCode} {response.ReasonPhrase}");
                            Logging.WriteLine($"Database: {ActDatabaseName}");
                            Logging.WriteLine(url);
                            Logging.WriteLine(responseBody);
                            Logging.WriteLine($"{exception.message}: {exception.exceptionMessage}");
                            return "Error authorising User.";
                        }
                        else if (response.ReasonPhrase == "Internal Server Error")
                        {
                            return $"There is a database error in Antares to Today.\n";
                        }
                        return "Unknown server error.";
                    }
                }
                catch (Exception ex)
                {
                    // The chain checked is HttpRequestException, then WebException. Only that shape
                    // gets the friendly host message; anything else falls through to the generic
                    // message below.
                    if (ex is HttpRequestException)
                    {
                        var httpEx = (HttpRequestException)ex;
                        if (httpEx.InnerException != null && httpEx.InnerException is System.Net.WebException)
                        {
                            // A DNS failure is recognised only by this message prefix; any other
                            // WebException text is returned unchanged to the caller.
                            if (httpEx.InnerException.Message.StartsWith("The remote name could not be resolved"))
                            {
                                return $"The Publishers name '{BaseUrl}' could not be resolved " +
                                       $"as a useful web address.\nPlease contact your system administration.";
                            }
                            else
                            {
                                return httpEx.InnerException.Message;
                            }
                        }
                    }
                    // Any exception from the try block reaches this line unless it matched the
                    // WebException case above, including JSON parse failures in the error branch.
                    return Logging.InnerExceptionMessage(ex, true);
                }
            }
        }

        /// <summary>
        /// Returns the contact as the server sent it back, or null on any failure; errors are
        /// logged here and never reach the caller as exceptions.
        /// </summary>
        public async Task<Contact> AddContact(Contact NewContact)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    var url = BaseEndPoint;
                    if (!url.EndsWith("/")) url += "/";
                    url += NewContactEndPoint;
                    // The URL is logged here with console, screen and verbose output turned off,
                    // while the POST line further down uses Logging's default settings.
                    Logging.WriteLine(url, console: false, screen: false, verbose: false);

                    // Always request the "application/json" data
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Adding the Act-Database-Name:<database> line to the header from ActDatabaseName
                    client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);


                    // Set our content headers to the correct media type
                    var content = new StringContent(JsonConvert.SerializeObject(NewContact));
                    // Replacing the content type drops the charset parameter that StringContent
                    // set by default, although the body is still encoded as UTF-8.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");



                    // Set our authorisation to be the BearerToken
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("IxviVex_bearer", BearerToken);

                    // The token is whatever Login stored; if Login never succeeded, BearerToken is
                    // null and the request carries only the scheme.
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    // The body is read before the status check so that the log lines and both the
                    // success and failure branches can use it.
                    string responseBody = await response.Content.ReadAsStringAsync();
                    Logging.WriteLine($"POST {url}");
                    Logging.WriteLine($"{responseBody}\n");
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<Contact>(responseBody);
                    }
                    else
                    {
                        var exception = JsonConvert.DeserializeObject<AuthoriseException>(responseBody);
                        if (exception != null)
                        {
                            Logging.WriteLine($"ERROR Reason: {response.StatusCode} {response.ReasonPhrase}");
                            Logging.WriteLine($"{exception.message}: {exception.exceptionMessage}");
                            Logging.WriteLine();
                            // This exception is caught by this method's own catch block, so its
                            // message reaches only the log and the caller just gets null.
                            throw new System.AccessViolationException(
                                $"Error: {exception.message}, exception: {exception.exceptionMessage}.");
                        }
                        else
                        {
                            var ex = $"Error: {response.StatusCode} {response.ReasonPhrase}.";
                            Logging.WriteLine(ex);
                            throw new System.AccessViolationException(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network failures, the status errors thrown above and deserialization
                    // failures all end here: they are logged, then the method returns null.
                    Logging.WriteLine($"AddContact:ERROR: {Logging.ExceptionMessage(ex)}");
                    Logging.WriteLine();
                }

                // Reached only after an exception, because the success path returns the
                // deserialized contact earlier.
                return null;
            }
        }
    }
}
