/*
 * Keeps a run's coins, deposit, interest and clover tickets equal on two linked machines. Each
 * LateUpdate compares the game's values with a stored baseline, sends any nonzero differences as a
 * delta, then moves the baseline forward. The receiver adds the same differences to both its live
 * values and its baseline, so they are not echoed back. On linking or a new run the host pushes a
 * full snapshot and the guest asks for one, and deltas are held off until it arrives. Two Harmony
 * patches scale the starting bank by a configured multiplier and move the "has deposited"
 * threshold to match.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Numerics;
using UnityEngine;

namespace CloverPitCoop
{
    // Coins, Deposit, Interest and tickets live globally on GameplayData; every change on
    // either machine is replayed on the other.
    //
    // Snapshot on start, then plain deltas, plus a periodic resync while waiting for the host's snapshot.
    internal class SharedEconomy : MonoBehaviour
    {
        public static SharedEconomy Instance { get; private set; }

        /// <summary>
        /// These field references read and write GameplayData's private fields directly, both when
        /// polling for changes and when applying the partner's changes.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Coins = AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Deposit = AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Interest = AccessTools.FieldRefAccess<GameplayData, BigInteger>("interestEarned");
        private static readonly AccessTools.FieldRef<GameplayData, long> Tickets = AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

        /// <summary>
        /// The run the baseline belongs to. A different GameplayData.Instance reference means a new
        /// run has started.
        /// </summary>
        private GameplayData _run;
        /// <summary>
        /// The values as last sent or applied. The difference between the live values and these is
        /// what this machine changed locally.
        /// </summary>
        private BigInteger _coins, _deposit, _interest;
        private long _tickets;
        /// <summary>
        /// Set from a snapshot request until the host's snapshot arrives. While set, no deltas are
        /// sent or applied, so changes made before the sync are dropped.
        /// </summary>
        private bool _waitingForSnapshot;
        private float _waitSince;

        private CoopSession S => CoopSession.Instance;

        private void Awake() { Instance = this; }

        // Called the moment a partner is found, not only when a new run starts.
        public void OnLinked()
        {
            // Resetting first keeps money changed before linking from being sent as a delta.
            ResetBaseline();
            if (CoopSession.IsHost) SendSnapshot();
            else RequestSnapshot();
        }

        private void LateUpdate()
        {
            GameplayData now = GameplayData.Instance;
            if (!ReferenceEquals(now, _run))
            {
                _run = now;
                // The new run's starting values become the baseline instead of being counted as a
                // change. The early return skips delta sending on this frame.
                ResetBaseline();
                // A new run resets the shared game rules on this machine.
                if (now != null) GameRules.OnLocalNewRun();
                if (now != null && S != null && S.IsLinked)
                {
                    if (CoopSession.IsHost) SendSnapshot();
                    else RequestSnapshot();
                }
                return;
            }

            // Ask again every five seconds in case the network lost the answer.
            if (_waitingForSnapshot && S != null && S.IsLinked && Time.unscaledTime - _waitSince > 5f) RequestSnapshot();

            if (now == null || S == null || !S.IsLinked || _waitingForSnapshot) return;

            // If the baseline coins are 100 and the live coins are 130, dCoins is 30 and the
            // partner adds 30.
            BigInteger dCoins = Coins(now) - _coins;
            BigInteger dDeposit = Deposit(now) - _deposit;
            BigInteger dInterest = Interest(now) - _interest;
            long dTickets = Tickets(now) - _tickets;

            // Nothing is sent when none of the four values changed.
            if (dCoins.IsZero && dDeposit.IsZero && dInterest.IsZero && dTickets == 0) return;

            var (ms, w) = Net.Msg.Begin(Net.MsgType.EconomyDelta);
            Net.Msg.WriteBig(w, dCoins);
            Net.Msg.WriteBig(w, dDeposit);
            Net.Msg.WriteBig(w, dInterest);
            w.Write(dTickets);
            S.Send(ms, false);

            // Moving the baseline forward stops the same change from being sent again on the next
            // frame.
            ResetBaseline();
        }

        private void ResetBaseline()
        {
            GameplayData now = GameplayData.Instance;
            if (now == null) return;
            _coins = Coins(now);
            _deposit = Deposit(now);
            _interest = Interest(now);
            _tickets = Tickets(now);
        }

        public void ReceiveDelta(BinaryReader r)
        {
            BigInteger dCoins = Net.Msg.ReadBig(r);
            BigInteger dDeposit = Net.Msg.ReadBig(r);
            BigInteger dInterest = Net.Msg.ReadBig(r);
            long dTickets = r.ReadInt64();

            GameplayData now = GameplayData.Instance;
            // All four values are read before this check, so the whole message is consumed even
            // when it is then discarded.
            if (now == null || _waitingForSnapshot) return;

            Coins(now) = Clamp(Coins(now) + dCoins);
            // The baseline moves by the same amount, so the next LateUpdate finds no difference
            // and does not send the change back. Both values floor at zero: with 20 coins and a
            // delta of -50, each becomes 0.
            _coins = Clamp(_coins + dCoins);
            Deposit(now) = Clamp(Deposit(now) + dDeposit);
            _deposit = Clamp(_deposit + dDeposit);
            Interest(now) = Clamp(Interest(now) + dInterest);
            _interest = Clamp(_interest + dInterest);
            Tickets(now) = Math.Max(0, Tickets(now) + dTickets);
            _tickets = Math.Max(0, _tickets + dTickets);
        }

        /// <summary>
        /// Any negative value becomes zero; zero and positive values pass through unchanged.
        /// </summary>
        private static BigInteger Clamp(BigInteger v) => v.Sign < 0 ? BigInteger.Zero : v;

        private void RequestSnapshot()
        {
            if (GameplayData.Instance == null) return;
            _waitingForSnapshot = true;
            // This time stamp drives the five-second retry in LateUpdate.
            _waitSince = Time.unscaledTime;

            var (ms, w) = Net.Msg.Begin(Net.MsgType.EconomySnapshot);
            // A false flag marks a request that carries no values.
            w.Write(false);
            S.Send(ms, false);
        }

        public void SendSnapshot()
        {
            if (GameplayData.Instance == null || S == null) return;
            // Refreshing the baseline puts the current values into the snapshot, and any change
            // not yet sent goes out inside it rather than as a separate delta.
            ResetBaseline();

            var (ms, w) = Net.Msg.Begin(Net.MsgType.EconomySnapshot);
            w.Write(true);
            Net.Msg.WriteBig(w, _coins);
            Net.Msg.WriteBig(w, _deposit);
            Net.Msg.WriteBig(w, _interest);
            w.Write(_tickets);
            // The host's debt index is sent only so the guest can compare it. The guest never
            // overwrites its own.
            Net.Msg.WriteBig(w, GameplayData.DebtIndexGet());
            S.Send(ms, false);
        }

        public void ReceiveSnapshot(BinaryReader r)
        {
            if (!r.ReadBoolean())
            {
                // Guest wants the host's money table; host must never let a guest snapshot overwrite it.
                if (CoopSession.IsHost) SendSnapshot();
                return;
            }

            // Host's table is authority. Guest ignores stray snapshots so money cannot ping-pong.
            if (CoopSession.IsHost) return;

            BigInteger coins = Net.Msg.ReadBig(r);
            BigInteger deposit = Net.Msg.ReadBig(r);
            BigInteger interest = Net.Msg.ReadBig(r);
            long tickets = r.ReadInt64();
            BigInteger hostDebt = Net.Msg.ReadBig(r);

            GameplayData now = GameplayData.Instance;
            if (now == null) return;

            Coins(now) = coins;
            Deposit(now) = deposit;
            Interest(now) = interest;
            Tickets(now) = tickets;
            // The host's values become the baseline, so they are not reported back as a delta.
            ResetBaseline();

            _waitingForSnapshot = false;

            // The money values have already been applied even when the debt indexes differ; only
            // the message shown changes.
            if (hostDebt != GameplayData.DebtIndexGet())
            {
                S.Toast("You and the host are on different deadlines. Start new runs together for a clean game.");
                return;
            }
            S.Toast("Shared money synced with the host.");
        }
    }

    // Everyone draws from the same starting bank instead of the solo run's endowment.
    [HarmonyPatch(typeof(GameplayData), MethodType.Constructor)]
    internal static class StartingResourcesPatch
    {
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Coins = AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Deposit = AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
        private static readonly AccessTools.FieldRef<GameplayData, long> Tickets = AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

        static void Postfix(GameplayData __instance)
        {
            // With a multiplier of 2, the coins, tickets and deposit that the constructor set are
            // each doubled.
            int m = Plugin.Cfg.rules.startingResourcesMultiplier;
            Coins(__instance) *= m;
            Tickets(__instance) *= m;
            Deposit(__instance) *= m;
        }
    }

    [HarmonyPatch(typeof(GameplayData), "HasDepositedSomething")]
    internal static class HasDepositedPatch
    {
        static bool Prefix(ref bool __result)
        {
            // Scales with the starting bank.
            __result = GameplayData.DepositGet() > (long)(Plugin.Cfg.rules.vanillaStartingDeposit * Plugin.Cfg.rules.startingResourcesMultiplier);
            // Returning false skips the original method, so this result replaces it.
            return false;
        }
    }
}
