/*
 * Sends contacts and history records to a JSON web API over HTTP with a bearer token, serialising
 * with Newtonsoft.Json and omitting null fields. Each method builds its URL from BaseEndPoint plus
 * an endpoint property, sends the request and deserialises the reply. It then copies the
 * server-assigned ID back onto the object the caller passed in. The methods share RetryCount: on
 * an unauthorised reply each forces a new token through AuthoriseAsync(true) and calls itself
 * again while RetryCount is below three, and each call's finally block sets it back to zero.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IxviVex.WebApi;
namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Chooses between create and update by CompanyID: an empty Guid sends a POST to the
        /// contact endpoint, and any other value sends a PUT to that URL with the Guid's text
        /// appended directly.
        /// </summary>
        public async Task<Contact> CreateContactAsync(Contact NewContact)
        {
            Contact upsertContact;

            // These are declared outside the try so the catch block can include the sent JSON and
            // the received body in its error text.
            string output = "", json = "";
            using (var client = new HttpClient())
            {
                try
                {
                    string requestUrl = $"{BaseEndPoint}{ContactEndPoint}";
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                    // Ignoring nulls keeps unset Contact properties out of the request body.
                    json = JsonConvert.SerializeObject(NewContact, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    HttpResponseMessage response = NewContact.CompanyID == Guid.Empty ? await client.PostAsync(requestUrl, new StringContent(json, Encoding.UTF8, "application/json")) : await client.PutAsync(requestUrl + NewContact.CompanyID, new StringContent(json, Encoding.UTF8, "application/json"));
                    // The body is read before EnsureSuccessStatusCode so that a failing reply's
                    // content is still available for the error message.
                    output = await response.Content.ReadAsStringAsync();
                    // Ensure a successful response
                    response.EnsureSuccessStatusCode();
                    // If we get here then reset RetryCount
                    RetryCount = 0;
                    if (response.IsSuccessStatusCode)
                    {
                        upsertContact = JsonConvert.DeserializeObject<Contact>(output);
                        // Copying the returned CompanyID onto the caller's object lets a later
                        // call with the same object take the PUT branch instead of creating a
                        // duplicate.
                        NewContact.CompanyID = upsertContact.CompanyID;
                    }
                    else
                    {
                        upsertContact = null;
                    }
                }
                catch (HttpRequestException e)
                {
                    // This relies on the HttpRequestException text containing "Unauthorized",
                    // which EnsureSuccessStatusCode puts in its message for a 401 reply.
                    if (!String.IsNullOrWhiteSpace(e.Message) && e.Message.Contains("Unauthorized"))
                    {
                        // Authorisation may have expired so force re-acquisition of bearer token
                        // and then retry post of contact - limited to 3 retries
                        if (RetryCount < 3)
                        {
                            RetryCount++;
                            // Passing true forces a new token; an empty or whitespace result
                            // counts as failure and rethrows the original exception.
                            string authoriseResult = await AuthoriseAsync(true);
                            if (!String.IsNullOrWhiteSpace(authoriseResult))
                            {
                                // The retry builds a new HttpClient, so it picks up the
                                // BearerToken that AuthoriseAsync just acquired.
                                upsertContact = await CreateContactAsync(NewContact);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }

                    }
                    else
                    {
                        // Any other HTTP failure is rethrown as a plain Exception that carries the
                        // original message, the JSON sent and any response body.
                        StringBuilder errorDetails = new StringBuilder();
                        errorDetails.AppendLine(e.Message);
                        errorDetails.AppendLine("Http POST Json: " + json);
                        errorDetails.AppendLine("Http POST Output: " + output);
                        throw new System.Exception(errorDetails.ToString());
                    }
                }
                finally
                {
                    // Once done reset RetryCount
                    RetryCount = 0;
                }
            }

            // This is reached only on paths that assigned upsertContact, because every failure
            // path throws.
            return upsertContact;
        }
        /// <summary>
        /// datesUTC only changes the date format, adding a trailing Z to every serialised date when
        /// true.
        /// </summary>
        public async Task<History> CreateHistoryAsync(History NewHistory, bool datesUTC = true)
        {
            History upsertHistory;

            string json = "";
            using (var client = new HttpClient())
            {
                try
                {
                    Logging.WriteLine(("Http POST BaseUrl: " + BaseUrl));
                    Logging.WriteLine(("Http POST BaseEndPoint: " + BaseEndPoint));
                    Logging.WriteLine(("Http POST HistoryEndPoint: " + HistoryEndPoint));
                    string requestUrl = $"{BaseEndPoint}{HistoryEndPoint}";
                    // A null Contact is left as it is; otherwise the value is replaced by what
                    // GetSearchAcc returns before serialising.
                    if (NewHistory.Contact != null) NewHistory.Contact = GetSearchAcc(NewHistory.Contact);
                    // The author is always overwritten with ActUsername, whatever the caller set.
                    NewHistory.AuthorText = ActUsername;
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                    // With datesUTC true a date is written as yyyy-MM-ddTHH:mm:ssZ; with false the
                    // Z is dropped and the server receives an unmarked time.
                    json = JsonConvert.SerializeObject(
                        NewHistory,
                        Formatting.Indented,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat,
                            DateFormatString = "yyyy-MM-ddTHH:mm:ss" + (datesUTC ? "Z" : "")
                        }
                    );
                    HttpResponseMessage response = await client.PostAsync(requestUrl, new StringContent(json, Encoding.UTF8, "application/json"));

                    string output = await response.Content.ReadAsStringAsync();
                    // Unlike the contact path, this checks the status directly instead of calling
                    // EnsureSuccessStatusCode, so failures are classified below rather than
                    // caught.
                    if (response.IsSuccessStatusCode)
                    {
                        upsertHistory = JsonConvert.DeserializeObject<History>(output);
                        NewHistory.ID = upsertHistory.ID;
                    }
                    else
                    {
                        // Get ourselves and error response to work out what sent back
                        ErrorResponse errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(output);
                        // If no branch below sets this, the exception is thrown with an empty
                        // message.
                        string outputError = "";

                        // This type value marks a Bad Request reply; only model-state keys
                        // containing "History.Regarding" produce a message, so other validation
                        // errors stay empty.
                        if (errorResponse != null && (errorResponse.type == "https://tools.ietf.org/html/rfc7231#section-6.5.1"))
                        {
                            // Possibly problem with JSON, Bad Request
                            if (errorResponse.modelState != null && errorResponse.modelState.Keys != null && errorResponse.modelState.Keys.Length != 0)
                            {
                                foreach (string key in errorResponse.modelState.Keys)
                                {
                                    if (key.Contains("History.Regarding"))
                                    {
                                        // invalid regarding contact or address id
                                        outputError = "Invalid Regarding";
                                    }
                                }
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            //  1. Contact Id in Regarding but missing in Act! as have filtered out deleted Contacts
                            outputError = "Contact Id in Regarding has been deleted";
                            // Just fall through and throw error
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized && RetryCount < 3)
                        {
                            // Authorisation may have expired so force re-acquisition of bearer token
                            // and then retry post of history - limited to 3 retries
                            RetryCount++;
                            // The token result is not checked here, unlike in the contact method;
                            // a failed authorisation simply produces another unauthorised reply on
                            // the retry.
                            await AuthoriseAsync(true);
                            // Returning the recursive result directly skips the throw below, so a
                            // successful retry reaches the caller like a first-try success.
                            return await CreateHistoryAsync(NewHistory, datesUTC);
                        }

                        // Reached for Not Found, for Bad Request, for Unauthorized once RetryCount
                        // reaches three, and for any other failing status.
                        throw new System.Exception(outputError);
                    }
                }
                finally
                {
                    // Once done reset RetryCount
                    RetryCount = 0;
                }
            }

            // Holds the deserialised server copy, whose ID has also been written back onto
            // NewHistory.
            return upsertHistory;
        }
    }
}
