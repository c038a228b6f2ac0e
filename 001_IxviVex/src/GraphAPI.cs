/*
 * Deletes or trims a contact in a mailbox through Microsoft Graph, and builds single steps for
 * Graph JSON batch requests. Delete_Contact gets a token through MSAL, reads the contact with the
 * Graph SDK, then sends either a PATCH that drops one category or a DELETE. It picks the PATCH
 * only when the contact has several categories and one of two known category strings is among
 * them. The batch helpers only build BatchStep objects; the caller gathers and sends them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        /// Returns true only when the final PATCH or DELETE succeeds. Any exception, including
        /// token or lookup failures, is sent to Sentry and gives false.
        /// </summary>
        public async Task<bool> Delete_Contact(string emailContactId)
        {
            try
            {
                var httpClient = new HttpClient();
                HttpResponseMessage response;
                var accounts = await IdentityClient.GetOrCreate().GetAccountsAsync();
                var userAccount = Constants.OutlookDefaultMailbox;

                // Silent token acquisition needs a cached account whose username matches the
                // default mailbox, ignoring case. Any other case falls through to the interactive
                // prompt.
                if (accounts.Any(x => x.Username.Equals(userAccount, StringComparison.CurrentCultureIgnoreCase)))
                {
                    authResult = await IdentityClient.GetOrCreate().AcquireTokenSilent(scopes, accounts.FirstOrDefault(x =>
                        x.Username.Equals(userAccount, StringComparison.CurrentCultureIgnoreCase))).ExecuteAsync();
                }
                else
                {
                    // No account matched in this branch, so the same FirstOrDefault lookup yields
                    // null and WithAccount receives null.
                    authResult = await IdentityClient.GetOrCreate().AcquireTokenInteractive(scopes)
                        .WithAccount(accounts.FirstOrDefault(x => x.Username.Equals(userAccount, StringComparison.CurrentCultureIgnoreCase)))
                        .ExecuteAsync();
                }

                // The delegate reads the authResult field each time a request is sent, so every
                // SDK call carries the token acquired above.
                var graphServiceClient = new GraphServiceClient(new DelegateAuthenticationProvider(
                    requestMessage =>
                    {
                        requestMessage.Headers.Authorization =
                            new AuthenticationHeaderValue("bearer", authResult.AccessToken);
                        return Task.FromResult(0);
                    }));

                // The read targets the current profile's mailbox by address, while the PATCH and
                // DELETE below go to /me/contacts for the signed-in account.
                var contact =
                    await graphServiceClient.Users[Common.CurrentProfileEmailAddress()].Contacts[emailContactId]
                        .Request().GetAsync();
                // The timer starts after the GET, so the logged elapsed time covers only the PATCH
                // or the DELETE.
                LapisTimerHelper.Start();
                var contactRequestUrl =
                    graphAPIEndpoint + "/me/contacts/" + emailContactId;

                // Example: categories ["X: cal", "Y"] give a count of 2 and enter this branch. A
                // contact with a single category skips it and is deleted, even when that category
                // would match.
                if (contact?.Categories != null && contact.Categories.Count() > 1)
                {
                    // We need to remove 1 category. We don't want to nuke all of them.
                    var item = contact.Categories.FirstOrDefault(x =>
                        x.Equals($"{Constants.CategoryCalendarInboxSourceItem}: {Constants.OutlookDefaultCalendar}", StringComparison.CurrentCultureIgnoreCase));

                    // The calendar-source category takes priority; the must-wait pattern is tried
                    // only when it is absent.
                    if (string.IsNullOrEmpty(item))
                        // We fall back at some basic pattern matching.
                        item = contact.Categories.FirstOrDefault(x =>
                            x.Equals(Constants.CategoryPatternContactMustWait, StringComparison.CurrentCultureIgnoreCase));

                    // When neither category is present, control falls out of this block and the
                    // contact is deleted despite its other categories.
                    if (!string.IsNullOrEmpty(item))
                    {
                        // The categories are copied into a List so one entry can be removed.
                        // Example: ["X: cal", "Y"] becomes ["Y"].
                        var categories = new List<string>(contact.Categories);
                        // List.Remove drops only the first match, so a duplicated category
                        // survives once.
                        categories.Remove(item);
                        contact.Categories = categories;
                        // The whole contact object is serialized, so the PATCH body holds every
                        // field read by the GET, not just the categories.
                        var contactJson = JsonConvert.SerializeObject(contact);

                        // This request carries its own Authorization header, so the shared
                        // client's default headers stay unset on this path.
                        var patchRequest = new HttpRequestMessage(new HttpMethod(HttpPatch), contactRequestUrl);
                        patchRequest.Headers.Authorization =
                            new AuthenticationHeaderValue("bearer", authResult.AccessToken);

                        patchRequest.Content = new StringContent(contactJson, System.Text.Encoding.UTF8, HttpJson);
                        response = await httpClient.SendAsync(patchRequest);

                        // GetValues throws when a response lacks request-id or client-request-id,
                        // which lands in the catch and returns false even after a successful
                        // PATCH.
                        Logging.Log(response.IsSuccessStatusCode
                            ? $"PATCH (with category removed) took {LapisTimerHelper.LogElapsedTime()}{Environment.NewLine}{Environment.NewLine}Current Status: {response.StatusCode}{Environment.NewLine}{Environment.NewLine}Reason: {response.ReasonPhrase}{Environment.NewLine}{Environment.NewLine}Request Id:{Environment.NewLine}{response.Headers.GetValues("request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}Client Request Id:{Environment.NewLine}{response.Headers.GetValues("client-request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}"
                            : $"PATCH (with category removed) failed after {LapisTimerHelper.LogElapsedTime()}{Environment.NewLine}{Environment.NewLine}Current Status: {response.StatusCode}{Environment.NewLine}{Environment.NewLine}Reason: {response.ReasonPhrase}{Environment.NewLine}{Environment.NewLine}Request Id:{Environment.NewLine}{response.Headers.GetValues("request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}Client Request Id:{Environment.NewLine}{response.Headers.GetValues("client-request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}");

                        LapisTimerHelper.Stop();
                        // Returns whether the service accepted the PATCH.
                        return response.IsSuccessStatusCode;
                    }
                }

                // DeleteAsync takes no request message, so the token goes on the client's default
                // headers instead.
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("bearer", authResult.AccessToken);
                response = await httpClient.DeleteAsync(contactRequestUrl);
                Logging.Log(response.IsSuccessStatusCode
                    ? $"DELETE took {LapisTimerHelper.LogElapsedTime()}{Environment.NewLine}{Environment.NewLine}Current Status: {response.StatusCode}{Environment.NewLine}{Environment.NewLine}Reason: {response.ReasonPhrase}{Environment.NewLine}{Environment.NewLine}Request Id:{Environment.NewLine}{response.Headers.GetValues("request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}Client Request Id:{Environment.NewLine}{response.Headers.GetValues("client-request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}"
                    : $"DELETE failed after {LapisTimerHelper.LogElapsedTime()}{Environment.NewLine}{Environment.NewLine}Current Status: {response.StatusCode}{Environment.NewLine}{Environment.NewLine}Reason: {response.ReasonPhrase}{Environment.NewLine}{Environment.NewLine}Request Id:{Environment.NewLine}{response.Headers.GetValues("request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}Client Request Id:{Environment.NewLine}{response.Headers.GetValues("client-request-id").FirstOrDefault()}{Environment.NewLine}{Environment.NewLine}");

                LapisTimerHelper.Stop();
                // A DELETE that the server rejects returns false, as does an exception, such as a
                // failed token request or a missing contact on the GET.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                // The timer is stopped here too, so it does not keep running when an exception
                // skips the normal Stop calls.
                Globals.ThisAddIn.SentrySdk.CaptureException(ex);
                LapisTimerHelper.Stop();
                return false;
            }
        }
        
        // Batching.
        
        public BatchStep NewBatchStep_DeleteContact(string batchId, Contact emailContact)
        {
            /* "https://graph.microsoft.com/v1.0/users/{id | userPrincipalName}/contacts/{id} */
            var url = string.Concat($"{HttpGraph}{graphAPIEndpoint_Contacts}",
                HttpSlash, emailContact.Id);

            // Both Content-Type and Accept are set to the JSON media type for this step, even
            // though it has no body.
            var headers = new Dictionary<string, string>();

            headers.Add(HttpContentType, HttpJson);
            headers.Add("Accept", HttpJson);

            // The DELETE step has no body and no dependsOn, so the batch may run it in any order
            // relative to other steps.
            return new BatchStep
            {
                id = batchId,
                method = "DELETE",
                url = url,
                body = null,
                headers = headers,
                dependsOn = null
            };
        }

        /// <summary>
        /// Example: with emailContactId null the step is a POST to the contacts collection; with
        /// "abc" it is a PATCH to that collection plus "/abc".
        /// </summary>
        public BatchStep NewBatchStep_CreateContact(string batchId, Contact emailContact, string dependsOn = null, string emailContactId = null)
        {
            var create = string.IsNullOrEmpty(emailContactId);

            // This changes the caller's Contact instance, which is then used as the step body.
            emailContact.ODataType = null;

            var url = string.Concat($"{HttpGraph}{graphAPIEndpoint_Contacts}", (create ? string.Empty : string.Concat(HttpSlash, emailContactId)));

            var headers = new Dictionary<string, string>();

            headers.Add(HttpContentType, HttpJson);
            headers.Add("Accept", HttpJson);

            var batchStep = new BatchStep();

            // id => Indicates the correlation value that should be included in the Batch Response to identify the corresponding response for this request.
            batchStep.id = batchId;

            // method => Required. The HTTP Method to use when executing the request. Currently supported methods are: GET, POST, PATCH and DELETE
            batchStep.method = create ? HttpPost : HttpPatch;

            // url => Required. This should correspond to an Microsoft Graph REST API (version v1.0 or beta) endpoint. Can be either an absolute value or relative to https://graph.microsoft.com/{version}.
            batchStep.url = url;

            // body => Sets to the body of the HTTP Request.
            batchStep.body = emailContact;

            // headers => Sets the collection of headers for this request.
            batchStep.headers = headers;

            // dependsOn => Indicates that this request should be executed after the specified request.
            batchStep.dependsOn = !string.IsNullOrEmpty(dependsOn) ? new[] { dependsOn } : null;

            // dependsOn is either a one-element array holding the given id or null, so a step can
            // wait on at most one other step.
            return batchStep;
        }
    }
}
