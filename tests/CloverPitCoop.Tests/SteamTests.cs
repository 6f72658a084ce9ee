using System;
using System.IO;
using CloverPitCoop;
using CloverPitCoop.Net;
using Xunit;

public class SteamTests
{
    static readonly string Dir = Directory.CreateTempSubdirectory("steam-standin").FullName;

    /// <summary>This process is Steam user 1 (Hana); the other player is user 2 (Bob) in its own process.</summary>
    static OtherPlayer Bob()
    {
        Environment.SetEnvironmentVariable("STEAMWORKS_STANDIN_DIR", Dir);
        Environment.SetEnvironmentVariable("STEAMWORKS_STANDIN_USER", "1:Hana");
        Game.Start();
        Game.Session.Disconnect();
        var bob = new OtherPlayer(("STEAMWORKS_STANDIN_DIR", Dir), ("STEAMWORKS_STANDIN_USER", "2:Bob"));
        // On failure, the other process's output is shown as the assertion message.
        Assert.True(bob.WaitFor("Steam invites hooked"), bob.ToString());
        return bob;
    }

    static SteamTransport HostAndInvite()
    {
        Game.Session.HostSteam();
        var t = (SteamTransport)Game.Session.Transport;
        Assert.True(Game.RunUntil(() => t.HasLobby));
        Assert.Equal("Lobby ready. Invite a friend.", t.Status);
        Game.Session.InviteSteamFriend();
        return t;
    }

    [Fact]
    public void AnInvitedFriendJoinsTheLobbyAndLeavesFromThePanel()
    {
        using var bob = Bob();
        var t = HostAndInvite();
        Assert.True(Game.RunUntil(() => Game.Session.IsLinked, 15f), bob.ToString());
        Assert.Equal("Bob", Game.Session.Partner.Name);
        Assert.Equal("steam:2", t.PartnerId);
        Assert.True(bob.WaitFor("Hana connected."));

        // Invited again, the friend leaves the lobby and joins it anew.
        Game.Session.InviteSteamFriend();
        // Two "connected." lines split the output into three pieces, which shows that the other
        // player joined a second time.
        Assert.True(Game.RunUntil(() => bob.ToString().Split("Hana connected.").Length == 3, 15f), bob.ToString());
        Assert.True(Game.RunUntil(() => Game.Session.IsLinked, 15f), bob.ToString());

        // Key names are typed into the other process's menu, and the sequence is expected to end
        // on its leave entry.
        bob.Type("F6", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Return", "DownArrow", "show", "Return", "Return");
        Assert.True(Game.RunUntil(() => !Game.Session.IsLinked, 15f), bob.ToString());
        Assert.True(bob.WaitFor("> Leave the game"));
        Assert.Contains("Bob left the game.", Game.Session.Toasts);
        // Once the partner has left, the lobby status returns to ready for a new invite.
        Assert.True(Game.RunUntil(() => t.Status == "Lobby ready. Invite a friend."));
        Game.Session.Disconnect();
    }

    [Fact]
    public void ABannedFriendMakesTheHostStartANewLobby()
    {
        using var bob = Bob();
        BanList.BanSession("steam:2");
        try
        {
            var t = HostAndInvite();
            // The banned user's attempt makes the host open a new lobby, and the partner id stays
            // empty.
            Assert.True(Game.RunUntil(() => t.Status == "A banned player tried to join. New lobby ready: invite again.", 15f), bob.ToString());
            Assert.False(Game.Session.IsLinked);
            Assert.Equal("", t.PartnerId);
        }
        finally { BanList.ClearSession(); Game.Session.Disconnect(); }
    }

    [Fact]
    public void WithoutSteamTheSteamRowSaysSo()
    {
        using var alone = new OtherPlayer(("STEAMWORKS_STANDIN_USER", ""));
        alone.Type("F6", "Return");
        Assert.True(alone.WaitFor("[toast] Steam isn't running. Use a direct connection."), alone.ToString());
    }
}
