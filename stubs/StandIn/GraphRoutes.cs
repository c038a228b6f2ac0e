// Stand-in for the Microsoft Graph v1.0 mail routes the Graph sync calls, serving the mailbox folder
// <mailRoot>/<mailbox>/<folder>/<name>.eml (categories in <name>.eml.categories, one a line; the mailbox's master
// category list in <mailRoot>/<mailbox>/masterCategories.json). Folder and message ids are their paths relative to
// the mailbox folder, base64url-encoded. "me" is the mailbox named by the bearer token's upn / preferred_username
// claim, or the only mailbox when the token is no JWT; any non-empty bearer token is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static class GraphRoutes
    {
        static readonly Dictionary<string, string> wellKnownFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "inbox", "Inbox" }, { "sentitems", "Sent Items" }, { "archive", "Archive" }
        };

        public static bool Handle(Server server, HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (!path.StartsWith("/v1.0/", StringComparison.OrdinalIgnoreCase))
                return false;
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Trim().Length <= 6)
                return Error(ctx, 401, "InvalidAuthenticationToken", "Access token is empty.");

            string[] parts = path.Substring(6).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string mailbox = null;
            int n = 1;
            if (parts[0] == "me")
                mailbox = TokenMailbox(server, auth.Substring(7).Trim());
            else if (parts[0] == "users" && parts.Length > 1)
            {
                mailbox = FindMailbox(server, parts[1]);
                n = 2;
            }
            if (mailbox == null)
                return Error(ctx, 404, "ErrorItemNotFound", "The mailbox was not found.");
            string[] r = parts.Skip(n).ToArray();
            string route = string.Join("/", r.Select((p, i) => i % 2 == 1 && !r[i - 1].Equals("outlook", StringComparison.OrdinalIgnoreCase) ? "{id}" : p));
            string method = ctx.Request.HttpMethod;

            try
            {
                // Only these method and route pairs are served, and anything else gets 400
                // BadRequest. Graph itself serves many more routes under v1.0.
                switch ((method + " " + route).ToLowerInvariant())
                {
                    case "get outlook/mastercategories":
                        return Respond(ctx, new JObject { ["value"] = new JArray(Server.ReadMasterCategories(mailbox).Where(c => Matches(ctx, (JObject)c))) });
                    case "post outlook/mastercategories":
                        return AddMasterCategory(ctx, mailbox);
                    case "get mailfolders":
                        return Page(server, ctx, Folders(mailbox, mailbox).Where(f => Matches(ctx, f)));
                    case "get mailfolders/{id}":
                        return Respond(ctx, FolderJson(mailbox, FolderPath(mailbox, r[1])));
                    case "get mailfolders/{id}/childfolders":
                        return Page(server, ctx, Folders(mailbox, FolderPath(mailbox, r[1])).Where(f => Matches(ctx, f)));
                    case "get mailfolders/{id}/messages":
                        return ListMessages(server, ctx, mailbox, FolderPath(mailbox, r[1]));
                    case "patch messages/{id}":
                        return PatchMessage(ctx, mailbox, MessagePath(mailbox, r[1]));
                    case "get messages/{id}/$value":
                        Server.Respond(ctx, 200, File.ReadAllBytes(MessagePath(mailbox, r[1])), "text/plain");
                        return true;
                }
            }
            catch (FileNotFoundException)
            {
                return Error(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
            }
            catch (FormatException ex)
            {
                return Error(ctx, 400, "BadRequest", ex.Message);
            }
            return Error(ctx, 400, "BadRequest", $"The stand-in does not serve {method} {path}.");
        }

        #region mailboxes, ids and paths
        static string FindMailbox(Server server, string address) => Directory.Exists(server.MailRoot)
            ? Directory.GetDirectories(server.MailRoot).FirstOrDefault(d => Path.GetFileName(d).Equals(address, StringComparison.OrdinalIgnoreCase))
            : null;

        static string TokenMailbox(Server server, string token)
        {
            string[] jwt = token.Split('.');
            if (jwt.Length == 3)
            {
                try
                {
                    JObject claims = JObject.Parse(Encoding.UTF8.GetString(Server.FromBase64Url(jwt[1])));
                    string user = (string)(claims["upn"] ?? claims["preferred_username"] ?? claims["unique_name"] ?? claims["email"]);
                    if (user != null)
                        return FindMailbox(server, user);
                }
                catch (Exception) { }
            }
            string[] mailboxes = Directory.Exists(server.MailRoot) ? Directory.GetDirectories(server.MailRoot) : new string[0];
            return mailboxes.Length == 1 ? mailboxes[0] : null;
        }

        static string Id(string mailbox, string path)
        {
            string relative = path.Length > mailbox.Length ? path.Substring(mailbox.Length + 1).Replace('\\', '/') : "";
            return Server.ToBase64Url(Encoding.UTF8.GetBytes(relative));
        }

        /// <summary>The file or folder an id names, inside the mailbox folder only.</summary>
        static string FromId(string mailbox, string id)
        {
            string relative;
            try { relative = Encoding.UTF8.GetString(Server.FromBase64Url(id)); }
            catch (FormatException) { throw new FileNotFoundException(id); }
            string full = Path.GetFullPath(Path.Combine(mailbox, relative));
            if (!full.StartsWith(Path.GetFullPath(mailbox) + Path.DirectorySeparatorChar))
                throw new FileNotFoundException(id);
            return full;
        }

        static string FolderPath(string mailbox, string id)
        {
            string path = wellKnownFolders.TryGetValue(id, out string name) ? Path.Combine(mailbox, name) : FromId(mailbox, id);
            return Directory.Exists(path) ? path : throw new FileNotFoundException(id);
        }

        static string MessagePath(string mailbox, string id)
        {
            string path = FromId(mailbox, id);
            return File.Exists(path) && path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) ? path : throw new FileNotFoundException(id);
        }
        #endregion

        #region responses, $filter and paging
        static bool Respond(HttpListenerContext ctx, JToken json, int status = 200)
        {
            Server.Respond(ctx, status, json.ToString(Formatting.None));
            return true;
        }

        static bool Error(HttpListenerContext ctx, int status, string code, string message)
            => Respond(ctx, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, status);

        static readonly Regex clause = new Regex(@"^\s*(\w+)\s+(eq|ne|gt|ge|lt|le)\s+(.+?)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// $filter: comparisons joined by "and"; a quoted value is compared as text (case-insensitive), any other as a
        /// date. A property the item lacks throws FormatException (400).
        /// </summary>
        static bool Matches(HttpListenerContext ctx, JObject item)
        {
            // Graph's $filter also takes or, not and functions such as startswith. Here only
            // comparisons joined by and are understood.
            string filter = ctx.Request.QueryString["$filter"];
            if (string.IsNullOrWhiteSpace(filter))
                return true;
            foreach (string part in Regex.Split(filter, @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                Match m = clause.Match(part);
                if (!m.Success)
                    throw new FormatException("The stand-in does not understand the filter " + part);
                string value = m.Groups[3].Value;
                string actual = (string)item.GetValue(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) ?? throw new FormatException("Could not find a property named '" + m.Groups[1].Value + "'.");
                int c = value.StartsWith("'")
                    ? string.Compare(actual, value.Trim('\'').Replace("''", "'"), StringComparison.OrdinalIgnoreCase)
                    : DateTimeOffset.Parse(actual).CompareTo(DateTimeOffset.Parse(value));
                switch (m.Groups[2].Value.ToLowerInvariant())
                {
                    case "eq": if (c != 0) return false; break;
                    case "ne": if (c == 0) return false; break;
                    case "gt": if (c <= 0) return false; break;
                    case "ge": if (c < 0) return false; break;
                    case "lt": if (c >= 0) return false; break;
                    case "le": if (c > 0) return false; break;
                }
            }
            return true;
        }

        /// <summary>One page ($skip, $top: 10 by default, at most server.MaxPageSize) with "@odata.nextLink" to the rest.</summary>
        static bool Page(Server server, HttpListenerContext ctx, IEnumerable<JObject> items)
        {
            int.TryParse(ctx.Request.QueryString["$skip"], out int skip);
            // Without $top, a page holds 10 items, as Graph's message lists do. Any $top is cut to
            // server.MaxPageSize.
            int top = int.TryParse(ctx.Request.QueryString["$top"], out int t) && t > 0 ? t : 10;
            List<JObject> all = items.ToList();
            JObject page = new JObject { ["value"] = new JArray(all.Skip(skip).Take(Math.Min(top, server.MaxPageSize))) };
            int next = skip + ((JArray)page["value"]).Count;
            if (next < all.Count)
            {
                IEnumerable<string> query = ctx.Request.Url.Query.TrimStart('?').Split('&')
                    .Where(q => q.Length > 0 && !q.StartsWith("$skip=") && !q.StartsWith("%24skip="));
                page["@odata.nextLink"] = ctx.Request.Url.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query.Concat(new[] { "$skip=" + next }));
            }
            return Respond(ctx, page);
        }
        #endregion

        #region master categories
        static bool AddMasterCategory(HttpListenerContext ctx, string mailbox)
        {
            JObject body = JObject.Parse(Server.ReadBody(ctx));
            string name = (string)body.GetValue("displayName", StringComparison.OrdinalIgnoreCase);
            string color = (string)body.GetValue("color", StringComparison.OrdinalIgnoreCase) ?? "none";
            if (string.IsNullOrWhiteSpace(name) || !Regex.IsMatch(color, @"^(none|preset([0-9]|1[0-9]|2[0-4]))$", RegexOptions.IgnoreCase))
                return Error(ctx, 400, "ErrorInvalidArgument", "A category needs a displayName and a color of none or preset0 to preset24.");
            JArray categories = Server.ReadMasterCategories(mailbox);
            if (categories.Any(c => string.Equals((string)c["displayName"], name, StringComparison.OrdinalIgnoreCase)))
                return Error(ctx, 409, "ErrorDuplicateCategory", "A category with that name already exists.");
            JObject category = new JObject { ["id"] = Guid.NewGuid().ToString(), ["displayName"] = name, ["color"] = color.ToLowerInvariant() };
            categories.Add(category);
            Server.WriteMasterCategories(mailbox, categories);
            return Respond(ctx, category, 201);
        }
        #endregion

        #region folders and messages
        static IEnumerable<JObject> Folders(string mailbox, string parent)
            => Directory.GetDirectories(parent).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).Select(d => FolderJson(mailbox, d));

        static JObject FolderJson(string mailbox, string folder) => new JObject
        {
            ["id"] = Id(mailbox, folder),
            ["displayName"] = Path.GetFileName(folder),
            ["parentFolderId"] = Id(mailbox, Path.GetDirectoryName(folder)),
            ["childFolderCount"] = Directory.GetDirectories(folder).Length,
            ["totalItemCount"] = Directory.GetFiles(folder, "*.eml").Length,
        };

        static bool ListMessages(Server server, HttpListenerContext ctx, string mailbox, string folder)
        {
            // Messages always come newest first, then by id, and $orderby is ignored. Graph
            // honours $orderby.
            IEnumerable<JObject> messages = Directory.GetFiles(folder, "*.eml").Select(f => MessageJson(ctx, mailbox, f))
                .Where(m => Matches(ctx, m))
                .OrderByDescending(m => DateTimeOffset.Parse((string)m["receivedDateTime"])).ThenBy(m => (string)m["id"]);
            return Page(server, ctx, messages);
        }

        static JObject Recipient(MailboxAddress address) => address == null ? null : new JObject
        {
            ["emailAddress"] = new JObject { ["name"] = string.IsNullOrEmpty(address.Name) ? address.Address : address.Name, ["address"] = address.Address }
        };

        /// <summary>
        /// A message as Graph returns it; the body is the HTML part unless the Prefer header asks for text, and
        /// attachments come with $expand=attachments.
        /// </summary>
        static JObject MessageJson(HttpListenerContext ctx, string mailbox, string file)
        {
            MimeMessage m = MimeMessage.Load(file);
            string date = m.Date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            bool html = m.HtmlBody != null && !(ctx.Request.Headers["Prefer"] ?? "").Contains("outlook.body-content-type=\"text\"");
            string categories = file + ".categories";
            // All three dates come from the one Date header, so they are always equal. In Graph,
            // received and sent times can differ.
            JObject json = new JObject
            {
                ["id"] = Id(mailbox, file),
                ["parentFolderId"] = Id(mailbox, Path.GetDirectoryName(file)),
                ["createdDateTime"] = date,
                ["receivedDateTime"] = date,
                ["sentDateTime"] = date,
                ["subject"] = m.Subject ?? "",
                ["hasAttachments"] = m.Attachments.Any(),
                ["categories"] = new JArray(File.Exists(categories) ? File.ReadAllLines(categories).Select(c => c.Trim()).Where(c => c.Length > 0).ToArray() : new string[0]),
                ["body"] = new JObject
                {
                    ["contentType"] = html ? "html" : "text",
                    ["content"] = html ? m.HtmlBody : m.TextBody ?? (m.HtmlBody == null ? "" : WebUtility.HtmlDecode(Regex.Replace(m.HtmlBody, "<[^>]*>", ""))),
                },
                ["sender"] = Recipient(m.Sender ?? m.From.Mailboxes.FirstOrDefault()),
                ["from"] = Recipient(m.From.Mailboxes.FirstOrDefault()),
                ["toRecipients"] = new JArray(m.To.Mailboxes.Select(Recipient)),
                ["ccRecipients"] = new JArray(m.Cc.Mailboxes.Select(Recipient)),
                ["bccRecipients"] = new JArray(m.Bcc.Mailboxes.Select(Recipient)),
            };
            if ((ctx.Request.QueryString["$expand"] ?? "").Split(',').Contains("attachments"))
            {
                json["attachments"] = new JArray(m.BodyParts.OfType<MimePart>().Where(p => p.IsAttachment || p.ContentId != null && p.FileName != null).Select((p, i) =>
                {
                    using (MemoryStream content = new MemoryStream())
                    {
                        p.Content.DecodeTo(content);
                        return new JObject
                        {
                            ["@odata.type"] = "#microsoft.graph.fileAttachment",
                            ["id"] = Id(mailbox, file + "/" + i),
                            ["name"] = p.FileName,
                            ["contentType"] = p.ContentType.MimeType,
                            ["size"] = content.Length,
                            ["isInline"] = !p.IsAttachment,
                            ["contentBytes"] = Convert.ToBase64String(content.ToArray()),
                        };
                    }
                }));
            }
            return json;
        }

        /// <summary>PATCH of a message: only its categories are kept (in the .categories file beside it).</summary>
        static bool PatchMessage(HttpListenerContext ctx, string mailbox, string file)
        {
            JObject body = JObject.Parse(Server.ReadBody(ctx));
            if (body.GetValue("categories", StringComparison.OrdinalIgnoreCase) is JArray categories)
                File.WriteAllLines(file + ".categories", categories.Select(c => (string)c));
            return Respond(ctx, MessageJson(ctx, mailbox, file));
        }
        #endregion
    }
}
