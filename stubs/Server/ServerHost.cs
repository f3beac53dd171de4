// Stand-in of the maker's servers: an HttpListener on 127.0.0.1 that dispatches each request to the
// route mapped for "METHOD /path" (one small class per route group maps its routes in Start), else,
// for a GET, to a plain file of the updates folder. Not the real services.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Server
{
    public sealed class ServerHost
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Action<HttpListenerContext>> _routes = new ConcurrentDictionary<string, Action<HttpListenerContext>>();
        private readonly string _updatesDir;

        /// <summary>Base URL of the stand-in, without a trailing slash (the value of FENLALOR_SERVER_URL).</summary>
        public string Url { get; }

        private ServerHost(int port, string updatesDir)
        {
            Url = "http://127.0.0.1:" + port;
            _updatesDir = updatesDir == null ? null : Path.GetFullPath(updatesDir).TrimEnd(Path.DirectorySeparatorChar);
            _listener.Prefixes.Add(Url + "/");
        }

        /// <summary>Starts listening on 127.0.0.1:port; updatesDir (optional) holds {channel}/manifest.json and the installers.</summary>
        public static ServerHost Start(int port, string updatesDir = null)
        {
            var server = new ServerHost(port, updatesDir);
            LicensingRoutes.Map(server);
            OcrRoutes.Map(server);
            AgentRoutes.Map(server);
            TvaRoutes.Map(server);
            InvoiceRoutes.Map(server);
            server._listener.Start();
            new Thread(server.Listen) { IsBackground = true, Name = "ServerHost" }.Start();
            return server;
        }

        /// <summary>Maps (or replaces) the handler of "METHOD /path".</summary>
        public void Map(string method, string path, Action<HttpListenerContext> handler) => _routes[method + " " + path] = handler;

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                if (_routes.TryGetValue(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath, out var route)) route(ctx);
                else if (ctx.Request.HttpMethod == "GET" && FilePath(ctx.Request.Url.AbsolutePath) is string file) Send(ctx.Response, 200, file.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
                else Json(ctx.Response, 404, new { code = "not_found", message = "No route for " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { Json(ctx.Response, 500, new { code = "server_error", message = ex.Message }); } catch { }
            }
        }

        /// <summary>The file of the updates folder that a URL path names, or null.</summary>
        private string FilePath(string urlPath)
        {
            if (_updatesDir == null) return null;
            string path = Path.GetFullPath(Path.Combine(_updatesDir, Uri.UnescapeDataString(urlPath).TrimStart('/')));
            return path.StartsWith(_updatesDir + Path.DirectorySeparatorChar) && File.Exists(path) ? path : null;
        }

        public static string ReadBody(HttpListenerRequest request)
        {
            using (var r = new StreamReader(request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        public static void Json(HttpListenerResponse response, int status, object body)
            => Send(response, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));

        public static void Send(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
