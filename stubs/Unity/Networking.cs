// Stand-in for UnityEngine.Networking: UnityWebRequest sending real HTTP through HttpClient; results appear once the operation is done.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends real HTTP through one shared HttpClient, but result, error, responseCode and the
    /// download handler's bytes are filled in only when isDone is read and finds the task finished.
    /// No engine loop drives completion here, so a request nobody polls stays InProgress even after
    /// its response has arrived.
    /// </summary>
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { payload = data; } }
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest req;
        public override bool isDone => base.isDone || req.Poll(this);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        Task<(long code, byte[] body, string err)> task;
        CancellationTokenSource cts;
        UnityWebRequestAsyncOperation op;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => op != null && op.isDone;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
        public void SetRequestHeader(string name, string value) => headers[name] = value;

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
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            }
            foreach (var h in headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                { msg.Content.Headers.Remove(h.Key); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
            task = Send(msg, cts.Token);
            return op;
        }
        static async Task<(long, byte[], string)> Send(HttpRequestMessage msg, CancellationToken ct)
        {
            try
            {
                using var resp = await client.SendAsync(msg, ct).ConfigureAwait(false);
                return ((long)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), null);
            }
            catch (OperationCanceledException) { return (0, null, "Request timeout"); }
            catch (HttpRequestException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain }) { return (0, null, "Cannot resolve destination host"); }
            catch (HttpRequestException) { return (0, null, "Cannot connect to destination host"); }
            catch (Exception e) { return (0, null, e.Message); }
        }
        // Takes the response over once the send task has ended, on the caller's thread (the engine does it on the main thread).
        internal bool Poll(UnityWebRequestAsyncOperation o)
        {
            if (task == null || !task.IsCompleted) return false;
            var (code, body, err) = task.Result;
            task = null;
            responseCode = code;
            if (err != null) { result = Result.ConnectionError; error = err; }
            else if (code >= 400) { result = Result.ProtocolError; error = $"HTTP/1.1 {code} {new HttpResponseMessage((HttpStatusCode)code).ReasonPhrase}"; }
            else result = Result.Success;
            if (downloadHandler != null) downloadHandler.bytes = body;
            o.Complete();
            return true;
        }
        /// <summary>
        /// Dispose only cancels a send still in flight and leaves the upload and download handlers
        /// undisposed, where Unity's Dispose also disposes them. A request cancelled this way, if
        /// polled later, reports ConnectionError with "Request timeout" rather than an abort.
        /// </summary>
        public void Dispose() => cts?.Cancel();
    }
}
