using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace IxviVex
{


    /// <summary>
    /// A class to provide convenience methods when using the Act! Web API from a .NET 4.5 (or higher) application.
    /// </summary>
    public partial class ActWebApi
    {
        public async Task<bool> PutRecordAsync(String recordType, String recordId, dynamic recordChanges, bool datesUTC = true)
        {
            
            // recordChanges can be an ExpandoObject or JSON string

            Dictionary<string, object> dicRecordChanges;
            // Anything that is not a string is copied into the dictionary, so callers must pass a
            // string or an IDictionary<string, object>, such as an ExpandoObject.
            if (!(recordChanges is String))
                dicRecordChanges = new Dictionary<string, object>((IDictionary<string, object>)recordChanges);
            else
                dicRecordChanges = JsonConvert.DeserializeObject<Dictionary<string, object>>(recordChanges);

            // For attendees the full record is fetched and the changes are layered onto it, so
            // fields absent from recordChanges keep their current values in the PUT body.
            if (recordType == "attendee")
            {
                // update record

                // when updating an attendee need to get the full record and update it before sending PUT request
                WebApi.Attendee fullAttendeeRecord = await GetAttendeeAsync(recordId);

                String jsonChanges = JsonConvert.SerializeObject(dicRecordChanges);
                // PopulateObject overwrites only the properties named in the changes JSON.
                JsonConvert.PopulateObject(jsonChanges, fullAttendeeRecord);


                // serialize to update
                var serializerSettings = new JsonSerializerSettings();
                dicRecordChanges = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(fullAttendeeRecord, serializerSettings));
            }

            // With datesUTC set, every DateTime value is converted to UTC before it is serialized.
            // A value of Unspecified kind is treated as local time by ToUniversalTime.
            if (datesUTC)
            {
                // ensuring all dates as UTC 
                foreach (KeyValuePair<string, object> kVPair in dicRecordChanges.ToList())
                {                    
                    if (kVPair.Value is DateTime)  // handle datetime to UTC
                    {
                        DateTime dt = (DateTime)kVPair.Value;
                        dicRecordChanges[kVPair.Key] = dt.ToUniversalTime();
                    }
                }
            }

            // serialize to update
            var serializerSettings2 = new JsonSerializerSettings();
            // The date converter is applied here, to the merged attendee record as well.
            serializerSettings2.Converters.Add(new ActWebApiDateConverter());
            var jsonToUpdate = JsonConvert.SerializeObject(dicRecordChanges, serializerSettings2);

            using (HttpClient client = GetHttpClient("PUT", recordType + "s/" + recordId))
            {
                using (HttpResponseMessage httpResponse = await client.PutAsync(client.BaseAddress, new StringContent(jsonToUpdate, Encoding.UTF8, "application/json")))
                {
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        String jsonUpdateResponse = await httpResponse.Content.ReadAsStringAsync();
                        dynamic updateResult = JsonConvert.DeserializeObject(jsonUpdateResponse);
                        // The response counts as success only when it is a JSON object whose
                        // "successful" token reads "True". A JSON boolean true converts to that
                        // string, so any other shape, a false, or a missing key returns false even
                        // on HTTP 200.
                        if (updateResult.GetType() == typeof(JObject) && updateResult["successful"] != null && updateResult["successful"].ToString() == "True")
                            return true;
                        else
                            return false;
                    }
                    // unauthorized attempt - reauthorise, forcing reauthentication
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        await AuthoriseAsync(true);
                        return await PatchRecordAsync(recordType, recordId, dicRecordChanges, datesUTC, null);
                    }
                }
            }
            return false;
        }
        
        public async Task<WebApi.Attachment> CreateHistoryAttachmentAsync(WebApi.History NewHistory, String fileName, int retryCount = 0)
        {
            // get the sha256 hash
            String checksum;
            using (System.Security.Cryptography.SHA256 SHA256 = System.Security.Cryptography.SHA256.Create())
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    byte[] checksumBytes = SHA256.ComputeHash(stream);
                    // This yields the SHA-256 digest as 64 uppercase hex characters with the
                    // dashes removed. The same value goes to the service, to the upload header and
                    // to the attachment record, so all three must stay identical.
                    checksum = BitConverter.ToString(checksumBytes).Replace("-", "");
                }
            }

            // Perform a POST
            using (HttpClient client = GetHttpClient("POST", "historys/search/AttachmentPostUrlForHistory"))
            {
                var attachmentRequest = new
                {
                    parentRecord = new { historyId = NewHistory.historyId },
                    shaValue = checksum,
                    fileName = FileSystem.getFileName(fileName)
                };

                String jsonAttachmentRequest = JsonConvert.SerializeObject(attachmentRequest);

                using (HttpResponseMessage httpResponse = await client.PostAsync(client.BaseAddress, new StringContent(jsonAttachmentRequest, Encoding.UTF8, "application/json")))
                {
                    // because this is an anonymous type and not a class, I have get the properties from the anonymous type by using the array index property [] - Not sure why all the conversions are required here but 
                    String jsonResponse = await httpResponse.Content.ReadAsStringAsync();
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized && retryCount < 5) //Unauthorised - need a new token
                    {
                        await AuthoriseAsync(true);
                        return await CreateHistoryAttachmentAsync(NewHistory, fileName, retryCount + 1);
                    }
                    if (!httpResponse.IsSuccessStatusCode)
                        throw new Exception(string.Format("Act API returned an error: {0} {1}", httpResponse.StatusCode, jsonResponse));
                    dynamic entityResponse = JsonConvert.DeserializeObject(jsonResponse);
                    dynamic link = entityResponse.links.First;
                    String uploadURL = link["href"].ToString();
                    String method = link["method"].ToString();
                    dynamic headers = link["headers"];
                    // The header value comes from the link returned by the service and is sent
                    // back unchanged on the upload.
                    String encoding = headers.Property("Content-Transfer-Encoding").Value.ToString() == null ? "" : headers.Property("Content-Transfer-Encoding").Value.ToString();
                   
                    // The signed URL already carries its own authorization, so a plain client
                    // without the API's headers is used.
                    using (HttpClient uploadClient = new HttpClient())
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uploadURL))
                    {
                        request.Content = new ByteArrayContent(File.ReadAllBytes(fileName));
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        // The checksum sent here must equal the shaValue used to request the
                        // signed link, or the storage side can reject the upload.
                        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", checksum);
                        request.Headers.TryAddWithoutValidation("Content-Transfer-Encoding", encoding);

                        // The upload's status is not inspected, and the attachment record below is
                        // created either way.
                        await uploadClient.SendAsync(request);
                    }

                    WebApi.Attachment newAttachment = new WebApi.Attachment();                                       
                    newAttachment.sha256 = checksum;
                    newAttachment.bytes = 123;  // not actually checked
                    newAttachment.fileName = FileSystem.getFileName(fileName);
                    // The attachment is linked to its parent history through a link entity rather
                    // than the raw id.
                    newAttachment.parent = WebApiEntity.getLinkedEntity<WebApi.History>(NewHistory);

                    return await Post<WebApi.Attachment>(newAttachment);
                }
            }
        }

        public async Task<String> GetAttachmentAsync(String parentRecordType, String recordId, String fileName)
        {
            await AuthoriseAsync();

            // POST the request to download an attachment for a parent record
            using (HttpClient client = GetHttpClient("POST", parentRecordType + "s/search/AttachmentGetUrlForHistory"))
            {
                var attachmentRequest = new
                {
                    parentRecord = new { historyId = recordId },
                    fileName = fileName
                };

                String jsonAttachmentRequest = JsonConvert.SerializeObject(attachmentRequest);

                using (HttpResponseMessage httpResponse = await client.PostAsync(client.BaseAddress, new StringContent(jsonAttachmentRequest, Encoding.UTF8, "application/json")))
                {
                    // Can't get an attachment even if the user is allowed to do so
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        throw new ApplicationException("Access denied if the requesting user isn't associated with the parent record. Users with the Administrator Role reference can bypass this restriction.");
                    if (!httpResponse.IsSuccessStatusCode)
                        return null;

                    /* 
                        Response is JSON and looks like this:
                            {
                              "links": [
                                {
                                  "rel": "Download",
                                  "href": "https://s3.amazonaws.com/{{s3BucketName}}/{{locationId}}/aaaaaa-bbbb-aaaa-bbbb-aaaaaaaa/test.docx?AWSAccessKeyId=xxxxxxxxxxxxxxxxxxxx&Expires=xxxxxxxxxx&Signature=xxxxxxxxxxxxxxxxxxxxx",
                                  "method": "GET"
                                }
                              ]
                            }    
                    */

                    // because this is an anonymous type and not a class, I have get the properties from the anonymous type by using the array index property [] - Not sure why all the conversions are required here but 
                    String jsonResponse = await httpResponse.Content.ReadAsStringAsync();
                    dynamic entityResponse = JsonConvert.DeserializeObject(jsonResponse);
                    dynamic link = entityResponse.links.First;
                    String downloadURL = link["href"].ToString();
                    String method = link["method"].ToString();

                    // Check if file already exists (checking to file size) and delete
                    FileInfo fiFile;
                    String savePath = Setting.DownloadAttachmentsSavePath;
                    if (string.IsNullOrWhiteSpace(savePath))
                    {
                        Byte[] response;

                        // Only a GET link is fetched with a bare client; any other method falls
                        // back to the API client with its headers.
                        if (method == "GET")
                        {
                            using (HttpClient downloadClient = new HttpClient())
                            {
                                response = await downloadClient.GetByteArrayAsync(downloadURL);
                            }
                        }
                        else
                            response = await client.GetByteArrayAsync(downloadURL);

                        // With no save folder configured, the file goes beside the entry assembly.
                        // GetPathInFolder throws if fileName would resolve outside that folder.
                        fiFile = new FileInfo(GetPathInFolder(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\", fileName));
                        if (fiFile.Exists)
                        {
                            // An existing file of the same byte length is not deleted before the
                            // write.
                            if (fiFile.Length != response.Length)
                                fiFile.Delete();
                        }

                        FileSystem.setBinaryContents(fiFile.FullName, response);
                    }
                    else
                    {
                        // With a configured folder, any existing file is always deleted before
                        // downloading.
                        fiFile = new FileInfo(GetPathInFolder(savePath, fileName));
                        if (fiFile.Exists)
                            fiFile.Delete();

                        Byte[] downloaded;
                        using (HttpClient downloadClient = new HttpClient())
                        {
                            downloaded = await downloadClient.GetByteArrayAsync(downloadURL);
                        }
                        // CreateNew makes the open throw if a file with this name appears again
                        // between the delete and this line.
                        using (BinaryWriter bw = new BinaryWriter(File.Open(fiFile.FullName, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                        {
                            bw.Write(downloaded);
                        }
                    }

                    return fiFile.FullName;
                }
            }
        }

        public async Task<WebApi.User> GetUserAsync(String userLogonName)
        {
            // will retrieve the unfiltered list of users and return the user with a matching username value
            List<WebApi.User> users = await GetAllUsersAsync();
            // SingleOrDefault throws if two usernames match ignoring case. When no username
            // matches, the display name is tried the same way.
            WebApi.User requestedUser = users.Where(x => x.username != null && x.username.Equals(userLogonName, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
            if (requestedUser == null)
                requestedUser = users.Where(x => x.displayName != null && x.displayName.Equals(userLogonName, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
            return requestedUser;
        }

        public async Task<List<WebApi.User>> GetAllUsersAsync()
        {
            // harder to return as a list of User type here - so not using generic Get<User> method but will instead just get JSON and deserialize            
            using (HttpClient client = GetHttpClient("GET", "users"))
            {
                using (HttpResponseMessage httpResponse = await client.GetAsync(client.BaseAddress))
                {
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        String jsonResponse = await httpResponse.Content.ReadAsStringAsync();

                        // WebApi returns a little more JSON then what the User type has, so need to just get what we want
                        // {"page":{"size":20,"totalElements":11,"totalPages":1,"number":1},"items":[	
                        dynamic listResult = JsonConvert.DeserializeObject(jsonResponse);

                        // the items of the response contain each record
                        // Yields a list of object
                        IEnumerable items = listResult["items"];

                        List<IxviVex.WebApi.User> returnList = new List<IxviVex.WebApi.User>();
                        foreach (object item in items)
                        {
                            returnList.Add(JsonConvert.DeserializeObject<IxviVex.WebApi.User>(item.ToString()));
                        }

                        // The list is sorted by username, and a null username sorts first.
                        return returnList.OrderBy(x => x.username).ToList();
                    }
                }
            }

            // Any non-200 response ends here with an exception, never an empty list.
            throw new Exception("Problem getting users");
        }

        public async Task<WebApi.Contact> GetMyRecordAsync()
        {
            // getting record of the user which executed the request
            using (HttpClient client = GetHttpClient("GET", "users/" + Setting.APIUsername))
            {
                using (HttpResponseMessage httpResponse = await client.GetAsync(client.BaseAddress))
                {
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        /*
                        {
                            "_links":{"documentStore":"#UserAssociations GET Link","fieldDefinitions":"#FieldDefinitions Search URL Link","recentlyViewed":"#GET Recently Viewed Link","self":"#Current User Record URL Link","user":"#Current User Workspace URL Link"},
	                        "accountManager":false,
	                        "contact":"#Linked Contact URL Link for Current User",
	                        "displayName":"#Display Name for Current User",
	                        "exchangeId":"#Calendar Exchange ID associated with Current User",
	                        "exchangeUser":"#Calendar Exchange email associated with Current User",
	                        "exchangeIntegrationState":null,"exchangeIntegrationErrorCode":"None",
	                        "exchangeIntegrationErrorData":null,
	                        "id":"#Current User URL Link",
	                        "regionalSetting":
	                            {
		                        "shortDateFormat":"#Short date format for current user",
		                        "calendarType":"#Short date format for current user",
		                        "longDateFormat":"#Long date format for current user",
		                        "shortTimeFormat":"#Short time format for current user"
	                            },
	                            "role":"#Authorized Unit of Work for Current User",
	                            "roleApplication":"#The Act! application where the User's Role was initially created",
	                            "securityGroups":[{"_links":{"securityGroup":"#Linked Security Group URL for Current User"},"name":"#Security Group where the User is a Member"}],
	                            "username":"#Current User's Username"
                            }
                        */

                        String jsonResponse = await httpResponse.Content.ReadAsStringAsync();
                        dynamic result = JsonConvert.DeserializeObject<dynamic>(jsonResponse);

                        // get the link for the Contact Record
                        var contactUrl = result._links.contact.href;

                        // The contact URL comes from the user's links, so the call fails if the
                        // response lacks _links.contact.href.
                        return await GetAsync<WebApi.Contact>(contactUrl);
                    }
                    else
                    {
                        throw new Exception("Problem getting my record");
                    }
                }
            }
        }

        public async Task<List<T>> GetCustomEntities<T>(String entityName, String filter)
        {
            String endpoint = entityName;
            // The tick count gives each request a different URL so a cached response is not
            // reused. Any filter is appended after it as extra query text.
            if (String.IsNullOrWhiteSpace(filter))
                endpoint += "?t=" + DateTime.Now.Ticks;
            else
                endpoint += "?t=" + DateTime.Now.Ticks + "&" + filter;
            
            return await Get<T>(endpoint);
        }

        public async Task<T> UpdateCustomEntities<T>(String entityName, Guid recordId, T updateRecord)
        {
            String endpoint = entityName + "/" + recordId;
            return await PutJsonAsync<T>(endpoint, JsonConvert.SerializeObject(updateRecord), typeof(T));
        }        

        public async Task<WebApi.Field> GetFieldAsync(String recordType, String displayName)
        {
            // EXAMPLE: This method shows how to find a field by getting all fields. This can take a while so ideally you would be doing this rarely and store the fields in memory.

            using (HttpClient client = GetHttpClient("GET", recordType + "s/fields/"))
            {
                using (HttpResponseMessage httpResponse = await client.GetAsync(client.BaseAddress))
                {
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        String jsonResponse = await httpResponse.Content.ReadAsStringAsync();

                        // WebApi returns a little more JSON then what the User type has, so need to just get what we want

                        /* Example
                            {
                                "items":[{
                                          "readOnly":true,
                                          "required":false,
                                          "displayName":"Address 1"
                                          "_links":{"self":"#URL for a Field from Contact"},
                                          "dataTypeName":"String 48",
                                          "fieldName":"Address.Address1",
                                          "preferred":false
                              }
                            */
                        dynamic listResult = JsonConvert.DeserializeObject(jsonResponse);

                        // the items of the response contain each record
                        // Yields a list of object
                        IEnumerable items = listResult["items"];



                        foreach (dynamic item in items)
                        {
                            // the item is a JObject (not a plain class), so the value is read by its key as a string
                            String toInvokeValue = item["displayName"]?.ToString();
                            // The match is exact and case-sensitive, and the first matching field
                            // wins. Null is returned when none matches.
                            if (toInvokeValue == displayName)
                                return JsonConvert.DeserializeObject<WebApi.Field>(item.ToString());
                        }

                        return null;
                    }
                }
            }

            throw new Exception("Problem getting Field");
        }
        
        public async Task<WebApi.DropDown> GetDropDownAsync(String recordType, String displayName)
        {
            WebApi.Field PickListField = await GetFieldAsync(recordType, displayName);

            if (PickListField == null)
                return null;

            dynamic linkObject = getFieldValue(PickListField, "_links");

            // Returns null when the field has no links. The pick list is read through its pickList
            // link.
            return linkObject == null ? null : await GetAsync<WebApi.DropDown>(linkObject.pickList.href);
        }                   

        public async Task<WebApi.DropDown> GetDropDownAsync_ById(String pickListId)
        {
            return await GetAsync<WebApi.DropDown>("pickLists?pickListId=" + pickListId);
        }


        #region Helper Methods      

        /// <summary>
        /// Returns the full path of fileName inside folder, throwing ArgumentException when it
        /// would escape. Comparison ignores case, matching Windows paths.
        /// </summary>
        private static String GetPathInFolder(String folder, String fileName)
        {
            // resolves folder + fileName and makes sure the result stays inside the folder
            String fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
            String baseFolder = Path.GetFullPath(folder);
            // A folder given without a trailing separator, such as "C:\dl", gets one here.
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;

            // This rejects any path that leaves the base folder, for example "..\x". It also
            // rejects an empty or separator-only name, because that resolves to the folder itself
            // and is no longer than baseFolder.
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= baseFolder.Length)
                throw new ArgumentException("The attachment file name must refer to a file inside the download folder.", "fileName");

            return fullPath;
        }

        
        public static bool setField_IfValueNotBlank(WebApi.ActRecord record, String fieldName, object newValue)
        {
            // Null, empty and whitespace-only values count as blank and are not written.
            if (newValue == null || String.IsNullOrWhiteSpace(newValue.ToString()))
                return false;

            // only set if field has a value
            return setField(record, fieldName, newValue);
        }

        public static bool setField_IfFieldBlank(WebApi.ActRecord record, String fieldName, object newValue)
        {
            // The current value is read through getFieldValue, so slash paths and custom fields
            // count when deciding whether the field is blank.
            object currentValue = getFieldValue(record, fieldName);
            if (currentValue == null || String.IsNullOrWhiteSpace(currentValue.ToString()))
            {
                if (newValue == null || String.IsNullOrWhiteSpace(newValue.ToString()))
                    return false;

                // only set if field does not have a value                
                return setFieldValue(record, fieldName, newValue);                
            }

            return false;
        }        

        /// <summary>
        /// Tries a normal property first. On any failure the value goes into CustomFields, being
        /// added when the key is absent, and false is returned only when there is no CustomFields
        /// dictionary. Slash paths are not split here, unlike setFieldValue.
        /// </summary>
        public static bool setField(WebApi.ActRecord record, String fieldName, object newValue)
        {
            // Uses Reflection to set the specified field with the newValue by its property name (as opposed to by CustomFieldName)

            bool couldSet = false;

            try
            {
                Reflection.setProperty(record, fieldName, newValue);
                
                couldSet = true;                
            }
            catch
            {
                // could not set property, so try to set in CustomFields if exists
                Dictionary<String, dynamic> dicCustomFields = Reflection.getProperty(record, "CustomFields") as Dictionary<String, dynamic>;
                if (dicCustomFields != null)
                {
                    if (dicCustomFields.ContainsKey(fieldName))
                    {
                        dicCustomFields[fieldName] = newValue;
                        couldSet = true;
                    }
                    else
                    {
                        dicCustomFields.Add(fieldName, newValue);
                        couldSet = true;
                    }
                }
                else
                {
                    couldSet = false;
                }
            }

            return couldSet;
        }

        public static String getFieldValue_String(object record, String fieldName, String stringFormat = null, String emptyValue = null)
        {
            // Helper method to get fields by name as string (No need to worry about CustomField collection)
            object value = getFieldValue(record, fieldName, stringFormat, emptyValue);
            // getFieldValue already returns emptyValue for null or blank values, so null only
            // arrives here when that lookup failed.
            return value == null ? emptyValue : value.ToString();
            
        }

        public static DateTime? getFieldValue_DateTimeN(object record, String fieldName, String stringFormat = null)
        {
            object value = getFieldValue(record, fieldName, stringFormat);
            // When stringFormat is given, a DateTime comes back as a formatted string, so this
            // returns null.
            return value != null && value is DateTime ? (DateTime)value : (DateTime?)null;
        }        

        public static object getFieldValue(object record, String fieldName, String stringFormat = null, String emptyValue = null)
        {
            // Helper method to get fields by name (No need to worry about CustomField collection)

            object returnValue = null;
            bool is_SpecialProperty = false;

            // Account.Address.Address1 is how ActiveX named properties, so we need to handle that here

            String[] splitPropertyName = fieldName.Split('/');

            try
            {
                // A name like "Contact/City" is split on '/', and only the first two segments are
                // used. Names without '/' go straight to property lookup.
                if (splitPropertyName.Length > 1)
                {
                    switch (splitPropertyName[0])
                    {
                        case "_Field":
                            {
                                // this is _Field which is intended to just be a way to access the CustomField property
                                PropertyInfo pi1 = record.GetType().GetProperty(splitPropertyName[0]);
                                if (pi1 != null)
                                {
                                    object customfield = pi1.GetValue(record, null);
                                    if (customfield != null)
                                    {
                                        Dictionary<String, dynamic> dicCustomField = customfield as Dictionary<String, dynamic>;

                                        if (customfield != null && dicCustomField.ContainsKey(splitPropertyName[1]))
                                        {
                                            returnValue = dicCustomField[splitPropertyName[1]];
                                            is_SpecialProperty = true;
                                        }
                                    }
                                }
                            }
                            break;

                        case "Account":
                            {
                                WebApi.Address address = record.GetType().GetProperty(splitPropertyName[0]).GetValue(record, null) as WebApi.Address;

                                if (address != null)
                                {
                                    returnValue = address.GetType().GetProperty(splitPropertyName[1]).GetValue(address, null);
                                    is_SpecialProperty = true;
                                }
                            }
                            break;

                        case "Contact":
                            {
                                WebApi.Address address = record.GetType().GetProperty(splitPropertyName[0]).GetValue(record, null) as WebApi.Address;

                                if (address != null)
                                {
                                    returnValue = address.GetType().GetProperty(splitPropertyName[1]).GetValue(address, null);
                                    is_SpecialProperty = true;
                                }
                            }
                            break;
                    }
                }

                if (!is_SpecialProperty)
                    returnValue = record.GetType().GetProperty(fieldName).GetValue(record, null);

                // Whitespace-only values are reported as emptyValue. A DateTime is returned as a
                // formatted string only when stringFormat is not blank.
                if (returnValue == null || String.IsNullOrWhiteSpace(returnValue.ToString()))
                    return emptyValue;
                else if (!String.IsNullOrWhiteSpace(stringFormat) && returnValue is DateTime)
                    return ((DateTime)returnValue).ToString(stringFormat);
                else
                    return returnValue;
            }
            catch
            {
                // property might be a custom field so try to get that                
                try
                {
                    // The CustomFields fallback runs only when the earlier lookup threw, for
                    // example because no property has that name. Custom values are returned raw,
                    // without emptyValue or formatting.
                    Dictionary<String, dynamic> dicCustomFields = record.GetType().GetProperty("CustomFields").GetValue(record, null) as Dictionary<String, dynamic>;
                    if (dicCustomFields != null && dicCustomFields.ContainsKey(fieldName))
                        return dicCustomFields[fieldName];
                    else
                        return null;
                }
                catch
                {

                }
            }

            // This is reached only when the custom-field fallback itself throws.
            return null;
        }

        public static bool setFieldValue(object record, String fieldName, object fieldValue)
        {
            // Sets or adds the field by name to record (No need to worry about CustomField collection)
            String[] splitPropertyName = fieldName.Split('/');
            bool couldSet = false;

            try
            {
                if (splitPropertyName.Length > 1)
                {
                    switch (splitPropertyName[0])
                    {
                        case "_Field":
                            {
                                // this is _Field which is intended to just be a way to access the CustomField property
                                Dictionary<String, dynamic> customfield = record.GetType().GetProperty(splitPropertyName[0]).GetValue(record, null) as Dictionary<String, dynamic>;
                                if (customfield != null && customfield.ContainsKey(splitPropertyName[1]))
                                {
                                    customfield[splitPropertyName[1]] = fieldValue;
                                    return true;
                                }
                            }
                            break;

                        case "Account":
                            {
                                WebApi.Address address = record.GetType().GetProperty(splitPropertyName[0]).GetValue(record, null) as WebApi.Address;

                                if (address != null)
                                {
                                    address.GetType().GetProperty(splitPropertyName[1]).SetValue(address, fieldValue);
                                    return true;
                                }
                            }
                            break;

                        case "Contact":
                            {
                                WebApi.Address address = record.GetType().GetProperty(splitPropertyName[0]).GetValue(record, null) as WebApi.Address;

                                if (address != null)
                                {
                                    address.GetType().GetProperty(splitPropertyName[1]).SetValue(address, fieldValue);
                                    return true;
                                }
                            }
                            break;
                    }
                }

                // otherwise not a special property			
                record.GetType().GetProperty(fieldName).SetValue(record, fieldValue);
                couldSet = true;
            }
            catch
            {
                try
                {
                    // property might be a custom property                    
                    Dictionary<String, dynamic> dicCustomFields = record.GetType().GetProperty("CustomFields").GetValue(record, null) as Dictionary<String, dynamic>;
                    // Missing keys are added, so writing an unknown name creates a custom field
                    // instead of failing.
                    if (dicCustomFields != null)
                    {
                        if (dicCustomFields.ContainsKey(fieldName))
                            dicCustomFields[fieldName] = fieldValue;
                        else
                            dicCustomFields.Add(fieldName, fieldValue);

                        couldSet = true;
                    }
                }
                catch
                {

                }
            }

            return couldSet;
        }

        #endregion
        
    }
}
