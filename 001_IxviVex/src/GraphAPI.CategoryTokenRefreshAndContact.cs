using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Graph;
using Act.Framework;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Act.Shared;
using System.Net.Http;
using System.Net.Http.Headers;

/******
 * This class allows QuavoRa to connect to Microsoft Exchange Online Mailbox
 * via the Microsoft Graph to add emails to the CRM as history tasks
 ******/

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        /// Creates categories in the user's mailbox, matching those in CRM
        /// </summary>
        /// <param name="displayName">The name of the category to create</param>
        /// <param name="colourPreset">The Outlook category preset colour to create the category with</param>
        /// <returns>True if category exists in Mailbox, False otherwise</returns>
        public async Task<bool> CreateCategoryIfMissing(string displayName, string colourPreset)
        {
            // Every branch below assigns result, so true means the category exists in the mailbox
            // after this call.
            bool result;

            Logging.Write($"Checking Mailbox for category {displayName}.");

            // Lists the mailbox's master categories. A null response means the request itself
            // failed.
            HttpResponseMessage getCategoryResponse = await GetHttpResponseWithToken(GetEndPointURL(graphAPIEndpoint_Categories));

            if (getCategoryResponse != null)
            {
                Microsoft.Graph.ResponseHandler responseHandler = new Microsoft.Graph.ResponseHandler(new Microsoft.Graph.Serializer());

                Microsoft.Graph.OutlookUserMasterCategoriesCollectionResponse response = await responseHandler.HandleResponse<Microsoft.Graph.OutlookUserMasterCategoriesCollectionResponse>(getCategoryResponse);

                // A response without a category list falls to the else branch. It returns false
                // without creating anything.
                if (response != null && response.Value != null)
                {
                    Logging.Write($"Mailbox has {response.Value.Count} categories.");

                    // Names are compared ordinally and case-sensitively, so a category whose name
                    // differs only in case counts as missing and is created again.
                    Microsoft.Graph.OutlookCategory match = response.Value.FirstOrDefault(x => x.DisplayName == displayName);

                    if (match == null)
                    {
                        Logging.WriteLine("No category in Mailbox matches CRM category.");
                        Logging.WriteLine($"Creating category {displayName}.");

                        try
                        {
                            // The colour sent is colourPreset, as passed in by the caller.
                            HttpResponseMessage postCategoryResponse = await PostHttpResponseWithToken(
                                GetEndPointURL(graphAPIEndpoint_Categories),
                                "{\"DisplayName\": \"" + displayName + "\", \"Color\": \"" + colourPreset + "\"}");

                            await postCategoryResponse.Content.ReadAsStringAsync();

                            Microsoft.Graph.OutlookCategory outlookCategory = await responseHandler.HandleResponse<Microsoft.Graph.OutlookCategory>(postCategoryResponse);

                            // Creation counts as done only when the returned category carries an
                            // Id. An empty or unparsed body returns false.
                            if (String.IsNullOrWhiteSpace(outlookCategory?.Id))
                            {
                                Logging.WriteLine("Problem creating category.");

                                result = false;
                            }
                            else
                            {
                                Logging.WriteLine("Created category.");

                                result = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.WriteLine("Problem creating category in Mailbox.");
                            Logging.WriteLine(Logging.InnerExceptionMessage(e));

                            result = false;
                        }
                    }
                    else
                    {
                        // An existing category is left unchanged, even if its colour differs from
                        // colourPreset.
                        Logging.WriteLine("Category already present in Mailbox.");

                        result = true;
                    }
                }
                else
                {
                    StringBuilder message = new StringBuilder();

                    foreach (KeyValuePair<string, object> pair in response.AdditionalData)
                    {
                        message.Append($"Key: >{pair.Key}< Value: >{pair.Value}<\n");
                    }

                    Logging.WriteLine($"Unable to get categories from the response.\nValue list has some odd items:\n{message}");
                    result = false;
                }
            }
            else
            {
                Logging.WriteLine("Unable to get categories from the response.");

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Method to retrieve user's access token, refreshing it if required 
        /// </summary>
        /// <param name="userAccount">The user account to refresh the token for</param>
        /// <param name="sendScope">Bool indicating whether to include SendAccess scope</param>
        /// <param name="currentToken">The token to fall back on if the token cache can't be read</param>
        /// <returns>bool</returns>
        public async Task<bool> RefreshAccessToken(string userAccount, bool sendScope, string currentToken)
        {
            Logging.Write($"Refreshing access token for {userAccount}.");

            try
            {
                // The client id is set before PublicClientApp is read, so the application is built
                // with it.
                GraphApp.ClientId = "YOUR_CLIENT_ID";
                IPublicClientApplication publicClientApp = GraphApp.PublicClientApp;

                IEnumerable<IAccount> accounts = await publicClientApp.GetAccountsAsync();
                // Usernames must match exactly, including case. If none matches, account is null
                // and the silent call is left to fail on its own.
                IAccount account = accounts.FirstOrDefault(x => x.Username.Equals(userAccount));

                try
                {
                    // Silent acquisition uses only the cached account. Without the send scope,
                    // scopes is passed without Mail.Send. A MsalUiRequiredException means this
                    // device needs an interactive sign-in first, so false is returned.
                    authResult = await publicClientApp.AcquireTokenSilent(sendScope ? scopes : scopes.Where(x => x != "Mail.Send").ToArray(), account).ExecuteAsync();
                    
                    Logging.WriteLine("Got authentication access token.");
                    return true;
                }
                catch(MsalUiRequiredException ex)
                {
                    Logging.WriteLine($"This device hasn't retrieved a token for this user account yet.{System.Environment.NewLine}{Logging.InnerExceptionMessage(ex)}");
                    return false;
                }
                catch (Exception e)
                {
                    Logging.WriteLine($"Problem getting refreshed token for this user.{System.Environment.NewLine}{Logging.InnerExceptionMessage(e)}");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.WriteLine($"Problem getting refreshed token for this user.{System.Environment.NewLine}{Logging.InnerExceptionMessage(e)}");
                // If anything outside the silent call fails, such as reading accounts from the
                // cache, the stored currentToken is wrapped as the access token with an expiry of
                // now. True is returned so callers still go on with that stored token.
                authResult = new AuthenticationResult(currentToken,
                    true, 
                    null, 
                    DateTimeOffset.Now, 
                    DateTimeOffset.Now, 
                    null, 
                    null, 
                    null, 
                    scopes, 
                    Guid.NewGuid(),
                    null, 
                    "");
                return true;
            }
        }

        /// <summary>
        /// Creates new contact in Mailbox, matching those in CRM
        /// </summary>
        public async Task<Contact> CreateContact(Contact emailContact)
        {
            try
            {
                // The response is disposed when the block exits, on both the return and the
                // exception paths.
                using (HttpResponseMessage createContactResponse = await PostHttpResponseWithToken(
                    GetEndPointURL(graphAPIEndpoint_Contacts),
                    JsonConvert.SerializeObject(emailContact)))
                {
                    if (createContactResponse != null)
                    {
                        Microsoft.Graph.ResponseHandler responseHandler = new Microsoft.Graph.ResponseHandler(new Microsoft.Graph.Serializer());

                        await createContactResponse.Content.ReadAsStringAsync();

                        return await responseHandler.HandleResponse<Microsoft.Graph.Contact>(createContactResponse);
                    }
                    else
                    {
                        Logging.WriteLine("Contact not created?");

                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.WriteLine("Problem creating contact.");
                Logging.WriteLine(Logging.InnerExceptionMessage(e));

                return null;
            }
        }
    }
}
