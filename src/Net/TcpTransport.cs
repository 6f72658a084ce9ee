/*
 * Puts a direct TCP connection behind ITransport. Host listens on a port and takes one partner at
 * a time; Join connects to an address. Every message travels as a 4-byte length and its bytes.
 * The first message each way is the handshake: the joiner sends the password, the host answers
 * with a verdict, so a wrong password or a banned joiner is refused before it counts as
 * connected. Sockets are read and written on background threads: Poll hands the received
 * messages over on the caller's thread, and Send only queues, so the game's frame never waits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CloverPitCoop.Net;

internal sealed class TcpTransport : ITransport
{
    /// <summary>Larger frames are taken as a broken or hostile peer and end the connection.</summary>
    private const int MaxFrame = 16 * 1024 * 1024;
    private const string Greeting = "cpcoop-direct";

    private enum Verdict : byte { Accepted, WrongPassword, Banned, Busy }

    private readonly string _password;
    private readonly int _port;
    private TcpListener _listener;
    private Link _link;                       // the partner's connection, null without one
    private volatile string _status;
    private volatile bool _disposed;

    public bool IsHost { get; }
    public bool IsConnected => _link != null && _link.Accepted && !_link.Closed;
    public string Status => _status;
    /// <summary>"ip:" and the partner's address, the form BanList is asked with.</summary>
    public string PartnerId => _link != null ? "ip:" + _link.Address : "";
    public string PartnerName => _link != null ? _link.Address : "Partner";

    private TcpTransport(bool host, int port, string password)
    {
        IsHost = host;
        _port = port;
        _password = password ?? "";
    }

    /// <summary>Listens on every interface, so a partner on another machine can reach it.</summary>
    public static TcpTransport Host(int port, string password)
    {
        var t = new TcpTransport(true, port, password);
        try
        {
            t._listener = new TcpListener(IPAddress.Any, port);
            t._listener.Start();
            t._status = $"Hosting on port {port}. Waiting for a partner...";
            new Thread(t.AcceptLoop) { IsBackground = true, Name = "Co-op listener" }.Start();
        }
        catch (Exception e) { t._status = $"Could not host on port {port}: {e.Message}"; }
        return t;
    }

    /// <summary>Connects in the background; Status tells how it goes.</summary>
    public static TcpTransport Join(string ip, int port, string password)
    {
        var t = new TcpTransport(false, port, password);
        t._status = $"Connecting to {ip}:{port}...";
        new Thread(() => t.Connect(ip)) { IsBackground = true, Name = "Co-op connect" }.Start();
        return t;
    }

    private void Connect(string ip)
    {
        TcpClient c = new TcpClient();
        try
        {
            c.Connect(ip, _port);
            var link = new Link(c);
            var hello = new MemoryStream();
            var w = new BinaryWriter(hello);
            w.Write(Greeting);
            w.Write(_password);
            link.WriteFrame(hello.ToArray());
            _status = "Connected. Checking the password...";
            byte[] answer = link.ReadFrame();
            var verdict = answer != null && answer.Length == 1 ? (Verdict)answer[0] : Verdict.Busy;
            if (_disposed) { link.Close(); return; }
            if (answer == null || verdict != Verdict.Accepted)
            {
                link.Close();
                _status = answer == null ? "The host closed the connection."
                    : verdict == Verdict.WrongPassword ? "Wrong password: the host refused to let you in."
                    : verdict == Verdict.Banned ? "The host has banned you from their games."
                    : "The host already has a partner.";
                return;
            }
            link.Accepted = true;
            _link = link;
            _status = $"Connected to {ip}:{_port}.";
            link.Run(() => { if (!_disposed) _status = "The host closed the connection."; });
        }
        catch (Exception e)
        {
            c.Close();
            if (!_disposed) _status = $"Could not connect to {ip}:{_port}: {e.Message}";
        }
    }

    private void AcceptLoop()
    {
        while (!_disposed)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); }
            catch { return; }
            new Thread(() => Admit(c)) { IsBackground = true, Name = "Co-op handshake" }.Start();
        }
    }

    /// <summary>Checks a joiner's handshake; only an accepted one becomes the partner.</summary>
    private void Admit(TcpClient c)
    {
        var link = new Link(c);
        try
        {
            c.ReceiveTimeout = 10000;
            byte[] hello = link.ReadFrame();
            c.ReceiveTimeout = 0;
            if (hello == null) { link.Close(); return; }
            var r = new BinaryReader(new MemoryStream(hello));
            if (r.ReadString() != Greeting) { link.Close(); return; }
            string password = r.ReadString();
            Verdict v = BanList.IsBanned("ip:" + link.Address) ? Verdict.Banned
                      : password != _password ? Verdict.WrongPassword
                      : IsConnected ? Verdict.Busy
                      : Verdict.Accepted;
            link.WriteFrame(new[] { (byte)v });
            if (v != Verdict.Accepted || _disposed)
            {
                Plugin.Log.LogInfo($"Direct: turned away {link.Address} ({v}).");
                link.Close();
                return;
            }
            link.Accepted = true;
            _link = link;
            _status = $"{link.Address} joined.";
            link.Run(() => { if (_link == link && !_disposed) _status = $"{link.Address} left. Hosting on port {_port}..."; });
        }
        catch (Exception) { link.Close(); }
    }

    public void Poll(Action<byte[]> onMessage)
    {
        var link = _link;
        if (link == null) return;
        // Stops once the partner is dropped, so nothing queued behind a Kick is handed on.
        while (_link == link && link.Inbox.TryDequeue(out var m)) onMessage(m);
    }

    /// <summary>Queues the message; without a partner it is dropped. Both kinds share the one ordered stream.</summary>
    public void Send(byte[] message, bool bulk = false)
    {
        var link = _link;
        if (link != null && link.Accepted && !link.Closed) link.Outbox.Add(message);
    }

    /// <summary>The host lets the partner go and keeps listening; a joiner closes its connection.</summary>
    public void DropPartner()
    {
        var link = _link;
        _link = null;
        link?.Close();
        _status = IsHost ? $"Hosting on port {_port}. Waiting for a partner..." : "Left the game.";
    }

    public void Dispose()
    {
        _disposed = true;
        try { _listener?.Stop(); } catch { }
        _link?.Close();
        _link = null;
    }

    /// <summary>One connection: a reader and a writer thread around the socket.</summary>
    private sealed class Link
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        public readonly ConcurrentQueue<byte[]> Inbox = new();
        public readonly BlockingCollection<byte[]> Outbox = new();
        public readonly string Address;
        public volatile bool Accepted, Closed;

        public Link(TcpClient c)
        {
            _client = c;
            _client.NoDelay = true;
            _stream = c.GetStream();
            var ep = (IPEndPoint)c.Client.RemoteEndPoint;
            Address = (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString();
        }

        /// <summary>Starts the writer and reads until the connection ends, then runs onClosed.</summary>
        public void Run(Action onClosed)
        {
            new Thread(WriteLoop) { IsBackground = true, Name = "Co-op send" }.Start();
            try
            {
                byte[] m;
                while (!Closed && (m = ReadFrame()) != null) Inbox.Enqueue(m);
            }
            catch (Exception) { }
            bool wasOpen = !Closed;
            Close();
            if (wasOpen) onClosed();
        }

        private void WriteLoop()
        {
            try
            {
                foreach (var m in Outbox.GetConsumingEnumerable())
                {
                    if (Closed) return;
                    WriteFrame(m);
                }
            }
            catch (Exception) { Close(); }
        }

        public void WriteFrame(byte[] m)
        {
            var frame = new byte[4 + m.Length];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Length)).CopyTo(frame, 0);
            m.CopyTo(frame, 4);
            _stream.Write(frame, 0, frame.Length);
        }

        /// <summary>One whole message, or null when the other side closed.</summary>
        public byte[] ReadFrame()
        {
            var head = ReadExactly(4);
            if (head == null) return null;
            int n = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head, 0));
            if (n < 0 || n > MaxFrame) throw new InvalidDataException("bad frame length " + n);
            return n == 0 ? Array.Empty<byte>() : ReadExactly(n);
        }

        private byte[] ReadExactly(int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n;)
            {
                int k = _stream.Read(buf, got, n - got);
                if (k <= 0) return null;
                got += k;
            }
            return buf;
        }

        public void Close()
        {
            if (Closed) return;
            Closed = true;
            Outbox.CompleteAdding();
            try { _client.Close(); } catch { }
        }
    }
}
