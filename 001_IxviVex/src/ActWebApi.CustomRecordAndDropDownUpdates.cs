/*
 * Sends PUT updates to the web API for a custom-table record of any serializable type and for a
 * drop-down. Each method creates its own HttpClient with a JSON Accept header and a bearer token.
 * It then sends the payload as indented JSON to an address built from BaseEndPoint, an endpoint
 * segment and an id. The record update returns the server's reply deserialized as T, and the
 * drop-down update reports success as true.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Net;
using IxviVex.WebApi;


namespace IxviVex
{
    public partial class ActWebApi
    {

        //Example Usage:  var result = UpdateRecord<MatterBase>("Matter", matter, matterId);
        public async Task<T> DynamicUpdateRecordAsync<T>(string entityName, T updateRecord, Guid recordId)
        {
            // A blank entity name or a null record throws before any request is made.
            if (string.IsNullOrWhiteSpace(entityName) || updateRecord == null) throw new Exception(TextStrings.actAPI_record + entityName);
            using (var httpClient = new HttpClient())
            {
                // BaseEndPoint and the endpoint segment are joined with no separator, so any slash
                // between them must come from their values.
                var uri = string.Format("{0}{1}/{2}/{3}", BaseEndPoint, CustomTableEndPoint, entityName, recordId);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType));

                httpClient.DefaultRequestHeaders.Add("ACT-Database", ActDatabaseName);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                // Null properties are left out of the body rather than sent as null.
                var json = JsonConvert.SerializeObject(updateRecord, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                var response = await httpClient.PutAsync(uri, new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType));

                // The body is read before the status check so that a failure message can include
                // it.
                var responseJson = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<T>(responseJson);
                }
                // A non-success status throws with the status code and the response body.
                throw new Exception(string.Format(TextStrings.genericError, response.StatusCode, responseJson));
            }
        }



        /// <summary>
        /// Updates a drop down. 
        /// </summary>
        public async Task<bool> UpdateDropDownAsync(IxviVex.WebApi.DropDown dropDown)
        {
            using (var httpClient = new HttpClient())
            {
                var url = string.Format("{0}{1}/{2}", BaseEndPoint, DropDownEndPoint, dropDown.id);
                httpClient.DefaultRequestHeaders.Accept.Clear(); 
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType)
                ); 

                // Unlike the record update, no ACT-Database header is sent here.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                var json = JsonConvert.SerializeObject(dropDown, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }
                );
                var response = await httpClient.PutAsync(
                    url, 
                    new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType)
                );
                
                // A non-success status throws HttpRequestException, so this method never returns
                // false.
                response.EnsureSuccessStatusCode(); 
                return true; 
            }
        }

    }
}
