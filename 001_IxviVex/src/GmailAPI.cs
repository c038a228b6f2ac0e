using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace IxviVex
{
    /// <summary>
    /// Gmail access shared by the importer and the settings app. A mailbox's token is kept where the
    /// importer reads it: the file store "act_temp" beside the program, keyed by the mailbox address.
    /// </summary>
    public class GmailAPI
    {
        public const string TokenFolderName = "act_temp";
        public const string CredentialsFile = "credentials.json";

        public GmailService service { get; set; }

        private string applicationName;
        private string[] scopes;

        public GmailAPI(string applicationName, string[] scopes)
        {
            this.applicationName = applicationName;
            this.scopes = scopes;
        }

        /// <summary>
        /// The stored token file of the mailbox. The file is named by the store after the address,
        /// so fileName (the settings app passes "Token.json") is not part of the path.
        /// </summary>
        public string GetTokenFile(string email, string fileName)
        {
            return Path.Combine(new FileDataStore(TokenFolderName, true).FolderPath, FileDataStore.GenerateStoredKey(email, typeof(TokenResponse)));
        }

        /// <summary>
        /// Signs the mailbox in with credentials.json (a browser sign-in when no token is stored) and
        /// stores its token under the address, as the importer reads it; user is not part of the key.
        /// </summary>
        public async Task<UserCredential> AuthoriseUser(string email, string user)
        {
            using (var stream = new FileStream(CredentialsFile, FileMode.Open, FileAccess.Read))
            {
                var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    GoogleClientSecrets.FromStream(stream).Secrets,
                    scopes,
                    email,
                    CancellationToken.None,
                    new FileDataStore(TokenFolderName, true));

                service = new GmailService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = applicationName,
                });
                return credential;
            }
        }

        /// <summary>
        /// The body of a single-part message, or of a multipart message the text part that ProcessParts
        /// takes for the same format (no attachments are saved).
        /// </summary>
        public string GetEmailBody(Message m, bool plainText)
        {
            string data = m?.Payload?.Body?.Data;
            string body = string.IsNullOrEmpty(data) ? string.Empty : Encoding.UTF8.GetString(DecodeBase64Binary(data));
            List<string> none = new List<string>();
            if (body.Length == 0)
                ProcessParts(m?.Payload?.Parts, m?.Id, plainText, null, ref body, ref none);
            return body;
        }

        /// <summary>
        /// Walks the parts: the text part in the wanted format (plain or HTML) becomes the body, or
        /// the first text part when that format is missing. Parts with a file name are saved to
        /// tempDir and listed in attachments, unless tempDir is null.
        /// </summary>
        public void ProcessParts(IList<MessagePart> parts, string messageId, bool plainText, string tempDir, ref string body, ref List<string> attachments)
        {
            if (parts == null)
                return;

            foreach (MessagePart part in parts)
            {
                if (!string.IsNullOrEmpty(part.Filename))
                {
                    if (tempDir != null)
                    {
                        string data = part.Body?.Data;
                        if (string.IsNullOrEmpty(data) && !string.IsNullOrEmpty(part.Body?.AttachmentId))
                        {
                            data = service.Users.Messages.Attachments.Get("me", messageId, part.Body.AttachmentId).Execute().Data;
                        }

                        Directory.CreateDirectory(tempDir);
                        string fileName = Path.Combine(tempDir, Path.GetFileName(part.Filename));
                        File.WriteAllBytes(fileName, DecodeBase64Binary(data ?? string.Empty));
                        attachments.Add(fileName);
                    }
                }
                else if (part.MimeType != null && part.MimeType.StartsWith("text/") && !string.IsNullOrEmpty(part.Body?.Data))
                {
                    if (string.IsNullOrEmpty(body) || part.MimeType == (plainText ? "text/plain" : "text/html"))
                    {
                        body = Encoding.UTF8.GetString(DecodeBase64Binary(part.Body.Data));
                    }
                }

                ProcessParts(part.Parts, messageId, plainText, tempDir, ref body, ref attachments);
            }
        }

        /// <summary>
        /// Decodes Gmail's base64url (RFC 4648 URL-safe alphabet, padding optional).
        /// </summary>
        public static byte[] DecodeBase64Binary(string s)
        {
            string base64 = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
