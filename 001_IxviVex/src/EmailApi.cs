/*
 * Sends an email by posting a JSON object with recipient, subject and body text to an HTTP
 * endpoint, and reports the outcome as a string. SendEmail_ViaApi builds an EmailObject,
 * serializes it with Newtonsoft.Json and authenticates with a Guid sent as Basic credentials.
 * EmailServer and EmailEmbeddedItem are plain settings and data holders that the shown method does
 * not use.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using Act.Shared;

namespace IxviVex
{
    public class EmailEmbeddedItem
    {
        public String Filename { get; set; }
        public String cId { get; set; }
    }

    public class EmailServer
    {
        public String serverName { get; set; }
        public int port { get; set; }
        public bool useSSLTSL { get; set; }
        public String serverAccountName { get; set; }
        public String serverPassword { get; set; }

        public static int smtpPort = 25;
        public static int sslPort = 443;
        public static int tslPort = 587;
    }

    /// <summary>
    /// Request body shape; with Newtonsoft defaults the property names become the JSON keys
    /// unchanged.
    /// </summary>
    public class EmailObject
    {
        public String To { get; set; }
        public String Subject { get; set; }
        public String BodyText { get; set; }
    }

    class EmailApi
    {

        // ********************************************************************************************************** //
        // SEND EMAIL 
        // ********************************************************************************************************** //

        public static Guid getCurrentAssemblyGuid() => new Guid("d41f4187-a60b-4605-9a6c-d1b09e8522db");
        /// <summary>
        /// Returns an empty string when the endpoint answers with a success status, otherwise the
        /// JSON that was posted, so callers can treat any non-empty result as a failure.
        /// </summary>
        public static async Task<string> SendEmail_ViaApi(String _To, String _Subject, string _BodyText, String productId)
        {

            // A productId that is not a Guid (such as a product name) falls back to the fixed
            // assembly Guid.
            Guid authId = Guid.TryParse(productId, out Guid productGuid) ? productGuid : getCurrentAssemblyGuid();

            using (var client = new HttpClient())
            {
                // The environment variable, when set, replaces the built-in endpoint URL.
                String url = Environment.GetEnvironmentVariable("IXVIVEX_EMAIL_URL") ?? "https://live.cynenix.com/api/flow/email/sendemail/create/";

                var authenticationString = authId.ToString();
                // The Basic credential is just the Guid in its default hyphenated text form,
                // base64 encoded, with no user:password pair.
                var base64EncodedAuthenticationString = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(authenticationString));

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64EncodedAuthenticationString);
                // Clearing first leaves JSON as the only accepted response type.
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var emailObject = new EmailObject();
                emailObject.To = _To;
                emailObject.Subject = _Subject;
                emailObject.BodyText = _BodyText;

                var json = JsonConvert.SerializeObject(emailObject);

                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = client.PostAsync(url, content).Result;
                var responseContent = response.Content;

                string responseString = responseContent.ReadAsStringAsync().Result;
                // Any 2xx status counts as sent.
                if (response.IsSuccessStatusCode)
                    return ("");
                return (json);

            };
        }
    }
}
