using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CloverPitCoop;
using CloverPitCoop.Net;

/// <summary>The test playing the other player: a second TcpTransport on loopback, writing messages with Msg.</summary>
sealed class PartnerPeer : IDisposable
{
    public readonly TcpTransport T;
    public readonly List<byte[]> Got = new List<byte[]>();
    public int Port { get; }
    bool _endsSession;

    PartnerPeer(TcpTransport t, int port) { T = t; Port = port; }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static PartnerPeer Join(int port, string password = "") => new PartnerPeer(TcpTransport.Join("127.0.0.1", port, password), port);
    public static PartnerPeer Host(int port, string password = "") => new PartnerPeer(TcpTransport.Host(port, password), port);

    /// <summary>The session hosts; this partner joins and says hello until both are linked.</summary>
    public static PartnerPeer LinkToHost(string name = "Bob")
    {
        Game.Start();
        Game.Session.Disconnect();
        int port = FreePort();
        Plugin.Cfg.SaveConnection("127.0.0.1", port, "");
        Game.Session.HostDirect(port);
        var p = Join(port);
        p._endsSession = true;
        Assert(Game.RunUntil(() => Game.Session.IsLinked, 10f, () => { if (p.T.IsConnected && !p.Has(MsgType.Settings)) p.Hello(name); }), "link");
        return p;
    }

    /// <summary>This partner hosts; the session joins it, and both say hello until linked.</summary>
    public static PartnerPeer HostForSession(string name = "Hana")
    {
        Game.Start();
        Game.Session.Disconnect();
        int port = FreePort();
        var p = Host(port);
        p._endsSession = true;
        Game.Session.JoinDirect("127.0.0.1", port);
        Assert(Game.RunUntil(() => Game.Session.IsLinked, 10f, () => { if (p.T.IsConnected && !p.Has(MsgType.StationRequest)) p.Hello(name); }), "link");
        return p;
    }

    static void Assert(bool ok, string what) { if (!ok) throw new Exception(what + " did not happen"); }

    public void Poll() => T.Poll(m => Got.Add(m));

    /// <summary>Drops everything received so far, including what is still waiting in the transport.</summary>
    public void Forget() { Poll(); Got.Clear(); }

    public bool Has(MsgType t) { Poll(); return Got.Exists(m => m.Length > 0 && m[0] == (byte)t); }

    /// <summary>The newest message of that kind, past its type byte.</summary>
    public BinaryReader Last(MsgType t)
    {
        Poll();
        var m = Got.FindLast(x => x.Length > 0 && x[0] == (byte)t);
        if (m == null) return null;
        var r = new BinaryReader(new MemoryStream(m));
        r.ReadByte();
        return r;
    }

    public void Send(MsgType t, Action<BinaryWriter> body = null)
    {
        var (ms, w) = Msg.Begin(t);
        body?.Invoke(w);
        w.Flush();
        T.Send(ms.ToArray());
    }

    /// <summary>Sends the newest message of that kind back: the partner's room is a copy of ours,
    /// so what we send is what they would.</summary>
    public bool Echo(MsgType t)
    {
        Poll();
        var m = Got.FindLast(x => x.Length > 0 && x[0] == (byte)t);
        if (m != null) T.Send(m);
        return m != null;
    }

    /// <summary>Sends every message of that kind received so far back, in order, and forgets them.</summary>
    public int EchoAll(MsgType t)
    {
        Poll();
        var all = Got.FindAll(x => x.Length > 0 && x[0] == (byte)t);
        foreach (var m in all) T.Send(m);
        Got.RemoveAll(x => x.Length > 0 && x[0] == (byte)t);
        return all.Count;
    }

    public void Hello(string name, string version = "0.9.23", bool dlc = false) =>
        Send(MsgType.Hello, w => { w.Write(name); w.Write(version); w.Write(dlc); });

    public void Status(bool inRun = true, int roundsLeft = 3, long debtIndex = 0, long debt = 100, bool key = false, bool readyToDie = false, int phase = 2) =>
        Send(MsgType.Status, w =>
        {
            w.Write(inRun); w.Write(roundsLeft); w.Write(debtIndex); w.WriteBig(debt);
            w.Write(key); w.Write(readyToDie); w.Write(phase);
            w.Write(UnityEngine.Vector3.zero); w.Write(UnityEngine.Quaternion.identity);
        });

    public void Dispose()
    {
        T.Dispose();
        if (_endsSession) Game.Session?.Disconnect();
        Game.Frames(1);
    }
}
