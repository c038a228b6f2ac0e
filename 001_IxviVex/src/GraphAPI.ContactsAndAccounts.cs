/*
 * Adds contact management and cached-account lookup to the Graph API class. A shared DELETE helper
 * sends a request carrying the current bearer token, and the contact methods build the contacts
 * endpoint URL, send the request, and reduce failures to null or false. Account lookup searches
 * the public client app's cached accounts by username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;

namespace IxviVex
{
	public partial class GraphAPI
	{
		// Function for Anyone
		// Generic API DELETE Request
		// 	1. ALL DELETE Operation(s) calls THIS DELETE Operation
		public async Task<HttpResponseMessage> DeleteHttpResponseWithToken(string url)
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			// Awaited first so that authResult holds a token before its AccessToken is read for
			// the header.
			await ValidateAccessToken();

			var httpClient = new HttpClient();
			HttpResponseMessage response;
			
			try
			{
				var message = new HttpRequestMessage(HttpMethod.Delete, url);
				message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
				message.Headers.Add("client-request-id", "YOUR_CLIENT_REQUEST_ID");
				response = await httpClient.SendAsync(message);
			}
			catch(Exception)
			{
				// Any exception while sending becomes a null response rather than propagating, so
				// callers must check for null before reading the status.
				response = null;
			}

			return response;
		}		
		
		// Function for Anyone - Contact Management
		public async Task<Contact> AddContact(Contact emailContact)
		{
			var url = GetEndPointURL(graphAPIEndpoint_Contacts, true);
			// With NullValueHandling.Ignore below, clearing ODataType keeps that member out of the
			// request body.
			emailContact.ODataType = null;

			// Null members are dropped from the body, and dates are written in ISO 8601 form, a
			// DateTime as UTC.
			var data = JsonConvert.SerializeObject(emailContact,Formatting.None,new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc,
				DateFormatHandling = DateFormatHandling.IsoDateFormat,
				DateFormatString = @"yyyy-MM-ddTHH:mm:ssK"
			});
			
			
			var responseHandler = new Microsoft.Graph.ResponseHandler(new Microsoft.Graph.Serializer());
			HttpResponseMessage response = await PostHttpResponseWithToken(url, data);
			if (response == null)
				return null;
			if (response.IsSuccessStatusCode)
			{
				// On success the Contact that Graph returned is deserialized, so the caller gets
				// the server's copy rather than the one passed in.
				return (await responseHandler.HandleResponse<Contact>(response));
			}

			await response.Content.ReadAsStringAsync();
			return null;
		}		
		
		// Function for Anyone - Contact Management
		public async Task<bool> DeleteContactId(string emailContactId)
		{
			// The contact id is appended after HttpSlash to the contacts endpoint URL.
			string delURL = GetEndPointURL(graphAPIEndpoint_Contacts, true) + HttpSlash + emailContactId;
			HttpResponseMessage response = await DeleteHttpResponseWithToken(delURL);
			if (response == null)
			{
				return false;
			}

			if (response.IsSuccessStatusCode)
			{
				return true;
			}

			await response.Content.ReadAsStringAsync();
			return false;
		}		
		
		// Function for Anyone
		public async Task<IAccount> GetCachedAccountAsync(string userAccount)
		{
			GraphApp.ClientId = "YOUR_CLIENT_ID";
			IEnumerable<IAccount> accounts = await GraphApp.PublicClientApp.GetAccountsAsync();
			// Username match is exact, case-sensitive equality; null is returned when no cached
			// account matches.
			return accounts.FirstOrDefault(x => x.Username == userAccount);
		}
	}
}
