/*
 * Shares coins, deposit, interest and clover tickets by sending deltas. Each LateUpdate compares
 * the run's values with a stored baseline, sends any difference as EconomyDelta, then
 * re-baselines. ReceiveDelta adds the partner's change to both the run and the baseline, so the
 * change is not echoed back. EconomySnapshot starts with a flag: false is a joiner's request, true
 * carries the host's values, which the joiner applies on top of its unacknowledged changes. The
 * baseline must be reset whenever the run changes or a snapshot lands, or the next delta would
 * resend whole balances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using CloverPitCoop.Net;
using HarmonyLib;
using UnityEngine;

namespace CloverPitCoop
{
    /// <summary>
    /// Keeps the vault shared.
    ///
    /// Each side sends the change in its coins, deposit, interest and clover tickets since its
    /// last baseline, and the other side adds it to its own run. The host's values are
    /// authoritative. A joiner asks for a snapshot when linking or when a new run starts, and
    /// the host pushes a quiet snapshot every few seconds. The joiner numbers its changes.
    /// Changes the host has not yet acknowledged are reapplied on top of each snapshot.
    /// </summary>
    internal class SharedEconomy : MonoBehaviour
    {
        public static SharedEconomy Instance { get; private set; }

        /// <summary>
        /// Harmony field refs give read and write access to the run's non-public money fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Coins =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Deposit =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> Interest =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("interestEarned");
        private static readonly AccessTools.FieldRef<GameplayData, long> Tickets =
            AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

        /// <summary>
        /// The run instance last seen; a different reference marks a new run or the end of one.
        /// </summary>
        private GameplayData _run;
        /// <summary>
        /// Baseline values as of the last send, receive or snapshot; SendDelta measures changes
        /// against these.
        /// </summary>
        private BigInteger _coins, _deposit, _interest;
        private long _tickets;
        /// <summary>
        /// While set, no deltas are sent or applied; only an applied snapshot in ReceiveSnapshot
        /// clears it.
        /// </summary>
        private bool _waitingForSnapshot;
        private float _waitSince;

        // The joiner numbers its changes and the host acks the highest one it has applied.
        // A host snapshot can be taken while a joiner's change is still in flight. Until that
        // change is acked, the joiner keeps it and reapplies it on top of each snapshot, so the
        // change is neither lost nor counted twice.
        private long _sentSeq;
        /// <summary>
        /// Host: the highest joiner sequence number received, echoed in every snapshot.
        /// </summary>
        private long _hostAckSeq;
        private readonly List<(long seq, BigInteger coins, BigInteger deposit, BigInteger interest, long tickets)> _pending = new List<(long, BigInteger, BigInteger, BigInteger, long)>();
        private const int MaxPending = 1024;

        // The host's authoritative values are pushed every ResyncSeconds. This corrects a
        // partner who drifted and cleans up any change lost in flight.
        private float _nextResync;
        private const float ResyncSeconds = 2f;

        private CoopSession S => CoopSession.Instance;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Baseline is reset before the snapshot exchange, so values from before linking are never
        /// sent as a delta.
        /// </summary>
        public void OnLinked()
        {
            // the wire counter lives with the connection
            _sentSeq = 0;
            _hostAckSeq = 0;
            _pending.Clear();
            ResetBaseline();
            if (CoopSession.IsHost) SendSnapshot();
            else RequestSnapshot();
        }

        private void LateUpdate()
        {
            GameplayData live = GameplayData.Instance;
            // A new run re-baselines and returns without sending a delta that frame.
            if (live != _run)
            {
                _run = live;
                ResetBaseline();
                // re-arm the rules for each new run, only once it's real
                if (live != null) GameRules.OnLocalNewRun();
                if (live != null && S != null && S.IsLinked)
                {
                    if (CoopSession.IsHost) SendSnapshot();
                    else RequestSnapshot();
                }
                return;
            }

            // RequestSnapshot restarts `_waitSince`, so an unanswered request is repeated every 5
            // seconds.
            if (_waitingForSnapshot && S != null && S.IsLinked && Time.unscaledTime - _waitSince > 5f)
                RequestSnapshot();

            if (live == null || S == null || !S.IsLinked || _waitingForSnapshot) return;
            // The delta goes out before the snapshot because SendSnapshot resets the baseline.
            // Without it, this frame's change would reach the joiner only through the quiet
            // snapshot, which the joiner skips while waiting or on another deadline.
            if (CoopSession.IsHost && Time.unscaledTime >= _nextResync)
            {
                _nextResync = Time.unscaledTime + ResyncSeconds;
                SendDelta(live);
                SendSnapshot(quiet: true);
                return;
            }
            SendDelta(live);
        }

        private void SendDelta(GameplayData run)
        {
            // Example: coins 150 against a baseline of 100 give dc = 50.
            BigInteger dc = Coins(run) - _coins;
            BigInteger dd = Deposit(run) - _deposit;
            BigInteger di = Interest(run) - _interest;
            long dt = Tickets(run) - _tickets;
            if (dc.IsZero && dd.IsZero && di.IsZero && dt == 0) return;

            // Host deltas carry sequence 0, which never raises the ack. The joiner numbers its
            // deltas from 1 after each OnLinked.
            long seq = 0;
            if (!CoopSession.IsHost)
            {
                seq = ++_sentSeq;
                _pending.Add((seq, dc, dd, di, dt));
                // Past 1024 unacknowledged entries the oldest is discarded, so it is no longer
                // reapplied on top of a snapshot.
                if (_pending.Count > MaxPending) _pending.RemoveAt(0); // cap while nothing gets acked
            }

            (MemoryStream ms, BinaryWriter w) = Msg.Begin(MsgType.EconomyDelta);
            Msg.WriteBig(w, dc);
            Msg.WriteBig(w, dd);
            Msg.WriteBig(w, di);
            w.Write(dt);
            w.Write(seq);
            S.Send(ms);

            // Re-baselining after the send makes each local change go out exactly once.
            ResetBaseline();
        }

        private void ResetBaseline()
        {
            GameplayData run = GameplayData.Instance;
            // With no run the old baseline is kept unchanged.
            if (run == null) return;
            _coins = Coins(run);
            _deposit = Deposit(run);
            _interest = Interest(run);
            _tickets = Tickets(run);
        }

        public void ReceiveDelta(BinaryReader r)
        {
            BigInteger dc = Msg.ReadBig(r);
            BigInteger dd = Msg.ReadBig(r);
            BigInteger di = Msg.ReadBig(r);
            long dt = r.ReadInt64();
            long seq = r.ReadInt64();
            GameplayData run = GameplayData.Instance;
            // The ack advances before the drop check below, so a change the host drops still
            // counts as acknowledged and the joiner stops reapplying it.
            if (CoopSession.IsHost && seq > _hostAckSeq) _hostAckSeq = seq;

            // With no run here, or while we wait for a snapshot, the change is dropped.
            if (run == null || _waitingForSnapshot)
            {
                if (run == null) Plugin.Log.LogInfo($"SharedEconomy: partner change {dc} coins dropped (no run here).");
                return;
            }

            // Logged before clamping, so the log shows the change that would have gone negative.
            if ((Coins(run) + dc).Sign < 0 || (Deposit(run) + dd).Sign < 0)
                Plugin.Log.LogInfo($"SharedEconomy: partner change {dc} coins / {dd} deposit took us below zero; clamped.");
            // Each change is added to both the run and the baseline so the next SendDelta sees no
            // difference. Example: run and baseline at 100, +30 arrives, both become 130 and the
            // delta is 0. With 20 and -50, both clamp to 0.
            Coins(run) = Clamp(Coins(run) + dc);
            _coins = Clamp(_coins + dc);
            Deposit(run) = Clamp(Deposit(run) + dd);
            _deposit = Clamp(_deposit + dd);
            Interest(run) = Clamp(Interest(run) + di);
            _interest = Clamp(_interest + di);
            Tickets(run) = Math.Max(0, Tickets(run) + dt);
            _tickets = Math.Max(0, _tickets + dt);
        }

        /// <summary>
        /// Negative values become zero; all others pass through unchanged.
        /// </summary>
        private static BigInteger Clamp(BigInteger v) => v.Sign < 0 ? BigInteger.Zero : v;

        private void RequestSnapshot()
        {
            // With no run there is no request and no waiting state.
            if (GameplayData.Instance == null) return; // between runs: the host's next push covers us
            _waitingForSnapshot = true;
            _waitSince = Time.unscaledTime;
            (MemoryStream ms, BinaryWriter w) = Msg.Begin(MsgType.EconomySnapshot);
            w.Write(false);
            S.Send(ms);
        }

        public void SendSnapshot(bool quiet = false)
        {
            if (GameplayData.Instance == null || S == null) return;
            // Re-baselining makes the snapshot carry current values and makes the next delta count
            // from this point.
            ResetBaseline();

            (MemoryStream ms, BinaryWriter w) = Msg.Begin(MsgType.EconomySnapshot);
            w.Write(true);
            Msg.WriteBig(w, _coins);
            Msg.WriteBig(w, _deposit);
            Msg.WriteBig(w, _interest);
            w.Write(_tickets);
            // The deadline index lets the joiner skip quiet corrections while on a different
            // deadline.
            Msg.WriteBig(w, GameplayData.DebtIndexGet());
            w.Write(_hostAckSeq);
            w.Write(quiet);
            S.Send(ms);
        }

        public void ReceiveSnapshot(BinaryReader r)
        {
            bool present = r.ReadBoolean();
            if (!present)
            {
                // a joiner asking for our state
                if (CoopSession.IsHost) { if (GameplayData.Instance != null) SendDelta(GameplayData.Instance); SendSnapshot(); }
                return;
            }
            // A host ignores snapshots that carry values.
            if (CoopSession.IsHost) return;

            BigInteger coins = Msg.ReadBig(r);
            BigInteger deposit = Msg.ReadBig(r);
            BigInteger interest = Msg.ReadBig(r);
            long tickets = r.ReadInt64();
            BigInteger debtIndex = Msg.ReadBig(r);
            long ack = r.ReadInt64();
            bool quiet = r.ReadBoolean();

            GameplayData run = GameplayData.Instance;
            if (run == null) return;

            if (quiet)
            {
                // a periodic correction: skip it while we wait for a requested snapshot or
                // sit on a different deadline
                if (_waitingForSnapshot) return;
                if (debtIndex != GameplayData.DebtIndexGet()) return;
            }

            // Flush our unsent change first, so that it is numbered and kept until acked. Then
            // drop what the host has acked and reapply the rest on top of the host's values.
            if (!_waitingForSnapshot) SendDelta(run);

            // Example: pending sequences 3, 4 and 5 hold +10, -5 and +20 coins. With ack 4 only
            // +20 is kept, and host coins of 200 become 220.
            _pending.RemoveAll(p => p.seq <= ack);
            BigInteger pc = BigInteger.Zero, pd = BigInteger.Zero, pi = BigInteger.Zero;
            long pt = 0;
            foreach (var p in _pending) { pc += p.coins; pd += p.deposit; pi += p.interest; pt += p.tickets; }

            BigInteger newCoins = Clamp(coins + pc);
            BigInteger newDeposit = Clamp(deposit + pd);
            BigInteger newInterest = Clamp(interest + pi);
            long newTickets = Math.Max(0, tickets + pt);

            if (quiet && (newCoins != Coins(run) || newDeposit != Deposit(run)))
                Plugin.Log.LogInfo($"SharedEconomy: corrected from the host: coins {Coins(run)} -> {newCoins}, deposit {Deposit(run)} -> {newDeposit}.");
            Coins(run) = newCoins;
            Deposit(run) = newDeposit;
            Interest(run) = newInterest;
            Tickets(run) = newTickets;
            // Re-baselining keeps the applied snapshot from being sent back as a delta.
            ResetBaseline();
            _waitingForSnapshot = false;

            if (quiet) return;

            // Only non-quiet snapshots reach this point. The deadline move itself comes from
            // RunSync's RunState; here the player is only told about it.
            if (debtIndex != GameplayData.DebtIndexGet())
            {
                S.Toast("You and the host are on different deadlines: catching up with the host's run...");
            }
            else
            {
                S.Toast("Shared money synced with the host.");
            }
        }
    }
}
