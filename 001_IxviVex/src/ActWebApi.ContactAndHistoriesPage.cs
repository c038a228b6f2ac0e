using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IxviVex
{
	public partial class ActWebApi
	{
		#region Contact

		public async Task<Contact> GetContactAsync(Guid contactId)
		{
			if (contactId != Guid.Empty)
			{
				// Only a non-empty id reaches the string overload; Guid.Empty falls through to the
				// exception below.
				return await GetContactAsync(contactId.ToString());
			}

			// Reached only for Guid.Empty.
			throw new Exception($"Failed to retrieve contact {contactId}");
		}

		public async Task<Contact> GetContactAsync(string contactId, int retryCount = 0)
		{
			if (!string.IsNullOrWhiteSpace(contactId))
			{
				string apiUrl = BaseEndPoint + ContactEndPoint + "?trackingentityid=" + contactId;

				using HttpClient client = new HttpClient();
				client.DefaultRequestHeaders.Accept.Clear();
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthorizationHeaderBearer, BearerToken);

				var response = await client.GetAsync(apiUrl);

				// The loop only reads each header key and value; the response is not changed.
				foreach (var header in response.Headers)
				{
					_ = header.Key;
					_ = header.Value;
				}

				string result = await response.Content.ReadAsStringAsync();
				if (response.IsSuccessStatusCode)
				{
					return JsonConvert.DeserializeObject<Contact>(result);
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized && retryCount < 5)
				{
					// Forces a fresh token, then retries, carrying the raised count forward; after
					// five re-authorised retries a lasting 401 throws below.
					await AuthoriseAsync(true);
					return await GetContactAsync(contactId, retryCount + 1);

				}
				else
				{
					throw new Exception($"API request failed with status code: {response.StatusCode}, \r\n{result}");
				}
			}

			throw new Exception($"Failed to retrieve contact {contactId}");
		}

		#endregion Contact

		#region Histories

		/// <summary>
		/// Retrieves a single page of contact histories asynchronously with optional filtering, field selection, ordering, and pagination.
		/// </summary>
		/// <param name="contactId">The ID of the contact whose histories are to be retrieved. If null, empty, or whitespace, the documents endpoint is queried instead.</param>
		/// <param name="filter">The filter criteria to apply when retrieving histories. If null or empty, no filtering is applied.</param>
		/// <param name="orderBy">The ordering criteria to apply when retrieving histories. If null or empty, no ordering is applied.</param>
		/// <param name="select">The fields to include in the response for each history entity. If null or empty, all fields are included.</param>
		/// <param name="pageSize">The number of histories to include in a single page. Must be a positive integer.</param>
		/// <param name="requestPage">The page number to retrieve. Must be a non-negative integer.</param>
		/// <param name="skip">Not used.</param>
		/// <param name="retryCount">The number of re-authorisation attempts already made.</param>
		/// <returns>A task that represents the asynchronous operation. The task result contains a list of histories matching the specified criteria, or null if none were found.</returns>
		/// <exception cref="Exception">Thrown when the API request fails with an unsuccessful status code.</exception>
		public async Task<List<History>> GetContactHistoriesSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage, int? skip, int retryCount = 0)
		{
			List<History> contactHistories = null;

			HttpResponseMessage response = null;

			// Waits until the current authorisation finishes so BearerToken is set before the
			// headers are built.
			await AuthoriseAsync(false);

			using HttpClient client = new HttpClient();

			// The page parameter is sent as an item offset, not a page number: requestPage 2 with
			// pageSize 50 sends page=100.
			int skipCount = requestPage * pageSize;
			contactHistories = new List<History>();
			List<History> pageHistories = null;

			string apiUrl;
			if (string.IsNullOrWhiteSpace(contactId))
			{
				// With no contact id the documents endpoint is queried with trackingentityid=null.
				apiUrl = BaseEndPoint + DocumentsEndPoint + "?trackingentityid=null";
			}
			else
			{
				apiUrl = BaseEndPoint + ContactEndPoint + "?trackingentityid=" + contactId + "&traversal=Histories_Wise&top=20";
			}

			// Paging is appended after any filter, so the final order is filter, paging, select,
			// orderby.
			string paging = $"&per_page={pageSize}&page={skipCount}";

			if (!string.IsNullOrWhiteSpace(filter))
			{
				apiUrl += $"&filter={filter}{paging}";
			}
			else
			{
				apiUrl += paging;
			}

			if (!string.IsNullOrWhiteSpace(select))
			{
				apiUrl += $"&select={select}";
			}

			if (!string.IsNullOrWhiteSpace(orderBy))
			{
				apiUrl += $"&orderby={orderBy}";
			}

			// Every path has already added a query string, so this trim changes nothing unless the
			// URL ends in '?'.
			apiUrl = apiUrl.TrimEnd('?');
			client.DefaultRequestHeaders.Accept.Clear();
			client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			client.DefaultRequestHeaders.Add(HeaderDatabase, ActDatabaseName);
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthorizationHeaderBearer, BearerToken);

			response = await client.GetAsync(apiUrl);

			string result = await response.Content.ReadAsStringAsync();

			if (response.IsSuccessStatusCode)
			{
				pageHistories = JsonConvert.DeserializeObject<List<History>>(result);
				// A null or empty deserialised body leaves the result as an empty list, not null.
				if (pageHistories != null && pageHistories.Count > 0)
				{
					contactHistories.AddRange(pageHistories);
				}
			}
			else if (response.StatusCode == HttpStatusCode.Unauthorized)
			{
				// Gives up after five re-authorised retries, so at most six requests are made in
				// total.
				if (retryCount >= 5)
				{
					throw new Exception($"API Authorisation failed with status code: {response.StatusCode}");
				}
				retryCount++;
				// Blocks the thread for a growing wait before retrying: 1 s, then 2 s, up to 5 s.
				Thread.Sleep(1000 * retryCount);
				await AuthoriseAsync(true);
				// The retry passes null for skip; retryCount carries the attempt count into the
				// next call.
				return await GetContactHistoriesSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, null, retryCount);
			}
			else if (response.StatusCode == HttpStatusCode.NotFound)
			{
				// A 404 gives null, which is different from the empty list returned for a
				// successful response with no entries.
				contactHistories = null;
			}
			else
			{
				throw new Exception($"API request failed with status code: {response.StatusCode}, \r\n{result}");

			}

			return contactHistories;
		}

		#endregion Histories
	}
}
