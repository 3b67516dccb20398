// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine), written from the game's calls.
// GETs run off the main thread with HttpClient; the result is handed to the main thread (Engine.Post)
// and the AsyncOperation is done from the next frame on. Nothing leaves this machine: a host mapped in
// Settings.Hosts is answered by the local server (LocalHostServer), file:// URLs are read from disk,
// and every other host fails as a host that cannot be resolved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Headless;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private const string StorageHost = "firebasestorage.googleapis.com";
        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly string url;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private Dictionary<string, string> headers;
        private long contentLength = -1;
        private long received;

        private UnityWebRequest(string url)
        {
            this.url = url;
            downloadHandler = new DownloadHandler();
        }

        /// <summary>
        /// Only GET requests can be made with this stub, while Unity also offers Post, Put, Head
        /// and Delete, request headers and upload handlers.
        /// </summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public DownloadHandler downloadHandler { get; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        public float downloadProgress
        {
            get
            {
                if (operation != null && operation.isDone) return 1f;
                long length = Interlocked.Read(ref contentLength);
                return length > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / length) : 0f;
            }
        }

        public string GetResponseHeader(string name) =>
            headers != null && headers.TryGetValue(name, out string value) ? value : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation();
            int seconds = timeout;
            Task.Run(() => Fetch(seconds)).ContinueWith(t => Engine.Post(() => Finish(t.Result)));
            return operation;
        }

        public void Dispose() => cancel.Cancel();

        private sealed class Outcome
        {
            public Result result;
            public string error;
            public long code;
            public byte[] body;
            public Dictionary<string, string> headers;
        }

        private void Finish(Outcome outcome)
        {
            result = outcome.result;
            error = outcome.error;
            responseCode = outcome.code;
            headers = outcome.headers;
            downloadHandler.body = outcome.body;
            operation.Complete();
        }

        private async Task<Outcome> Fetch(int seconds)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return Fail(Result.ConnectionError, "Cannot resolve destination host");
            if (uri.IsFile) return ReadFile(uri.LocalPath);
            string local = Rewrite(uri);
            if (local == null) return Fail(Result.ConnectionError, "Cannot resolve destination host");

            using (var timer = new CancellationTokenSource())
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancel.Token))
            {
                if (seconds > 0) timer.CancelAfter(TimeSpan.FromSeconds(seconds));
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(local, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    {
                        Interlocked.Exchange(ref contentLength, response.Content.Headers.ContentLength ?? -1);
                        var body = new MemoryStream();
                        using (Stream stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false))
                        {
                            var buffer = new byte[81920];
                            int n;
                            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                            {
                                body.Write(buffer, 0, n);
                                Interlocked.Add(ref received, n);
                            }
                        }
                        int code = (int)response.StatusCode;
                        return new Outcome
                        {
                            result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError,
                            error = response.IsSuccessStatusCode ? null : "HTTP/1.1 " + code + " " + response.ReasonPhrase,
                            code = code,
                            body = body.ToArray(),
                            headers = response.Headers.Concat(response.Content.Headers)
                                .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase),
                        };
                    }
                }
                catch (OperationCanceledException)
                {
                    return Fail(Result.ConnectionError, cancel.IsCancellationRequested ? "Request aborted" : "Request timeout");
                }
                catch (Exception e)
                {
                    return Fail(Result.ConnectionError, "Cannot connect to destination host: " + e.Message);
                }
            }
        }

        private Outcome ReadFile(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                Interlocked.Exchange(ref received, bytes.Length);
                return new Outcome { result = Result.Success, code = 200, body = bytes };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Fail(Result.ConnectionError, "Cannot connect to destination host");
            }
        }

        private static Outcome Fail(Result result, string error) => new Outcome { result = result, error = error };

        // The address on the local server for a mapped host, or null for any other host.
        private static string Rewrite(Uri uri)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            string host = uri.Host;
            if (!Settings.Hosts.ContainsKey(host)) return null;
            string path = uri.AbsolutePath;
            // https://firebasestorage.googleapis.com/v0/b/<bucket>/o/<escaped object path> -> /<bucket>/<object path>
            string[] parts = path.Split('/');
            if (string.Equals(host, StorageHost, StringComparison.OrdinalIgnoreCase)
                && parts.Length == 6 && parts[1] == "v0" && parts[2] == "b" && parts[4] == "o")
            {
                string objectPath = Uri.UnescapeDataString(parts[5]);
                path = "/" + Uri.EscapeDataString(Uri.UnescapeDataString(parts[3])) + "/"
                    + string.Join("/", objectPath.Split('/').Select(Uri.EscapeDataString));
            }
            return LocalHostServer.BaseUrl + Uri.EscapeDataString(host) + path + uri.Query;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }
}
