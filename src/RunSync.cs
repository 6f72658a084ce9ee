/*
 * Keeps a joiner on the host's deadline while both are linked and in a run. On the host, Update
 * runs HostUpdate each frame, which watches the partner's reported deadline and, once a mismatch
 * persists, sends a RunState message. On the joiner, Receive checks the message's ranges and
 * stores it in the single `_pending` slot. TryApply writes the stored state into the run through
 * Harmony field refs on a later frame. It then calls SharedEconomy.OnLinked, so money is
 * re-baselined and re-requested once the deadline has moved.
 */
using System;
using System.IO;
using System.Numerics;
using CloverPitCoop.Net;
using HarmonyLib;
using UnityEngine;

namespace CloverPitCoop
{
    /// <summary>
    /// Makes sure both players are on the same deadline.
    ///
    /// The host compares the partner's reported deadline with its own. If they stay apart for
    /// five seconds, the host sends its deadline state every three seconds until the partner
    /// lands on it.
    ///
    /// The partner applies the state once the slot machine is out of the starting and to-debt
    /// states. It keeps the rounds left that the host last saw it on, when known. It restarts
    /// the death countdown if that countdown was running and rounds remain. It then resyncs
    /// the shared money.
    /// </summary>
    internal class RunSync : MonoBehaviour
    {
        public static RunSync Instance { get; private set; }

        /// <summary>
        /// Upper bounds that Receive uses to reject out-of-range RunState values; MaxDebtIndex also
        /// caps the multiplier.
        /// </summary>
        private const long MaxDebtIndex = 1_000_000;
        private const int MaxRounds = 100_000;

        /// <summary>
        /// Harmony field refs read and write GameplayData's non-public deadline fields; HostUpdate
        /// reads them and TryApply writes them.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> OutOfRangeMult =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("debtOutOfRangeMult");
        private static readonly AccessTools.FieldRef<GameplayData, int> RoundOfDeadline =
            AccessTools.FieldRefAccess<GameplayData, int>("roundOfDeadline");
        private static readonly AccessTools.FieldRef<GameplayData, int> Trail =
            AccessTools.FieldRefAccess<GameplayData, int>("roundDeadlineTrail");
        private static readonly AccessTools.FieldRef<GameplayData, int> TrailAtBegin =
            AccessTools.FieldRefAccess<GameplayData, int>("roundDeadlineTrail_AtDeadlineBegin");

        /// <summary>
        /// Unscaled time before which the host will not send again, which spaces RunState messages
        /// 3 seconds apart.
        /// </summary>
        private float _nextSend;
        /// <summary>
        /// Only the first exception from Update is logged, so an error that repeats every frame
        /// does not flood the log.
        /// </summary>
        private bool _logged;
        /// <summary>Host: the (deadline, rounds left) last seen for each partner while in sync, keyed by their id.</summary>
        private readonly System.Collections.Generic.Dictionary<string, (long deadline, int rounds)> _remembered = new System.Collections.Generic.Dictionary<string, (long, int)>();
        /// <summary>Host: when we first noticed the partner on a different deadline, -1 while in sync.</summary>
        private float _mismatchSince = -1f;
        /// <summary>
        /// Joiner: only the newest RunState is kept, so a later message overwrites one not yet
        /// applied.
        /// </summary>
        private (long index, BigInteger mult, int round, int atBegin, int hostRounds)? _pending;

