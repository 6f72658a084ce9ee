// Stand-in for the Steamworks client library (namespace Steamworks) and the Steam client behind
// it: a small working replacement that links processes on this machine over loopback. Each
// process is one user, named by the setting STEAMWORKS_STANDIN_USER="<id>:<name>" (without it,
// Steam is not running). Users find each other through files in STEAMWORKS_STANDIN_DIR (default:
// a folder in the temp directory). Lobbies belong to the process that made them; invites, joins,
// leaves and P2P packets travel as small TCP messages on 127.0.0.1. Events are raised on the
// thread that calls SteamClient.RunCallbacks, as the game does once a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong v) => new SteamId { Value = v };
        public static implicit operator ulong(SteamId id) => id.Value;
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public bool Equals(SteamId o) => o.Value == Value;
        public override bool Equals(object o) => o is SteamId s && s.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        public string Name => Client.NameOf(Id);
    }

    public enum RoomEnter { Success = 1, DoesntExist = 2, NotAllowed = 3, Full = 4, Error = 5, Banned = 6 }
    public enum P2PSend { Unreliable = 0, UnreliableNoDelay = 1, Reliable = 2, ReliableWithBuffering = 3 }

    public static class SteamClient
    {
        /// <summary>
        /// Unlike Steamworks, where the client runs only after SteamClient.Init, reading IsValid,
        /// SteamId or Name here starts this user on first use from STEAMWORKS_STANDIN_USER, and it
        /// stays not running while that setting is missing or its id is not a nonzero number.
        /// </summary>
        public static bool IsValid => Client.Start();
        public static SteamId SteamId => Client.Start() ? Client.Me : default;
        public static string Name => Client.Start() ? Client.MyName : "";
        /// <summary>Raises the events that arrived since the last call.</summary>
        public static void RunCallbacks() { while (Client.Callbacks.TryDequeue(out var a)) a(); }
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;
        internal static void RaiseJoinRequested(Lobby l, SteamId from) => OnGameLobbyJoinRequested?.Invoke(l, from);

        /// <summary>The overlay's invite goes to every other user on this machine.</summary>
        public static void OpenGameInviteOverlay(SteamId lobbyId)
        {
            if (!Client.Start()) return;
            foreach (var user in Client.OtherUsers())
                Client.Post(user, w => { w.Write((byte)Client.Kind.Invite); w.Write(lobbyId.Value); w.Write(Client.Me.Value); w.Write(Client.MyName); });
        }
    }

    public static class SteamMatchmaking
    {
        /// <summary>
        /// OnLobbyMemberDisconnected is never raised in this stub, whereas Steam raises it when a
        /// member drops out without leaving.
        /// </summary>
        public static event Action<Lobby, Friend> OnLobbyMemberJoined, OnLobbyMemberLeave, OnLobbyMemberDisconnected;
        internal static void RaiseJoined(Lobby l, Friend f) => OnLobbyMemberJoined?.Invoke(l, f);
        internal static void RaiseLeft(Lobby l, Friend f) => OnLobbyMemberLeave?.Invoke(l, f);

        /// <summary>
        /// The lobby here exists only in this process and the task is already complete when
        /// returned; Steam creates the lobby on its servers and completes the task later.
        /// </summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!Client.Start()) return Task.FromResult<Lobby?>(null);
            var id = Client.NewLobbyId();
            lock (Client.Lock)
                Client.Lobbies[id] = new Client.LobbyState { Owner = Client.Me, Max = maxMembers, Members = { Client.Me } };
            return Task.FromResult<Lobby?>(new Lobby(id));
        }
    }

    public static class SteamNetworking
    {
        public static event Action<SteamId> OnP2PSessionRequest;
        internal static void RaiseSessionRequest(SteamId id) => OnP2PSessionRequest?.Invoke(id);

        /// <summary>
        /// The argument is ignored and the result is always true; in Steamworks this call sets
        /// whether packets may go through Steam's relay servers.
        /// </summary>
        public static bool AllowP2PPacketRelay(bool allow) => true;

        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            lock (Client.Lock)
            {
                Client.Accepted.Add(user.Value);
                foreach (var p in Client.Pending.Where(p => p.from == user.Value).ToList()) Client.Queue(p.channel).Enqueue(new P2Packet { SteamId = user, Data = p.data });
                Client.Pending.RemoveAll(p => p.from == user.Value);
            }
            return true;
        }

        public static bool CloseP2PSessionWithUser(SteamId user)
        {
            lock (Client.Lock) { Client.Accepted.Remove(user.Value); Client.Pending.RemoveAll(p => p.from == user.Value); }
            return true;
        }

        public static bool IsP2PPacketAvailable(int channel = 0) => Client.Start() && !Client.Queue(channel).IsEmpty;

        public static P2Packet? ReadP2PPacket(int channel = 0) => Client.Queue(channel).TryDequeue(out var p) ? p : (P2Packet?)null;

        /// <summary>Sending to a user also accepts what they send back.</summary>
        public static bool SendP2PPacket(SteamId steamId, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            if (!Client.Start()) return false;
            lock (Client.Lock) Client.Accepted.Add(steamId.Value);
            if (length < 0) length = data.Length;
            // sendType is ignored: every packet goes over TCP and arrives whole and in order,
            // whereas Steam may drop or reorder unreliable sends.
            return Client.Post(steamId, w => { w.Write((byte)Client.Kind.Packet); w.Write(Client.Me.Value); w.Write(nChannel); w.Write(length); w.Write(data, 0, length); });
        }
    }

    /// <summary>This process's user: its listener, lobbies, packet queues and pending events.</summary>
    internal static class Client
    {
        internal enum Kind : byte { Invite = 1, Join = 2, Leave = 3, Packet = 4 }
        internal class LobbyState
        {
            public SteamId Owner;
            public int Max;
            public bool Joinable = true;
            public List<SteamId> Members = new List<SteamId>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        internal static readonly object Lock = new object();
        internal static readonly ConcurrentQueue<Action> Callbacks = new ConcurrentQueue<Action>();
        internal static readonly Dictionary<ulong, LobbyState> Lobbies = new Dictionary<ulong, LobbyState>();
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        internal static readonly HashSet<ulong> Accepted = new HashSet<ulong>();
        internal static readonly List<(ulong from, int channel, byte[] data)> Pending = new List<(ulong, int, byte[])>();
        internal static readonly Dictionary<int, ConcurrentQueue<P2Packet>> Queues = new Dictionary<int, ConcurrentQueue<P2Packet>>();
        internal static SteamId Me;
        internal static string MyName;
        static volatile bool _started;
        static TcpListener _listener;
        static int _lobbyCounter;

        static string Dir => Environment.GetEnvironmentVariable("STEAMWORKS_STANDIN_DIR") is string d && d.Length > 0 ? d : Path.Combine(Path.GetTempPath(), "steamworks-standin");

        internal static ConcurrentQueue<P2Packet> Queue(int channel)
        {
            lock (Lock) { if (!Queues.TryGetValue(channel, out var q)) Queues[channel] = q = new ConcurrentQueue<P2Packet>(); return q; }
        }

        /// <summary>Starts this user once the setting names one; until then Steam is not running.</summary>
        internal static bool Start()
        {
            if (_started) return true;
            lock (Lock)
            {
                if (_started) return true;
                string setting = Environment.GetEnvironmentVariable("STEAMWORKS_STANDIN_USER");
                int colon = setting?.IndexOf(':') ?? -1;
                if (colon <= 0 || !ulong.TryParse(setting.Substring(0, colon), out var id) || id == 0) return false;
                Me = id; MyName = setting.Substring(colon + 1);
                Names[id] = MyName;
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path.Combine(Dir, id + ".user"), ((IPEndPoint)_listener.LocalEndpoint).Port + "\n" + MyName);
                new Thread(Listen) { IsBackground = true, Name = "Steam stand-in" }.Start();
                _started = true;
                return true;
            }
        }

        internal static string NameOf(SteamId id)
        {
            lock (Lock) if (Names.TryGetValue(id.Value, out var n)) return n;
            var f = Path.Combine(Dir, id.Value + ".user");
            try { var lines = File.ReadAllLines(f); return lines.Length > 1 ? lines[1] : ""; } catch { return "[unknown]"; }
        }

        internal static IEnumerable<SteamId> OtherUsers() =>
            Directory.GetFiles(Dir, "*.user").Select(f => ulong.TryParse(Path.GetFileNameWithoutExtension(f), out var id) ? id : 0UL)
                     .Where(id => id != 0 && id != Me.Value).Select(id => (SteamId)id);

        internal static SteamId NewLobbyId() => (Me.Value << 20) ^ (ulong)Interlocked.Increment(ref _lobbyCounter) ^ 0x1860000000000000UL;

        static int PortOf(SteamId user)
        {
            try { return int.Parse(File.ReadAllLines(Path.Combine(Dir, user.Value + ".user"))[0]); } catch { return 0; }
        }

        static readonly Dictionary<ulong, (TcpClient client, Stream stream, int port)> _links = new Dictionary<ulong, (TcpClient, Stream, int)>();

        static byte[] Frame(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            write(w);
            w.Flush();
            var b = ms.ToArray();
            BitConverter.GetBytes(b.Length - 4).CopyTo(b, 0);
            return b;
        }

        static byte[] ReadFrame(Stream s)
        {
            var head = ReadExactly(s, 4);
            return head == null ? null : ReadExactly(s, BitConverter.ToInt32(head, 0));
        }

        static byte[] ReadExactly(Stream s, int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n;)
            {
                int k = s.Read(buf, got, n - got);
                if (k <= 0) return null;
                got += k;
            }
            return buf;
        }

        /// <summary>Sends one message to a user over a connection kept open for them; reply, when
        /// given, asks on a connection of its own and reads their answer.</summary>
        internal static bool Post(SteamId to, Action<BinaryWriter> write, Action<BinaryReader> reply = null)
        {
            int port = PortOf(to);
            if (port == 0) return false;
            var frame = Frame(write);
            if (reply != null)
            {
                try
                {
                    using var c = new TcpClient();
                    c.Connect(IPAddress.Loopback, port);
                    using var s = c.GetStream();
                    s.Write(frame, 0, frame.Length);
                    var answer = ReadFrame(s);
                    if (answer == null) return false;
                    reply(new BinaryReader(new MemoryStream(answer)));
                    return true;
                }
                catch (Exception) { return false; }
            }
            lock (_links)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        // A user who started again listens on another port: the old connection goes.
                        if (_links.TryGetValue(to.Value, out var link) && link.port != port) { link.client.Close(); _links.Remove(to.Value); }
                        if (!_links.TryGetValue(to.Value, out link))
                        {
                            var c = new TcpClient { NoDelay = true };
                            c.Connect(IPAddress.Loopback, port);
                            _links[to.Value] = link = (c, c.GetStream(), port);
                        }
                        link.stream.Write(frame, 0, frame.Length);
                        return true;
                    }
                    catch (Exception)
                    {
                        if (_links.TryGetValue(to.Value, out var dead)) { dead.client.Close(); _links.Remove(to.Value); }
                    }
                }
                return false;
            }
        }

        static void Listen()
        {
            while (true)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "Steam stand-in peer" }.Start();
            }
        }

        /// <summary>Handles the messages of one connection in order; an answer goes back as a frame.</summary>
        static void Serve(TcpClient c)
        {
            try
            {
                using (c)
                using (var s = c.GetStream())
                {
                    byte[] m;
                    while ((m = ReadFrame(s)) != null)
                    {
                        var answer = new MemoryStream();
                        var w = new BinaryWriter(answer);
                        var r = new BinaryReader(new MemoryStream(m));
                        if (Handle((Kind)r.ReadByte(), r, w))
                        {
                            w.Flush();
                            var b = Frame(x => x.Write(answer.ToArray()));
                            s.Write(b, 0, b.Length);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        static bool Handle(Kind kind, BinaryReader r, BinaryWriter w)
        {
            switch (kind)
            {
                case Kind.Invite:
                    {
                        ulong lobby = r.ReadUInt64(), from = r.ReadUInt64(); string name = r.ReadString();
                        lock (Lock) { Names[from] = name; if (!Lobbies.ContainsKey(lobby)) Lobbies[lobby] = new LobbyState { Owner = from, Members = { from } }; }
                        Callbacks.Enqueue(() => SteamFriends.RaiseJoinRequested(new Lobby(lobby), from));
                        return false;
                    }
                case Kind.Join:
                    {
                        ulong lobby = r.ReadUInt64(), who = r.ReadUInt64(); string name = r.ReadString();
                        RoomEnter result;
                        LobbyState st;
                        lock (Lock)
                        {
                            Names[who] = name;
                            if (!Lobbies.TryGetValue(lobby, out st) || st.Owner != Me) result = RoomEnter.DoesntExist;
                            else if (!st.Joinable) result = RoomEnter.NotAllowed;
                            else if (st.Members.Count >= st.Max && !st.Members.Contains(who)) result = RoomEnter.Full;
                            else { if (!st.Members.Contains(who)) st.Members.Add(who); result = RoomEnter.Success; }
                            w.Write((int)result);
                            if (result == RoomEnter.Success)
                            {
                                w.Write(st.Members.Count);
                                foreach (var m in st.Members) { w.Write(m.Value); w.Write(NameOf(m)); }
                                w.Write(st.Data.Count);
                                foreach (var kv in st.Data) { w.Write(kv.Key); w.Write(kv.Value); }
                            }
                        }
                        // Only the owner raises OnLobbyMemberJoined here, and other members'
                        // copies of the member list are not updated; Steam tells every member of
                        // the lobby.
                        if (result == RoomEnter.Success) Callbacks.Enqueue(() => SteamMatchmaking.RaiseJoined(new Lobby(lobby), new Friend(who)));
                        return true;
                    }
                case Kind.Leave:
                    {
                        ulong lobby = r.ReadUInt64(), who = r.ReadUInt64();
                        bool known;
                        lock (Lock) known = Lobbies.TryGetValue(lobby, out var st) && st.Members.Remove(who);
                        if (known) Callbacks.Enqueue(() => SteamMatchmaking.RaiseLeft(new Lobby(lobby), new Friend(who)));
                        return true;
                    }
                case Kind.Packet:
                    {
                        ulong from = r.ReadUInt64(); int channel = r.ReadInt32(); int n = r.ReadInt32(); var data = r.ReadBytes(n);
                        bool ask = false;
                        lock (Lock)
                        {
                            if (Accepted.Contains(from)) Queue(channel).Enqueue(new P2Packet { SteamId = from, Data = data });
                            else { ask = !Pending.Any(p => p.from == from); Pending.Add((from, channel, data)); }
                        }
                        if (ask) Callbacks.Enqueue(() => SteamNetworking.RaiseSessionRequest(from));
                        return false;
                    }
            }
            return false;
        }
    }
}

namespace Steamworks.Data
{
    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public struct Lobby
    {
        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }

        Client.LobbyState State { get { lock (Client.Lock) return Client.Lobbies.TryGetValue(Id.Value, out var s) ? s : null; } }

        public Friend Owner => new Friend(State?.Owner ?? default);
        public IEnumerable<Friend> Members { get { lock (Client.Lock) return State?.Members.Select(m => new Friend(m)).ToList() ?? new List<Friend>(); } }

        public bool SetData(string key, string value) { var s = State; if (s == null || s.Owner != Client.Me) return false; lock (Client.Lock) s.Data[key] = value; return true; }
        public string GetData(string key) { var s = State; lock (Client.Lock) return s != null && s.Data.TryGetValue(key, out var v) ? v : ""; }
        /// <summary>
        /// SetFriendsOnly and SetPrivate change nothing here and only report whether this user owns
        /// the lobby; in Steam they set the lobby's type.
        /// </summary>
        public bool SetFriendsOnly() => State?.Owner == Client.Me;
        public bool SetPrivate() => State?.Owner == Client.Me;
        public bool SetJoinable(bool b) { var s = State; if (s == null || s.Owner != Client.Me) return false; s.Joinable = b; return true; }

        /// <summary>Asks the lobby's owner to let this user in.</summary>
        public Task<RoomEnter> Join()
        {
            if (!Client.Start()) return Task.FromResult(RoomEnter.Error);
            var owner = State?.Owner ?? default;
            // The exchange with the owner blocks and the task comes back already complete, unlike
            // Steam's join, which completes asynchronously.
            if (owner == Client.Me) return Task.FromResult(RoomEnter.Success);
            ulong id = Id.Value;
            RoomEnter result = RoomEnter.DoesntExist;
            bool sent = Client.Post(owner, w => { w.Write((byte)Client.Kind.Join); w.Write(id); w.Write(Client.Me.Value); w.Write(Client.MyName); }, r =>
            {
                result = (RoomEnter)r.ReadInt32();
                if (result != RoomEnter.Success) return;
                var st = new Client.LobbyState { Owner = owner };
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++) { ulong m = r.ReadUInt64(); string name = r.ReadString(); st.Members.Add(m); lock (Client.Lock) Client.Names[m] = name; }
                n = r.ReadInt32();
                for (int i = 0; i < n; i++) st.Data[r.ReadString()] = r.ReadString();
                lock (Client.Lock) Client.Lobbies[id] = st;
            });
            return Task.FromResult(sent ? result : RoomEnter.Error);
        }

        /// <summary>Tells the other members; an owner's lobby is gone with it, a member takes only itself out.</summary>
        public void Leave()
        {
            var s = State;
            if (s == null) return;
            List<SteamId> others;
            lock (Client.Lock)
            {
                others = s.Members.Where(m => m != Client.Me).ToList();
                // When the owner leaves, the lobby is dropped here; Steam instead passes ownership
                // to a remaining member.
                if (s.Owner == Client.Me) Client.Lobbies.Remove(Id.Value);
                else s.Members.Remove(Client.Me);
            }
            ulong id = Id.Value;
            // Each member answers once it has taken the leave in, so a join that follows comes after it.
            foreach (var m in others) Client.Post(m, w => { w.Write((byte)Client.Kind.Leave); w.Write(id); w.Write(Client.Me.Value); }, _ => { });
        }
    }
}
