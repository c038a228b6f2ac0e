// Stand-in for the log e-mail service (EmailApi.SendEmail_ViaApi posts {To, Subject, BodyText} with a Basic
// product id): POST /email/... writes each mail it gets to the outbox folder as an .eml file.
using System;
using System.IO;
using System.Net;
using MimeKit;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static class EmailRoutes
    {
        public static bool Handle(Server server, HttpListenerContext ctx)
        {
            if (!ctx.Request.Url.AbsolutePath.StartsWith("/email/", StringComparison.OrdinalIgnoreCase))
                return false;
            if (ctx.Request.HttpMethod != "POST")
                Server.Respond(ctx, 405, "{\"error\":\"POST only\"}");
            else if (!(ctx.Request.Headers["Authorization"] ?? "").StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                Server.Respond(ctx, 401, "{\"error\":\"no product id\"}");
            else
            {
                JObject mail = JObject.Parse(Server.ReadBody(ctx));
                MimeMessage message = new MimeMessage();
                if (InternetAddressList.TryParse((string)mail["To"] ?? "", out InternetAddressList to))
                    message.To.AddRange(to);
                message.Subject = (string)mail["Subject"] ?? "";
                message.Body = new TextPart("plain") { Text = (string)mail["BodyText"] ?? "" };
                Directory.CreateDirectory(server.Outbox);
                message.WriteTo(Path.Combine(server.Outbox, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.eml"));
                Server.Respond(ctx, 200, "{}");
            }
            return true;
        }
    }
}
