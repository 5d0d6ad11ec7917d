// Stand-in for the game's account service, which is a server that cannot be had here. A plain
// HTTP server on 127.0.0.1 that answers every route the game's client (Pops) calls, with accounts,
// sessions and owned products kept in memory. Nothing is owned unless a test's own call to
// POST /admin/products adds it. Start: dotnet run --project stubs/AccountService -- PORT [EPUB_FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace AccountService
{
    public class AccountServer : IDisposable
    {
        // The salt the game client adds to the password before hashing it.
        const string Salt = "SALT_PLACEHOLDER";

        class Account
        {
            public string UserId, Email, Password;
            public JsonNode Details;
            public List<string> Products = new List<string>();
            public Dictionary<string, string> Storage = new Dictionary<string, string>();
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
        readonly string epubFolder;
        readonly TextWriter log;
        readonly Thread thread;

        /// <summary>Telemetry events as they arrived, each the JSON of one event with the message's meta.</summary>
        public readonly List<string> Telemetry = new List<string>();

        public int Port { get; }

        public AccountServer(int port, string epubFolder = null, TextWriter log = null)
        {
            Port = port;
            this.epubFolder = epubFolder;
            this.log = log ?? Console.Out;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (new AccountServer(port, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("account service on http://127.0.0.1:" + port + "/ (point the game at it: ACCOUNT_SERVICE=http://127.0.0.1:" + port + "/{0}/)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e) { Reply(context, 500, Failure("server-error", e.Message)); }
            }
        }

        static string Failure(string code, string message)
        {
            return new JsonObject { ["result"] = "Failure", ["errorCode"] = code, ["errorMessage"] = message }.ToJsonString();
        }

        static string Success(JsonObject body = null)
        {
            body = body ?? new JsonObject();
            body["result"] = "Success";
            return body.ToJsonString();
        }

        static void Reply(HttpListenerContext context, int status, string body, string type = "application/json")
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            Reply(context, status, data, type);
        }

        static void Reply(HttpListenerContext context, int status, byte[] data, string type)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        static string Hash(string value)
        {
            return string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
        }

        Account SessionAccount(HttpListenerContext context)
        {
            string token = JsonNode.Parse(context.Request.Headers["Authorization"] ?? "{}")?["session"]?["token"]?.GetValue<string>();
            lock (accounts) return token != null && sessions.TryGetValue(token, out Account account) ? account : null;
        }

        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod;
            string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JsonNode body = text.Length > 0 ? JsonNode.Parse(text) : null;

            if (method == "PUT" && path.Contains("/accounts/sessions/"))
            {
                JsonNode hawk = JsonNode.Parse(context.Request.Headers["Authorization"] ?? "{}")?["hawk"];
                string email = hawk?["email"]?.GetValue<string>();
                string hash = hawk?["sha256(password+salt)"]?.GetValue<string>();
                Account account;
                lock (accounts) accounts.TryGetValue(email ?? string.Empty, out account);
                if (account == null || Hash(account.Password + Salt) != hash)
                {
                    Reply(context, 200, Failure("invalid-credentials", "Wrong email or password"));
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                lock (accounts) sessions[token] = account;
                JsonObject session = new JsonObject { ["userid"] = account.UserId, ["token"] = token, ["timestamp"] = DateTime.UtcNow.ToString("o") };
                Reply(context, 200, Success(new JsonObject { ["session"] = session }));
            }
            else if (method == "POST" && path.EndsWith("/accounts/"))
            {
                string email = body?["email"]?.GetValue<string>();
                lock (accounts)
                {
                    if (string.IsNullOrEmpty(email) || accounts.ContainsKey(email))
                    {
                        Reply(context, 200, Failure("email-taken", "An account with this email exists"));
                        return;
                    }
                    accounts[email] = new Account { UserId = (accounts.Count + 1000).ToString(), Email = email, Password = body["password"]?.GetValue<string>(), Details = body["details"]?.DeepClone() };
                    Reply(context, 200, Success(new JsonObject { ["userid"] = accounts[email].UserId }));
                }
            }
            else if (path.EndsWith("/accounts/auth"))
            {
                Reply(context, 200, SessionAccount(context) != null ? Success() : Failure("invalid-session", "The session is not known"));
            }
            else if (path.EndsWith("/accounts/password-reset"))
            {
                bool known;
                lock (accounts) known = accounts.ContainsKey(body?["email"]?.GetValue<string>() ?? string.Empty);
                Reply(context, 200, known ? Success() : Failure("unknown-email", "No account with this email"));
            }
            else if (path.EndsWith("/inventory") || path.EndsWith("/inventory/products"))
            {
                Account account = SessionAccount(context);
                if (account == null) { Reply(context, 200, Failure("invalid-session", "The session is not known")); return; }
                JsonArray products;
                lock (accounts) products = new JsonArray(account.Products.Select(p => (JsonNode)p).ToArray());
                Reply(context, 200, Success(new JsonObject { ["products"] = products }));
            }
            else if (path.Contains("/bertil/offers/"))
            {
                JsonArray offers = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Welcome gift", ["price"] = 0 });
                Reply(context, 200, Success(new JsonObject { ["offers"] = offers }));
            }
            else if (path.EndsWith("/bertil/gratis"))
            {
                JsonObject order = new JsonObject { ["offer"] = body?["offer"]?.DeepClone(), ["userid"] = body?["userid"]?.DeepClone() };
                Reply(context, 200, Success(new JsonObject { ["order"] = order }));
            }
            else if (path.Contains("/storage/"))
            {
                Account account = SessionAccount(context);
                if (account == null) { Reply(context, 200, Failure("invalid-session", "The session is not known")); return; }
                lock (accounts)
                    foreach (JsonNode item in body.AsArray())
                        account.Storage[item["path"].GetValue<string>()] = item["value"].GetValue<string>();
                Reply(context, 200, Success());
            }
            else if (path.Contains("/telemetry/"))
            {
                foreach (JsonNode item in body["data"].AsArray())
                {
                    string line = new JsonObject { ["event"] = item["event"]?.DeepClone(), ["key_values"] = item["key_values"]?.DeepClone(), ["meta"] = body["meta"]?.DeepClone() }.ToJsonString();
                    lock (Telemetry) Telemetry.Add(line);
                    lock (log) log.WriteLine("telemetry " + line);
                }
                Reply(context, 200, Success());
            }
            else if (path.EndsWith("/feed.json"))
            {
                JsonArray entries = new JsonArray(
                    new JsonObject { ["title"] = "The Road North is open", ["url"] = "http://127.0.0.1:" + Port + "/news/road-north" },
                    new JsonObject { ["title"] = "A new tale: The Ferryman", ["url"] = "http://127.0.0.1:" + Port + "/news/ferryman" },
                    new JsonObject { ["title"] = "Winter festival in the store", ["url"] = "http://127.0.0.1:" + Port + "/news/festival" });
                Reply(context, 200, new JsonObject { ["entries"] = entries }.ToJsonString());
            }
            else if (path.Contains("/epub/"))
            {
                string file = epubFolder == null ? null : Path.Combine(epubFolder, Path.GetFileName(path));
                if (file == null || !File.Exists(file)) Reply(context, 404, "not found", "text/plain");
                else Reply(context, 200, File.ReadAllBytes(file), "application/epub+zip");
            }
            else if (method == "POST" && path == "/admin/products")
            {
                // For tests: gives the account with this email a product.
                lock (accounts) accounts[body["email"].GetValue<string>()].Products.Add(body["product"].GetValue<string>());
                Reply(context, 200, Success());
            }
            else
            {
                Reply(context, 404, Failure("not-found", "No route " + method + " " + path));
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
