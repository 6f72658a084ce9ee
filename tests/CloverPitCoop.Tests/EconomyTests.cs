/*
 * Checks that the shared coins, deposit and tickets stay in step between host and partner through
 * EconomyDelta and EconomySnapshot messages, and that starting resources scale with the config
 * multiplier. The field refs reach GameplayData's private fields by reference, so they can be both
 * read and assigned. Delta writes a body in this order: coins, deposit, a third big value always
 * sent as 0, tickets, then a sequence number.
 */
using System.Numerics;
using CloverPitCoop;
using CloverPitCoop.Net;
using HarmonyLib;
using Xunit;

public class EconomyTests
{
    internal static readonly AccessTools.FieldRef<GameplayData, BigInteger> Coins = AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
    internal static readonly AccessTools.FieldRef<GameplayData, BigInteger> Deposit = AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
    internal static readonly AccessTools.FieldRef<GameplayData, long> Tickets = AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

    static void Delta(PartnerPeer p, long coins, long deposit, long tickets, long seq) =>
        p.Send(MsgType.EconomyDelta, w => { w.WriteBig(coins); w.WriteBig(deposit); w.WriteBig(0); w.Write(tickets); w.Write(seq); });

    [Fact]
    public void AHostsAndItsPartnersChangesReachEachOther()
    {
        var run = Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        var before = Coins(run);
        // Sends +25 coins and 1 ticket, with sequence number 1.
        Delta(p, 25, 0, 1, 1);
        Assert.True(Game.RunUntil(() => Coins(run) == before + 25));
        // Clears what arrived earlier, so the next check sees only the host's own delta.
        p.Forget();
        GameplayData.CoinsAdd(7);
        Assert.True(Game.RunUntil(() => p.Has(MsgType.EconomyDelta)));
        Assert.Equal(7, p.Last(MsgType.EconomyDelta).ReadBig());
        // Snapshots are not sent at once, so each poll runs 30 extra frames to bring one sooner.
        Assert.True(Game.RunUntil(() => p.Has(MsgType.EconomySnapshot), 5f, () => Game.Frames(30)));
        var snap = p.Last(MsgType.EconomySnapshot);
        Assert.True(snap.ReadBoolean());
        Assert.Equal(Coins(run), snap.ReadBig());
        // The values skipped here are the deposit, the third big value, the tickets and the debt
        // index. The Int64 that follows acknowledges sequence 1, the partner's delta.
        snap.ReadBig(); snap.ReadBig(); snap.ReadInt64(); snap.ReadBig();
        Assert.Equal(1, snap.ReadInt64());
    }

    [Fact]
    public void AJoinerWaitsForTheHostsSnapshotAndKeepsItsUnackedChanges()
    {
        var run = Game.NewRun();
        using var host = PartnerPeer.HostForSession("Hana");
        Assert.True(Game.RunUntil(() => host.Has(MsgType.EconomySnapshot)));
        // A joiner's own snapshot starts with false, where a host's starts with true.
        Assert.False(host.Last(MsgType.EconomySnapshot).ReadBoolean());
        var before = Coins(run);
        // Until the host's snapshot arrives, a joiner does not apply deltas, so the 1000 coins
        // never land.
        Delta(host, 1000, 0, 0, 0);
        Game.Frames(3);
        Assert.Equal(before, Coins(run));

        // Snapshot body order: host flag, coins, deposit, a zero big value, tickets, debt index,
        // the last acknowledged sequence and a quiet flag.
        void Snapshot(long coins, long debtIndex, long ack, bool quiet) => host.Send(MsgType.EconomySnapshot, w =>
        {
            w.Write(true); w.WriteBig(coins); w.WriteBig(40); w.WriteBig(0); w.Write(9L); w.WriteBig(debtIndex); w.Write(ack); w.Write(quiet);
        });
        Snapshot(500, 0, 0, false);
        Assert.True(Game.RunUntil(() => Coins(run) == 500));
        Assert.Equal(40, Deposit(run));
        Assert.Equal(9, Tickets(run));
        Assert.Contains("Shared money synced with the host.", Game.Session.Toasts);

        host.Forget();
        GameplayData.CoinsAdd(30);
        Assert.True(Game.RunUntil(() => host.Has(MsgType.EconomyDelta)));
        var d = host.Last(MsgType.EconomyDelta);
        d.ReadBig(); d.ReadBig(); d.ReadBig(); d.ReadInt64();
        long seq = d.ReadInt64();
        // The host's next snapshot was taken before our change arrived: it stays on top.
        Snapshot(600, 0, seq - 1, true);
        Assert.True(Game.RunUntil(() => Coins(run) == 630));
        // A quiet correction from another deadline is ignored.
        Snapshot(5, 3, seq, true);
        Game.Frames(3);
        Assert.Equal(630, Coins(run));
    }

    [Fact]
    public void StartingResourcesAndTheDepositThresholdFollowTheMultiplier()
    {
        Game.Start();
        int m = Plugin.Cfg.rules.startingResourcesMultiplier;
        var run = new GameplayData();
        // With a multiplier m, a fresh run starts at 12m coins, 3m tickets and 30m deposit. For
        // example, m = 2 gives 24, 6 and 60.
        Assert.Equal(12 * m, Coins(run));
        Assert.Equal(3 * m, Tickets(run));
        Assert.Equal(30 * m, Deposit(run));
        var live = Game.NewRun();
        // A deposit of exactly the vanilla amount times m counts as nothing deposited. One coin
        // more counts as something.
        Deposit(live) = Plugin.Cfg.rules.vanillaStartingDeposit * m;
        Assert.False(GameplayData.HasDepositedSomething());
        Deposit(live) += 1;
        Assert.True(GameplayData.HasDepositedSomething());
    }
}
