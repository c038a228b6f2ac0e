// Stand-in for the Act! Web API server: the requests ActWebApi sends under /act/ (sign-in, history types, users,
// contacts and companies by filter, histories by filter, a new history, an attachment upload), served from the Act!
// stand-in's JSON database file (Server.ActDatabase) through stubs/Act.Framework. /act/<database>/... names the
// database by its file name without extension.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.SupplementalFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static class ActWebApiRoutes
    {
        // bearer token -> logon name and password; SHA-256 (hex) -> uploaded file
        static readonly ConcurrentDictionary<string, string[]> tokens = new ConcurrentDictionary<string, string[]>();
        static readonly ConcurrentDictionary<string, byte[]> uploads = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static bool Handle(Server server, HttpListenerContext ctx)
        {
            string path = Regex.Replace(ctx.Request.Url.AbsolutePath, "/+", "/").TrimEnd('/');
            if (!path.StartsWith("/act/", StringComparison.OrdinalIgnoreCase))
                return false;
            string method = ctx.Request.HttpMethod.ToUpperInvariant();
            if (method == "POST" && path.Equals("/act/api/Auth", StringComparison.OrdinalIgnoreCase))
                SignIn(server, ctx);
            else if (method == "PUT" && path.StartsWith("/act/upload/", StringComparison.OrdinalIgnoreCase))
                Upload(ctx, path.Substring("/act/upload/".Length));
            else
            {
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                Match m = Regex.Match(path, "^/act/([^/]+)/(.+)$");
                if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !tokens.TryGetValue(auth.Substring(7).Trim(), out string[] user))
                    Server.Respond(ctx, 401, "{\"message\":\"Authorization has been denied for this request.\"}");
                else if (!m.Success || server.ActDatabase == null || !m.Groups[1].Value.Equals(Path.GetFileNameWithoutExtension(server.ActDatabase), StringComparison.OrdinalIgnoreCase))
                    Server.Respond(ctx, 404, "{\"message\":\"No such database.\"}");
                else
                {
                    ActFramework fw = new ActFramework();
                    fw.LogOn(server.ActDatabase, user[0], user[1]);
                    try { Serve(server, ctx, fw, method, m.Groups[2].Value); }
                    finally { fw.LogOff(); }
                }
            }
            return true;
        }

        /// <summary>The password grant (form fields Username, Password, NewToken) checked by logging on to the database.</summary>
        static void SignIn(Server server, HttpListenerContext ctx)
        {
            Dictionary<string, string> form = Server.ReadBody(ctx).Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "", StringComparer.OrdinalIgnoreCase);
            form.TryGetValue("Username", out string name);
            form.TryGetValue("Password", out string password);
            try
            {
                new ActFramework().LogOn(server.ActDatabase, name, password);
            }
            catch (Exception ex)
            {
                Server.Respond(ctx, 400, JsonConvert.SerializeObject(new { error = "invalid_grant", message = ex.Message }));
                return;
            }
            string token = form.TryGetValue("NewToken", out string renew) && renew == "True" ? null
                : tokens.FirstOrDefault(t => t.Value[0] == name && t.Value[1] == password).Key;
            token = token ?? Guid.NewGuid().ToString("N");
            tokens[token] = new[] { name, password };
            Server.Respond(ctx, 200, JsonConvert.SerializeObject(new { access_token = token, token_type = "bearer", expires_in = 1200 }));
        }

        /// <summary>The signed upload link's target: the body must hash to the SHA-256 in the link.</summary>
        static void Upload(HttpListenerContext ctx, string sha)
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(ms);
                data = ms.ToArray();
            }
            using (SHA256 hash = SHA256.Create())
                if (BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "") != sha.ToUpperInvariant())
                {
                    Server.Respond(ctx, 400, "{\"message\":\"The body does not match its SHA-256.\"}");
                    return;
                }
            uploads[sha] = data;
            Server.Respond(ctx, 200, "");
        }

        static void Serve(Server server, HttpListenerContext ctx, ActFramework fw, string method, string route)
        {
            var q = ctx.Request.QueryString;
            List<List<string[]>> filter = ParseFilter(q["$filter"]);
            string Value(string field) => filter.SelectMany(g => g).FirstOrDefault(c => c[0].Equals(field, StringComparison.OrdinalIgnoreCase))?[2];
            Match histories = Regex.Match(route, "^eto/Company/([^/]+)/histories$", RegexOptions.IgnoreCase);
            string key = (method + " " + route).ToLowerInvariant();

            if (key == "get eto/historytype")
            {
                HistoryType type = fw.Histories.GetHistoryType(Value("name"));
                Server.Respond(ctx, type == null ? 404 : 200, type == null ? "null" : JsonConvert.SerializeObject(new { id = type.HistoryTypeId, name = type.Name }));
            }
            else if (key == "get eto/user")
            {
                var user = fw.Users.GetUser(Value("logonname"));
                Server.Respond(ctx, user == null ? 404 : 200, user == null ? "null"
                    : JsonConvert.SerializeObject(new { id = user.ID, logonName = user.UserLogOn, username = user.UserLogOn, displayName = user.DisplayName }));
            }
            else if (key == "get eto/company")
            {
                ContactList users = fw.Contacts.GetContactsUsers(null);
                IEnumerable<Contact> found = fw.Contacts.GetContacts(null).Cast<Contact>()
                    .Where(c => Test(filter, f => fw.Contacts.GetContactFieldDescriptor(f, FieldNameType.Alias)?.GetValue(c)));
                Server.Respond(ctx, 200, JsonConvert.SerializeObject(Page(q, found).Select(c => new { id = c.ID, Name = c.FullName, IsUser = users.Contains(c) })));
            }
            else if (key == "get companies")
            {
                IEnumerable<Company> found = fw.Companies.GetCompanies(null).Cast<Company>()
                    .Where(c => Test(filter, f => fw.Companies.GetCompanyFieldDescriptor(f, FieldNameType.Alias)?.GetValue(c)));
                Server.Respond(ctx, 200, JsonConvert.SerializeObject(new { items = Page(q, found).Select(c => new { id = c.ID, Name = c.Name }) }));
            }
            else if (method == "GET" && (histories.Success || key == "get eto/history"))
            {
                Guid id = histories.Success && Guid.TryParse(histories.Groups[1].Value, out Guid g) ? g : Guid.Empty;
                Contact contact = fw.Contacts.GetContactsByID(null, new[] { id }).Cast<Contact>().FirstOrDefault();
                Company company = fw.Companies.GetCompaniesByID(null, new[] { id }).Cast<Company>().FirstOrDefault();
                if (histories.Success && contact == null && company == null)
                {
                    Server.Respond(ctx, 404, "{\"message\":\"No such record.\"}");
                    return;
                }
                HistoryList list = contact != null ? fw.Histories.GetHistories(null, contact, null)
                    : company != null ? fw.Histories.GetHistories(null, company, AggregationType.Union, null, true)
                    : fw.Histories.GetHistories(null, null);
                IEnumerable<History> found = list.Cast<History>().Where(h => Test(filter, f => typeof(History).GetProperty(f)?.GetValue(h)));
                Server.Respond(ctx, 200, JsonConvert.SerializeObject(Page(q, found).Select(HistoryJson)));
            }
            else if (key == "post eto/history")
                CreateHistory(ctx, fw, JObject.Parse(Server.ReadBody(ctx)));
            else if (key == "post historys/search/attachmentposturlforhistory")
            {
                JObject body = JObject.Parse(Server.ReadBody(ctx));
                if (fw.Histories.GetHistory(ToGuid(body["parentRecord"]?["historyId"])) == null)
                    Server.Respond(ctx, 404, "{\"message\":\"No such history.\"}");
                else
                    Server.Respond(ctx, 200, JsonConvert.SerializeObject(new { links = new[] { new {
                        rel = "Upload", href = server.Url + "act/upload/" + (string)body["shaValue"], method = "PUT",
                        headers = new Dictionary<string, string> { ["Content-Transfer-Encoding"] = "binary" } } } }));
            }
            else if (key == "post attachments")
                Attach(ctx, fw, JObject.Parse(Server.ReadBody(ctx)));
            else
                Server.Respond(ctx, 404, "{\"message\":\"No such route.\"}");
        }

        static void CreateHistory(HttpListenerContext ctx, ActFramework fw, JObject body)
        {
            HistoryType type = fw.Histories.GetHistoryTypes(null, true).FirstOrDefault(t => t.HistoryTypeId == (int?)body["HistoryTypeID"]);
            Guid[] contactIds = (body["Contacts"] as JArray ?? new JArray()).Select(ToGuid).ToArray();
            Guid[] companyIds = (body["AssociatedCompany"] as JArray ?? new JArray()).Select(ToGuid).ToArray();
            ContactList contacts = fw.Contacts.GetContactsByID(null, contactIds);
            CompanyList companies = fw.Companies.GetCompaniesByID(null, companyIds);
            if (type == null)
                Server.Respond(ctx, 400, "{\"type\":\"https://tools.ietf.org/html/rfc7231#section-6.5.1\",\"message\":\"No such history type.\",\"modelState\":{\"Keys\":[\"History.HistoryTypeID\"]}}");
            else if (contacts.Count != contactIds.Length || companies.Count != companyIds.Length)
                Server.Respond(ctx, 404, "{\"message\":\"A linked record does not exist.\"}");
            else
            {
                DateTime start = (DateTime)body["StartTime"];
                Guid user = ToGuid(body["UserID"]);
                History h = fw.Histories.CreateHistory(contacts, null, companies, Guid.Empty, type, false, start, start, (string)body["Regarding"], (string)body["Details"],
                    null, fw.CurrentUser.ID, user == Guid.Empty ? fw.CurrentUser.ID : user);
                Server.Respond(ctx, 200, JsonConvert.SerializeObject(HistoryJson(h)));
            }
        }

        /// <summary>The attachment record: the uploaded file with that SHA-256 is attached to its parent history.</summary>
        static void Attach(HttpListenerContext ctx, ActFramework fw, JObject body)
        {
            History h = fw.Histories.GetHistory(ToGuid(body["parent"]?["historyId"]));
            string name = Path.GetFileName((string)body["fileName"] ?? "attachment");
            if (h == null || !uploads.TryRemove((string)body["sha256"] ?? "", out byte[] data))
            {
                Server.Respond(ctx, 404, "{\"message\":\"No such history or upload.\"}");
                return;
            }
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "StandIn-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllBytes(Path.Combine(folder, name), data);
                fw.SupplementalFileManager.AddAttachment(fw.SupplementalFileManager.CreateAttachment(AttachmentMate.History, Path.Combine(folder, name), name, false), h.ID);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
            Server.Respond(ctx, 200, JsonConvert.SerializeObject(new { id = Guid.NewGuid(), fileName = name, sha256 = (string)body["sha256"], bytes = data.Length, parent = body["parent"] }));
        }

        static object HistoryJson(History h) => new
        {
            id = h.ID, h.HistoryTypeID, StartTime = h.StartTime.ToString("s"), h.Regarding, h.Details,
            Attachment = h.HasAttachment ? new { fileName = h.AttachmentDisplayName } : null,
        };

        static Guid ToGuid(JToken t) => Guid.TryParse((string)t, out Guid g) ? g : Guid.Empty;

        static IEnumerable<T> Page<T>(System.Collections.Specialized.NameValueCollection q, IEnumerable<T> items) =>
            items.Skip(int.TryParse(q["$skip"], out int skip) ? skip : 0).Take(int.TryParse(q["$top"], out int top) ? top : int.MaxValue);

        /// <summary>
        /// An OData-like $filter: conditions "field op value" (op eq, ne, gt, ge, lt, le; value quoted with ' or bare;
        /// field names may hold spaces) joined by "and" (binding first) and "or"; parentheses are ignored.
        /// The result lists the and-groups of {field, op, value}.
        /// </summary>
        static List<List<string[]>> ParseFilter(string filter)
        {
            List<List<string[]>> groups = new List<List<string[]>> { new List<string[]>() };
            filter = filter ?? "";
            bool quoted = false;
            for (int i = 0, start = 0; i <= filter.Length; i++)
            {
                Match join = i < filter.Length && !quoted ? Regex.Match(filter.Substring(i), @"^\s+(and|or)\s+", RegexOptions.IgnoreCase) : Match.Empty;
                if (i < filter.Length && filter[i] == '\'')
                    quoted = !quoted;
                if (i < filter.Length && !join.Success)
                    continue;
                Match c = Regex.Match(filter.Substring(start, i - start), @"^[\s(]*(.+?)\s+(eq|ne|gt|ge|lt|le)\s+(.*?)[\s)]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string value = c.Groups[3].Value;
                if (value.Length > 1 && value[0] == '\'' && value[value.Length - 1] == '\'')
                    value = value.Substring(1, value.Length - 2).Replace("''", "'");
                if (c.Success)
                    groups.Last().Add(new[] { c.Groups[1].Value, c.Groups[2].Value.ToLowerInvariant(), value });
                if (!join.Success)
                    break;
                if (join.Groups[1].Value.Equals("or", StringComparison.OrdinalIgnoreCase))
                    groups.Add(new List<string[]>());
                start = i + join.Length;
                i = start - 1;
            }
            return groups;
        }

        static bool Test(List<List<string[]>> groups, Func<string, object> field) => groups.Any(g => g.All(c =>
        {
            object have = field(c[0]);
            int r = have is DateTime d && DateTime.TryParse(c[2], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime w) ? d.CompareTo(w)
                : decimal.TryParse(Convert.ToString(have, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal x)
                  && decimal.TryParse(c[2], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal y) ? x.CompareTo(y)
                : string.Compare((Convert.ToString(have, CultureInfo.InvariantCulture) ?? "").Trim(), c[2].Trim(), StringComparison.OrdinalIgnoreCase);
            return c[1] == "eq" ? r == 0 : c[1] == "ne" ? r != 0 : c[1] == "gt" ? r > 0 : c[1] == "ge" ? r >= 0 : c[1] == "lt" ? r < 0 : r <= 0;
        }));
    }
}
