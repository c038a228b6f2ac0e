// Stand-in for the Gmail REST API v1 server (gmail.googleapis.com): the users.labels and users.messages
// calls the importer makes, served from the mailbox folder <mailRoot>/<address>/<folder>/<name>.eml.
// Labels are the .eml.categories lines and the mailbox's masterCategories.json (shared with the Graph
// routes; labels.create adds to it), ids "Label_" + base64url of the name, plus the system labels
// INBOX (folder Inbox) and SENT (folder Sent Items). A message id is the base64url of its path in the
// mailbox. "me" is the mailbox named by the bearer token, or the only mailbox under the root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MimeKit;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static class GmailRoutes
    {
        public static bool Handle(Server server, HttpListenerContext ctx)
        {
            var seg = ctx.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (seg.Length < 5 || seg[0] != "gmail" || seg[1] != "v1" || seg[2] != "users")
                return false;
            // Any bearer token is accepted here, and it only picks the mailbox; Gmail checks the
            // token and answers 401 when it is not valid.
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer "))
                return Send(ctx, Error(401, "Request is missing required authentication credential."));
            var box = Mailbox(server.MailRoot, seg[3], auth.Substring(7).Trim());
            if (box == null)
                return Send(ctx, Error(404, "No mailbox for user " + seg[3]));
            var method = ctx.Request.HttpMethod;
            var route = string.Join("/", seg.Skip(4).Select((s, i) => i == 1 || i == 3 ? "*" : s));
            switch (method + " " + route)
            {
                case "GET labels": return Send(ctx, new JObject { ["labels"] = new JArray(Labels(box).Select(LabelJson)) });
                case "POST labels": return Send(ctx, CreateLabel(box, (string)ReadBody(ctx)["name"]));
                case "GET messages": return Send(ctx, List(box, ctx.Request.QueryString, server.MaxPageSize));
                case "GET messages/*": return Send(ctx, Get(box, seg[5], ctx.Request.QueryString["format"]));
                case "POST messages/*/modify": return Send(ctx, Modify(box, seg[5], ReadBody(ctx)));
                case "GET messages/*/attachments/*": return Send(ctx, Attachment(box, seg[5], seg[7]));
            }
            return Send(ctx, Error(404, "Not found: " + method + " " + ctx.Request.Url.AbsolutePath));
        }

        static string Mailbox(string root, string userId, string token)
        {
            var named = userId != "me" ? userId : token;
            if (named.Length > 0 && named.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && Directory.Exists(Path.Combine(root, named)))
                return Path.GetFullPath(Path.Combine(root, named));
            var boxes = userId == "me" && Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
            return boxes.Length == 1 ? Path.GetFullPath(boxes[0]) : null;
        }

        static string LabelId(string name) => name == "INBOX" || name == "SENT" ? name : "Label_" + Server.ToBase64Url(Encoding.UTF8.GetBytes(name));

        static JObject LabelJson(string name) => new JObject { ["id"] = LabelId(name), ["name"] = name, ["type"] = name == "INBOX" || name == "SENT" ? "system" : "user" };

        static List<string> Labels(string box)
        {
            // Only INBOX and SENT are listed as system labels, while Gmail also lists others such
            // as UNREAD, DRAFT, SPAM and TRASH.
            var names = new List<string> { "INBOX", "SENT" };
            names.AddRange(Server.ReadMasterCategories(box).Select(c => (string)c["displayName"]));
            names.AddRange(Directory.EnumerateFiles(box, "*.eml.categories", SearchOption.AllDirectories).SelectMany(Categories));
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        static JObject CreateLabel(string box, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return Error(400, "Invalid label name");
            if (Labels(box).Contains(name, StringComparer.OrdinalIgnoreCase))
                return Error(409, "Label name exists or conflicts");
            var master = Server.ReadMasterCategories(box);
            master.Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["displayName"] = name, ["color"] = "none" });
            Server.WriteMasterCategories(box, master);
            return LabelJson(name);
        }

        static IEnumerable<string> Categories(string categoriesFile) =>
            File.ReadAllLines(categoriesFile).Select(l => l.Trim()).Where(l => l.Length > 0);

        static string FileOf(string box, string id)
        {
            string rel;
            try { rel = Encoding.UTF8.GetString(Server.FromBase64Url(id)); } catch (FormatException) { return null; }
            var file = Path.GetFullPath(Path.Combine(box, rel));
            return file.StartsWith(box + Path.DirectorySeparatorChar) && file.EndsWith(".eml") && File.Exists(file) ? file : null;
        }

        static List<string> LabelIds(string box, string file)
        {
            var folder = file.Substring(box.Length + 1).Split('/', '\\')[0];
            var ids = new List<string>();
            if (folder == "Inbox") ids.Add("INBOX");
            if (folder == "Sent Items") ids.Add("SENT");
            if (File.Exists(file + ".categories"))
                ids.AddRange(Categories(file + ".categories").Select(LabelId));
            return ids;
        }

        static DateTimeOffset Date(MimeMessage m, string file) =>
            m.Date != DateTimeOffset.MinValue ? m.Date : new DateTimeOffset(File.GetLastWriteTimeUtc(file));

        // Newest first; maxResults (Gmail's default 100) is capped by the server's MaxPageSize.
        static JObject List(string box, System.Collections.Specialized.NameValueCollection query, int maxPageSize)
        {
            var labelIds = query.GetValues("labelIds") ?? new string[0];
            var after = DateTimeOffset.MinValue;
            // Only after: with Unix seconds is honoured and other q terms are ignored, while Gmail
            // applies its full search syntax.
            foreach (var term in (query["q"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (term.StartsWith("after:"))
                    after = DateTimeOffset.FromUnixTimeSeconds(long.Parse(term.Substring(6)));
            var all = Directory.EnumerateFiles(box, "*.eml", SearchOption.AllDirectories)
                .Select(f => new { f, date = Date(MimeMessage.Load(f), f) })
                .Where(x => x.date > after && labelIds.All(LabelIds(box, x.f).Contains))
                .OrderByDescending(x => x.date).ThenBy(x => x.f, StringComparer.Ordinal).ToList();
            int start = int.TryParse(query["pageToken"], out var p) ? p : 0;
            int size = Math.Min(int.TryParse(query["maxResults"], out var n) && n > 0 ? n : 100, maxPageSize);
            // Each message is its own thread here (threadId equals id), unlike Gmail, which groups
            // replies into one thread.
            var result = new JObject
            {
                ["messages"] = new JArray(all.Skip(start).Take(size).Select(x => new JObject { ["id"] = Id(box, x.f), ["threadId"] = Id(box, x.f) })),
                ["resultSizeEstimate"] = all.Count
            };
            if (start + size < all.Count)
                result["nextPageToken"] = (start + size).ToString();
            return result;
        }

        static string Id(string box, string file) => Server.ToBase64Url(Encoding.UTF8.GetBytes(file.Substring(box.Length + 1).Replace('\\', '/')));

        static JObject Summary(string box, string file) =>
            new JObject { ["id"] = Id(box, file), ["threadId"] = Id(box, file), ["labelIds"] = new JArray(LabelIds(box, file)) };

        static JObject Get(string box, string id, string format)
        {
            var file = FileOf(box, id);
            if (file == null)
                return Error(404, "Requested entity was not found.");
            var m = MimeMessage.Load(file);
            // Gmail's message also carries snippet and historyId, which this stub never sets.
            var result = Summary(box, file);
            result["internalDate"] = Date(m, file).ToUnixTimeMilliseconds().ToString();
            result["sizeEstimate"] = new FileInfo(file).Length;
            // Only raw is told apart: minimal and metadata still get the whole payload, where
            // Gmail leaves it out or gives headers only.
            if (format == "raw")
                result["raw"] = Server.ToBase64Url(File.ReadAllBytes(file));
            else
                result["payload"] = Part(m.Body, "", m.Headers.Concat(m.Body.Headers));
            return result;
        }

        static JObject Part(MimeEntity e, string partId, IEnumerable<Header> headers)
        {
            var part = new JObject
            {
                ["partId"] = partId,
                ["mimeType"] = e.ContentType.MimeType,
                ["filename"] = (e as MimePart)?.FileName ?? e.ContentDisposition?.FileName ?? "",
                ["headers"] = new JArray((headers ?? e.Headers).Select(h => new JObject { ["name"] = h.Field, ["value"] = h.Value })),
            };
            if (e is Multipart multi)
            {
                part["body"] = new JObject { ["size"] = 0 };
                part["parts"] = new JArray(multi.Select((c, i) => Part(c, partId == "" ? i.ToString() : partId + "." + i, null)));
            }
            else if (e is TextPart text && part.Value<string>("filename") == "")
            {
                var data = Encoding.UTF8.GetBytes(text.Text);
                part["body"] = new JObject { ["size"] = data.Length, ["data"] = Server.ToBase64Url(data) };
            }
            else
                part["body"] = new JObject { ["attachmentId"] = "part" + partId, ["size"] = Content(e).Length };
            return part;
        }

        static byte[] Content(MimeEntity e)
        {
            using (var ms = new MemoryStream())
            {
                if (e is MimePart p)
                    p.Content?.DecodeTo(ms);
                else if (e is MessagePart mp)
                    mp.Message.WriteTo(ms);
                return ms.ToArray();
            }
        }

        static JObject Attachment(string box, string messageId, string attachmentId)
        {
            var file = FileOf(box, messageId);
            MimeEntity e = file == null || !attachmentId.StartsWith("part") ? null : MimeMessage.Load(file).Body;
            var path = attachmentId.Length > 4 ? attachmentId.Substring(4).Split('.') : new string[0];
            foreach (var i in path)
                e = e is Multipart multi && int.TryParse(i, out var k) && k >= 0 && k < multi.Count ? multi[k] : null;
            if (e == null)
                return Error(404, "Requested entity was not found.");
            var data = Content(e);
            return new JObject { ["attachmentId"] = attachmentId, ["size"] = data.Length, ["data"] = Server.ToBase64Url(data) };
        }

        static JObject Modify(string box, string id, JObject body)
        {
            var file = FileOf(box, id);
            if (file == null)
                return Error(404, "Requested entity was not found.");
            var categories = File.Exists(file + ".categories") ? Categories(file + ".categories").ToList() : new List<string>();
            // removeLabelIds is ignored, and adding INBOX or SENT changes nothing, unlike Gmail,
            // which applies both lists.
            foreach (var labelId in body["addLabelIds"]?.Values<string>() ?? new string[0])
            {
                var name = LabelName(labelId);
                if (name != null && !categories.Contains(name, StringComparer.OrdinalIgnoreCase))
                    categories.Add(name);
            }
            File.WriteAllLines(file + ".categories", categories);
            return Summary(box, file);
        }

        // A user label's name from its id; null for a system label or an id that is no label's.
        static string LabelName(string labelId)
        {
            try { return labelId.StartsWith("Label_") ? Encoding.UTF8.GetString(Server.FromBase64Url(labelId.Substring(6))) : null; }
            catch (FormatException) { return null; }
        }

        static JObject ReadBody(HttpListenerContext ctx)
        {
            var input = ctx.Request.Headers["Content-Encoding"] == "gzip"
                ? new System.IO.Compression.GZipStream(ctx.Request.InputStream, System.IO.Compression.CompressionMode.Decompress) : ctx.Request.InputStream;
            using (var reader = new StreamReader(input, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                return text.Trim().Length > 0 ? JObject.Parse(text) : new JObject();
            }
        }

        static JObject Error(int code, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["errors"] = new JArray(new JObject { ["message"] = message }) } };

        static bool Send(HttpListenerContext ctx, JObject json)
        {
            Server.Respond(ctx, (int?)json["error"]?["code"] ?? 200, json.ToString());
            return true;
        }
    }
}
