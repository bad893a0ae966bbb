// Stand-in for the remote services that the dashboard calls (token, licence and directory), which
// can't be had here. It listens on 127.0.0.1 only:
// - token service (a sign-in service): POST .../api/token answers 200 with a new random token,
//   and the server remembers the tokens it gave;
// - licence service (a licence server): GET .../api/Administrative/NodeLicense/Status always
//   answers 403, whatever the licence and the token;
// - directory service (a server that commands other machines): POST .../agent/refreshGroups
//   answers 200 with a token that the token stand-in gave, 401 otherwise.
// Anything else answers 404.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;

namespace RemoteServices
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        public StandInServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return;
            }

            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                reader.ReadToEnd();

            if (request.HttpMethod == "POST" && path.EndsWith("/api/token", StringComparison.OrdinalIgnoreCase))
            {
                string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                _tokens[token] = true;
                Answer(context, HttpStatusCode.OK, $"{{\"token\":\"{token}\"}}");
            }
            else if (request.HttpMethod == "GET" && path.EndsWith("/api/Administrative/NodeLicense/Status", StringComparison.OrdinalIgnoreCase))
            {
                Answer(context, HttpStatusCode.Forbidden, "{\"error\":\"licence refused\"}");
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("/agent/refreshGroups", StringComparison.OrdinalIgnoreCase))
            {
                string authorization = request.Headers["Authorization"] ?? string.Empty;
                bool isKnownToken = authorization.StartsWith("Bearer ") && _tokens.ContainsKey(authorization.Substring("Bearer ".Length));
                Answer(context, isKnownToken ? HttpStatusCode.OK : HttpStatusCode.Unauthorized, isKnownToken ? "{}" : "{\"error\":\"unknown token\"}");
            }
            else
            {
                Answer(context, HttpStatusCode.NotFound, "{\"error\":\"not served by the stand-in\"}");
            }
        }

        private static void Answer(HttpListenerContext context, HttpStatusCode status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
