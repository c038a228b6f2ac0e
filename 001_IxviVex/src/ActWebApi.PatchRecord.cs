/*
 * Sends a PATCH request carrying a JSON body of changes to one record, addressed by record type
 * and id, after authorising. The changes are serialized with null properties left out and dates
 * written to the millisecond, with a trailing Z when datesUTC is true. A 401 response makes the
 * method wait, force reauthorisation and call itself again with a higher retry count, throwing
 * once the limit is reached. Any other failure throws with a message chosen from the parsed error
 * body or the status code, so the method returns only true or throws.
 */
using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class ActWebApi
    {
        #region METHODS

        #region PATCH

        /// <summary>
        /// Updates record by using the HTTP verb PATCH
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="recordId"></param>
        /// <param name="recordChanges"></param>
        /// <param name="datesUTC"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        public async Task<bool> PatchRecordAsync(string recordType, string recordId, object recordChanges, bool datesUTC = true, int? retryCount = null)
        {
            // await asynchronously
            await AuthoriseAsync();

            // The type and id go into the path as given, so type "Contacts" and id "42" give
            // BaseEndPoint + "/Data/Contacts(42)".
            var url = BaseEndPoint + "/Data/" + recordType + "(" + recordId + ")";

            // get the http response
            var responseMessage = await RestAPI.PatchHttpResponseWithBearerToken(url,
                BearerToken, JsonConvert.SerializeObject(recordChanges, Formatting.Indented,
                    new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DateFormatHandling = DateFormatHandling.IsoDateFormat,
                        DateFormatString = "yyyy-MM-ddTHH:mm:ss.fff" + (datesUTC == true ? "Z" : "")
                    }), "application/json", null, null);
            // The body is read before the status is checked, because the failure branches need it
            // for the exception text or for error parsing.
            string strJSONResult = await responseMessage.Content.ReadAsStringAsync();

            // if the PATCH attempt fails...
            if (!responseMessage.IsSuccessStatusCode)
            {
                // unauthorized attempt - maybe authentication got messed up
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A null count marks the first attempt. Counts of 1 to 5 follow, with waits of
                    // 1 to 5 seconds, so after five retries a call with count 5 throws.
                    if (retryCount == null || retryCount < 5)
                    {
                        if (retryCount == null)
                            retryCount = 1;
                        else
                            retryCount += 1;

                        // sleep
                        System.Threading.Thread.Sleep(1000 * (int)retryCount);
                        // reauthorise, forcing reauthentication
                        await AuthoriseAsync(true);
                        // The recursive call's result, true or an exception, becomes this call's
                        // result.
                        return await PatchRecordAsync(recordType, recordId, recordChanges, datesUTC, retryCount);
                    }
                    else
                        throw new Exception(string.Format("Cannot PATCH to your Act account. Connection error HTTP {0} - {1}", responseMessage.StatusCode, strJSONResult));
                }
                else
                {
                    // An empty body can deserialize to null, which the null check below covers.
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(strJSONResult);

                    // The description stays empty when neither case below matches, so the thrown
                    // exception then has an empty message.
                    string strErrorDescription = "";
                    // This is an exact, case-sensitive comparison with the service's message text.
                    if (errorResponse != null && errorResponse.message == "can not be patched unless it was returned with the 'format=expanded' option")
                    {
                        if (errorResponse.modelState != null && errorResponse.modelState.relationships != null && errorResponse.modelState.relationships.Length > 0)
                        {
                            foreach (var relationship in errorResponse.modelState.relationships)
                            {
                                // The first relationship entry equal to this text sets the
                                // description, and the loop stops there.
                                if (relationship == "can not be patched.")
                                {
                                    strErrorDescription = "Cannot make this change using POST, due to the type of change it is.";
                                    break;
                                }
                            }
                        }
                    }
                    else if (responseMessage.StatusCode == HttpStatusCode.NotFound)
                        strErrorDescription = "Cannot find the record in your Act account.";

                    // Every failure other than 401 ends here.
                    throw new Exception(strErrorDescription);
                }
            }
            else
            {
                // success
                return true;
            }
        }

        #endregion PATCH

        #endregion METHODS
    }
}
