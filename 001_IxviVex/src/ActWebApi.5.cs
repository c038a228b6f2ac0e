using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows.Forms;
using static IxviVex.WebApi;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Returns true on success and false on any failure other than 401, after logging the
        /// response body. A 401 renews the login and repeats the request, passing retryCount up by
        /// one each time. Starting from 0, the waits are 1, 2, 3, 4 and 5 seconds (15 in all), and
        /// a sixth 401 throws.
        /// </summary>
        public async Task<bool> DeleteAttachmentAsync(string parentRecordType, string recordId, int retryCount)
        {
            string bearerToken = await AuthoriseAsync();
            using (var apiClient = new HttpClient())
            {
                var url = BaseUrl + BaseEndPoint + AttachmentEndPoint + "/" + parentRecordType + "/" + recordId;
                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                apiClient.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue(IxviVexEngine.AUTHORIZATION_HEADER, BearerToken);
                var response = await apiClient.DeleteAsync(url);
                if (response.IsSuccessStatusCode)
                    return true;
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) //Unauthorised - need a new token
                {
                    // The retry cap is what stops repeated login refusals from recursing without
                    // end.
                    if (retryCount < 5)
                    {
                        retryCount++;
                        // The wait grows with each attempt. Thread.Sleep blocks the calling thread
                        // rather than yielding as an await would.
                        System.Threading.Thread.Sleep(1000 * retryCount);
                        // Login is called with true before the request is sent again.
                        bearerToken = await AuthoriseAsync(true);
                        return await DeleteAttachmentAsync(parentRecordType, recordId, retryCount);
                    }
                    else
                        throw new Exception(string.Format("Act API returned an error: {0}", response.StatusCode));
                }
                else
                {
                    string result = await response.Content.ReadAsStringAsync();
                    if (result != null)
                    {
                        string logMessage = result;
                        // The body is written to the log instead of being thrown, so callers see
                        // only false.
                        Logging.WriteLine(logMessage, null, true, true, false, null);
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Uploads the file to the history record and returns the created attachment. It returns
        /// null when a successful body deserializes to null, and throws on any failure other than
        /// 401.
        /// </summary>
        public async Task<Attachment> CreateHistoryAttachmentAsync(History NewHistory, string fileName)
        {
            Attachment newAttachment = null;

            string bearerToken = await AuthoriseAsync();
            using (var apiClient = new HttpClient())
            {
                string url = BaseUrl + BaseEndPoint + AttachmentEndPoint + "/uploadHistoryAttachment?historyId=" + NewHistory.id;

                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                apiClient.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue(IxviVexEngine.AUTHORIZATION_HEADER, BearerToken);

                using (var formData = new MultipartFormDataContent())
                {
                    // The whole file is read into memory first, so a missing or locked file throws
                    // here before any request is made.
                    using (var filestream = new System.Net.Http.ByteArrayContent(System.IO.File.ReadAllBytes(fileName)))
                    {
                        filestream.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data");
                        // The form field name goes in quotes, and the local path is sent as the
                        // filename.
                        formData.Add(filestream, "\"file\"", fileName);
                        var response = await apiClient.PostAsync(url, formData);
                        var content = response.Content;
                        string result = await content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            AttachmentResponse attachmentResponse = JsonConvert.DeserializeObject<AttachmentResponse>(result);
                            if (attachmentResponse != null)
                            {
                                newAttachment = (Attachment)attachmentResponse.attachment;
                            }
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) //Unauthorised - need a new token
                        {
                            // On 401 the login is renewed and the whole upload repeats, rereading
                            // the file.
                            bearerToken = await AuthoriseAsync(true);
                            return await CreateHistoryAttachmentAsync(NewHistory, fileName);
                        }
                        else
                            throw new Exception(string.Format("Act API returned an error: {0} {1}", response.StatusCode, result));
                    }
                }
            }
            return newAttachment;
        }
    }
}
