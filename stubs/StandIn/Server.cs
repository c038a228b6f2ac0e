// Stand-in for the servers the programs call (Microsoft Graph, Gmail, the Act! Web API, the log e-mail service, the
// licensing server): one HttpListener on 127.0.0.1 that hands each request to the route classes in turn.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Server
    {
        readonly HttpListener listener = new HttpListener();

        /// <param name="port">the port to listen on; 0 picks a free one</param>
        public Server(int port, string mailRoot, string outbox, string actDatabase)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            MailRoot = mailRoot;
            Outbox = outbox;
            ActDatabase = actDatabase;
        }

        public int Port { get; }
        public string MailRoot { get; }
        public string Outbox { get; }
        public string ActDatabase { get; }
        public string Url => $"http://127.0.0.1:{Port}/";
        /// <summary>The most items one page of a Graph collection (whatever $top asks; Graph's own cap is 1000) or a Gmail message list holds.</summary>
        public int MaxPageSize { get; set; } = 1000;

        public void Start()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            listener.Close();
        }

        async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    if (!(GraphRoutes.Handle(this, ctx) || EmailRoutes.Handle(this, ctx) || LicensingRoutes.Handle(this, ctx)
                        || GmailRoutes.Handle(this, ctx) || ActWebApiRoutes.Handle(this, ctx)))
                        Respond(ctx, 404, "{\"error\":\"no such route\"}");
                }
                catch (Exception ex)
                {
                    try { Respond(ctx, 500, JsonConvert.SerializeObject(new { error = ex.Message })); } catch (Exception) { }
                }
            }
        }

        /// <summary>Base64url without padding, as the Graph and Gmail routes write ids and data.</summary>
        public static string ToBase64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        /// <summary>A mailbox's master category list (masterCategories.json), shared by the Graph and Gmail routes.</summary>
        public static JArray ReadMasterCategories(string mailbox)
        {
            string file = Path.Combine(mailbox, "masterCategories.json");
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        public static void WriteMasterCategories(string mailbox, JArray categories)
            => File.WriteAllText(Path.Combine(mailbox, "masterCategories.json"), categories.ToString());

        public static string ReadBody(HttpListenerContext ctx)
        {
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static void Respond(HttpListenerContext ctx, int status, string body, string contentType = "application/json; charset=utf-8")
            => Respond(ctx, status, Encoding.UTF8.GetBytes(body ?? ""), contentType);

        public static void Respond(HttpListenerContext ctx, int status, byte[] body, string contentType)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
