// Stand-in for the BestHTTP plug-in: real HTTP over System.Net.Http.HttpClient. The callback runs
// on the engine's main loop; a request that gets no reply gives a null response, which the
// scripts treat as offline.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
    public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch }

    /// <summary>
    /// The BestHTTP plug-in's enum also has Queued, Aborted and TimedOut. This stub never sets
    /// ConnectionTimedOut.
    /// </summary>
    public enum HTTPRequestStates { Initial, Processing, Finished, Error, ConnectionTimedOut }

    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

    public class HTTPResponse
    {
        public int StatusCode;
        public byte[] Data;
        public string DataAsText { get { return System.Text.Encoding.UTF8.GetString(Data); } }
    }

    public class HTTPRequest : IEnumerator
    {
        private readonly Uri uri;
        private readonly HTTPMethods method;
        private readonly OnRequestFinishedDelegate callback;
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        public byte[] RawData;
        public TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
        public HTTPResponse Response;
        public HTTPRequestStates State = HTTPRequestStates.Initial;

        public HTTPRequest(Uri uri) : this(uri, HTTPMethods.Get, null) { }

        public HTTPRequest(Uri uri, HTTPMethods method, OnRequestFinishedDelegate callback)
        {
            this.uri = uri;
            this.method = method;
            this.callback = callback;
        }

        public void AddHeader(string name, string value) { headers.Add(new KeyValuePair<string, string>(name, value)); }

        public HTTPRequest Send()
        {
            State = HTTPRequestStates.Processing;
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
            if (RawData != null) message.Content = new ByteArrayContent(RawData);
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content != null) message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            Task task = Web.Client(ConnectTimeout).SendAsync(message).ContinueWith(t =>
            {
                HTTPResponse response = null;
                if (!t.IsFaulted && !t.IsCanceled)
                    response = new HTTPResponse { StatusCode = (int)t.Result.StatusCode, Data = t.Result.Content.ReadAsByteArrayAsync().Result };
                Engine.RunOnMainThread(() =>
                {
                    Response = response;
                    // Every failure here, timeouts included, ends as Error with a null response.
                    // The BestHTTP plug-in reports timeouts as ConnectionTimedOut or TimedOut
                    // instead.
                    State = response == null ? HTTPRequestStates.Error : HTTPRequestStates.Finished;
                    if (callback != null) callback(this, response);
                });
            });
            Engine.TrackRequest(task);
            return this;
        }

        public object Current { get { return null; } }
        public bool MoveNext() { return State == HTTPRequestStates.Initial || State == HTTPRequestStates.Processing; }
        public void Reset() { }
    }
}
