// Stand-in for UnityEngine.Networking (UnityWebRequest, download handlers): HTTP through HttpClient. When the host setting
// GAMEHOST_WEB_BASE (environment variable) is set, every request goes to that base address on this machine instead of the
// host named in the code; when it is not set, requests fail as unreachable, so no run reaches the internet.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : Il2CppSystem.Object, IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : Il2CppSystem.Object, IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>The address a request really goes to: the code's URL moved onto GAMEHOST_WEB_BASE (path and query kept).</summary>
        private static Uri Redirect(string url)
        {
            var webBase = Environment.GetEnvironmentVariable("GAMEHOST_WEB_BASE");
            if (string.IsNullOrEmpty(webBase)) return null;
            var original = new Uri(url);
            return new Uri(new Uri(webBase.TrimEnd('/') + "/"), original.PathAndQuery.TrimStart('/'));
        }

        /// <summary>Sends the request and waits for the answer (a local server answers at once), so the operation is done when yielded.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var target = Redirect(url);
            if (target == null)
            {
                result = Result.ConnectionError;
                error = "Cannot resolve destination host";
            }
            else
            {
                try
                {
                    using var response = Client.Send(new HttpRequestMessage(new HttpMethod(method), target));
                    responseCode = (long)response.StatusCode;
                    var body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    if (downloadHandler != null) downloadHandler.data = body;
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    result = Result.ConnectionError;
                    error = e.Message;
                }
            }
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        public void Dispose() => downloadHandler?.Dispose();
    }
}
