/*
 * Imitates a SignalR social hub in memory, so a SocialConnection can be driven without a network.
 * Connect hands the client a PipeSocket, and every text the client sends is split on the 0x1E
 * separator and passed record by record to OnRecord. OnRecord answers the handshake, records each
 * invocation in Calls, asks Handler for a reply and writes a type-3 completion back to the sending
 * socket. The Push methods build type-1 records and deliver them to every socket that has finished
 * the handshake, and Push also keeps the latest snapshot for later joiners. _gate guards the
 * socket list, Calls and the stored snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Arena.Social
{
    // ASP.NET Core SignalR konuşmasını taklit eder: yönlendirme, JSON argümanlar,
    // yanıtlar ve çağırmayla gelmeyen itmeler (push).
    public sealed class SocialLoopback
    {
        /// <summary>
        /// Ends every JSON record in both directions: each delivered record has it appended, and
        /// SendAsync splits the client's text on it.
        /// </summary>
        const char RecordSeparator = (char)0x1E;

        /// <summary>
        /// Guards _sockets, _snapshot and Calls; Push and the handshake both deliver while holding
        /// it, which keeps the reply-then-snapshot order described in OnRecord.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// Holds only sockets that have completed the handshake; these are the ones the Push
        /// methods reach. Drop, Close and a closing receive take them out.
        /// </summary>
        readonly List<PipeSocket> _sockets = new List<PipeSocket>();
        /// <summary>
        /// Last snapshot record without its separator, null until Push is first called; replayed to
        /// each socket right after its handshake reply.
        /// </summary>
        string _snapshot;

        /// <summary>
        /// Each invocation's target and parsed arguments, in arrival order; OnRecord adds to it and
        /// CallCount and LastArgument read it under _gate.
        /// </summary>
        public List<KeyValuePair<string, List<object>>> Calls { get; } = new List<KeyValuePair<string, List<object>>>();
        // Çağrılar için yanıt ver ya da null döndür (null => başarılı).
        public Func<string, List<object>, SocialReply> Handler { get; set; }
        /// <summary>
        /// Checked on every connection attempt, so setting it makes later reconnects fail while
        /// sockets that are already open keep working.
        /// </summary>
        public bool Refuse { get; set; }
        /// <summary>
        /// Counts handshaken sockets only, so a socket that connected but has not sent its protocol
        /// frame is not included.
        /// </summary>
        public int Connections { get { lock (_gate) return _sockets.Count; } }

        public SocialConnection.Connector Connector
        {
            // Exposes the private Connect as the delegate SocialConnection uses to open its
            // sockets.
            get { return Connect; }
        }

        public SocialClient CreateClient(Func<double> clock)
        {
            // The token callback always yields "loopback", and the address reaches Connect, which
            // does not read it; clock is handed on to SocialClient unchanged.
            var connection = new SocialConnection("ws://loopback/hubs/social?client=test",
                                                  _ => Task.FromResult("loopback"), Connector);
            return new SocialClient(connection, clock);
        }

        public int CallCount(string method)
        {
            // Matches the target name exactly and counts repeats, so three calls to the same
            // method give 3.
            lock (_gate) return Calls.Count(call => call.Key == method);
        }

        public string LastArgument(string method)
        {
            lock (_gate)
            {
                // With no matching call, LastOrDefault yields a default pair whose Value is null,
                // which the next line checks for.
                var call = Calls.LastOrDefault(candidate => candidate.Key == method);
                // Returns the first argument only when it is a string; a missing call, an empty
                // argument list or a non-string first argument all give an empty string.
                return call.Value != null && call.Value.Count > 0 ? call.Value[0] as string ?? string.Empty : string.Empty;
            }
        }

        // Güncelleme itmesi: istemci bunu çağrı olmadan uygular; yeni kurulan her
        // bağlantı el sıkışmada ek olarak onu alır.
        public void Push(SocialSnapshot snapshot)
        {
            // Type 1 with no invocationId is a SignalR invocation the client does not answer; the
            // snapshot is its single argument.
            string message = "{\"type\":1,\"target\":\"snapshot\",\"arguments\":[" + ToJson(snapshot) + "]}";
            lock (_gate)
            {
                // Stored before delivering so a socket completing its handshake afterwards still
                // receives this snapshot.
                _snapshot = message;
                foreach (PipeSocket socket in _sockets) socket.Deliver(message + RecordSeparator);
            }
        }

        public void PushPresence(string id, SocialStatus status)
        {
            // Presence pushes are not remembered, so a socket that joins later does not get
            // earlier presence changes.
            var message = new StringBuilder("{\"type\":1,\"target\":\"presence\",\"arguments\":[{\"id\":");
            SocialJson.WriteString(message, id);
            message.Append(",\"status\":");
            SocialJson.WriteString(message, StatusName(status));
            message.Append("}]}");
            lock (_gate)
                foreach (PipeSocket socket in _sockets) socket.Deliver(message.ToString() + RecordSeparator);
        }

        /// <summary>
        /// Shared by the chat and settings pushes; like presence, the record is not kept for later
        /// joiners.
        /// </summary>
        void PushRecord(string record)
        {
            lock (_gate)
                foreach (PipeSocket socket in _sockets) socket.Deliver(record + RecordSeparator);
        }

        // Bağlantıyı zorla düşür; istemci yeniden bağlanır.
        public void Drop()
        {
            lock (_gate)
            {
                // A null delivery queues a close after any messages already waiting, so the client
                // still reads those first and then sees a Close result and reconnects.
                foreach (PipeSocket socket in _sockets.ToArray()) socket.Deliver(null);
                // Cleared at once so later pushes skip these sockets, even before their receive
                // loops have read the close.
                _sockets.Clear();
            }
        }

        Task<WebSocket> Connect(Uri address, string accessToken, CancellationToken cancel)
        {
            // Address, token and cancellation token are not used; only Refuse decides whether the
            // attempt fails.
            if (Refuse) throw new WebSocketException("sahte hub: bağlantı reddedildi");
            // The new socket is not added to _sockets here; it joins the push list only when its
            // handshake frame arrives in OnRecord.
            return Task.FromResult<WebSocket>(new PipeSocket(this));
        }

        void Remove(PipeSocket socket)
        {
            // Removing a socket that is not in the list, as after Drop, changes nothing.
            lock (_gate) _sockets.Remove(socket);
        }

        /// <summary>
        /// Runs synchronously on the caller of SendAsync for each complete record, so replies are
        /// queued before SendAsync returns.
        /// </summary>
        void OnRecord(PipeSocket socket, string record)
        {
            // Only the handshake frame carries "protocol". "{}" is the handshake success reply,
            // and the latest snapshot, if any, follows it immediately. The socket joins the pushes
            // only then, under the lock Push holds, so no push comes before the reply or the
            // snapshot it would replace.
            var frame = SocialJson.AsObject(SocialJson.Parse(record));
            if (frame != null && frame.ContainsKey("protocol"))
            {
                lock (_gate)
                {
                    socket.Deliver("{}" + RecordSeparator);
                    if (_snapshot != null) socket.Deliver(_snapshot + RecordSeparator);
                    _sockets.Add(socket);
                }
                return;
            }
            // Only invocations (type 1) are handled; any other message type, such as a ping, is
            // ignored and gets no answer.
            if (SocialJson.Int(frame, "type", 0) != 1) return;
            string target = SocialJson.String(frame, "target", "");
            List<object> arguments = SocialJson.AsList(SocialJson.Get(frame, "arguments"));
            // Recorded before Handler runs, so the Handler already sees this call counted in
            // Calls.
            lock (_gate) Calls.Add(new KeyValuePair<string, List<object>>(target, arguments));

            // Handler is called outside _gate; having no Handler and a Handler returning null both
            // count as success.
            SocialReply reply = Handler is null ? new SocialReply { Ok = true } : Handler(target, arguments);
            if (reply == null) reply = new SocialReply { Ok = true };
            // Builds a type-3 completion with the caller's invocationId. For example, id "7" with
            // Ok false, Code "full" and Message "x" gives
            // {"type":3,"invocationId":"7","result":{"ok":false,"code":"full","message":"x"}}, and
            // a "data" field is added only when Data is not null.
            var message = new StringBuilder("{\"type\":3,\"invocationId\":");
            SocialJson.WriteString(message, SocialJson.String(frame, "invocationId", ""));
            message.Append(",\"result\":{\"ok\":").Append(reply.Ok ? "true" : "false").Append(",\"code\":");
            SocialJson.WriteString(message, reply.Code);
            message.Append(",\"message\":");
            SocialJson.WriteString(message, reply.Message);
            if (reply.Data != null) message.Append(",\"data\":").Append(SocialJson.Write(reply.Data));
            message.Append("}}");
            // The reply goes only to the socket that sent the call, whether or not it has joined
            // the push list.
            socket.Deliver(message.ToString() + RecordSeparator);
        }

        /// <summary>
        /// Mirrors SocialNames.Status for the named states; Offline and any other value are written
        /// as "offline".
        /// </summary>
        public static string StatusName(SocialStatus status)
        {
            switch (status)
            {
                case SocialStatus.Online: return "online";
                case SocialStatus.InGame: return SocialNames.Game;
                case SocialStatus.InQueue: return "queue";
                case SocialStatus.InLobby: return SocialNames.Lobby;
                case SocialStatus.InMatch: return SocialNames.Match;
                default: return "offline";
            }
        }

        // Sunucunun döndürdüğü alanlar.
        public static string ToJson(SocialSnapshot snapshot)
        {
            // Writes the snapshot by hand in a fixed field order; nested lists go through
            // WriteList and each item writer appends to the same builder.
            var text = new StringBuilder(512);
            text.Append("{\"self\":");
            WritePerson(text, snapshot.Self, null);
            text.Append(",\"status\":");
            SocialJson.WriteString(text, StatusName(snapshot.Status));
            text.Append(",\"friends\":");
            // Only friends and party members carry a status; self, blocked and pending people are
            // written without one.
            WriteList(text, snapshot.Friends, friend =>
            {
                WritePerson(text, friend, friend.Status);
            });
            text.Append(",\"incoming\":");
            WriteList(text, snapshot.Incoming, request => WriteRequest(text, request));
            text.Append(",\"outgoing\":");
            WriteList(text, snapshot.Outgoing, request => WriteRequest(text, request));
            text.Append(",\"blocked\":");
            WriteList(text, snapshot.Blocked, person => WritePerson(text, person, null));
            text.Append(",\"party\":");
            // A missing party is written as JSON null rather than being left out.
            if (snapshot.Party == null) text.Append("null"); else
            {
                text.Append("{\"leaderId\":");
                SocialJson.WriteString(text, snapshot.Party.LeaderId);
                text.Append(",\"members\":");
                WriteList(text, snapshot.Party.Members, member =>
                {
                    WritePerson(text, member, member.Status);
                    // WritePerson closes its object with '}', and removing it lets the member
                    // fields join that object, e.g. {"id":"a","nickname":"b","status":"online"}
                    // becomes
                    // {"id":"a","nickname":"b","status":"online","badge":3,"badge2v2":0,"accepted":true}.
                    text.Length--; // sondaki } kalkar, üye alanları eklenir
                    text.Append(",\"badge\":").Append(Number(member.Badge))
                        .Append(",\"badge2v2\":").Append(Number(member.Badge2v2))
                        .Append(",\"accepted\":").Append(Flag(member.Accepted)).Append('}');
                });
                text.Append(",\"pending\":");
                WriteList(text, snapshot.Party.Pending, person => WritePerson(text, person, null));
                text.Append(",\"lobby\":");
                if (snapshot.Party.Lobby == null) text.Append("null"); else
                {
                    text.Append("{\"code\":");
                    SocialJson.WriteString(text, snapshot.Party.Lobby.Code);
                    text.Append(",\"teamSize\":").Append(snapshot.Party.Lobby.TeamSize.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                // Capacity is written after the lobby, and its '}' closes the party object.
                text.Append(",\"capacity\":").Append(snapshot.Party.Capacity.ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            text.Append(",\"invites\":");
            WriteList(text, snapshot.Invites, invite =>
            {
                text.Append("{\"inviteId\":");
                SocialJson.WriteString(text, invite.InviteId);
                text.Append(",\"from\":");
                WritePerson(text, invite.From, null);
                // ExpiresIn is written as stored; the invite's ReceivedAt is not serialized.
                text.Append(",\"expiresIn\":").Append(invite.ExpiresIn.ToString(CultureInfo.InvariantCulture));
                text.Append(",\"partySize\":").Append(invite.PartySize.ToString(CultureInfo.InvariantCulture)).Append('}');
            });
            text.Append(",\"maxFriends\":").Append(snapshot.MaxFriends.ToString(CultureInfo.InvariantCulture));
            text.Append(",\"gameConnected\":").Append(snapshot.GameConnected ? "true" : "false");
            SocialQueue queue = snapshot.Queue;
            text.Append(",\"queue\":{\"state\":");
            SocialJson.WriteString(text, queue.State);
            text.Append(",\"waited\":").Append(Number(queue.Waited))
                .Append(",\"acceptLeft\":").Append(Number(queue.AcceptLeft));
            text.Append(",\"accepted\":").Append(Number(queue.AcceptedCount))
                .Append(",\"total\":").Append(Number(queue.Total));
            text.Append(",\"penalty\":").Append(Number(queue.Penalty)).Append(",\"matchId\":");
            SocialJson.WriteString(text, queue.MatchId);
            text.Append(",\"maxWait\":").Append(Number(queue.MaxWait))
                .Append(",\"partyLimit\":").Append(Number(queue.PartyLimit)).Append(",\"problem\":");
            SocialJson.WriteString(text, queue.Problem);
            text.Append(",\"mode\":");
            SocialJson.WriteString(text, queue.Mode);
            // Pre-pick: what this client chose and the party's table.
            text.Append(",\"prepick\":");
            SocialJson.WriteString(text, queue.Prepick);
            // The pre-pick rows are built as dictionaries and written by SocialJson.Write, unlike
            // the hand-built parts around them.
            var prepicks = new List<object>();
            foreach (SocialPrepick row in queue.PartyPrepicks)
                prepicks.Add(new Dictionary<string, object> { ["id"] = row.Id, ["hero"] = row.Hero });
            text.Append(",\"partyPrepicks\":").Append(SocialJson.Write(prepicks));
            // Closes the queue object opened with "queue":{.
            text.Append('}');
            text.Append(",\"rank\":");
            WriteRank(text, snapshot.Rank);
            text.Append(",\"rank2v2\":");
            SocialRank duo = snapshot.Rank2v2;
            // rank2v2 is always written with Mode set to SocialModes.Duo, whatever Mode the value
            // carried before.
            duo.Mode = SocialModes.Duo;
            WriteRank(text, duo);
            // Chat state: per-friend unread, the filter, the mute list and the ban end.
            SocialChatState chat = snapshot.Chat;
            var unread = new List<object>();
            // Each unread entry becomes an object {"friend":key,"count":value}.
            foreach (System.Collections.Generic.KeyValuePair<string, int> entry in chat.Unread)
                unread.Add(new Dictionary<string, object> { ["friend"] = entry.Key, ["count"] = entry.Value });
            text.Append(",\"chat\":").Append(SocialJson.Write(new Dictionary<string, object>
            {
                ["unread"] = unread,
                ["filter"] = chat.Filter,
                ["muted"] = chat.Muted.Cast<object>().ToList(),
                ["bannedUntil"] = chat.BannedUntil,
            }));
            // Closes the top-level object opened with {"self":.
            text.Append('}');
            return text.ToString();
        }

        /// <summary>
        /// Invariant culture keeps numbers in plain ASCII digits with a '-' sign whatever the
        /// thread's culture is.
        /// </summary>
        static string Number(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        static string Flag(bool value) { return value ? "true" : "false"; }

        // Ladder state, the last recorded change, the mode and the recent matches.
        static void WriteRank(StringBuilder text, SocialRank rank)
        {
            // Writes the rank fields in a fixed order, then "last" as an object or JSON null, then
            // the mode and the recent matches.
            text.Append("{\"season\":");
            SocialJson.WriteString(text, rank.Season);
            text.Append(",\"placed\":").Append(Flag(rank.Placed))
                .Append(",\"placementGames\":").Append(Number(rank.PlacementGames))
                .Append(",\"placementTotal\":").Append(Number(rank.PlacementTotal))
                .Append(",\"ladder\":").Append(Number(rank.Ladder))
                .Append(",\"league\":").Append(Number(rank.League))
                .Append(",\"division\":").Append(Number(rank.Division))
                .Append(",\"points\":").Append(Number(rank.Points)).Append(",\"name\":");
            SocialJson.WriteString(text, rank.Name);
            text.Append(",\"badge\":").Append(Number(rank.Badge))
                .Append(",\"shield\":").Append(Flag(rank.Shield))
                .Append(",\"games\":").Append(Number(rank.Games));
            text.Append(",\"last\":");
            if (rank.Last == null) text.Append("null"); else
            {
                SocialRankChange change = rank.Last;
                text.Append("{\"at\":");
                SocialJson.WriteString(text, change.At);
                text.Append(",\"placement\":").Append(Number(change.Placement))
                    .Append(",\"teamPlacement\":").Append(Number(change.TeamPlacement))
                    .Append(",\"penalized\":").Append(Flag(change.Penalized))
                    .Append(",\"delta\":").Append(Number(change.Delta))
                    .Append(",\"pointsBefore\":").Append(Number(change.PointsBefore))
                    .Append(",\"pointsAfter\":").Append(Number(change.PointsAfter))
                    .Append(",\"placedBefore\":").Append(Flag(change.PlacedBefore))
                    .Append(",\"placementFinished\":").Append(Flag(change.PlacementFinished))
                    .Append(",\"promoted\":").Append(Flag(change.Promoted))
                    .Append(",\"demoted\":").Append(Flag(change.Demoted))
                    .Append(",\"shieldUsed\":").Append(Flag(change.ShieldUsed))
                    .Append(",\"humans\":").Append(Number(change.Humans)).Append('}');
            }
            text.Append(",\"mode\":");
            SocialJson.WriteString(text, rank.Mode);
            var recent = new List<object>();
            foreach (SocialRecentMatch item in rank.Recent)
                recent.Add(new Dictionary<string, object>
                {
                    ["at"] = item.At,
                    ["teamPlacement"] = item.TeamPlacement,
                    ["teams"] = item.Teams,
                    ["penalized"] = item.Penalized,
                    ["hero"] = item.Hero,
                    ["delta"] = item.Delta,
                    ["placementGame"] = item.PlacementGame,
                    ["mode"] = item.Mode,
                });
            // Recent matches are written through SocialJson.Write, so their values are serialized
            // according to their own types.
            text.Append(",\"recent\":").Append(SocialJson.Write(recent));
            text.Append('}');
        }

        // Sohbet itmesi — çağrı olmadan.
        public void PushChat(SocialChatMessage message)
        {
            // Sent only to current sockets and not stored for sockets that connect later.
            PushRecord("{\"type\":1,\"target\":\"chat\",\"arguments\":["
                + ToJson(message) + "]}");
        }

        // Ayar değişikliği itmesi.
        public void PushSettingsChanged(int revision)
        {
            // Always sends an empty updatedAt; only the revision varies, written in invariant
            // form.
            PushRecord("{\"type\":1,\"target\":\"settings\",\"arguments\":[{\"revision\":"
                + revision.ToString(CultureInfo.InvariantCulture) + ",\"updatedAt\":\"\"}]}");
        }

        public static string ToJson(SocialChatMessage message)
        {
            // Serializes the dictionary built by ToData, so both forms of a message always carry
            // the same fields.
            return SocialJson.Write(ToData(message));
        }

        public static Dictionary<string, object> ToData(SocialChatMessage message)
        {
            // The sender is reduced to its id and nickname; the other fields are copied as they
            // are.
            return new Dictionary<string, object>
            {
                ["id"] = message.Id,
                ["channel"] = message.Channel,
                ["from"] = new Dictionary<string, object>
                {
                    ["id"] = message.From.Id,
                    ["nickname"] = message.From.Nickname,
                },
                ["to"] = message.To,
                ["text"] = message.Text,
                ["at"] = message.At,
                ["system"] = message.System,
                ["filtered"] = message.Filtered,
            };
        }

        /// <summary>
        /// Separates items with commas and writes no trailing comma; an empty sequence gives [].
        /// </summary>
        static void WriteList<T>(StringBuilder text, IEnumerable<T> items, Action<T> write)
        {
            text.Append('[');
            bool first = true;
            foreach (T item in items)
            {
                if (!first) text.Append(',');
                first = false;
                write(item);
            }
            text.Append(']');
        }

        /// <summary>
        /// A null status leaves the "status" field out entirely instead of writing null.
        /// </summary>
        static void WritePerson(StringBuilder text, SocialPerson person, SocialStatus? status)
        {
            text.Append("{\"id\":");
            SocialJson.WriteString(text, person.Id);
            text.Append(",\"nickname\":");
            SocialJson.WriteString(text, person.Nickname);
            if (status != null)
            {
                text.Append(",\"status\":");
                SocialJson.WriteString(text, StatusName(status.Value));
            }
            text.Append('}');
        }

        static void WriteRequest(StringBuilder text, SocialRequest request)
        {
            text.Append("{\"id\":");
            SocialJson.WriteString(text, request.Id);
            text.Append(",\"nickname\":");
            SocialJson.WriteString(text, request.Nickname);
            text.Append(",\"at\":");
            SocialJson.WriteString(text, request.At);
            text.Append('}');
        }

        // İstemcinin soketinin bellek içi taklidi.
        sealed class PipeSocket : WebSocket
        {
            /// <summary>
            /// _inbox holds UTF-8 messages from the hub to the client, where a null entry marks a
            /// close; _available is released once per Deliver so receives wait for entries;
            /// _partial keeps text sent after the last separator; _current and _offset track a
            /// message being read over several receives.
            /// </summary>
            readonly SocialLoopback _owner;
            readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> _inbox
                = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
            readonly SemaphoreSlim _available = new SemaphoreSlim(0);
            readonly StringBuilder _partial = new StringBuilder();
            byte[] _current;
            int _offset;
            /// <summary>
            /// Volatile because Close, ReceiveAsync and SendAsync can run on different threads.
            /// </summary>
            volatile WebSocketState _state = WebSocketState.Open;

            public PipeSocket(SocialLoopback owner) { _owner = owner; }
            /// <summary>
            /// Reports no status while open and NormalClosure after any close.
            /// </summary>
            public override WebSocketCloseStatus? CloseStatus { get { return _state == WebSocketState.Open ? (WebSocketCloseStatus?)null : WebSocketCloseStatus.NormalClosure; } }
            public override string CloseStatusDescription { get { return string.Empty; } }
            public override WebSocketState State { get { return _state; } }
            public override string SubProtocol { get { return string.Empty; } }

            public void Deliver(string text)
            {
                // Each Deliver becomes one whole WebSocket message, and null becomes the close
                // marker.
                _inbox.Enqueue(text == null ? null : Encoding.UTF8.GetBytes(text));
                _available.Release();
            }

            public override void Abort() { Close(); }
            public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) { Close(); return Task.CompletedTask; }
            public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) { Close(); return Task.CompletedTask; }
            public override void Dispose() { Close(); }

            public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            {
                // A new message is taken from the queue only after the previous one has been read
                // completely.
                if (_current == null)
                {
                    await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
                    // A null entry, or an empty queue after the wait, is treated as the close.
                    if (!_inbox.TryDequeue(out _current) || _current == null)
                    {
                        _current = null;
                        // Marks the socket closed and takes it off the push list before returning
                        // a Close result with no bytes.
                        _state = WebSocketState.Closed;
                        _owner.Remove(this);
                        return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, WebSocketCloseStatus.NormalClosure, string.Empty);
                    }
                    _offset = 0;
                }
                // Copies as much of the message as the buffer holds; a 10-byte message read with a
                // 4-byte buffer comes back as 4, 4 and 2 bytes, with EndOfMessage set only on the
                // last read.
                int count = Math.Min(buffer.Count, _current.Length - _offset);
                Buffer.BlockCopy(_current, _offset, buffer.Array, buffer.Offset, count);
                _offset += count;
                bool endOfMessage = _offset >= _current.Length;
                if (endOfMessage) _current = null;
                return new WebSocketReceiveResult(count, WebSocketMessageType.Text, endOfMessage);
            }

            public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            {
                // Sending after any close throws, which the client sees as a failed connection.
                if (_state != WebSocketState.Open) throw new WebSocketException("sahte hub: bağlantı kapalı");
                _partial.Append(Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
                string text = _partial.ToString();
                int start = 0;
                int end;
                while ((end = text.IndexOf(RecordSeparator, start)) >= 0)
                {
                    _owner.OnRecord(this, text.Substring(start, end - start));
                    start = end + 1;
                }
                _partial.Clear();
                _partial.Append(text, start, text.Length - start);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Acts only on the first call: it marks the socket closed, takes it off the push list
            /// and queues the close marker so that a waiting ReceiveAsync wakes up.
            /// </summary>
            void Close()
            {
                if (_state == WebSocketState.Open)
                {
                    _state = WebSocketState.Closed;
                    _owner.Remove(this);
                    Deliver(null);
                }
            }
        }
    }
}
