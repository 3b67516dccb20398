// Stand-in for the web servers that UnityEngine.Networking.UnityWebRequest (Unity engine) reaches: an in-process
// HTTP server on 127.0.0.1 that answers for the host names mapped to local folders in UnityEngine.Headless.Settings.Hosts. A request for
// http://<host>/<path> is sent to http://127.0.0.1:<port>/<host>/<path> and answered from <folder>/<path>.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine.Headless;

namespace UnityEngine.Networking
{
    internal static class LocalHostServer
    {
        private static readonly object Gate = new object();
        private static HttpListener listener;
        private static int port;

        // Starts the server once, on a free port, and gives the base URL "http://127.0.0.1:<port>/".
        internal static string BaseUrl
        {
            get
            {
                lock (Gate)
                {
                    if (listener == null) Start();
                    return "http://127.0.0.1:" + port + "/";
                }
            }
        }

        private static void Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(AcceptLoop);
        }

        private static async Task AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string file = Resolve(context.Request.Url.AbsolutePath);
                if (file == null || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    response.ContentLength64 = 0;
                }
                else
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    response.StatusCode = 200;
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        // "/<host>/<escaped segments>" -> the file under the host's folder, or null.
        private static string Resolve(string absolutePath)
        {
            string[] segments = absolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 2) return null;
            string host = Uri.UnescapeDataString(segments[0]);
            if (!Settings.Hosts.TryGetValue(host, out string folder)) return null;
            string path = folder;
            for (int i = 1; i < segments.Length; i++)
            {
                string segment = Uri.UnescapeDataString(segments[i]);
                if (segment == "." || segment == ".." || segment.IndexOf('/') >= 0 || segment.IndexOf('\\') >= 0) return null;
                path = Path.Combine(path, segment);
            }
            return path;
        }
    }
}
