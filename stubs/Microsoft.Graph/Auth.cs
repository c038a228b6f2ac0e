// Stand-in for Microsoft.Graph.Auth (UsernamePasswordProvider, WithUsernamePassword). The sign-in service is not
// rebuilt: the provider takes the user's token from MSAL's own cache (AcquireTokenSilent); the password is not sent.
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Microsoft.Graph.Auth
{
    public class UsernamePasswordProvider : IAuthenticationProvider
    {
        readonly IPublicClientApplication application;
        readonly string[] scopes;

        public UsernamePasswordProvider(IPublicClientApplication application, string[] scopes)
        {
            this.application = application;
            this.scopes = scopes;
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            request.Properties.TryGetValue("UserName", out object userName);
            IAccount account = (await application.GetAccountsAsync()).FirstOrDefault(a => userName == null || a.Username == (string)userName);
            AuthenticationResult result = await application.AcquireTokenSilent(scopes, account).ExecuteAsync();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
        }
    }

    public static class GraphRequestExtensions
    {
        public static IUserRequest WithUsernamePassword(this IUserRequest request, string email, SecureString password)
        {
            ((BaseRequest)request).UserName = email;
            return request;
        }
    }
}
