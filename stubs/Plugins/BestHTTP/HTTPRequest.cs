// Stand-in for BestHTTP's HTTPRequest (with HTTPMethods, HTTPRequestStates and the shared client):
// a request really goes out over HTTP with one shared System.Net.Http.HttpClient, off the engine's
// thread, and its callback runs on the engine's thread from the player loop. A request that has
// ended can be sent again; each Send starts from a clean state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
    public enum HTTPMethods
    {
        Get,
        Post
    }

    public enum HTTPRequestStates
    {
        Initial,
        Queued,
        Processing,
        Finished,
        Error,
        Aborted,
        ConnectionTimedOut,
        TimedOut
    }

    /// <summary>The one HTTP client every request shares, with the connect timeout; redirects are followed.</summary>
    internal static class HTTPManager
    {
        internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
        internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

        internal static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = ConnectTimeout,
            AllowAutoRedirect = true,
            UseCookies = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public class HTTPRequest
    {
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        readonly object gate = new object();
        volatile HTTPRequestStates state = HTTPRequestStates.Initial;
        int sendCount;
        CancellationTokenSource abortSource;
        Uri redirectedUri;

        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
        {
            Uri = uri;
            MethodType = methodType;
            Callback = callback;
        }

        public Uri Uri { get; private set; }

        /// <summary>Where the request went in the end: the redirect target if the server redirected it.</summary>
        public Uri CurrentUri
        {
            get { return redirectedUri ?? Uri; }
        }

        public HTTPMethods MethodType { get; private set; }

        public OnRequestFinishedDelegate Callback { get; set; }

        /// <summary>The body as given; when null, the fields added with AddField are sent form-encoded.</summary>
        public byte[] RawData { get; set; }

        public HTTPRequestStates State
        {
            get { return state; }
        }

        /// <summary>The last answer; null until one came, and after a network failure, time-out or abort.</summary>
        public HTTPResponse Response { get; private set; }

        /// <summary>Kept for the callers; the platform's own TLS is used either way.</summary>
        public bool UseAlternateSSL { get; set; }

        public void AddHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public void SetHeader(string name, string value)
        {
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            AddHeader(name, value);
        }

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }

        /// <summary>The bytes that will be sent: RawData, else the form fields url-encoded, else none.</summary>
        public byte[] GetEntityBody()
        {
            if (RawData != null)
            {
                return RawData;
            }
            string form = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key ?? "") + "=" + Uri.EscapeDataString(f.Value ?? "")));
            return Encoding.UTF8.GetBytes(form);
        }

        /// <summary>Sends the request (again, if it was sent before); the callback comes from a later PlayerLoop.Step.</summary>
        public HTTPRequest Send()
        {
            if (abortSource != null)
            {
                abortSource.Cancel();
            }
            int attempt = ++sendCount;
            CancellationTokenSource abort = new CancellationTokenSource();
            abortSource = abort;
            redirectedUri = null;
            Response = null;
            state = HTTPRequestStates.Queued;
            HttpRequestMessage message = BuildMessage();
            PlayerLoop.Await(Task.Run(() => Run(attempt, message, abort)));
            return this;
        }

        /// <summary>Stops a request on its way; its callback then comes with no response. An idle request is left as it is.</summary>
        public void Abort()
        {
            int attempt;
            lock (gate)
            {
                if (abortSource == null || (state != HTTPRequestStates.Queued && state != HTTPRequestStates.Processing))
                {
                    return;
                }
                abortSource.Cancel();
                abortSource = null;
                attempt = ++sendCount;
                state = HTTPRequestStates.Aborted;
            }
            PlayerLoop.RunOnMainThread(() => Finish(attempt, HTTPRequestStates.Aborted, null, null));
        }

        HttpRequestMessage BuildMessage()
        {
            HttpRequestMessage message = new HttpRequestMessage(MethodType == HTTPMethods.Post ? HttpMethod.Post : HttpMethod.Get, Uri);
            byte[] body = GetEntityBody();
            if (MethodType != HTTPMethods.Get || body.Length > 0)
            {
                message.Content = new ByteArrayContent(body);
                if (RawData == null && !headers.Any(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)))
                {
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                }
            }
            foreach (KeyValuePair<string, string> h in headers)
            {
                if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content != null && !string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            return message;
        }

        async Task Run(int attempt, HttpRequestMessage message, CancellationTokenSource abort)
        {
            lock (gate)
            {
                if (abort.IsCancellationRequested)
                {
                    return;
                }
                state = HTTPRequestStates.Processing;
            }
            using (CancellationTokenSource timeout = new CancellationTokenSource(HTTPManager.RequestTimeout))
            using (CancellationTokenSource both = CancellationTokenSource.CreateLinkedTokenSource(abort.Token, timeout.Token))
            {
                HTTPRequestStates outcome;
                HTTPResponse response = null;
                Uri finalUri = null;
                try
                {
                    using (HttpResponseMessage answer = await HTTPManager.Client.SendAsync(message, both.Token).ConfigureAwait(false))
                    {
                        byte[] data = await answer.Content.ReadAsByteArrayAsync(both.Token).ConfigureAwait(false);
                        response = new HTTPResponse((int)answer.StatusCode, data, answer.Headers.Concat(answer.Content.Headers));
                        finalUri = answer.RequestMessage?.RequestUri;
                        outcome = HTTPRequestStates.Finished;
                    }
                }
                catch (Exception e)
                {
                    if (abort.IsCancellationRequested)
                    {
                        return;
                    }
                    outcome = timeout.IsCancellationRequested ? HTTPRequestStates.TimedOut
                        : IsConnectTimeout(e) ? HTTPRequestStates.ConnectionTimedOut
                        : HTTPRequestStates.Error;
                }
                finally
                {
                    message.Dispose();
                }
                PlayerLoop.RunOnMainThread(() => Finish(attempt, outcome, response, finalUri));
            }
        }

        static bool IsConnectTimeout(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                if (x is TimeoutException || x is OperationCanceledException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>On the engine's thread: the outcome of the latest attempt becomes the request's state, then the callback runs.</summary>
        void Finish(int attempt, HTTPRequestStates outcome, HTTPResponse response, Uri finalUri)
        {
            if (attempt != sendCount)
            {
                return;
            }
            abortSource = null;
            state = outcome;
            Response = response;
            redirectedUri = finalUri != null && finalUri != Uri ? finalUri : null;
            if (Callback != null)
            {
                Callback(this, response);
            }
        }
    }
}
