/*
 * Client-side model and protocol layer for a social service covering friends, party, matchmaking
 * queue, chat and per-user key-binding settings. SocialClient wraps a SocialConnection: its public
 * methods turn user actions into named remote calls through Invoke, and the connection's Message
 * event delivers incoming messages, which OnMessage routes by target name. A snapshot message
 * replaces Snapshot wholesale, and Apply diffs the old and new snapshots to raise Changed and then
 * one Notice per detected event. Presence messages patch statuses in place instead. The chat and
 * settings types parse dictionaries produced by SocialJson into plain objects, and
 * SocialGameSettings.Validate checks a bindings document against fixed action and input lists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Arena.Social
{
    public static class SocialChannels
    {
        public const string Dm = "dm";
        public const string Party = "party";
        public const string Lobby = "lobby";
        public const string Team = "team";
        public const string Match = "match";

        /// <summary>
        /// Membership in this array is the whole definition of a known channel; adding a constant
        /// without listing it here makes IsKnown reject it.
        /// </summary>
        public static readonly string[] All = { Dm, Party, Lobby, Team, Match };

        public static bool IsKnown(string channel)
        {
            // Comparison is exact and case-sensitive, so "DM" or a null channel returns false.
            return Array.IndexOf(All, channel) >= 0;
        }
    }

    public static class SocialChatRules
    {
        public const int MaxLength = 200;
        public const int RateCount = 5;
        public const int RateSeconds = 5;
        public const int HistoryPage = 50;
        public const int ReasonMaxLength = 200;

        /// <summary>
        /// Strips every control character, including tabs and line breaks, then trims surrounding
        /// whitespace. For example "\thi \n" loses the tab and newline to give "hi ", and Trim
        /// gives "hi". Length is not capped here.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var builder = new System.Collections.Generic.List<char>(text.Length);
            foreach (var ch in text)
            {
                if (!char.IsControl(ch))
                {
                    builder.Add(ch);
                }
            }
            // Trim runs after the control characters are removed, so whitespace that was only
            // interior next to a removed character can end up at the edge and be trimmed.
            return new string(builder.ToArray()).Trim();
        }
    }

    public sealed class SocialChatMessage
    {
        public string Id = string.Empty;
        public string Channel = string.Empty;
        public SocialPerson From = new SocialPerson();
        public string To = string.Empty;
        public string Text = string.Empty;
        public string At = string.Empty;
        public bool System;
        public bool Filtered;

        /// <summary>
        /// For a direct message, returns the other participant as seen by selfId: if self sent it
        /// the recipient To, otherwise the sender. Any other channel gives an empty string.
        /// </summary>
        public string PeerOf(string selfId)
        {
            if (Channel != SocialChannels.Dm)
            {
                return string.Empty;
            }
            return From.Id == selfId ? To : From.Id;
        }

        public static SocialChatMessage Read(Dictionary<string, object> source)
        {
            return new SocialChatMessage
            {
                Id = SocialJson.String(source, "id"),
                Channel = SocialJson.String(source, "channel"),
                From = SocialPerson.Read<SocialPerson>(SocialJson.AsObject(SocialJson.Get(source, "from"))),
                To = SocialJson.String(source, "to"),
                Text = SocialJson.String(source, "text"),
                At = SocialJson.String(source, "at"),
                System = SocialJson.Bool(source, "system"),
                Filtered = SocialJson.Bool(source, "filtered"),
            };
        }
    }

    /// <summary>
    /// A slice of one channel's history.
    /// </summary>
    public sealed class SocialChatHistory
    {
        public List<SocialChatMessage> Messages = new List<SocialChatMessage>();

        public static SocialChatHistory Read(Dictionary<string, object> source)
        {
            var history = new SocialChatHistory();
            foreach (var entry in SocialJson.AsList(SocialJson.Get(source, "messages")))
            {
                history.Messages.Add(SocialChatMessage.Read(SocialJson.AsObject(entry)));
            }
            return history;
        }
    }

    /// <summary>
    /// What the panel keeps about chat between snapshots.
    /// </summary>
    public sealed class SocialChatState
    {
        /// <summary>
        /// Counts of unread direct messages keyed by friend id, compared ordinally so ids differing
        /// only in case stay separate.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> Unread
            = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        public bool Filter = true;
        public System.Collections.Generic.List<string> Muted = new System.Collections.Generic.List<string>();
        public string BannedUntil = string.Empty;

        public int UnreadTotal
        {
            // Enumerable.Sum over ints is checked arithmetic, so a total past int.MaxValue throws
            // OverflowException rather than wrapping.
            get { return System.Linq.Enumerable.Sum(Unread.Values); }
        }

        /// <summary>
        /// A friend with no entry counts as zero unread.
        /// </summary>
        public int UnreadFrom(string friendId)
        {
            int n;
            return Unread.TryGetValue(friendId, out n) ? n : 0;
        }

        /// <summary>
        /// Filter defaults to true when the field is absent, matching the field initializer.
        /// </summary>
        public static SocialChatState Read(Dictionary<string, object> source)
        {
            var state = new SocialChatState
            {
                Filter = SocialJson.Bool(source, "filter", true),
                BannedUntil = SocialJson.String(source, "bannedUntil"),
            };
            foreach (var entry in SocialJson.AsList(SocialJson.Get(source, "unread")))
            {
                var item = SocialJson.AsObject(entry);
                var id = SocialJson.String(item, "friend");
                if (id.Length > 0)
                {
                    // Entries without a friend id are skipped; a repeated id overwrites the
                    // earlier count, so the last one wins.
                    state.Unread[id] = SocialJson.Int(item, "count");
                }
            }
            foreach (var entry in SocialJson.AsList(SocialJson.Get(source, "muted")))
            {
                var id = entry as string;
                // Non-string and empty entries are dropped; duplicates are kept as they appear.
                if (id != null && id.Length > 0)
                {
                    state.Muted.Add(id);
                }
            }
            return state;
        }
    }
    public sealed class SocialGameSettings
    {
        public const int Version = 1;
        public const int MaxBytes = 8192;

        /// <summary>
        /// Actions shared by both control schemes; Actions prefixes each with "LoL/" and again with
        /// "Wasd/". Static initializers run in textual order, so this array must stay above Actions
        /// or Select would receive null during type initialization.
        /// </summary>
        static readonly string[] Shared = {
            "AbilityQ", "AbilityW", "AbilityE", "AbilityR", "Break", "CameraToggle",
            "CameraHold", "CameraZoom", "CameraDrag", "ShowKit"
        };

        /// <summary>
        /// Builds the whitelist of bindable action names in a fixed order: the two LoL-only moves,
        /// the shared actions under "LoL/", the four WASD directions, the shared actions under
        /// "Wasd/", then the UI actions. Validate rejects any bindings key outside this list.
        /// </summary>
        public static readonly string[] Actions = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(
                    System.Linq.Enumerable.Concat(
                        System.Linq.Enumerable.Concat(
                            new[] { "LoL/MoveTo", "LoL/Stop" },
                            System.Linq.Enumerable.Select(Shared, action => "LoL/" + action)),
                        new[] { "Wasd/Move.up", "Wasd/Move.down", "Wasd/Move.left", "Wasd/Move.right" }),
                    System.Linq.Enumerable.Select(Shared, action => "Wasd/" + action)),
                new[] { "Ui/Stats", "Ui/Scoreboard", "Ui/Chat", "Ui/Friends", "Ui/NetDebug" }));
        public const int MaxKeysPerAction = 2;
        /// <summary>
        /// Filled by BuildKeyboardKeys at type initialization; it reads no other static field, so
        /// its position is not order-sensitive.
        /// </summary>
        public static readonly string[] KeyboardKeys = BuildKeyboardKeys();
        public static readonly string[] MouseButtons = {
            "leftButton", "rightButton", "middleButton", "forwardButton", "backButton",
            "scroll/y"
        };
        public static readonly string[] Modifiers = { "shift", "ctrl", "alt" };

        /// <summary>
        /// Each digit is accepted in three spellings: the bare digit, "digitN" and "numpadN".
        /// Numbers are formatted with the invariant culture so the key names do not vary with the
        /// user's locale.
        /// </summary>
        static string[] BuildKeyboardKeys()
        {
            var keys = new List<string>();
            for (var key = 'a'; key <= 'z'; key++) keys.Add(key.ToString());
            for (var i = 0; i <= 9; i++)
            {
                keys.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                keys.Add("digit" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                keys.Add("numpad" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            for (var i = 1; i <= 12; i++) keys.Add("f" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            keys.AddRange(new[] {
                "space", "tab", "enter", "numpadEnter", "backquote", "minus", "equals",
                "leftBracket", "rightBracket", "semicolon", "quote", "comma", "period",
                "slash", "backslash", "capsLock", "leftShift", "rightShift", "leftCtrl",
                "rightCtrl", "leftAlt", "rightAlt", "insert", "delete", "home", "end",
                "pageUp", "pageDown", "upArrow", "downArrow", "leftArrow", "rightArrow",
                "numpadPlus", "numpadMinus", "numpadMultiply", "numpadDivide", "numpadPeriod" });
            return keys.ToArray();
        }

        /// <summary>
        /// Accepts at most one modifier prefix followed by a keyboard or mouse path, e.g.
        /// "shift+&lt;Keyboard&gt;/a" or "&lt;Mouse&gt;/scroll/y".
        /// </summary>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // Splitting at the first '+' means "ctrl+shift+<Keyboard>/a" checks "ctrl" and then
            // fails, since the remainder "shift+<Keyboard>/a" does not start with a device prefix.
            // No listed key name contains '+'.
            var rest = path; var plus = rest.IndexOf('+');
            if (plus >= 0)
            {
                if (Array.IndexOf(Modifiers, rest.Substring(0, plus)) < 0)
                {
                    return false;
                }
                rest = rest.Substring(plus + 1);
            }
            if (rest.StartsWith("<Keyboard>/", StringComparison.Ordinal))
            {
                return Array.IndexOf(KeyboardKeys, rest.Substring("<Keyboard>/".Length)) >= 0;
            }
            // Anything that is neither a known keyboard key nor a known mouse button fails,
            // including an unknown device prefix.
            return rest.StartsWith("<Mouse>/", StringComparison.Ordinal) &&
                Array.IndexOf(MouseButtons, rest.Substring("<Mouse>/".Length)) >= 0;
        }
        public int Revision;
        public string Json = string.Empty;
        public string UpdatedAt = string.Empty;

        /// <summary>
        /// Returns an empty string when the document is acceptable, otherwise a short message
        /// naming the first problem found. Checks run in order: non-empty, size, parseable JSON,
        /// object root, only "version" and "bindings" keys, version equal to 1, bindings an object,
        /// then per action a known name, a list of at most two entries, each a valid path with no
        /// repeats.
        /// </summary>
        public static string Validate(string json)
        {
            if (string.IsNullOrEmpty(json)) return "boş";
            // The limit is measured in UTF-8 bytes, not characters, so text with multibyte
            // characters reaches it with fewer than 8192 characters.
            if (Encoding.UTF8.GetByteCount(json) > MaxBytes) return "8 KB'tan büyük";
            object parsed;
            try { parsed = SocialJson.Parse(json); }
            catch (SocialJson.FormatException) { return "JSON değil"; }
            var root = SocialJson.AsObject(parsed);
            if (root == null) return "kök bir nesne değil";
            // Any key other than the two allowed ones is rejected, which keeps the stored document
            // to exactly this shape.
            foreach (var key in root.Keys)
                if (key != "version" && key != "bindings") return "bilinmeyen alan: " + key;
            var version = SocialJson.Get(root, "version");
            // Only a double equal to 1 passes, so a string "1" or any other type fails even if it
            // reads as the right number.
            if (!(version is double) || (double)version != Version) return "sürüm 1 değil";
            var bindings = SocialJson.AsObject(SocialJson.Get(root, "bindings"));
            if (bindings == null) return "bindings yok";
            foreach (var row in bindings)
            {
                if (Array.IndexOf(Actions, row.Key) < 0)
                    return "bilinmeyen eylem: " + row.Key;
                // An empty list passes and leaves the action unbound; a list longer than
                // MaxKeysPerAction or a non-list value fails.
                var list = row.Value as List<object>;
                if (list == null || list.Count > MaxKeysPerAction)
                    return "tuş listesi geçersiz: " + row.Key;
                // Duplicates are checked per action only, so the same key may be bound to two
                // different actions.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var value in list)
                {
                    var path = value as string;
                    if (path == null || !IsValidPath(path)) return "geçersiz tuş: " + row.Key;
                    if (!seen.Add(path)) return "tekrarlanan tuş: " + row.Key;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads a stored settings record. The bindings document is written back to a JSON string
        /// so that Json holds text; if "settings" is missing or not an object, Json stays empty.
        /// </summary>
        public static SocialGameSettings Read(Dictionary<string, object> source)
        {
            var settings = new SocialGameSettings();
            var body = SocialJson.Get(source, "settings") as Dictionary<string, object>;
            settings.Json = body == null ? string.Empty : SocialJson.Write(body);
            settings.Revision = SocialJson.Int(source, "revision");
            settings.UpdatedAt = SocialJson.String(source, "updatedAt");
            return settings;
        }
    }
    /// <summary>
    /// Owns a SocialConnection for the client's lifetime: Dispose disposes it, and the constructor
    /// subscribes to its events so that messages, connects and disconnects drive the events
    /// declared here.
    /// </summary>
    public sealed class SocialClient : IDisposable
    {
        readonly SocialConnection _connection;
        readonly Func<double> _clock;
        /// <summary>
        /// Invite ids already announced, so each party invite raises one notice across snapshots;
        /// cleared only by Stop.
        /// </summary>
        readonly HashSet<string> _seenInvites = new HashSet<string>(StringComparer.Ordinal);
        string _activity = string.Empty;
        /// <summary>
        /// Lobby code last seen for this player as a non-leader, used to announce each lobby once.
        /// </summary>
        string _announcedLobby = string.Empty;
        /// <summary>
        /// Match id already announced as matched; empty whenever the queue is not in the matched
        /// state.
        /// </summary>
        string _matchedId = string.Empty;

        public SocialClient(SocialConnection connection, Func<double> clock)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _connection.Message += OnMessage;
            _connection.Connected += OnConnected;
            _connection.Disconnected += OnDisconnected;
        }

        public event Action Changed;
        public event Action<SocialNotice> Notice;
        public event Action<SocialChatMessage> Chat;
        public event Action<int> SettingsChanged;

        public SocialConnection Connection { get { return _connection; } }
        public SocialSnapshot Snapshot { get; private set; }
        /// <summary>
        /// True only after a snapshot has arrived on a live connection; being connected alone is
        /// not enough.
        /// </summary>
        public bool Online { get { return _connection.State == SocialLinkState.Connected && Snapshot != null; } }

        public void Start() { _connection.Start(); }
        /// <summary>
        /// Besides stopping the connection, drops the snapshot and the per-session memory of
        /// invites and lobby, so after a restart current invites and a current lobby are announced
        /// again. The cached activity is kept so OnConnected can resend it.
        /// </summary>
        public void Stop()
        {
            _connection.Stop();
            Snapshot = null;
            _seenInvites.Clear();
            _announcedLobby = string.Empty;
            if (Changed != null)
            {
                Changed();
            }
        }
        public void Dispose() { _connection.Dispose(); }
        public void Pump() { _connection.Pump(); }

        public double Now { get { return _clock(); } }

        /// <summary>
        /// Nicknames are trimmed before sending; a null nickname becomes an empty string rather
        /// than being passed on as null.
        /// </summary>
        public void AddFriend(string nickname, Action<SocialReply> reply = null) { Call("AddFriend", reply, (nickname ?? string.Empty).Trim()); }
        public void AcceptFriend(string id, Action<SocialReply> reply = null) { Call("AcceptFriend", reply, id); }
        public void DeclineFriend(string id, Action<SocialReply> reply = null) { Call("DeclineFriend", reply, id); }
        public void CancelRequest(string id, Action<SocialReply> reply = null) { Call("CancelRequest", reply, id); }
        public void RemoveFriend(string id, Action<SocialReply> reply = null) { Call("RemoveFriend", reply, id); }
        public void Block(string id, Action<SocialReply> reply = null) { Call("Block", reply, id); }
        public void BlockNickname(string nickname, Action<SocialReply> reply = null) { Call("BlockNickname", reply, (nickname ?? string.Empty).Trim()); }
        public void Unblock(string id, Action<SocialReply> reply = null) { Call("Unblock", reply, id); }
        public void PartyInvite(string id, Action<SocialReply> reply = null) { Call("PartyInvite", reply, id); }
        public void PartyAccept(string inviteId, Action<SocialReply> reply = null) { Call("PartyAccept", reply, inviteId); }
        public void QueueJoin(Action<SocialReply> reply = null) { Call("QueueJoin", reply); }
        public void QueueLeave(Action<SocialReply> reply = null) { Call("QueueLeave", reply); }
        /// <summary>
        /// A null mode falls back to SocialModes.Trio.
        /// </summary>
        public void QueueJoinMode(string mode, Action<SocialReply> reply = null) { Call("QueueJoinMode", reply, mode ?? SocialModes.Trio); }
        public void QueuePrepick(string heroId, Action<SocialReply> reply = null) { Call("QueuePrepick", reply, heroId ?? string.Empty); }
        public void ReportPlayer(string nickname, string reason, Action<SocialReply> reply = null)
        {
            // The reason goes through SocialChatRules.Clean, so control characters and surrounding
            // whitespace never reach the server.
            Call("ReportPlayer", reply, (nickname ?? string.Empty).Trim(), SocialChatRules.Clean(reason));
        }
        public void QueueAccept(Action<SocialReply> reply = null) { Call("QueueAccept", reply); }
        public void QueueDecline(Action<SocialReply> reply = null) { Call("QueueDecline", reply); }
        public void QueueMatchLeft(Action<SocialReply> reply = null) { Call("QueueMatchLeft", reply); }
        public void PartyDecline(string inviteId, Action<SocialReply> reply = null) { Call("PartyDecline", reply, inviteId); }
        public void PartyLeave(Action<SocialReply> reply = null) { Call("PartyLeave", reply); }
        public void PartyKick(string id, Action<SocialReply> reply = null) { Call("PartyKick", reply, id); }
        public void PartyPromote(string id, Action<SocialReply> reply = null) { Call("PartyPromote", reply, id); }
        public void PartyLobby(string code, int teamSize, Action<SocialReply> reply = null) { Call("PartyLobby", reply, code, teamSize); }
        public void PartyLobbyClosed(Action<SocialReply> reply = null) { Call("PartyLobbyClosed", reply); }

        public void SetActivity(string activity)
        {
            // An unchanged activity sends nothing. While disconnected the value is only cached,
            // and OnConnected sends it on the next connect. Null clears it, as an empty one does.
            activity = activity ?? string.Empty;
            if (_activity == activity) return;
            _activity = activity;
            if (_connection.State == SocialLinkState.Connected) Call("SetActivity", null, activity);
        }

        public void ChatSend(string channel, string target, string text, Action<SocialReply> reply = null)
        {
            // Text is cleaned the same way, and a null target is sent as an empty string; the
            // channel is passed through unchecked.
            Call("ChatSend", reply, channel, target ?? string.Empty, SocialChatRules.Clean(text));
        }

        public void ChatHistory(string friendId, string before, Action<SocialReply> reply = null)
        {
            Call("ChatHistory", reply, friendId, before ?? string.Empty);
        }

        public void ChatRead(string friendId, Action<SocialReply> reply = null) { Call("ChatRead", reply, friendId); }
        public void ChatMute(string id, bool muted, Action<SocialReply> reply = null) { Call("ChatMute", reply, id, muted); }
        public void ChatReport(string messageId, string reason, Action<SocialReply> reply = null)
        {
            Call("ChatReport", reply, messageId, SocialChatRules.Clean(reason));
        }
        public void ChatFilter(bool enabled, Action<SocialReply> reply = null) { Call("ChatFilter", reply, enabled); }
        public void GetGameSettings(Action<SocialReply> reply = null) { Call("GetGameSettings", reply); }
        public void SetGameSettings(string json, int baseRevision, Action<SocialReply> reply = null)
        {
            Call("SetGameSettings", reply, json ?? string.Empty, baseRevision);
        }

        /// <summary>
        /// Every remote call funnels through here; the arguments are sent positionally in the order
        /// each wrapper lists them, so that order must match what the server method expects.
        /// </summary>
        void Call(string method, Action<SocialReply> reply, params object[] arguments)
        {
            _connection.Invoke(method, arguments, reply);
        }

        /// <summary>
        /// Resends a non-empty cached activity on each connect, which restores it after a
        /// reconnect; Changed then lets the UI refresh its online state.
        /// </summary>
        void OnConnected()
        {
            if (_activity.Length > 0) Call("SetActivity", null, _activity);
            if (Changed != null) Changed();
        }

        void OnDisconnected()
        {
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Routes a server push by target name; anything unrecognised, or a message whose first
        /// argument is not an object, is ignored.
        /// </summary>
        void OnMessage(string target, System.Collections.Generic.List<object> arguments)
        {
            var body = arguments.Count > 0 ? SocialJson.AsObject(arguments[0]) : null;
            if (body == null) return;
            // The clock is sampled when the snapshot arrives and passed to SocialSnapshot.Read
            // alongside the body.
            if (target == "snapshot") { Apply(SocialSnapshot.Read(body, _clock())); return; }
            if (target == "chat")
            {
                if (Chat != null) Chat(SocialChatMessage.Read(body));
                return;
            }
            if (target == "settings")
            {
                if (SettingsChanged != null) SettingsChanged(SocialJson.Int(body, "revision"));
                return;
            }
            // Presence received before the first snapshot is dropped, since there is nothing to
            // patch.
            if (target == "presence" && Snapshot != null)
            {
                var id = SocialJson.String(body, "id");
                var status = SocialNames.Status(SocialJson.String(body, "status"));
                var dirty = false;
                foreach (var friend in Snapshot.Friends)
                {
                    if (friend.Id != id) continue;
                    // The status is assigned even when unchanged; dirty records whether any friend
                    // or party member actually changed, and Changed fires only then.
                    dirty |= friend.Status != status; friend.Status = status;
                }
                if (Snapshot.Party != null)
                    foreach (var member in Snapshot.Party.Members)
                    {
                        if (member.Id != id) continue;
                        dirty |= member.Status != status; member.Status = status;
                    }
                if (dirty && Changed != null) Changed();
            }
        }

        /// <summary>
        /// Diffs the previous snapshot against the new one to produce notices. Snapshot is replaced
        /// first so handlers see the new state, Changed fires once, and only then is each notice
        /// raised in the order collected.
        /// </summary>
        void Apply(SocialSnapshot next)
        {
            var previous = Snapshot;
            Snapshot = next;

            var notices = new System.Collections.Generic.List<SocialNotice>();
            // On the first snapshot these diffs are skipped, so requests, friends and party that
            // already exist are not announced as new.
            if (previous != null)
            {
                foreach (var request in next.Incoming)
                {
                    // A request counts as new when its id was not among the previous incoming
                    // requests.
                    if (System.Linq.Enumerable.All(previous.Incoming, old => old.Id != request.Id))
                    {
                        notices.Add(new SocialNotice { Kind = SocialNoticeKind.FriendRequest, Person = request });
                    }
                }
                foreach (var friend in next.Friends)
                {
                    // A friend whose id was in the previous outgoing list means that request was
                    // accepted.
                    if (System.Linq.Enumerable.Any(previous.Outgoing, old => old.Id == friend.Id))
                    {
                        notices.Add(new SocialNotice { Kind = SocialNoticeKind.FriendAccepted, Person = friend });
                    }
                }
                // PartyKey joins the leader id and member ids in order, so a join, a leave, a
                // leader change or a reordering all count as a change.
                if (PartyKey(previous) != PartyKey(next))
                {
                    notices.Add(new SocialNotice { Kind = SocialNoticeKind.PartyChanged, Text = PartyChangeText(previous, next) });
                }
            }

            // Where is evaluated lazily inside the foreach, and HashSet.Add returns true only on
            // first insertion, so each invite id passes once. Unlike the diffs above, this also
            // runs on the first snapshot.
            foreach (var invite in System.Linq.Enumerable.Where(next.Invites, invite => _seenInvites.Add(invite.InviteId)))
            {
                notices.Add(new SocialNotice { Kind = SocialNoticeKind.PartyInvite, Person = invite.From, Invite = invite });
            }

            // With no previous snapshot the old state is treated as "idle", so a first snapshot
            // already in "found" still raises QueueFound.
            var previousState = previous != null ? previous.Queue.State : "idle";
            if (next.Queue.State == "found" && previousState != "found" && previousState != "accepted")
            {
                notices.Add(new SocialNotice { Kind = SocialNoticeKind.QueueFound });
            }
            // The matched notice is keyed on the match id: a new id while matched raises it, a
            // repeat of the remembered id does not.
            if (next.Queue.State == "matched" && next.Queue.MatchId.Length > 0 && next.Queue.MatchId != _matchedId)
            {
                notices.Add(new SocialNotice { Kind = SocialNoticeKind.QueueMatched });
            }
            // Resetting to empty when not matched means the same match id would be announced again
            // after leaving and re-entering the matched state.
            _matchedId = next.Queue.State == "matched" ? next.Queue.MatchId : string.Empty;
            // Leaving the queue for idle raises a dropped notice; the text names the penalty
            // duration when one is set, otherwise a plain left-queue message.
            if (previous != null && previous.Queue.InQueue && next.Queue.State == "idle")
            {
                notices.Add(new SocialNotice
                {
                    Kind = SocialNoticeKind.QueueDropped,
                    Text = next.Queue.Penalty > 0
                        ? "Maçı kabul etmediğin için sıradan düştün (" + SocialText.Duration(next.Queue.Penalty) + " ceza)."
                        : "Sıradan çıkıldı.",
                });
            }

            foreach (var mode in SocialModes.All)
            {
                var old = previous == null ? null : previous.RankOf(mode);
                var now = next.RankOf(mode);
                // Rank notices need a previous snapshot and a last result with a timestamp; they
                // fire when that timestamp differs from the previous one or when the previous had
                // none.
                if (previous == null || now.Last == null || now.Last.At.Length == 0) continue;
                if (old == null || old.Last == null || old.Last.At != now.Last.At)
                {
                    notices.Add(new SocialNotice { Kind = SocialNoticeKind.RankChanged, Text = SocialText.RankChange(now), Rank = now });
                }
            }

            // The lobby is announced only to non-leaders and only while a code is present.
            var lobby = next.Party != null && next.Party.Lobby != null && !next.IsLeader ? next.Party.Lobby.Code : string.Empty;
            if (lobby.Length > 0 && lobby != _announcedLobby)
            {
                var leader = System.Linq.Enumerable.FirstOrDefault(next.Party.Members, member => member.Id == next.Party.LeaderId);
                notices.Add(new SocialNotice
                {
                    Kind = SocialNoticeKind.PartyLobby,
                    Person = leader ?? new SocialPerson(),
                    Lobby = next.Party.Lobby,
                });
            }
            // Updated on every snapshot, so if the lobby closes and a lobby with the same code
            // reappears later, it is announced again.
            _announcedLobby = lobby;

            if (Changed != null)
            {
                Changed();
            }
            foreach (var notice in notices)
            {
                // Notices with no text of their own get default wording from SocialText.Notice
                // just before being raised.
                if (notice.Text.Length == 0) notice.Text = SocialText.Notice(notice);
                if (Notice != null) Notice(notice);
            }
        }

        /// <summary>
        /// For example leader "p1" with members p1 and p2 gives "p1|p1,p2"; no party gives an empty
        /// string.
        /// </summary>
        static string PartyKey(SocialSnapshot snapshot)
        {
            return snapshot.Party == null ? string.Empty : snapshot.Party.LeaderId + "|" + string.Join(",", System.Linq.Enumerable.Select(snapshot.Party.Members, member => member.Id));
        }

        /// <summary>
        /// Only called when the party key changed with a previous snapshot present. No party now
        /// means left or disbanded; no party before means joined.
        /// </summary>
        static string PartyChangeText(SocialSnapshot previous, SocialSnapshot next)
        {
            if (next.Party == null)
            {
                return "Partiden ayrıldın ya da parti dağıldı.";
            }
            if (previous.Party == null)
            {
                return "Partiye katıldın.";
            }
            var joined = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(next.Party.Members, member => !previous.Party.IsMember(member.Id)), member => member.Nickname));
            var left = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(previous.Party.Members, member => !next.Party.IsMember(member.Id)), member => member.Nickname));
            // Joins take precedence: if some members joined and others left in one snapshot, only
            // the joiners are named.
            if (joined.Length > 0) return string.Join(", ", joined) + " partiye katıldı.";
            if (left.Length > 0) return string.Join(", ", left) + " partiden ayrıldı.";
            var leader = System.Linq.Enumerable.FirstOrDefault(next.Party.Members, member => member.Id == next.Party.LeaderId);
            // Reached when membership is the same as a set, i.e. the leader changed or members
            // were reordered; the leader's nickname falls back to "?" if the leader is not among
            // the members.
            return next.Party.LeaderId == next.Self.Id ? "Parti lideri artık sensin." : "Parti lideri: " + (leader == null ? "?" : leader.Nickname);
        }
    }
}
