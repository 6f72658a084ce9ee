/*
 * Checks the session's link with a partner on loopback: hello and rules, password and ban refusal,
 * version mismatch, kick, the permanent ban file, and the silence timeout. Most tests link through
 * PartnerPeer.LinkToHost or HostForSession. The others host on a free port and join with
 * PartnerPeer.Join. Session-wide state such as the saved password and the bans is reset in finally
 * blocks, so later tests in the same process are not refused.
 */
using System.IO;
using CloverPitCoop;
using CloverPitCoop.Net;
using Xunit;

public class LinkTests
{
    [Fact]
    public void APartnerLinksWithHelloAndGetsTheHostsRules()
    {
        using var p = PartnerPeer.LinkToHost("Bob");
        Assert.Equal("Bob", Game.Session.Partner.Name);
        // Once linked, the partner has received the host's Hello and Settings. The rules JSON is
        // compact, so the value follows the colon directly.
        Assert.True(p.Has(MsgType.Hello));
        var rules = p.Last(MsgType.Settings).ReadString();
        Assert.Contains("\"debtMultiplier\":" + Plugin.Cfg.rules.debtMultiplier, rules);
        Assert.Contains("Bob connected.", Game.Session.Toasts);
    }

    [Fact]
    public void OnlyTheRightPasswordGetsIn()
    {
        Game.Start();
        int port = PartnerPeer.FreePort();
        // Hosting takes its password from the saved config, so the password is set before
        // HostDirect and cleared again in finally.
        Plugin.Cfg.SaveConnection("127.0.0.1", port, "secret");
        try
        {
            Game.Session.HostDirect(port);
            using var wrong = PartnerPeer.Join(port, "guess");
            // A wrong password leaves both sides unconnected, and only the joiner's status says
            // why.
            Assert.True(Game.RunUntil(() => wrong.T.Status.Contains("Wrong password")));
            Assert.False(wrong.T.IsConnected);
            Assert.False(Game.Session.Transport.IsConnected);
            using var right = PartnerPeer.Join(port, "secret");
            Assert.True(Game.RunUntil(() => right.T.IsConnected && Game.Session.Transport.IsConnected));
        }
        finally { Plugin.Cfg.SaveConnection("127.0.0.1", port, ""); }
    }

    [Fact]
    public void ABannedJoinerIsTurnedAwayUntilTheBansAreCleared()
    {
        Game.Start();
        int port = PartnerPeer.FreePort();
        Game.Session.HostDirect(port);
        // A session ban covers this address only until ClearSession. After that, the second join
        // connects.
        BanList.BanSession("ip:127.0.0.1");
        try
        {
            using var banned = PartnerPeer.Join(port);
            Assert.True(Game.RunUntil(() => banned.T.Status.Contains("banned")));
            Assert.False(Game.Session.Transport.IsConnected);
        }
        finally { BanList.ClearSession(); }
        using var again = PartnerPeer.Join(port);
        Assert.True(Game.RunUntil(() => again.T.IsConnected));
    }

    [Fact]
    public void AnotherModVersionIsRefusedWithAToast()
    {
        Game.Start();
        int port = PartnerPeer.FreePort();
        Game.Session.HostDirect(port);
        using var p = PartnerPeer.Join(port);
        Assert.True(Game.RunUntil(() => p.T.IsConnected));
        // A connected transport is not yet a link. A Hello with another version makes the session
        // refuse the link and show a toast naming both versions.
        p.Hello("Old", "0.9.3");
        // The result is ignored; the Contains check below reports any failure.
        Game.RunUntil(() => Game.Session.Toasts.Count > 0 && Game.Session.Toasts[^1].Contains("same version"), 3f);
        Assert.Contains("Old has co-op mod 0.9.3, you have 0.9.23. Both players need the same version.", Game.Session.Toasts);
        Assert.False(Game.Session.IsLinked);
    }

