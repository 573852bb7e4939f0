// Stand-in for the Fenmeto server: a small working replacement that answers what the client
// library sends, computing each answer from the request and keeping its state in memory. It
// listens on http://localhost:10080 with context /fenmeto and prints one line for each request it
// handles. The tests start it in-process; Program.cs starts it from the command line.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenmetoServer
{
    public sealed partial class Server : IAsyncDisposable
    {
        public const string Url = "http://localhost:10080";
        public const string Context = "/fenmeto";

        private static readonly Regex appUrl = new Regex("^" + Context + "/apps/services/api/(?<app>[^/]+)/(?<environment>[^/]+)/(?<action>[^/]+)$");

        private readonly WebApplication web;
        private readonly RSA authority = RSA.Create(2048);
        private readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();
        private readonly ConcurrentDictionary<string, Client> clients = new ConcurrentDictionary<string, Client>();

        private readonly Options options;
        private readonly System.Collections.Generic.Dictionary<string, Procedure> procedures;

        private Server(string[] args)
        {
            options = Options.Parse(args);
            procedures = Procedures();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(Url);
            web = builder.Build();
            web.Run(Handle);
        }

        /// <summary>Each line the server prints.</summary>
        public event Action<string> Printed;

        public static Server Start(params string[] args)
        {
            Server server = new Server(args);
            server.web.StartAsync().GetAwaiter().GetResult();
            server.Print("Fenmeto server stand-in listening on " + Url + Context);
            return server;
        }

        public Task WaitForShutdownAsync()
        {
            return web.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await web.StopAsync();
            await web.DisposeAsync();
        }

        private void Print(string line)
        {
            Console.WriteLine(line);
            Printed?.Invoke(line);
        }

        private async Task Handle(HttpContext context)
        {
            HttpRequest request = context.Request;
            Session session = SessionOf(context);
            string path = request.Path.Value;
            Reply reply;
            Match app = appUrl.Match(path);
            if (path == Context + "/echo")
            {
                reply = await Echo(request);
            }
            else if (request.Method == "GET" && UpdateFile(path) is string update)
            {
                await ServeUpdate(context, update);
                return;
            }
            else
            {
                IFormCollection form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
                Func<string, string> param = name => form.ContainsKey(name) ? form[name].ToString() : request.Query.ContainsKey(name) ? request.Query[name].ToString() : null;
                if (app.Success)
                {
                    reply = App(request, session, app.Groups["app"].Value, app.Groups["action"].Value, param);
                }
                else if (path == Context + "/authorization/v1/clients/instance" && request.Method == "POST")
                {
                    reply = Register(param("CSR"));
                }
                else if (path == Context + "/authorization/v1/authorization" && request.Method == "GET")
                {
                    reply = Authorize(session, param);
                }
                else if (path == Context + "/authorization/v1/token" && request.Method == "POST")
                {
                    reply = Token(request, param);
                }
                else
                {
                    reply = NotFound(path);
                }
            }

            HttpResponse response = context.Response;
            response.StatusCode = reply.Status;
            foreach (var header in reply.Headers)
            {
                response.Headers[header.Key] = header.Value;
            }
            response.ContentType = "application/json; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(reply.Body);
            if (reply.Gzip)
            {
                response.Headers.ContentEncoding = "gzip";
                using MemoryStream compressed = new MemoryStream();
                using (GZipStream gzip = new GZipStream(compressed, CompressionLevel.Optimal, true))
                {
                    gzip.Write(body);
                }
                body = compressed.ToArray();
            }
            await response.Body.WriteAsync(body);
            Print(request.Method + " " + path + request.QueryString + " " + reply.Status + (reply.Note == null ? "" : " " + reply.Note));
        }

        /// <summary>The session of the JSESSIONID cookie; a new one, with its cookie, on first contact.</summary>
        private Session SessionOf(HttpContext context)
        {
            string id = context.Request.Cookies["JSESSIONID"];
            if (id != null && sessions.TryGetValue(id, out Session known))
            {
                return known;
            }
            Session session = new Session { Id = NewId() };
            sessions[session.Id] = session;
            context.Response.Cookies.Append("JSESSIONID", session.Id, new CookieOptions { Path = Context });
            return session;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>Requests to the app URL: the realms first, then the action.</summary>
        private Reply App(HttpRequest request, Session session, string appId, string action, Func<string, string> param)
        {
            string clientId = request.Headers["X-WL-ClientId"];
            if (clientId != null && clients.ContainsKey(clientId) && CheckSignedClientId(request.Headers["X-WL-S-ClientId"]) != clientId)
            {
                return Error(401, "AUTHORIZATION_FAILURE", "X-WL-S-ClientId is not signed by client " + clientId);
            }

            // The login form is answered before the realms, as a login page is.
            if (action == "login")
            {
                return Login(session, param("username"), param("password"));
            }
            Reply refused = Realms(request, session, appId);
            if (refused != null)
            {
                return refused;
            }

            switch (action)
            {
                case "init":
                    return Json(200, new JsonObject
                    {
                        ["isSuccessful"] = true,
                        ["applicationVersion"] = request.Headers["x-wl-app-version"].ToString(),
                        ["notificationSubscriptionState"] = SubscriptionState(PushOf(request, session), session),
                    });
                case "notifications":
                    return Notifications(PushOf(request, session), session, param);
                case "query":
                    return Query(session, param("adapter"), param("procedure"), param("parameters"));
                case "logactivity":
                    return Json(200, new JsonObject { ["isSuccessful"] = true }, "activity: " + param("activity"));
                case "heartbeat":
                    return Json(200, new JsonObject { ["isSuccessful"] = true }, "heartbeat");
                default:
                    return NotFound(request.Path);
            }
        }

        /// <summary>Registers a client: the CSR must verify with the key in its header.</summary>
        private Reply Register(string csr)
        {
            RSAParameters key = default;
            JsonObject payload = csr == null ? null : Jws.Verify(csr, out key);
            if (payload == null)
            {
                return Error(400, "INVALID_CSR", "The CSR is missing or does not verify with the key in its header");
            }
            string clientId = Guid.NewGuid().ToString();
            using RSA clientKey = RSA.Create(key);
            CertificateRequest certificateRequest = new CertificateRequest(new X500DistinguishedName("CN=" + clientId), clientKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7f;
            using X509Certificate2 certificate = certificateRequest.Create(new X500DistinguishedName("CN=Fenmeto server stand-in"),
                X509SignatureGenerator.CreateForRSA(authority, RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
            clients[clientId] = new Client { Key = key, Registration = payload };
            return Json(200, new JsonObject { ["isSuccessful"] = true, ["certificate"] = Convert.ToBase64String(certificate.RawData) }, "client " + clientId);
        }

        /// <summary>The registered client whose key signed this JWS of {"clientId":...}; null when none did.</summary>
        public string CheckSignedClientId(string jws)
        {
            RSAParameters key = default;
            JsonObject payload = jws == null ? null : Jws.Verify(jws, out key);
            string clientId = (string)payload?["clientId"];
            return clientId != null && SignedBy(clientId, key) ? clientId : null;
        }

        /// <summary>Whether the key that signed a JWS is the one the client registered.</summary>
        private bool SignedBy(string clientId, RSAParameters key)
        {
            return clients.TryGetValue(clientId, out Client client) && Jws.SameKey(client.Key, key);
        }

        private async Task<Reply> Echo(HttpRequest request)
        {
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            JsonObject headers = new JsonObject();
            foreach (var header in request.Headers)
            {
                headers[header.Key] = header.Value.ToString();
            }
            int status = int.TryParse(request.Query["status"], out int asked) ? asked : 200;
            Reply reply = Json(status, new JsonObject { ["method"] = request.Method, ["headers"] = headers, ["body"] = body });
            reply.Gzip = request.Headers.AcceptEncoding.ToString().Contains("gzip");
            return reply;
        }

        private static Reply NotFound(string path)
        {
            return Error(404, "NOT_FOUND", "Nothing is served at " + path);
        }

        private static Reply Error(int status, string code, string message)
        {
            return Json(status, new JsonObject { ["errorCode"] = code, ["errorMsg"] = message }, message);
        }

        private static Reply Json(int status, JsonNode body, string note = null)
        {
            return new Reply { Status = status, Body = body.ToJsonString(), Note = note };
        }

        private sealed class Reply
        {
            public int Status;
            public string Body;
            public string Note;
            public bool Gzip;
            public readonly System.Collections.Generic.Dictionary<string, string> Headers = new System.Collections.Generic.Dictionary<string, string>();
        }

        private sealed class Session
        {
            public string Id;
            public string InstanceId;
            public readonly System.Collections.Generic.HashSet<string> Passed = new System.Collections.Generic.HashSet<string>();
            public string ChallengeData;
            public string DeviceToken;
            /// <summary>The user logged in, or null.</summary>
            public string User;
        }

        private sealed class Client
        {
            public RSAParameters Key;
            public JsonObject Registration;
        }
    }
}
