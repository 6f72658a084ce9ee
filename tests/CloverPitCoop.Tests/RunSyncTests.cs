/*
 * Checks run catch-up between host and joiner. When the host's status and RunState arrive, a
 * joiner adopts the host's debt index and rounds left, and a host answers a partner's status with
 * a RunState that carries its own debt index.
 */
using CloverPitCoop;
using CloverPitCoop.Net;
using Xunit;

public class RunSyncTests
{
    [Fact]
    public void AJoinerIsCaughtUpWithTheHostsDeadline()
    {
        Game.NewRun();
        using var host = PartnerPeer.HostForSession("Hana");
        host.Status(debtIndex: 2);
        Assert.True(Game.RunUntil(() => Game.Session.Partner.DebtIndex == 2));
        // RunState fields are written in order, starting with the Int64 debt index of 2. Only
        // their effect on the debt index, the rounds left and the toast is checked.
        host.Send(MsgType.RunState, w => { w.Write(2L); w.WriteBig(1); w.Write(9); w.Write(6); w.Write(-1); });
        Assert.True(Game.RunUntil(() => GameplayData.DebtIndexGet() == 2));
        Assert.Equal(3, GameplayData.RoundsLeftToDeadline());
        Assert.Contains("Caught up with Hana's run: deadline 3, 3 rounds left.", Game.Session.Toasts);
    }

    [Fact]
    public void AHostSendsItsDeadlineToAPartnerLeftBehind()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        // Status is resent and frames are stepped on each poll until the host sends RunState,
        // whose first field must be the host's own debt index.
        Assert.True(Game.RunUntil(() => p.Has(MsgType.RunState), 10f, () => { p.Status(debtIndex: 1); Game.Frames(10, 0.05f); }));
        var r = p.Last(MsgType.RunState);
        Assert.Equal(GameplayData.DebtIndexGet(), r.ReadInt64());
    }
}