    [Fact]
    public void TheJoinerPlaysByTheHostsRulesUntilItIsRemoved()
    {
        using var host = PartnerPeer.HostForSession("Hana");
        var shared = new SharedSettings();
        shared.rules.debtMultiplier = 7;
        shared.layout.atm.position = new UnityEngine.Vector3(1f, 2f, 3f);
        // Host settings are applied in memory: the rules change and the ATM moves, while the file
        // keeps its own multiplier.
        host.Send(MsgType.Settings, w => w.Write(ConfigJson.Write(shared, false)));
        Assert.True(Game.RunUntil(() => Plugin.Cfg.UsingHostSettings));
        Assert.Equal(7, Plugin.Cfg.rules.debtMultiplier);
        Assert.Equal(new UnityEngine.Vector3(1f, 2f, 3f), UnityEngine.GameObject.Find("Room/ATM").transform.position);
        Assert.DoesNotContain("\"debtMultiplier\": 7", File.ReadAllText(Path.Combine(Game.ConfigDir, "CloverPitCoop.json")));

        // A Hello queued behind the Kick belongs to a link that is gone.
        host.Send(MsgType.Kick, w => w.Write("kicked"));
        // Because this Hello follows the Kick, HelloReceived must stay false after the link ends.
        host.Hello("Hana");
        Assert.True(Game.RunUntil(() => Game.Session.Transport == null));
        // Two more frames let the removal toast appear.
        Game.Frames(2);
        Assert.Equal("Hana removed you from the game (kicked).", Game.Session.Toasts[^1]);
        Assert.False(Game.Session.HelloReceived);
        // Leaving drops the host settings, so the file's multiplier of 2 applies again.
        Assert.False(Plugin.Cfg.UsingHostSettings);
        Assert.Equal(2, Plugin.Cfg.rules.debtMultiplier);
    }

    [Fact]
    public void AKickedPartnerIsToldAndDroppedWhileTheHostKeepsListening()
    {
        using var p = PartnerPeer.LinkToHost("Bob");
        // A kick unlinks at once and sends the reason "kicked". The partner is then disconnected,
        // while the host keeps listening on the same port for a new joiner.
        Game.Session.RemovePartner(CoopSession.RemoveKind.Kick);
        Assert.False(Game.Session.IsLinked);
        Assert.True(Game.RunUntil(() => p.Has(MsgType.Kick)));
        Assert.Equal("kicked", p.Last(MsgType.Kick).ReadString());
        Assert.True(Game.RunUntil(() => !p.T.IsConnected));
        Assert.True(Game.Session.Transport.IsHost);
        using var next = PartnerPeer.Join(p.Port);
        Assert.True(Game.RunUntil(() => next.T.IsConnected));
    }

    [Fact]
    public void APermanentBanIsWrittenToTheBanFile()
    {
        using var p = PartnerPeer.LinkToHost("Mallory");
        try
        {
            // A permanent ban appends the address key, two spaces, "#" and the partner's name to
            // the ban file. ClearPermanent in finally empties it.
            Game.Session.RemovePartner(CoopSession.RemoveKind.BanPermanent);
            Assert.Contains("ip:127.0.0.1  # Mallory", File.ReadAllText(Path.Combine(Game.ConfigDir, "CloverPitCoop.bans.txt")));
            using var back = PartnerPeer.Join(p.Port);
            Assert.True(Game.RunUntil(() => back.T.Status.Contains("banned")));
        }
        finally { BanList.ClearPermanent(); }
        Assert.Equal(0, BanList.PermanentCount);
    }

    [Fact]
    public void ASilentPartnerIsUnlinkedAfterTheTimeout()
    {
        using var p = PartnerPeer.LinkToHost("Quiet");
        // One Status message, then silence. Two short frames keep the link, and twenty one-second
        // frames let the timeout expire.
        p.Status();
        Game.Frames(2);
        Assert.True(Game.Session.IsLinked);
        Game.Frames(20, 1f);
        Assert.False(Game.Session.IsLinked);
        Assert.Contains("Quiet stopped responding.", Game.Session.Toasts);
    }
}