        private CoopSession S => CoopSession.Instance;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            try
            {
                // Leaving the link or the run drops any stored state, so a stale deadline is never
                // applied to a later run.
                if (S == null || !S.IsLinked || !CoopSession.LocalInRun)
                {
                    _pending = null;
                    return;
                }

                if (CoopSession.IsHost) HostUpdate();
                else if (_pending != null) TryApply();
            }
            catch (Exception e)
            {
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogError("RunSync: " + e);
                }
            }
        }

        /// <summary>
        /// Host: compares the partner's last status with our deadline and sends ours while
        /// they stay on a different one.
        /// </summary>
        private void HostUpdate()
        {
            PartnerState p = S.Partner;
            // Only fresh status counts: a partner out of the run, or silent for over 3 seconds, is
            // not chased, and the mismatch timer is left as it is.
            if (!p.InRun || Time.unscaledTime - p.LastStatusTime > 3f) return;

            long mine = GameplayData.DebtIndexGet();
            string pid = S.Transport != null ? S.Transport.PartnerId : "";
            if (p.DebtIndex == mine)
            {
                _mismatchSince = -1f;
                if (pid.Length > 0) _remembered[pid] = (mine, p.RoundsLeft); // their rounds left on this deadline, for a later echo
                return;
            }

            // The timer starts on the first mismatched frame and is reset only when the deadlines
            // match again.
            if (_mismatchSince < 0f) _mismatchSince = Time.unscaledTime;
            // Give the mismatch 5s to settle, then echo our state every 3s until they land on it.
            if (Time.unscaledTime - _mismatchSince < 5f || Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + 3f;

            // The rounds left we last saw them on for this deadline, or -1 for a full deadline
            // when we don't know.
            int hostRounds = -1;
            // Remembered rounds are used only if they were recorded on the host's current
            // deadline. For example, if both were on deadline 4 with 2 rounds left for the partner
            // and the partner drops back to 0, the host sends 2. If the host instead moved on to
            // 5, the record does not match and -1 is sent.
            if (pid.Length > 0 && _remembered.TryGetValue(pid, out (long deadline, int rounds) r) && r.deadline == mine)
                hostRounds = r.rounds;
            GameplayData run = GameplayData.Instance;
            (MemoryStream ms, BinaryWriter w) = Msg.Begin(MsgType.RunState);
            w.Write(mine);
            Msg.WriteBig(w, OutOfRangeMult(run));
            w.Write(RoundOfDeadline(run));
            w.Write(TrailAtBegin(run));
            w.Write(hostRounds);
            S.Send(ms);
            Plugin.Log.LogInfo($"RunSync: {p.Name} is on deadline {p.DebtIndex}, we're on {mine}: sent ours ({(hostRounds >= 0 ? $"{hostRounds} rounds left for them" : "a full deadline for them")}).");
        }

        public void Receive(BinaryReader r)
        {
            long index = r.ReadInt64();
            BigInteger mult = Msg.ReadBig(r);
            int round = r.ReadInt32();
            int atBegin = r.ReadInt32();
            int hostRounds = r.ReadInt32();
            // All fields are read before this check; a host ignores RunState, since only the
            // joiner follows.
            if (CoopSession.IsHost) return;
            // The multiplier must be positive, atBegin may not exceed round so the rounds left are
            // never negative, and -1 is the only allowed negative hostRounds, meaning unknown.
            if (index < 0 || index > MaxDebtIndex || mult.Sign <= 0 || mult > MaxDebtIndex) return;
            if (round < 0 || round > MaxRounds || atBegin < 0 || atBegin > round) return;
            if (hostRounds < -1 || hostRounds > MaxRounds) return;
            _pending = (index, mult, round, atBegin, hostRounds);
        }

        private void TryApply()
        {
            // While in these states the stored state stays set and is retried on the next frame.
            SlotMachineScript.State state = SlotMachineScript.StateGet();
            // not while the machine is starting or heading to the debt screen
            if (state == SlotMachineScript.State.Starting || state == SlotMachineScript.State.ToDebt) return;

            var (newIndex, mult, round, atBegin, hostRounds) = _pending.Value;
            // Cleared before the checks below, so a rejected message is dropped rather than
            // retried; the host resends every 3 seconds while the mismatch lasts.
            _pending = null;

            GameplayData run = GameplayData.Instance;
            if (run == null) return;
            if (GameplayData.DebtIndexGet() == newIndex) return; // already there, nothing changed
            // On the joiner the partner is the host, so this skips a message whose deadline no
            // longer matches the host's latest status.
            if (S.Partner.DebtIndex != newIndex) return; // host deadline is stale

            // Example: round 10 and atBegin 4 give hostRemaining 6. With hostRounds 2, remaining
            // is 2 and Trail becomes 8. With hostRounds -1, remaining is 6 and Trail becomes 4.
            int hostRemaining = round - atBegin;
            // The rounds left the host last saw us on, capped at the host's own count.
            int remaining = hostRounds >= 0 ? Mathf.Min(hostRounds, hostRemaining) : hostRemaining;

            GameplayData.DebtIndexSet(newIndex);
            OutOfRangeMult(run) = mult;
            RoundOfDeadline(run) = round;
            TrailAtBegin(run) = atBegin;
            Trail(run) = Mathf.Max(0, round - remaining);

            // Restart the death countdown if it already started and rounds remain.
            if (remaining > 0 && GameplayMaster.DeathCountdownHasStarted())
                GameplayMaster.DeathCountdownResetRequest(true);

            Plugin.Log.LogInfo($"RunSync: caught up with the host: deadline {newIndex}, {remaining} of {hostRemaining} rounds left.");
            // The toast shows the deadline index plus one, while the log line shows the raw index.
            S.Toast($"Caught up with {S.Partner.Name}'s run: deadline {newIndex + 1}, {remaining} rounds left.");
            // OnLinked resets the delta counters and baseline and, on a joiner, asks the host for
            // a fresh money snapshot for the new deadline.
            SharedEconomy.Instance?.OnLinked();
        }
    }
}
