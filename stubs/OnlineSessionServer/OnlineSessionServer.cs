// Stand-in for the online session service that WebSurgeUser.BaseUrl points at. It keeps sessions in
// memory and accepts the bearer tokens it was given; the real sign-in service is not rebuilt.
// As the licence service's stand-in it refuses every key.
// Run: dotnet run --project stubs/OnlineSessionServer [port] [token]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OnlineSessionServer
{
    public sealed class SessionServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, JObject> _sessions = new ConcurrentDictionary<string, JObject>();

        /// <summary>Sign-ins completed in the browser: the app's token id and the user token it gets</summary>
        private readonly ConcurrentDictionary<string, string> _signedInTokenIds = new ConcurrentDictionary<string, string>();

        /// <summary>Bearer tokens that are accepted, each with the user id it belongs to</summary>
        public Dictionary<string, string> Tokens { get; } = new Dictionary<string, string>();

        public string BaseUrl { get; }

        public SessionServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Loop);
        }

        public static void Main(string[] args)
        {
            using var server = new SessionServer(args.Length > 0 ? int.Parse(args[0]) : 5301);
            server.Tokens[args.Length > 1 ? args[1] : "local-token"] = "local-user";
            Console.WriteLine("Online session stand-in on " + server.BaseUrl + " - press Enter to stop");
            if (Console.IsInputRedirected)
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            else
                Console.ReadLine();
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try { Handle(context); }
                catch (Exception ex)
                {
                    // the response may already be closed; one failed request doesn't stop the server
                    try { Respond(context, 500, new JObject { ["Message"] = ex.Message }); }
                    catch (Exception) { }
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (request.Url.AbsolutePath.TrimEnd('/') == "/api/license/validate")
            {
                Respond(context, 200, new JObject { ["IsValid"] = false, ["Message"] = "The licence key is not valid." });
                return;
            }

            if (HandleSignIn(context))
                return;

            var auth = request.Headers["Authorization"] ?? string.Empty;
            var token = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            if (token == null || !Tokens.TryGetValue(token, out var userId))
            {
                Respond(context, 401, new JObject { ["Message"] = "Not authorized" });
                return;
            }

            var segments = request.Url.AbsolutePath.Trim('/').Split('/');
            if (segments.Length < 2 || segments[0] != "api" || segments[1] != "sessions")
            {
                Respond(context, 404, new JObject { ["Message"] = "Not found" });
                return;
            }
            var id = segments.Length > 2 ? WebUtility.UrlDecode(segments[2]) : null;
            var body = request.HasEntityBody
                ? JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd())
                : null;

            switch (request.HttpMethod)
            {
                case "GET" when id == null:
                    var mine = _sessions.Values.Where(s => (string) s["UserId"] == userId);
                    var shared = _sessions.Values.Where(s => ((string) s["AllowedUsers"] ?? string.Empty)
                        .Split(',').Select(u => u.Trim()).Contains(userId));
                    Respond(context, 200, new JObject
                    {
                        ["Sessions"] = new JArray(mine.Select(WithoutText)),
                        ["SharedSessions"] = new JArray(shared.Select(WithoutText))
                    });
                    break;
                case "GET":
                    if (_sessions.TryGetValue(id, out var session) && CanRead(session, userId))
                        Respond(context, 200, session);
                    else
                        Respond(context, 404, new JObject { ["Message"] = "Session not found" });
                    break;
                case "POST":
                    var newId = string.IsNullOrEmpty((string) body["Id"]) ? Guid.NewGuid().ToString("N") : (string) body["Id"];
                    if (_sessions.TryGetValue(newId, out var existing) && (string) existing["UserId"] != userId)
                        newId = Guid.NewGuid().ToString("N");
                    body["Id"] = newId;
                    body["UserId"] = userId;
                    body["Updated"] = DateTime.UtcNow;
                    _sessions[newId] = body;
                    Respond(context, 200, WithoutText(body));
                    break;
                case "PUT":
                    if (!_sessions.TryGetValue(id ?? string.Empty, out var toUpdate) || (string) toUpdate["UserId"] != userId)
                    {
                        Respond(context, 404, new JObject { ["Message"] = "Session not found" });
                        break;
                    }
                    toUpdate["SessionName"] = body["SessionName"];
                    toUpdate["AllowedUsers"] = body["AllowedUsers"];
                    toUpdate["Updated"] = DateTime.UtcNow;
                    Respond(context, 200, WithoutText(toUpdate));
                    break;
                case "DELETE":
                    if (_sessions.TryGetValue(id ?? string.Empty, out var toDelete) && (string) toDelete["UserId"] == userId &&
                        _sessions.TryRemove(id, out _))
                        Respond(context, 200, new JObject { ["Deleted"] = true });
                    else
                        Respond(context, 404, new JObject { ["Message"] = "Session not found" });
                    break;
                default:
                    Respond(context, 405, new JObject { ["Message"] = "Method not allowed" });
                    break;
            }
        }

        /// <summary>
        /// The sign-in flow: the app opens /account/signin?tokenId=... in the browser, the user
        /// signs in with a name, and the app polls for the user token and verifies it.
        /// </summary>
        private bool HandleSignIn(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var last = WebUtility.UrlDecode(path.Substring(path.LastIndexOf('/') + 1));

            if (path == "/account/signin")
            {
                var tokenId = request.QueryString["tokenId"];
                string html;
                if (request.HttpMethod == "POST")
                {
                    var name = WebUtility.UrlDecode(new StreamReader(request.InputStream).ReadToEnd().Replace("name=", "").Replace('+', ' ')).Trim();
                    var userToken = Guid.NewGuid().ToString("N");
                    Tokens[userToken] = string.IsNullOrEmpty(name) ? "local-user" : name;
                    _signedInTokenIds[tokenId ?? string.Empty] = userToken;
                    html = "<p>You're signed in as " + WebUtility.HtmlEncode(Tokens[userToken]) + ". Return to the application.</p>";
                }
                else
                    html = "<form method='post'><p>User name: <input name='name' /> <button>Sign in</button></p></form>";

                var bytes = Encoding.UTF8.GetBytes("<html><body>" + html + "</body></html>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
                return true;
            }
            if (path.StartsWith("/api/account/usertokenretrieval/"))
            {
                _signedInTokenIds.TryGetValue(last, out var userToken);
                Respond(context, 200, new JObject { ["userToken"] = userToken });
                return true;
            }
            if (path.StartsWith("/api/authentication/usertokenverification/"))
            {
                if (!Tokens.TryGetValue(last, out var userId))
                    Respond(context, 401, new JObject { ["Message"] = "Invalid or expired token" });
                else
                    Respond(context, 200, new JObject
                    {
                        ["Token"] = last,
                        ["Expiration"] = DateTime.UtcNow.AddDays(30),
                        ["User"] = new JObject { ["Id"] = userId, ["Fullname"] = userId, ["Initials"] = userId.Substring(0, 1).ToUpper() }
                    });
                return true;
            }
            if (path.StartsWith("/api/authentication/usertokensignout/"))
            {
                Tokens.Remove(last);
                Respond(context, 200, new JObject { ["SignedOut"] = true });
                return true;
            }
            return false;
        }

        private static bool CanRead(JObject session, string userId) =>
            (string) session["UserId"] == userId ||
            ((string) session["AllowedUsers"] ?? string.Empty).Split(',').Select(u => u.Trim()).Contains(userId);

        private static JObject WithoutText(JObject session)
        {
            var copy = (JObject) session.DeepClone();
            copy.Remove("SessionText");
            return copy;
        }

        private static void Respond(HttpListenerContext context, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
