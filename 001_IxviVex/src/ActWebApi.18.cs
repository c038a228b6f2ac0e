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

        /// <summary>
        /// Sends only the non-null properties of the contact as a PATCH to the contact endpoint,
        /// keyed by its id. Returns the contact as the server sends it back.
        /// </summary>
        public async Task<Contact> UpdateContactAsync(Contact EditedContact)
        {
            //authorise with the web api
            var bearerToken = await AuthoriseAsync(false);
            using (var httpClient = new HttpClient())
            {
                var uri = this.BaseUrl + this.BaseEndPoint + this.ContactEndPoint + (char)47 + EditedContact.id;
                //add the necessary headers to the request
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType));
                // The header uses the BearerToken property, not the value AuthoriseAsync returned.
                // The retry relies on AuthoriseAsync(true) refreshing that property.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                //serialise the body into a json string
                var json = JsonConvert.SerializeObject(EditedContact, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                HttpRequestMessage req = new HttpRequestMessage(new System.Net.Http.HttpMethod("PATCH"), uri)
                {
                    Content = new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType)
                };
                //send the HTTP call
                var response = httpClient.SendAsync(req).Result;
                //get the response as a json string
                var responseJson = response.Content.ReadAsStringAsync().Result;
                //if the response is good then de-serialise the data into a Contact object
                if (response.IsSuccessStatusCode)
                {
                    // The contact is replaced with the server's copy of the record, not the one
                    // that was sent.
                    EditedContact = JsonConvert.DeserializeObject<Contact>(responseJson);
                    return EditedContact;
                }
                //the token was refused, so authorise again and retry
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await AuthoriseAsync(true);
                    // Signs in again with true, then repeats the whole update with the same
                    // contact. Each refusal as unauthorized starts another round, so this only
                    // ends on success or on a status other than unauthorized.
                    return await UpdateContactAsync(EditedContact);
                }
                //throw an exception
                throw new Exception(String.Format(TextStrings.genericError, response.StatusCode, responseJson));
            }
        }

        //Example Usage:  var result = UpdateRecord<MatterBase>("Matter", matter, matterId);
        public async Task<T> DynamicUpdateRecordAsync<T>(string entityName, T updateRecord, Guid recordId)
        {
            // A blank entity name or a null record is refused before any request is made.
            if (string.IsNullOrWhiteSpace(entityName) || updateRecord == null) throw new Exception(TextStrings.actAPI_record + entityName);
            using (var httpClient = new HttpClient())
            {
                // The path is the custom table endpoint, then the entity name, then the record id,
                // each split by a slash.
                var uri = string.Format("{0}{1}{2}/{3}/{4}", BaseUrl, BaseEndPoint, CustomTableEndPoint, entityName, recordId);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType));

                // Only custom table calls name the database in this header.
                httpClient.DefaultRequestHeaders.Add("ACT-Database", ActDatabaseName);
                // Uses whatever token is already held. This method does not sign in first and does
                // not retry after a refusal.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                var json = JsonConvert.SerializeObject(updateRecord, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                var response = httpClient.PutAsync(uri, new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType)).Result;

                var responseJson = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var record = JsonConvert.DeserializeObject<T>(responseJson);
                    return record;
                }
                // Any failure status raises an exception carrying the status code and the response
                // body.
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
                var url = string.Format("{0}{1}{2}/{3}", BaseUrl, BaseEndPoint, DropDownEndPoint, dropDown.id);
                httpClient.DefaultRequestHeaders.Accept.Clear(); 
                httpClient.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType)
                ); 

                // No sign-in is done here either, so BearerToken must already hold a valid token.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                var json = JsonConvert.SerializeObject(dropDown, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }
                );
                var payload = await httpClient.PutAsync(
                    url, 
                    new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType)
                );
                
                payload.EnsureSuccessStatusCode(); 
                return true; 
            }
        }

        /// <summary>
        /// Same PATCH as the contact update, but without the sign-in retry. An unauthorized reply
        /// raises an exception like any other failure.
        /// </summary>
        public async Task<History> UpdateHistoryAsync(History editedHistory)
        {
            try
            {
                //authorise with the web api
                var bearerToken = await AuthoriseAsync();
                using (var httpClient = new HttpClient())
                {
                    var uri = this.BaseUrl + this.BaseEndPoint + this.HistoryEndPoint + (char)47 + editedHistory.id;
                    //add the necessary headers to the request
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(TextStrings.jsonMediaType));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                    //serialise the body into a json string
                    var json = JsonConvert.SerializeObject(editedHistory, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    HttpRequestMessage req = new HttpRequestMessage(new System.Net.Http.HttpMethod("PATCH"), uri)
                    {
                        Content = new StringContent(json, Encoding.UTF8, TextStrings.jsonMediaType)
                    };
                    //send the HTTP call
                    var response = httpClient.SendAsync(req).Result;
                    //get the response as a json string
                    var responseJson = response.Content.ReadAsStringAsync().Result;
                    //if the response is good then de-serialise the data into a History object
                    if (response.IsSuccessStatusCode)
                    {
                        // The history entry returned is the one the server sends back.
                        editedHistory = JsonConvert.DeserializeObject<History>(responseJson);
                        return editedHistory;
                    }
                    //throw an exception
                    throw new Exception(string.Format(TextStrings.genericError, response.StatusCode, responseJson));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
