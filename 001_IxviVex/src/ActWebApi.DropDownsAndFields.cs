/*
 * Looks up drop-down (pick list) and field definitions through a web API. Each lookup builds a URL
 * from BaseEndPoint, an endpoint and a $filter query, then sends a GET with a new HttpClient
 * carrying a JSON Accept header, an OrganizationName header from ActDatabaseName and a bearer
 * token from BearerToken. Those members must be set before any call. The body is parsed as a list,
 * and the first element is returned, or null if the list is empty.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System;
using System.Windows;
using IxviVex.WebApi;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Finds a drop-down by its name. If the name is null or blank, no filter is added, so the
        /// first drop-down of the whole list comes back.
        /// </summary>
        public async Task<DropDown> GetDropDown(string pickListName)
        {
            using (HttpClient client = new HttpClient())
            {
                string url = BaseEndPoint + DropDownEndPoint;

                if (!string.IsNullOrWhiteSpace(pickListName))
                {
                    // Single quotes are doubled so the name stays one quoted filter literal; for
                    // example, O'Neil becomes name eq 'O''Neil'.
                    url = url + "?$filter=name eq '" + pickListName.Replace("'", "''") + "'";
                }

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The organization header names the database the request runs against.
                client.DefaultRequestHeaders.Add("OrganizationName", ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
                HttpResponseMessage response = await client.GetAsync(url);
                string responseText = await response.Content.ReadAsStringAsync();

                var dropDowns = JsonConvert.DeserializeObject<List<DropDown>>(responseText);

                // When several drop-downs share the name, only the first in the server's order is
                // returned.
                if (dropDowns != null && dropDowns.Count > 0)
                {
                    return dropDowns[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Resolves the field first, because the drop-down is found from that field.
        /// </summary>
        public async Task<DropDown> GetFieldDropDown(string recordType, string displayName)
        {
            Field field = await GetFieldAsync(recordType, displayName);

            return await GetDropDownAsync(field);
        }

        public async Task<Field> GetField(string recordType, string displayName)
        {
            using (HttpClient client = new HttpClient())
            {
                // A null displayName becomes an empty string so the quote escaping does not throw.
                // recordType is appended as it is, as the EntityName parameter.
                string url = BaseEndPoint + FieldEndPoint + "?$filter=displayName eq '" + (displayName ?? string.Empty).Replace("'", "''") + "'&EntityName=" + recordType;

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                client.DefaultRequestHeaders.Add("OrganizationName", ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);

                HttpResponseMessage response = await client.GetAsync(url);

                string responseText = await response.Content.ReadAsStringAsync();

                var fields = JsonConvert.DeserializeObject<List<Field>>(responseText);

                if (fields != null && fields.Count > 0)
                {
                    return fields[0];
                }
                else
                {
                    return null;
                }
            }
        }

        public async Task<DropDown> GetDropDownById(string pickListId)
        {
            using (HttpClient client = new HttpClient())
            {
                // Unlike the name filters, the Id value is put in without quotes, and pickListId
                // is appended as it is.
                string url =  BaseEndPoint + DropDownEndPoint + "?$filter=Id eq " + pickListId;

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                client.DefaultRequestHeaders.Add("OrganizationName", ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);

                HttpResponseMessage response = await client.GetAsync(url);

                var responseText = await response.Content.ReadAsStringAsync();

                // As with the name lookup, the filtered endpoint answers with a list; the first
                // match is used and an empty or null list yields null.
                var dropDowns = JsonConvert.DeserializeObject<List<DropDown>>(responseText);

                return dropDowns != null && dropDowns.Count > 0 ? dropDowns[0] : null;
            }
        }
    }
}
