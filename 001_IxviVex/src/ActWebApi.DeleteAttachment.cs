/*
 * Deletes an attachment through the Act web API by sending an HTTP DELETE to a URL built from the
 * parent record type and record id, after calling AuthoriseAsync. A 401 reply re-authorises and
 * retries recursively with growing pauses, a 409 retries after ten seconds, and any other failure
 * logs the reply body and returns false.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace IxviVex
{
    public partial class ActWebApi
    {
        public async Task<bool> DeleteAttachmentAsync(string parentRecordType, string recordId, int retryCount = 0)
        {
            await AuthoriseAsync();
            using (var apiClient = new HttpClient())
            {
                var url = BaseEndPoint + AttachmentEndPoint + "/" + parentRecordType + "/" + recordId;
                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                apiClient.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue(IxviVexEngine.AUTHORIZATION_HEADER, BearerToken);
                var response = await apiClient.DeleteAsync(url);
                if (response.IsSuccessStatusCode)
                    return true;
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) //Unauthorised - need a new token
                {
                    // retryCount is shared with the 409 branch, so both kinds of retry count
                    // towards the same limit of five.
                    if (retryCount < 5)
                    {
                        retryCount++;
                        // This blocks the thread rather than awaiting, and the wait grows with
                        // each attempt: 1, 2, 3, 4, then 5 seconds.
                        System.Threading.Thread.Sleep(1000 * retryCount);
                        await AuthoriseAsync(true);
                        return await DeleteAttachmentAsync(parentRecordType, recordId, retryCount);
                    }
                    else
                        throw new Exception(string.Format("Act API returned an error: {0}", response.StatusCode));
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Conflict && retryCount < 5) // deadlock: recoverable with a retry
                {
                    // The ten-second wait is fixed, unlike the growing wait in the 401 branch.
                    await Task.Delay(10000);
                    return await DeleteAttachmentAsync(parentRecordType, recordId, retryCount + 1);
                }
                else
                {
                    string result = await response.Content.ReadAsStringAsync();
                    if (result != null)
                    {
                        Logging.WriteLine(result, null, true, true, false, null);
                    }
                    // A false result covers every failure except repeated 401 replies, which throw
                    // instead.
                    return false;
                }
            }
        }
    }
}
