// Stand-in for UnityEngine.Networking: UnityWebRequest sending real HTTP through HttpClient; results appear once the operation is done.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType { get; set; }
        public byte[] data => payload;
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { payload = data; } }
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest req;
        public UnityWebRequest webRequest => req;
        public override bool isDone => base.isDone || req.Poll(this);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD", kHttpVerbCREATE = "CREATE";
        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        Task<(long code, byte[] body, Dictionary<string, string> hdrs, string err)> task;
        CancellationTokenSource cts;
        UnityWebRequestAsyncOperation op;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => op != null && op.isDone;
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public static UnityWebRequest Get(string uri) => new(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Delete(string uri) => new(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, string bodyData) => new(uri, kHttpVerbPUT) { uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyData)), downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest PostWwwForm(string uri, string form) => new(uri, kHttpVerbPOST) { uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? "")) { contentType = "application/x-www-form-urlencoded" }, downloadHandler = new DownloadHandlerBuffer() };
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
        public static string UnEscapeURL(string s) => WebUtility.UrlDecode(s);

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetRequestHeader(string name) => headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its URL cannot be altered");
            op = new UnityWebRequestAsyncOperation { req = this };
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.payload != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.payload);
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
            }
            foreach (var h in headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                { msg.Content.Headers.Remove(h.Key); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
            task = Send(msg, cts.Token);
            return op;
        }
        static async Task<(long, byte[], Dictionary<string, string>, string)> Send(HttpRequestMessage msg, CancellationToken ct)
        {
            try
            {
                using var resp = await client.SendAsync(msg, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                var hd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in resp.Headers) hd[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) hd[h.Key] = string.Join(", ", h.Value);
                return ((long)resp.StatusCode, body, hd, null);
            }
            catch (OperationCanceledException) { return (0, null, null, "Request timeout"); }
            catch (HttpRequestException e) { return (0, null, null, e.InnerException is System.Net.Sockets.SocketException ? "Cannot connect to destination host" : "Cannot resolve destination host"); }
            catch (Exception e) { return (0, null, null, e.Message); }
        }
        // Takes the response over once the send task has ended (on the caller's thread, as the engine does on the main thread).
        internal bool Poll(UnityWebRequestAsyncOperation o)
        {
            if (task == null || !task.IsCompleted) return false;
            var (code, body, hd, err) = task.Result;
            responseCode = code; responseHeaders = hd;
            if (err != null) { result = Result.ConnectionError; error = err; }
            else if (code >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + code + " " + ReasonPhrase((int)code); }
            else result = Result.Success;
            if (downloadHandler != null && body != null) { downloadHandler.bytes = body; }
            if (downloadHandler != null) downloadHandler.isDone = true;
            task = null;
            o.Complete();
            return true;
        }
        static string ReasonPhrase(int code) => new HttpResponseMessage((HttpStatusCode)code).ReasonPhrase;
        public void Abort() => cts?.Cancel();
        public void Dispose()
        {
            cts?.Cancel();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
