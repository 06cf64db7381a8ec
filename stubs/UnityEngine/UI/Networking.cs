// Stand-in for Unity's UnityWebRequest module (UnityEngine.Networking), not the real module: a real
// HTTP request through System.Net.Http on a background task; completion is raised on the main thread
// (the SynchronizationContext current at SendWebRequest) in a later frame. responseCode 0 = no answer.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>The body sent with a request.</summary>
    public abstract class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public void Dispose() { }
    }

    /// <summary>Sends a byte array as the body.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    /// <summary>Receives the response body.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] received;
        /// <summary>The body as UTF-8 text.</summary>
        public string text => received == null ? null : Encoding.UTF8.GetString(received);
        public void Dispose() { }
    }

    /// <summary>Keeps the response body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    /// <summary>The running request; completed fires on the main thread.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>An HTTP request.</summary>
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly System.Collections.Generic.List<(string, string)> headers = new System.Collections.Generic.List<(string, string)>();
        readonly string url, method;
        long code;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        /// <summary>The body to send.</summary>
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Where the response body goes.</summary>
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds before the request is abandoned (0 = none).</summary>
        public int timeout { get; set; }
        /// <summary>HTTP status; 0 while no response arrived (refused, timed out, ...).</summary>
        public long responseCode => Interlocked.Read(ref code);

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        /// <summary>Starts the request.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            SynchronizationContext main = SynchronizationContext.Current;
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.payload != null) message.Content = new ByteArrayContent(uploadHandler.payload);
            foreach ((string name, string value) in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(name, value) && message.Content != null)
                {
                    message.Content.Headers.Remove(name);
                    message.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
            int seconds = timeout;
            Task.Run(async () =>
            {
                using var cts = seconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds)) : new CancellationTokenSource();
                try
                {
                    using HttpResponseMessage response = await client.SendAsync(message, cts.Token).ConfigureAwait(false);
                    byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                    if (downloadHandler != null) downloadHandler.received = body;
                    Interlocked.Exchange(ref code, (long)response.StatusCode);
                }
                catch (Exception) { Interlocked.Exchange(ref code, 0); }
                finally { message.Dispose(); }
                if (main != null) main.Post(_ => op.Complete(), null);
                else op.Complete();
            });
            return op;
        }

        /// <summary>Releases the request and its handlers.</summary>
        public void Dispose() { uploadHandler?.Dispose(); downloadHandler?.Dispose(); }
    }
}
