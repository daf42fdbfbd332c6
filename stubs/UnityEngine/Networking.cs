// Stands in for Unity: UnityEngine.Networking (UnityWebRequest and its handlers). Not the engine; only what
// Torlavex calls. Requests really go out over System.Net.Http.HttpClient on the thread pool; completion
// callbacks and await continuations run on the main thread through the SynchronizationContext that was
// current at SendWebRequest (the frame loop's).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        static readonly HttpClient client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseCookies = false,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        long received, sent;
        long expected = -1;
        volatile bool done, uploaded;
        bool disposed;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri?.AbsoluteUri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(Uri uri, string method) : this(uri?.AbsoluteUri, method) { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        public static UnityWebRequest Post(string uri, string postData, string contentType)
            => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value?.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        /// <summary>
        /// Stored but never used, so redirects follow HttpClientHandler's own limit; Unity stops
        /// following redirects after this count.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public bool isDone => done;
        public bool isModifiable => operation == null;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        /// <summary>
        /// Stays 0 until the response headers arrive and then jumps to the whole body length, with
        /// no count kept while sending; Unity counts bytes as they go out.
        /// </summary>
        public ulong uploadedBytes => (ulong)Interlocked.Read(ref sent);
        /// <summary>
        /// Goes from 0 straight to 1 once the response headers arrive; Unity reports progress while
        /// the body is being sent.
        /// </summary>
        public float uploadProgress => uploadHandler == null ? -1f : uploaded || done ? 1f : 0f;

        public float downloadProgress
        {
            get
            {
                if (done) return 1f;
                var total = Interlocked.Read(ref expected);
                return total > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref received) / total) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (!isModifiable) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            foreach (var c in name)
                if (c <= ' ' || c > '~' || "()<>@,;:\\\"/[]?={}".IndexOf(c) >= 0)
                    throw new ArgumentException("Cannot set Request Header " + name + " - name contains invalid characters");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            foreach (var c in value)
                if ((c < ' ' && c != '\t') || c > '~')
                    throw new ArgumentException("Cannot set Request Header " + name + " - value contains invalid characters");
            // Any well-formed name is stored, including headers such as Host or Content-Length;
            // Unity refuses to let the caller set headers it controls itself.
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var value) ? value : null;

        public string GetResponseHeader(string name)
        {
            var headers = responseHeaders;
            return headers != null && headers.TryGetValue(name, out var value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
            => responseHeaders == null ? null : new Dictionary<string, string>(responseHeaders, StringComparer.OrdinalIgnoreCase);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again");
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            operation = new UnityWebRequestAsyncOperation(this, SynchronizationContext.Current);
            result = Result.InProgress;
            var upload = uploadHandler?.data;
            var headers = new Dictionary<string, string>(requestHeaders, StringComparer.OrdinalIgnoreCase);
            if (upload != null && !headers.ContainsKey("Content-Type"))
                headers["Content-Type"] = uploadHandler.contentType ?? "application/octet-stream";
            var seconds = timeout;
            if (seconds > 0) abort.CancelAfter(TimeSpan.FromSeconds(seconds));
            Task.Run(() => Run(url, method ?? kHttpVerbGET, headers, upload));
            return operation;
        }

        async Task Run(string target, string verb, Dictionary<string, string> headers, byte[] upload)
        {
            var code = 0L;
            string failure = null;
            var outcome = Result.Success;
            try
            {
                var address = new Uri(target);
                if (address.IsFile)
                {
                    byte[] bytes;
                    try { bytes = File.ReadAllBytes(address.LocalPath); }
                    catch (IOException) { throw new WebRequestFailure("Cannot connect to destination host"); }
                    catch (UnauthorizedAccessException) { throw new WebRequestFailure("Cannot connect to destination host"); }
                    uploaded = true;
                    code = 200;
                    Interlocked.Exchange(ref expected, bytes.Length);
                    downloadHandler?.Receive(bytes, bytes.Length);
                    Interlocked.Add(ref received, bytes.Length);
                    responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = bytes.Length.ToString() };
                }
                else
                {
                    if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
                        throw new WebRequestFailure("Unsupported Protocol");
                    using var message = new HttpRequestMessage(new HttpMethod(verb), address);
                    if (upload != null) message.Content = new ByteArrayContent(upload);
                    foreach (var pair in headers)
                        if (!message.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                        {
                            message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                            message.Content.Headers.Remove(pair.Key);
                            message.Content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                        }
                    using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, abort.Token).ConfigureAwait(false);
                    uploaded = true;
                    if (upload != null) Interlocked.Exchange(ref sent, upload.Length);
                    code = (long)response.StatusCode;
                    var read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers) read[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) read[h.Key] = string.Join(", ", h.Value);
                    responseHeaders = read;
                    responseCode = code;
                    if (response.Content.Headers.ContentLength is long length) Interlocked.Exchange(ref expected, length);
                    using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    var buffer = new byte[64 * 1024];
                    int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, abort.Token).ConfigureAwait(false)) > 0)
                    {
                        downloadHandler?.Receive(buffer, n);
                        Interlocked.Add(ref received, n);
                        operation.progressValue = downloadProgress;
                    }
                    if (code >= 400)
                    {
                        outcome = Result.ProtocolError;
                        failure = $"HTTP/1.1 {code} {response.ReasonPhrase}";
                    }
                }
                if (outcome == Result.Success && downloadHandler != null && !downloadHandler.Complete(out var problem))
                {
                    outcome = Result.DataProcessingError;
                    failure = problem;
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                failure = aborted ? "Request aborted" : "Request timeout";
            }
            catch (WebRequestFailure e)
            {
                outcome = Result.ConnectionError;
                failure = e.Message;
            }
            catch (HttpRequestException e)
            {
                outcome = Result.ConnectionError;
                failure = Describe(e);
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
                outcome = Result.ConnectionError;
                failure = "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                failure = e.Message;
            }
            responseCode = code;
            error = failure;
            result = outcome;
            done = true;
            operation.Complete();
        }

        static string Describe(HttpRequestException e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
                if (inner is SocketException socket)
                    return socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData
                        ? "Cannot resolve destination host" : "Cannot connect to destination host";
            return "Cannot connect to destination host";
        }

        volatile bool aborted;

        public void Abort()
        {
            if (done || operation == null) return;
            aborted = true;
            try { abort.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        sealed class WebRequestFailure : Exception
        {
            public WebRequestFailure(string message) : base(message) { }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly SynchronizationContext context;
        readonly object gate = new object();
        Action continuations;
        volatile bool finished;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request, SynchronizationContext context)
        {
            webRequest = request;
            this.context = context;
        }

        public UnityWebRequest webRequest { get; }
        internal override bool Finished() => finished;

        // Completed handlers are run by the base class on the main thread; await continuations are
        // posted to the context that sent the request.
        internal void Complete()
        {
            Action next;
            lock (gate)
            {
                finished = true;
                next = continuations;
                continuations = null;
            }
            if (next == null) return;
            if (context != null) context.Post(_ => next(), null);
            else next();
        }

        void OnFinished(Action continuation)
        {
            var now = false;
            lock (gate) { if (finished) now = true; else continuations += continuation; }
            if (!now) return;
            if (context != null) context.Post(_ => continuation(), null);
            else continuation();
        }

        public new Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly UnityWebRequestAsyncOperation operation;
            internal Awaiter(UnityWebRequestAsyncOperation operation) { this.operation = operation; }
            public bool IsCompleted => operation.finished;
            public void OnCompleted(Action continuation) => operation.OnFinished(continuation);
            public void GetResult() { }
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        readonly MemoryStream body = new MemoryStream();
        readonly object gate = new object();
        byte[] finished;

        public bool isDone { get; private set; }
        public string error { get; protected set; }

        public byte[] data
        {
            get { lock (gate) return finished ?? body.ToArray(); }
        }

        public string text
        {
            get
            {
                var bytes = data;
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
        }

        internal void Receive(byte[] buffer, int count) { lock (gate) body.Write(buffer, 0, count); }

        internal bool Complete(out string problem)
        {
            lock (gate) finished = body.ToArray();
            isDone = true;
            problem = Check(finished);
            error = problem;
            return problem == null;
        }

        protected virtual string Check(byte[] bytes) => null;

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public struct DownloadedTextureParams
    {
        public bool readable;
        public bool mipmapChain;
        public bool linearColorSpace;
        public int mipCount;
        public static DownloadedTextureParams Default => new DownloadedTextureParams { readable = true, mipmapChain = true, mipCount = -1 };
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// Never read after construction, so the readable, mipmap and color-space choices have no
        /// effect on the blank texture; Unity applies them when it creates the texture.
        /// </summary>
        readonly DownloadedTextureParams parameters;
        Texture2D made;
        int width, height;

        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { parameters = DownloadedTextureParams.Default; parameters.readable = readable; }
        public DownloadHandlerTexture(DownloadedTextureParams parameters) { this.parameters = parameters; }

        // The image is not decoded: the texture is a blank one of the image's size, made on first
        // read (on the main thread, as Unity requires).
        public Texture2D texture
        {
            get
            {
                if (made == null && isDone && error == null) made = new Texture2D(width, height);
                return made;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
            => (www.downloadHandler as DownloadHandlerTexture)?.texture
               ?? throw new InvalidOperationException("The request has no DownloadHandlerTexture or no texture was downloaded");

        protected override string Check(byte[] bytes)
            => ImageSize(bytes, out width, out height) ? null : "Failed to decode texture: the data is not a PNG or JPEG image";

        internal static bool ImageSize(byte[] b, out int width, out int height)
        {
            width = height = 0;
            if (b == null) return false;
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            {
                width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return width > 0 && height > 0;
            }
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            for (var i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) { i++; continue; }
                var marker = b[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                var length = (b[i + 2] << 8) | b[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (b[i + 5] << 8) | b[i + 6];
                    width = (b[i + 7] << 8) | b[i + 8];
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Fixed at 1 even before the request is sent; Unity reports how much of the body has been
        /// uploaded.
        /// </summary>
        public float progress => 1f;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, DownloadedTextureParams.Default);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            var parameters = DownloadedTextureParams.Default;
            parameters.readable = !nonReadable;
            return GetTexture(uri, parameters);
        }

        public static UnityWebRequest GetTexture(string uri, DownloadedTextureParams parameters)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(parameters), null);
    }
}
