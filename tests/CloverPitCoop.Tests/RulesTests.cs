/*
 * Checks the co-op rule changes. The door needs both keys and both ready messages, death waits
 * until both players are out, and the debt-clear cutscene is held while the partner is dying.
 * Debt, memory-card grants and interest are scaled, and limbs are shared. A joiner takes the
 * host's debt and card, and one without the DLC is refused on a DLC-card run. A PartnerPeer plays
 * the partner over the wire, and the tests feed it status messages and then poll until the session
 * reflects them.
 */
using System.Numerics;
using CloverPitCoop;
using CloverPitCoop.Net;
using HarmonyLib;
using Panik;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// FieldRefAccess gives read and write references to the private roundDeadlineTrail and
    /// interestEarned fields of a GameplayData instance.
    /// </summary>
    static readonly AccessTools.FieldRef<GameplayData, int> Trail = AccessTools.FieldRefAccess<GameplayData, int>("roundDeadlineTrail");
    static readonly AccessTools.FieldRef<GameplayData, BigInteger> Interest = AccessTools.FieldRefAccess<GameplayData, BigInteger>("interestEarned");

    /// <summary>A new run hosted by the session, with the partner in their run.</summary>
    static PartnerPeer Linked(out GameplayData run, int partnerRounds = 2, bool partnerKey = false, bool partnerReady = false, int partnerPhase = 2)
    {
        run = Game.NewRun();
        var p = PartnerPeer.LinkToHost("Bob");
        p.Status(roundsLeft: partnerRounds, key: partnerKey, readyToDie: partnerReady, phase: partnerPhase);
        // Waits until the session reports the partner as in a run. The result of RunUntil is not
        // checked here.
        Game.RunUntil(() => Game.Session.Partner.InRun);
        return p;
    }

    /// <summary>
    /// Sends a full status and then blocks until every checked field of the session's partner view
    /// matches. That way the next assertion sees the new values. The debt index is sent but not
    /// waited on.
    /// </summary>
    static void Status(PartnerPeer p, int rounds = 2, bool key = false, bool ready = false, int phase = 2, long debtIndex = 0, long debt = 100)
    {
        p.Status(roundsLeft: rounds, key: key, readyToDie: ready, phase: phase, debtIndex: debtIndex, debt: debt);
        Game.RunUntil(() => Game.Session.Partner.RoundsLeft == rounds && Game.Session.Partner.HasDoorKey == key && Game.Session.Partner.ReadyToDie == ready && Game.Session.Partner.Phase == phase && Game.Session.Partner.Debt == debt);
    }

    [Fact]
    public void TheDoorNeedsBothKeysAndBothClicks()
    {
        using var p = Linked(out _);
        // hasKey is static and shared across tests, so the finally block resets it.
        DoorScript.hasKey = true;
        try
        {
            // The local key alone is not enough; the partner's status must report a key too.
            Assert.False(DoorScript.IsInConditionToUnlock());
            Status(p, key: true);
            Assert.True(DoorScript.IsInConditionToUnlock());

            // A first click does not open the door. Instead it sends DoorReady with true to the
            // partner.
            GameplayMaster.instance.FCall_DoorOpenTry();
            Assert.False(GameplayMaster.instance.DoorOpened);
            Assert.True(Game.RunUntil(() => p.Has(MsgType.DoorReady)));
            Assert.True(p.Last(MsgType.DoorReady).ReadBoolean());
            // The partner's ready reply completes the pair, and the door opens and the local
            // at-door flag is cleared.
            p.Send(MsgType.DoorReady, w => w.Write(true));
            Assert.True(Game.RunUntil(() => GameplayMaster.instance.DoorOpened));
            Assert.False(GameRules.LocalAtDoor);
        }
        finally { DoorScript.hasKey = false; }
    }

    [Fact]
    public void DeathWaitsForThePartnerAndThenTheyLoseTogether()
    {
        using var p = Linked(out var run, partnerRounds: 2);
        // A trail of 99 pushes the rounds left to zero or below, yet death is withheld while the
        // partner still has 2 rounds.
        Trail(run) = 99;
        Assert.True(GameplayData.RoundsLeftToDeadline() <= 0);
        Assert.False(GameplayMaster.IsDeathCondition(true));
        Status(p, rounds: 0);
        Assert.True(GameplayMaster.IsDeathCondition(true));

        // DieTry fails while the partner is not ready, but it marks the local player ready to die.
        // Once the partner also reports ready, it succeeds and sends GameOver.
        Assert.False(GameplayMaster.instance.DieTry(default, false));
        Assert.True(GameRules.LocalReadyToDie);
        Status(p, rounds: 0, ready: true);
        Assert.True(GameplayMaster.instance.DieTry(default, false));
        Assert.True(Game.RunUntil(() => p.Has(MsgType.GameOver)));

        // A new run clears the local ready flag. A GameOver received from the partner afterwards
        // still forces the Player_Death phase and posts a toast.
        var again = Game.NewRun();
        Assert.True(Game.RunUntil(() => !GameRules.LocalReadyToDie));
        p.Send(MsgType.GameOver);
        Assert.True(Game.RunUntil(() => GameplayMaster.GetGamePhase() == GameplayMaster.GamePhase.Player_Death));
        Assert.Contains("Bob is out. The run is lost.", Game.Session.Toasts);
    }

    [Fact]
    public void TheDeadlineCutsceneWaitsWhileThePartnerIsDying()
    {
        // While the partner's phase is Player_Death, starting the cutscene has no effect. Once the
        // partner is back in Playing, it starts.
        using var p = Linked(out _, partnerPhase: (int)GameplayMaster.GamePhase.Player_Death);
        try
        {
            ATMScript.DebtClearCutsceneStart();
            Assert.False(ATMScript.DebtClearCutsceneIsPlaying());
            Status(p, phase: (int)GameplayMaster.GamePhase.Playing);
            ATMScript.DebtClearCutsceneStart();
            Assert.True(ATMScript.DebtClearCutsceneIsPlaying());
        }
        finally { ATMScript.DebtClearCutsceneEnd(); }
    }

    [Fact]
    public void DebtIsMultipliedAndTheAtmShowsBothPlayersRounds()
    {
        using var p = Linked(out _, partnerRounds: 4);
        // The test expects 100 times debtMultiplier at debt index 0; with a multiplier of 3 that
        // gives 300.
        Assert.Equal(100 * Plugin.Cfg.rules.debtMultiplier, GameplayData.DebtGetExt(0));
        ATMScript.instance.Refresh();
        // The ATM shows the local rounds plus the partner's 4, so 3 local rounds read as "7".
        Assert.Equal((GameplayData.RoundsLeftToDeadline() + 4).ToString(), ATMScript.instance.roundsText);
    }

    [Fact]
    public void AJoinerOwesTheHostsDebtAndPlaysTheHostsMemoryCard()
    {
        var run = Game.NewRun();
        using var host = PartnerPeer.HostForSession("Hana");
        Status(host, debt: 777);
        // As a joiner, the host's reported debt of 777 becomes the local debt.
        Assert.Equal(777, GameplayData.DebtGet());

        var coins = EconomyTests.Coins(run);
        // The host's card becomes the joiner's current modifier without changing the joiner's
        // coins. A later local attempt to set a different card is ignored.
        host.Send(MsgType.MemoryCard, w => w.Write("card_02"));
        Assert.True(Game.RunUntil(() => GameplayData.RunModifier_GetCurrent() == RunModifierScript.Identifier.card_02));
        Assert.Equal(coins, EconomyTests.Coins(run));
        GameplayData.RunModifier_SetCurrent(RunModifierScript.Identifier.card_03, true);
        Assert.Equal(RunModifierScript.Identifier.card_02, GameplayData.RunModifier_GetCurrent());
    }

    /// <summary>
    /// This test postfix adds 20 to the deposit, standing in for a card that pays into it.
    /// </summary>
    static void PayIntoDeposit() => EconomyTests.Deposit(GameplayData.Instance) += 20;

    [Fact]
    public void TheHostsCardIsSharedWithItsGrantsScaledAndInterestGrowsForBoth()
    {
        using var p = Linked(out var run);
        var coins = EconomyTests.Coins(run);
        GameplayData.RunModifier_SetCurrent(RunModifierScript.Identifier.card_05, true);
        // A host setting card_05 gets the card's 50 coins scaled, so a multiplier of 2 adds 100.
        // The card id is also sent to the partner as MemoryCard.
        Assert.Equal(coins + 50 * Plugin.Cfg.rules.startingResourcesMultiplier, EconomyTests.Coins(run));
        Assert.True(Game.RunUntil(() => p.Has(MsgType.MemoryCard)));
        Assert.Equal("card_05", p.Last(MsgType.MemoryCard).ReadString());

        // A card that pays 20 into a deposit of 100 has only those 20 scaled.
        var harmony = new Harmony("tests.deposit-card");
        // Priority.First orders this postfix ahead of lower-priority postfixes on
        // OnRunModifierSet, so the deposit has already grown by 20 when those run.
        harmony.Patch(AccessTools.Method(typeof(RunModifierScript), nameof(RunModifierScript.OnRunModifierSet)),
            postfix: new HarmonyMethod(typeof(RulesTests), nameof(PayIntoDeposit)) { priority = Priority.First });
        try
        {
            EconomyTests.Deposit(run) = 100;
            GameplayData.RunModifier_SetCurrent(RunModifierScript.Identifier.card_05, true);
            // With a multiplier of 3, the deposit of 100 becomes 100 + 60 = 160.
            Assert.Equal(100 + 20 * Plugin.Cfg.rules.startingResourcesMultiplier, EconomyTests.Deposit(run));
        }
        finally { harmony.UnpatchAll(harmony.Id); }

        try
        {
            // During the debt-clear cutscene, interest grows by twice the hypothetical amount, one
            // share for each player.
            ATMScript.DebtClearCutsceneStart();
            var before = Interest(run);
            GameplayData.InterestEarnedGrow();
            Assert.Equal(before + 2 * GameplayData.InterestEarnedHypotetically(), Interest(run));
        }
        finally { ATMScript.DebtClearCutsceneEnd(); }
    }

    [Fact]
    public void LimbsAreSharedAndEquippedLimbsStayPut()
    {
        using var p = Linked(out _);
        try
        {
            // A limb reported by the partner is equipped locally as well, and a toast is posted.
            p.Send(MsgType.SkeletonPiece, w => w.Write("Arm_Left"));
            Assert.True(Game.RunUntil(() => PowerupScript.IsEquipped(PowerupScript.Identifier.Arm_Left)));
            Assert.Contains("Bob found a limb. It's on your skeleton too.", Game.Session.Toasts);
            // Forget drops the recorded messages so that Has only sees what arrives next.
            p.Forget();
            // Equipping a limb locally sends it as SkeletonPiece. While linked, it can be neither
            // put in the drawer nor thrown away.
            Assert.True(PowerupScript.Equip(PowerupScript.Identifier.Head, false, false));
            Assert.True(Game.RunUntil(() => p.Has(MsgType.SkeletonPiece)));
            Assert.Equal("Head", p.Last(MsgType.SkeletonPiece).ReadString());
            Assert.False(PowerupScript.PutInDrawer(PowerupScript.Identifier.Head, false, 0));
            Assert.False(PowerupScript.ThrowAway(PowerupScript.Identifier.Head, false));

            // Alone, an equipped limb is the player's own to move.
            Game.Session.Disconnect();
            Assert.True(PowerupScript.PutInDrawer(PowerupScript.Identifier.Head, false, 0));
        }
        finally { PowerupScript.list_EquippedSkeleton.Clear(); }
    }

    [Fact]
    public void AJoinerWithoutTheDlcIsTurnedAwayFromADlcCardRun()
    {
        // The test relies on the local player not owning the DLC.
        Assert.False(Dlc.LocalOwns);
        Game.NewRun();
        // Disconnecting first lets the run take a DLC card and then host directly on a free port.
        Game.Session.Disconnect();
        GameplayData.RunModifier_SetCurrent(RunModifierScript.Identifier.dlc_card_01, false);
        int port = PartnerPeer.FreePort();
        Game.Session.HostDirect(port);
        using var p = PartnerPeer.Join(port);
        // Hello is resent on each poll while the peer is connected and not yet refused, because
        // the connection may come up after the first poll.
        Assert.True(Game.RunUntil(() => p.Has(MsgType.JoinDenied), 10f, () => { if (p.T.IsConnected && !p.Has(MsgType.JoinDenied)) p.Hello("Bob"); }));
        var denied = p.Last(MsgType.JoinDenied);
        // The refusal carries a reason byte followed by the card id, and the host stays unlinked
        // and posts a toast.
        Assert.Equal(CoopSession.JoinDeniedDlcCard, denied.ReadByte());
        Assert.Equal("dlc_card_01", denied.ReadString());
        Assert.False(Game.Session.IsLinked);
        Assert.Contains(Game.Session.Toasts, t => t.StartsWith("Bob can't join: your memory card"));
        // Disconnecting and starting a new run leaves later tests without the DLC card or a host.
        Game.Session.Disconnect();
        Game.NewRun();
    }
}
