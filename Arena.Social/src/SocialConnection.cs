using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Arena.Social
{
    public sealed class SocialReply
    {
        public bool Ok;
        public string Code;
        public string Message;
        public object Data;
    }

    public enum SocialLinkState
    {
        Disconnected,
        Connecting,
        Connected,
    }

    // ASP.NET Core SignalR hub'ının istemci tarafı (JSON protokolü, WebSocket).
    // Alım arka planda sürer; olaylar ve yanıtlar yalnızca Pump() içinde, çağıranın
    // iş parçacığında kalkar.
    public sealed class SocialConnection : IDisposable
    {
        public delegate Task<WebSocket> Connector(Uri address, string accessToken, CancellationToken cancel);

        /// <summary>
        /// ClientWebSocket to the hub: http(s) becomes ws(s), and the token goes both in the
        /// access_token query (what SignalR reads for WebSockets) and as a bearer header.
        /// </summary>
        public static readonly Connector DefaultConnector = ConnectWebSocketAsync;

        const char RecordSeparator = (char)0x1E;
        const string PingRecord = "{\"type\":6}\u001e";
        static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
        static readonly TimeSpan FirstRetry = TimeSpan.FromMilliseconds(500);
        static readonly TimeSpan LastRetry = TimeSpan.FromSeconds(15);

        readonly Uri _address;
        readonly Func<CancellationToken, Task<string>> _accessToken;
        readonly Connector _connector;
        readonly object _gate = new object();
        /// <summary>
        /// Work for Pump. Entries of a stopped session are skipped; reply callbacks (no session)
        /// always run, so every call gets exactly one reply.
        /// </summary>
        readonly ConcurrentQueue<KeyValuePair<Session, Action>> _events = new ConcurrentQueue<KeyValuePair<Session, Action>>();
        Session _session;
        Link _link;
        int _nextId;
        bool _disposed;
        volatile SocialLinkState _state = SocialLinkState.Disconnected;

        public SocialConnection(string url, Func<CancellationToken, Task<string>> accessToken, Connector connector)
        {
            _address = new Uri(url ?? throw new ArgumentNullException("url"));
            _accessToken = accessToken ?? throw new ArgumentNullException("accessToken");
            _connector = connector ?? throw new ArgumentNullException("connector");
        }

        public event Action<string, List<object>> Message;
        public event Action Connected;
        public event Action Disconnected;

        public SocialLinkState State { get { return _state; } }

        public void Start()
        {
            Session session;
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException("SocialConnection");
                if (_session != null) return;
                session = _session = new Session();
                _state = SocialLinkState.Connecting;
            }
            Task.Run(() => RunAsync(session));
        }

        public void Stop()
        {
            Session session;
            Link link;
            lock (_gate)
            {
                session = _session;
                link = _link;
                _session = null;
                _link = null;
                _state = SocialLinkState.Disconnected;
            }
            if (link != null) FailPending(link, "stopped", "Bağlantı kapatıldı.");
            if (session != null) session.Cancel.Cancel();
        }

        public void Dispose()
        {
            Stop();
            lock (_gate) _disposed = true;
        }

        /// <summary>
        /// Raises, on the calling thread, everything that arrived since the last call, in order.
        /// </summary>
        public void Pump()
        {
            KeyValuePair<Session, Action> item;
            while (_events.TryDequeue(out item))
            {
                if (item.Key != null && item.Key != _session) continue;
                item.Value();
            }
        }

        public void Invoke(string method, object[] arguments, Action<SocialReply> reply)
        {
            lock (_gate)
            {
                Link link = _link;
                if (link != null)
                {
                    string id = (++_nextId).ToString(CultureInfo.InvariantCulture);
                    StringBuilder text = new StringBuilder("{\"type\":1,\"invocationId\":\"");
                    text.Append(id).Append("\",\"target\":");
                    SocialJson.WriteString(text, method);
                    text.Append(",\"arguments\":").Append(SocialJson.Write(arguments ?? new object[0])).Append('}').Append(RecordSeparator);
                    link.Pending[id] = reply;
                    link.Outbox.Enqueue(text.ToString());
                    link.Ready.Release();
                    return;
                }
            }
            Reply(reply, new SocialReply { Ok = false, Code = "offline", Message = "Arkadaş sunucusuna bağlı değilsin." });
        }

        void Reply(Action<SocialReply> reply, SocialReply result)
        {
            if (reply != null) _events.Enqueue(new KeyValuePair<Session, Action>(null, () => reply(result)));
        }

        void Raise(Session session, Action action)
        {
            _events.Enqueue(new KeyValuePair<Session, Action>(session, action));
        }

        void FailPending(Link link, string code, string message)
        {
            List<Action<SocialReply>> replies;
            lock (_gate)
            {
                replies = new List<Action<SocialReply>>(link.Pending.Values);
                link.Pending.Clear();
            }
            foreach (Action<SocialReply> reply in replies) Reply(reply, new SocialReply { Ok = false, Code = code, Message = message });
        }

        async Task RunAsync(Session session)
        {
            CancellationToken cancel = session.Cancel.Token;
            int failures = 0;
            while (!cancel.IsCancellationRequested)
            {
                bool connected = false;
                try
                {
                    SetState(session, SocialLinkState.Connecting);
                    string token = await _accessToken(cancel).ConfigureAwait(false);
                    WebSocket socket = await _connector(_address, token, cancel).ConfigureAwait(false);
                    connected = await RunLinkAsync(session, socket).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Refused, unreachable, no token or a broken link: try again after a pause.
                }
                if (cancel.IsCancellationRequested) break;
                SetState(session, SocialLinkState.Disconnected);
                failures = connected ? 0 : failures + 1;
                double wait = Math.Min(FirstRetry.TotalMilliseconds * Math.Pow(2, Math.Max(failures - 1, 0)), LastRetry.TotalMilliseconds);
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(wait), cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        void SetState(Session session, SocialLinkState state)
        {
            lock (_gate) if (_session == session) _state = state;
        }

        /// <summary>
        /// Runs one link from handshake to its end. Returns whether the handshake completed.
        /// </summary>
        async Task<bool> RunLinkAsync(Session session, WebSocket socket)
        {
            Link link = new Link(socket, session.Cancel.Token);
            bool connected = false;
            try
            {
                await Send(link, "{\"protocol\":\"json\",\"version\":1}" + RecordSeparator).ConfigureAwait(false);
                MemoryStream record = new MemoryStream();
                byte[] buffer = new byte[8192];
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), link.Cancel.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    for (int i = 0; i < result.Count; i++)
                    {
                        if (buffer[i] != (byte)RecordSeparator)
                        {
                            record.WriteByte(buffer[i]);
                            continue;
                        }
                        string text = Encoding.UTF8.GetString(record.GetBuffer(), 0, (int)record.Length);
                        record.SetLength(0);
                        Dictionary<string, object> frame = SocialJson.AsObject(SocialJson.Parse(text));
                        if (!connected)
                        {
                            // The handshake answer: {} or {"error": "..."}.
                            if (frame == null || frame.ContainsKey("error")) return false;
                            connected = Open(session, link);
                            if (!connected) return false;
                            continue;
                        }
                        if (!OnFrame(session, link, frame)) return true;
                    }
                }
                return connected;
            }
            finally
            {
                link.Cancel.Cancel();
                bool current;
                lock (_gate)
                {
                    current = _session == session;
                    if (_link == link) _link = null;
                }
                FailPending(link, "disconnected", "Arkadaş sunucusuyla bağlantı koptu.");
                if (connected && current) Raise(session, () => { if (Disconnected != null) Disconnected(); });
                socket.Dispose();
                link.Cancel.Dispose();
            }
        }

        bool Open(Session session, Link link)
        {
            lock (_gate)
            {
                if (_session != session) return false;
                _link = link;
                _state = SocialLinkState.Connected;
                // Queued under the lock, so it comes before any reply or push of this link.
                Raise(session, () => { if (Connected != null) Connected(); });
            }
            Task.Run(() => SendLoopAsync(link));
            return true;
        }

        /// <summary>
        /// Returns false when the server closes the conversation.
        /// </summary>
        bool OnFrame(Session session, Link link, Dictionary<string, object> frame)
        {
            switch (SocialJson.Int(frame, "type"))
            {
                case 1:
                    string target = SocialJson.String(frame, "target");
                    List<object> arguments = SocialJson.AsList(SocialJson.Get(frame, "arguments"));
                    Raise(session, () => { if (Message != null) Message(target, arguments); });
                    return true;
                case 3:
                    string id = SocialJson.String(frame, "invocationId");
                    Action<SocialReply> reply;
                    lock (_gate)
                    {
                        if (!link.Pending.TryGetValue(id, out reply)) return true;
                        link.Pending.Remove(id);
                    }
                    string error = SocialJson.String(frame, "error", null);
                    Dictionary<string, object> result = SocialJson.AsObject(SocialJson.Get(frame, "result"));
                    Reply(reply, error != null
                        ? new SocialReply { Ok = false, Code = "hub_error", Message = error }
                        : new SocialReply
                        {
                            Ok = SocialJson.Bool(result, "ok"),
                            Code = SocialJson.String(result, "code"),
                            Message = SocialJson.String(result, "message"),
                            Data = SocialJson.Get(result, "data"),
                        });
                    return true;
                case 7:
                    return false;
                default:
                    // Pings (6) and stream frames need no answer.
                    return true;
            }
        }

        /// <summary>
        /// The only writer of an open link: queued calls in order, and a ping whenever nothing
        /// was sent for PingInterval.
        /// </summary>
        async Task SendLoopAsync(Link link)
        {
            try
            {
                while (true)
                {
                    bool ready = await link.Ready.WaitAsync(PingInterval, link.Cancel.Token).ConfigureAwait(false);
                    string text;
                    if (!ready) text = PingRecord;
                    else if (!link.Outbox.TryDequeue(out text)) continue;
                    await Send(link, text).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A failed send ends the link; the receive side notices the cancel.
                try { link.Cancel.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        static Task Send(Link link, string text)
        {
            return link.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, link.Cancel.Token);
        }

        static async Task<WebSocket> ConnectWebSocketAsync(Uri address, string accessToken, CancellationToken cancel)
        {
            UriBuilder builder = new UriBuilder(address);
            if (builder.Scheme == Uri.UriSchemeHttp) builder.Scheme = "ws";
            else if (builder.Scheme == Uri.UriSchemeHttps) builder.Scheme = "wss";
            ClientWebSocket socket = new ClientWebSocket();
            if (!string.IsNullOrEmpty(accessToken))
            {
                string query = builder.Query.TrimStart('?');
                builder.Query = (query.Length > 0 ? query + "&" : string.Empty) + "access_token=" + Uri.EscapeDataString(accessToken);
                socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }
            socket.Options.KeepAliveInterval = PingInterval;
            socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);
            try
            {
                await socket.ConnectAsync(builder.Uri, cancel).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            return socket;
        }

        sealed class Session
        {
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        sealed class Link
        {
            public readonly WebSocket Socket;
            public readonly CancellationTokenSource Cancel;
            public readonly Dictionary<string, Action<SocialReply>> Pending = new Dictionary<string, Action<SocialReply>>(StringComparer.Ordinal);
            public readonly ConcurrentQueue<string> Outbox = new ConcurrentQueue<string>();
            public readonly SemaphoreSlim Ready = new SemaphoreSlim(0);

            public Link(WebSocket socket, CancellationToken session)
            {
                Socket = socket;
                Cancel = CancellationTokenSource.CreateLinkedTokenSource(session);
            }
        }
    }
}
