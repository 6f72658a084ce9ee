/*
 * Enforces the co-op rules through Harmony patches on game methods and through messages exchanged
 * via CoopSession. Local events (door clicks, equipped limbs, the chosen memory card, a death) are
 * sent as Msg messages. The Receive methods apply the partner's events, usually deferred with
 * S.Defer and wrapped in CoopSession.ApplyingRemote so the patches neither block them nor echo
 * them back. Flags such as _rawDoorCheck and _doorGo let this code call patched game methods while
 * bypassing its own rules. Per-run state is cleared by OnLocalNewRun, and each rule is switched by
 * a field of Plugin.Cfg.rules.
 */
using System;
using System.Numerics;
using CloverPitCoop.Net;
using HarmonyLib;
using Panik;
using UnityEngine;

namespace CloverPitCoop
{
    internal static class GameRules
    {
        /// <summary>
        /// While true, DoorPatch leaves the game's answer untouched, so only the local key is
        /// considered.
        /// </summary>
        static bool _rawDoorCheck;

        static CoopSession S => CoopSession.Instance;
        /// <summary>
        /// False without a session, so every patch that checks it first leaves single-player
        /// behaviour unchanged.
        /// </summary>
        static bool Linked => S != null && S.IsLinked;

        // Parses an enum name sent by the partner; numeric names are refused, so only
        // defined members pass.
        public static bool TryParseId<T>(string name, out T id) where T : struct
        {
            id = default;
            // The length cap and the leading-character checks run before parsing. IsDefined also
            // rejects comma-joined names such as "A, B", whose combined value is not a single
            // member.
            if (string.IsNullOrEmpty(name) || name.Length > 64 || char.IsDigit(name[0]) || name[0] == '-') return false;
            return Enum.TryParse(name, false, out id) && Enum.IsDefined(typeof(T), id);
        }

        public static bool IsSafeToApplyRemote()
        {
            // True only in the Playing phase with no dialogue, no debt cutscene and no spin in
            // progress.
            if (GameplayMaster.instance == null) return false;
            if (GameplayMaster.GetGamePhase() != GameplayMaster.GamePhase.Playing) return false;
            if (DialogueScript.IsEnabled() || ATMScript.DebtClearCutsceneIsPlaying() || SlotMachineScript.IsSpinning()) return false;
            return true;
        }

        // Asks the game directly, bypassing the both-keys rule below.
        public static bool LocalHasDoorKey()
        {
            // Same pattern as the raw flag in Dlc: the flag is set around the call and always
            // reset in finally.
            _rawDoorCheck = true;
            try { return DoorScript.IsInConditionToUnlock(); }
            catch { return false; }
            finally { _rawDoorCheck = false; }
        }

        /// <summary>The partner just connected: the host sends its memory card, and both
        /// send their equipped limbs.</summary>
        public static void OnLinked()
        {
            // Only the host sends its card, and only once one is picked. Both sides send their
            // limbs.
            if (CoopSession.IsHost && GameplayData.Instance != null && GameplayData.RunModifier_AlreadyPicked())
                SendMemoryCard(GameplayData.RunModifier_GetCurrent());
            SendAllSkeletonPieces();
        }

        public static void ReceiveGameOver()
        {
            // The toast shows at once, but the death itself is deferred.
            if (S == null || !Plugin.Cfg.rules.loseTogether) return;
            S.PartnerDied = true;
            S.Toast(S.Partner.Name + " is out. The run is lost.");
            S.Defer(() =>
            {
                // A run that has already been won is not killed. ApplyingRemote makes DiePatch let
                // the death through and stops its Postfix from sending GameOver back.
                if (GameplayMaster.instance == null || GameplayMaster.GetGamePhase() == GameplayMaster.GamePhase.Win) return;
                CoopSession.ApplyingRemote = true;
                try { GameplayMaster.instance.DieTry(default, false); }
                finally { CoopSession.ApplyingRemote = false; }
            }, true);
        }

        // ---------------------------------------------------------------------
        // Both players have to click the door: the first click waits for the
        // other, a second click cancels, and the door opens once both are there.
        public static bool LocalAtDoor { get; private set; }
        /// <summary>
        /// Set only by the partner's DoorReady messages.
        /// </summary>
        public static bool PartnerAtDoor { get; private set; }

        public static void ResetDoor() { LocalAtDoor = false; PartnerAtDoor = false; }

        static void SendDoor(bool ready)
        {
            // The payload is a single bool: true for arriving at the door, false for stepping
            // away.
            var (ms, w) = Msg.Begin(MsgType.DoorReady);
            w.Write(ready);
            S.Send(ms);
        }

        static bool _doorGo;

        static void OpenDoorNow()
        {
            if (GameplayMaster.instance == null) return;
            // _doorGo makes DoorClickPatch pass this call to the game. The finally clears both
            // door flags even if opening fails, so nobody is left waiting.
            _doorGo = true;
            try { GameplayMaster.instance.FCall_DoorOpenTry(); }
            finally { _doorGo = false; ResetDoor(); }
        }

        /// <summary>
        /// Trace: A clicks and waits, then B clicks and opens its own door through DoorClickPatch
        /// because PartnerAtDoor is set. B's true then reaches A here with LocalAtDoor set, so A
        /// opens too. Each side opens its own door.
        /// </summary>
        public static void ReceiveDoorReady(System.IO.BinaryReader r)
        {
            bool ready = r.ReadBoolean();
            PartnerAtDoor = ready;
            if (!ready) { S.Toast(S.Partner.Name + " stepped away from the door."); return; }
            if (LocalAtDoor) { S.Defer(OpenDoorNow, true); return; }
            S.Toast(S.Partner.Name + " is at the door. Click the door to leave together.");
        }

        // ---------------------------------------------------------------------
        // True on the client while its own deadline cutscene plays; its baseline
        // deadline rewards are stripped there.
        private static bool ClientInCutscene => Linked && !CoopSession.IsHost && ATMScript.DebtClearCutsceneIsPlaying();

        // ---------------------------------------------------------------------
        // Skeleton limbs: a limb found by one player is equipped for the other too,
        // and equipped limbs can be locked in place.

        internal static bool IsSkeleton(PowerupScript.Identifier id)
        {
            // A null lookup counts as not a limb.
            var p = PowerupScript.GetPowerup_Quick(id);
            return p != null && p.category == PowerupScript.Category.Skeleton;
        }

        static void SendSkeletonPiece(PowerupScript.Identifier id)
        {
            var (ms, w) = Msg.Begin(MsgType.SkeletonPiece);
            // Sent by enum name and parsed back with TryParseId.
            w.Write(id.ToString());
            S.Send(ms);
        }

        static void SendAllSkeletonPieces()
        {
            if (!Plugin.Cfg.rules.sharedSkeleton || GameplayData.Instance == null) return;
            // Resends every equipped limb, for example right after linking.
            foreach (var p in PowerupScript.list_EquippedSkeleton)
                if (p != null) SendSkeletonPiece(p.identifier);
        }

        public static void ReceiveSkeletonPiece(System.IO.BinaryReader r)
        {
            string raw = r.ReadString();
            // The string is always read first. Unknown names, non-limbs, or the rule being off
            // drop the message silently.
            if (!Plugin.Cfg.rules.sharedSkeleton || !TryParseId<PowerupScript.Identifier>(raw, out var id) || !IsSkeleton(id)) return;
            S.Defer(() =>
            {
                // Together with ApplyingRemote, which stops EquipPatch from resending, this keeps
                // a limb from bouncing back and forth.
                if (PowerupScript.IsEquipped(id)) return;    // already on my skeleton
                CoopSession.ApplyingRemote = true;
                try
                {
                    PowerupScript.EquipFlag_IgnoreSpaceCondition();
                    if (PowerupScript.Equip(id, false, false)) S.Toast(S.Partner.Name + " found a limb. It's on your skeleton too.");
                }
                finally { CoopSession.ApplyingRemote = false; }
            }, false);
        }

        // ---------------------------------------------------------------------
        // The host's memory card applies to both, replacing the client's own pick.
        // A DLC memory card is refused on a client where the DLC is not active.
        static RunModifierScript.Identifier? _hostCard;
        /// <summary>
        /// The run the host's card was applied to, compared by reference to GameplayData.Instance.
        /// A different instance counts as a different run.
        /// </summary>
        static GameplayData _cardAppliedRun;

        /// <summary>A new run starts: forget the previous run's door clicks, and the host
        /// sends this run's card, or that there is none yet.</summary>
        public static void OnLocalNewRun()
        {
            if (S == null) return;
            // The door, death and readiness flags from the previous run must not carry over.
            S.PartnerDied = false;
            LocalReadyToDie = false;
            ResetDoor();
            if (!Linked) return;
            if (CoopSession.IsHost)
            {
                // An empty name tells the client there is no card yet. The client then clears
                // _hostCard and holds back its own pick.
                if (GameplayData.RunModifier_AlreadyPicked()) SendMemoryCard(GameplayData.RunModifier_GetCurrent());
                else { var (ms, w) = Msg.Begin(MsgType.MemoryCard); w.Write(""); S.Send(ms); }
            }
        }

        /// <summary>True when the shared memory card of this run is a DLC card.</summary>
        public static bool HostDlcCard(out RunModifierScript.Identifier card)
        {
            card = RunModifierScript.Identifier.NONE;
            // False when sharing is off, there is no run data, or no card has been picked.
            if (!Plugin.Cfg.rules.shareHostMemoryCard || GameplayData.Instance == null || !GameplayData.RunModifier_AlreadyPicked()) return false;
            card = GameplayData.RunModifier_GetCurrent();
            return Dlc.IsDlcCard(card);
        }

        static void SendMemoryCard(RunModifierScript.Identifier id)
        {
            // The host never sends a DLC card to a partner who lacks the DLC. DenyForDlc is called
            // instead.
            if (CoopSession.IsHost && Plugin.Cfg.rules.shareHostMemoryCard && Dlc.IsDlcCard(id) && !S.Partner.HasDlc)
            {
                S.DenyForDlc(S.Partner.Name, id);
                return;
            }
            var (ms, w) = Msg.Begin(MsgType.MemoryCard);
            w.Write(id.ToString());
            S.Send(ms);
        }

        public static void ReceiveMemoryCard(System.IO.BinaryReader r)
        {
            // Only clients with sharing enabled act on this message.
            if (CoopSession.IsHost || !Plugin.Cfg.rules.shareHostMemoryCard) return;
            string raw = r.ReadString();
            if (raw.Length == 0) { _hostCard = null; return; }    // the host picked no card this run
            if (!TryParseId<RunModifierScript.Identifier>(raw, out var id)) return;
            // Refused with a toast, and _hostCard keeps its previous value.
            if (Dlc.IsDlcCard(id) && !Dlc.LocalActive)
            {
                S.Toast("The host is playing \"" + Dlc.CardLabel(id) + "\", a DLC memory card. The DLC is off on your side (not owned, or switched off for this run).");
                return;
            }
            _hostCard = id;
            if (GameplayData.Instance == null) return;
            // Counts either a card the game already reports or one this code applied to the same
            // run.
            bool picked = GameplayData.RunModifier_AlreadyPicked() || ReferenceEquals(_cardAppliedRun, GameplayData.Instance);
            // A resend of the card already in place, for example after relinking, changes nothing
            // and shows no toast.
            if (picked && GameplayData.RunModifier_GetCurrent() == id) return;
            _cardAppliedRun = GameplayData.Instance;
            // Marked as remote, so the card patch below lets this one through.
            CoopSession.ApplyingRemote = true;
            try
            {
                // CardPatch lets this call through because ApplyingRemote is set. OnRunModifierSet
                // is then called directly, and CardGrantPatch undoes the card's grants on the
                // client.
                GameplayData.RunModifier_SetCurrent(id, false);
                RunModifierScript.OnRunModifierSet(id);
                S.Toast((picked ? "Memory card switched to " : "Memory card: ") + id + " (the host's).");
                Plugin.Log.LogInfo($"GameRules: memory card set to the host's {id}{(picked ? " (replacing ours)" : "")}.");
            }
            finally { CoopSession.ApplyingRemote = false; }
        }

        // ---------------------------------------------------------------------
        // Death and the deadline are held while the partner can still play.
        public static bool LocalReadyToDie;
        /// <summary>
        /// True only inside ATMScript.UpdateStrings, so RoundsShownPatch changes just the displayed
        /// count.
        /// </summary>
        static bool _inAtmText;
        static float _nextDeadlineToast;
        /// <summary>
        /// Snapshot of the deadline being settled, used to compute the baseline rewards to strip.
        /// </summary>
        static BigInteger _cutsceneDebtIndex;
        static int _cutsceneRoundsLeft;

        /// <summary>
        /// Direct references to private GameplayData fields, used to snapshot and rewrite grants in
        /// CardGrantPatch.
        /// </summary>
        static readonly AccessTools.FieldRef<GameplayData, BigInteger> FCoins = AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
        static readonly AccessTools.FieldRef<GameplayData, BigInteger> FDeposit = AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
        static readonly AccessTools.FieldRef<GameplayData, long> FTickets = AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

        // ---------------------------------------------------------------------
        [HarmonyLib.HarmonyPatch(typeof(GameplayData), nameof(GameplayData.DebtGetExt))]
        static class DebtPatch
        {
            static void Postfix(BigInteger debtIndex, ref BigInteger __result)
            {
                // The multiplier is applied first. The host's debt then replaces the result
                // outright, without the multiplier, but only when both players are on the same
                // deadline and it is the current one.
                __result *= Plugin.Cfg.rules.debtMultiplier;
                // The client owes the host's debt for the deadline both are on.
                if (Plugin.Cfg.rules.clientUsesHostDebt && GameRules.Linked && !CoopSession.IsHost && S.Partner.Debt.Sign > 0 && debtIndex == S.Partner.DebtIndex && debtIndex == GameplayData.DebtIndexGet())
                    __result = S.Partner.Debt;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ATMScript), "UpdateStrings")]
        static class AtmTextPatch
        {
            static void Prefix() => _inAtmText = true;
            /// <summary>
            /// A finalizer runs even if UpdateStrings throws, so the flag never stays set.
            /// </summary>
            static void Finalizer() => _inAtmText = false;
        }

        [HarmonyLib.HarmonyPatch(typeof(GameplayData), nameof(GameplayData.RoundsLeftToDeadline))]
        static class RoundsShownPatch
        {
            static void Postfix(ref int __result)
            {
                // Example: 2 rounds left locally and 3 for the partner shows 5. A negative partner
                // count adds 0.
                if (_inAtmText && Plugin.Cfg.rules.atmShowsCombinedRounds && GameRules.Linked && S.Partner.InRun)
                    __result += Mathf.Max(0, S.Partner.RoundsLeft);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GameplayMaster), nameof(GameplayMaster.IsDeathCondition))]
        static class DeathWaitPatch
        {
            static float _nextToast;
            static void Postfix(bool considerRounds, ref bool __result)
            {
                // Any check that finds no death clears the local ready-to-die flag.
                if (considerRounds && !__result) LocalReadyToDie = false;
                if (!__result || !considerRounds || !GameRules.Linked || !S.Partner.InRun || !Plugin.Cfg.rules.waitForPartnerRoundsBeforeDying) return;
                bool theirDeath = S.Partner.Phase == (int)GameplayMaster.GamePhase.Player_Death;
                // Example: out of rounds while the partner still has 2 left, so no death. A
                // partner in the Player_Death phase also holds the death. Once PartnerDied is set,
                // the hold ends.
                if ((S.Partner.RoundsLeft > 0 || theirDeath) && !S.PartnerDied)
                {
                    __result = false;
                    LocalReadyToDie = false;
                    // Unscaled time keeps the 20-second toast spacing independent of the game's
                    // time scale.
                    if (Time.unscaledTime > _nextToast)
                    {
                        _nextToast = Time.unscaledTime + 20f;
                        S.Toast(S.Partner.RoundsLeft > 0 ? $"Out of rounds. Waiting for {S.Partner.Name} ({S.Partner.RoundsLeft} left)..." : $"Out of rounds. {S.Partner.Name} is playing their last round...");
                    }
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GameplayMaster), nameof(GameplayMaster.DieTry))]
        static class DiePatch
        {
            static float _nextToast;
            static bool Prefix(GameplayMaster __instance, bool callLastChanceCallback, ref bool __result)
            {
                // Remote deaths, a partner already dead or out of the run, or the rule being off
                // let the game proceed.
                if (!GameRules.Linked || CoopSession.ApplyingRemote || S.PartnerDied || !S.Partner.InRun || !Plugin.Cfg.rules.holdDeathForPartnerLastChance) return true;
                // The game's own last-chance callback still runs first.
                if (callLastChanceCallback && __instance.onDeathLastChance != null) return true;
                // The death proceeds once the partner also reports ReadyToDie or has already won.
                if (S.Partner.ReadyToDie || S.Partner.Phase == (int)GameplayMaster.GamePhase.Win) return true;
                LocalReadyToDie = true;
                __result = false;
                if (Time.unscaledTime > _nextToast)
                {
                    _nextToast = Time.unscaledTime + 15f;
                    S.Toast("Out of luck... waiting to see if " + S.Partner.Name + " can save the run.");
                }
                return false;
            }

            static void Postfix(bool __result)
            {
                if (!__result || CoopSession.ApplyingRemote || !GameRules.Linked || !Plugin.Cfg.rules.loseTogether) return;
                // Only a real local death sends GameOver, with an empty payload. Remote-applied
                // deaths do not.
                S.Send(Msg.Begin(MsgType.GameOver).Item1);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(DoorScript), nameof(DoorScript.IsInConditionToUnlock))]
        static class DoorPatch
        {
            static float _nextToast;
            static void Postfix(ref bool __result)
            {
                // The game must already grant the door, since only a true result is ever turned to
                // false.
                if (_rawDoorCheck || !__result || !GameRules.Linked || !Plugin.Cfg.rules.doorNeedsBothKeys) return;
                if (!S.Partner.HasDoorKey)
                {
                    __result = false;
                    if (Time.unscaledTime > _nextToast) { _nextToast = Time.unscaledTime + 10f; S.Toast("The door needs both keys. " + S.Partner.Name + " doesn't have theirs yet."); }
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GameplayMaster), nameof(GameplayMaster.FCall_DoorOpenTry))]
        static class DoorClickPatch
        {
            static bool Prefix()
            {
                if (_doorGo || !GameRules.Linked || !Plugin.Cfg.rules.doorNeedsBothClicks) return true;
                // Without the keys the game's own handling stands.
                if (!GameRules.LocalHasDoorKey() || (Plugin.Cfg.rules.doorNeedsBothKeys && !S.Partner.HasDoorKey)) return true;
                // A second click while waiting cancels and tells the partner.
                if (GameRules.LocalAtDoor)
                {
                    GameRules.LocalAtDoor = false;
                    GameRules.SendDoor(false);
                    S.Toast("You stepped away from the door.");
                    return false;
                }
                GameRules.LocalAtDoor = true;
                GameRules.SendDoor(true);
                // The partner is already waiting, so the door opens right away.
                if (GameRules.PartnerAtDoor) { GameRules.OpenDoorNow(); return false; }
                S.Toast("Waiting for " + S.Partner.Name + " to click the door. Click it again to cancel.");
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ATMScript), nameof(ATMScript.DebtClearCutsceneStart))]
        static class DeadlineWaitPatch
        {
            static bool Prefix()
            {
                // The cutscene is held only while the partner is in the Player_Death phase.
                if (!GameRules.Linked || !Plugin.Cfg.rules.holdDeadlineWhilePartnerSpins || !S.Partner.InRun || S.Partner.Phase != (int)GameplayMaster.GamePhase.Player_Death) return true;
                if (Time.unscaledTime > _nextDeadlineToast) { _nextDeadlineToast = Time.unscaledTime + 15f; S.Toast("Deadline paid. Waiting for " + S.Partner.Name + " to finish their round..."); }
                return false;
            }

            // Remembers which deadline the cutscene settles, so the client's baseline
            // rewards for it can be stripped once.
            static void Postfix()
            {
                // Nothing is recorded if the cutscene did not actually start.
                if (!ATMScript.DebtClearCutsceneIsPlaying()) return;
                _cutsceneDebtIndex = GameplayData.DebtIndexGet();
                _cutsceneRoundsLeft = Mathf.Max(GameplayData.RoundsLeftToDeadline(), 0);
                // Only a linked client arms the strip flags. The host keeps its baseline rewards.
                bool armed = Linked && !CoopSession.IsHost;
                _baseInterestPending = armed;
                _baseTicketsPending = armed;
            }
        }

        // ---------------------------------------------------------------------
        // Armed by the cutscene above on the client, and cleared as soon as the
        // matching baseline reward has been stripped.
        static bool _baseTicketsPending;
        static bool _baseInterestPending;

        [HarmonyLib.HarmonyPatch(typeof(GameplayData), nameof(GameplayData.CloverTicketsAdd))]
        static class DeadlineTicketsPatch
        {
            static void Prefix(ref long value, bool addToStats)
            {
                // Only the first stats-counted ticket grant during the client's cutscene is
                // reduced.
                if (!_baseTicketsPending || !addToStats || !GameRules.ClientInCutscene) return;
                _baseTicketsPending = false;
                // Example: 10 tickets with a baseline of 4 become 6. A baseline larger than the
                // grant yields 0, never a negative value.
                long strip = GameplayData.DeadlineReward_CloverTickets(_cutsceneRoundsLeft);
                value = Math.Max(0, value - strip);
            }
        }

        // Skips the client's baseline deadline interest, matched by its amount.
        [HarmonyLib.HarmonyPatch(typeof(GameplayData), nameof(GameplayData.InterestEarnedGrow_Manual))]
        static class DeadlineInterestPatch
        {
            static bool Prefix(BigInteger value)
            {
                if (!_baseInterestPending || !GameRules.ClientInCutscene) return true;
                // Grants of any other amount pass, so only the baseline interest is skipped.
                if (value != GameplayData.DeadlineReward_CoinsGet(_cutsceneDebtIndex)) return true;
                _baseInterestPending = false;
                return false;
            }
        }

        // ---------------------------------------------------------------------
        [HarmonyLib.HarmonyPatch(typeof(PowerupScript), nameof(PowerupScript.Equip))]
        static class EquipPatch
        {
            static void Postfix(PowerupScript.Identifier identifier, bool isInitializationCall, bool __result)
            {
                // Only successful local equips outside initialization are shared. Remote ones are
                // not echoed.
                if (!__result || isInitializationCall || CoopSession.ApplyingRemote || !GameRules.Linked || !Plugin.Cfg.rules.sharedSkeleton) return;
                if (GameRules.IsSkeleton(identifier)) GameRules.SendSkeletonPiece(identifier);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(PowerupScript), nameof(PowerupScript.PutInDrawer))]
        static class NoDrawerPatch
        {
            static bool Prefix(PowerupScript.Identifier identifier, bool isInitializationCall, ref bool __result)
            {
                if (isInitializationCall || !GameRules.Linked || !Plugin.Cfg.rules.lockEquippedLimbs) return true;
                // A locked limb refuses to go into the drawer and reports failure.
                if (GameRules.IsSkeleton(identifier) && PowerupScript.IsEquipped(identifier)) { __result = false; return false; }
                return true;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(PowerupScript), nameof(PowerupScript.ThrowAway))]
        static class NoThrowPatch
        {
            static bool Prefix(PowerupScript.Identifier identifier, bool isInitializationCall, ref bool __result)
            {
                if (isInitializationCall || !GameRules.Linked || !Plugin.Cfg.rules.lockEquippedLimbs) return true;
                // Likewise refuses to throw away an equipped limb.
                if (GameRules.IsSkeleton(identifier) && PowerupScript.IsEquipped(identifier)) { __result = false; return false; }
                return true;
            }
        }

        // Memory card. On the client, its own pick is replaced by the host's card, or
        // held back until the host's card arrives; once applied for this run, further
        // picks are ignored. The host sends every card it sets.
        [HarmonyLib.HarmonyPatch(typeof(GameplayData), nameof(GameplayData.RunModifier_SetCurrent))]
        static class CardPatch
        {
            /// <summary>
            /// __state carries the original setByPlayer value to the Postfix.
            /// </summary>
            static bool Prefix(ref RunModifierScript.Identifier identifier, ref bool setByPlayer, out bool __state)
            {
                __state = false;
                if (CoopSession.ApplyingRemote || !GameRules.Linked || CoopSession.IsHost || !Plugin.Cfg.rules.shareHostMemoryCard) return true;
                // The host's card is already applied to this run, so further picks are dropped.
                if (GameRules._cardAppliedRun != null && ReferenceEquals(GameRules._cardAppliedRun, GameplayData.Instance)) return false;
                if (GameRules._hostCard.HasValue)
                {
                    GameRules._cardAppliedRun = GameplayData.Instance;
                    identifier = GameRules._hostCard.Value;
                    // The game receives setByPlayer as false. When the original was true, the
                    // Postfix calls OnRunModifierSet itself.
                    __state = setByPlayer;                 // applied in the Postfix instead
                    setByPlayer = false;
                    return true;
                }
                // No host card has arrived yet, so this pick is dropped.
                S.Toast("Your memory card will be the host's. Waiting for them to pick...");
                return false;
            }

            static void Postfix(RunModifierScript.Identifier identifier, bool __state)
            {
                if (__state) RunModifierScript.OnRunModifierSet(identifier);
                // Every card the host sets is forwarded. SendMemoryCard refuses DLC cards for
                // partners without the DLC.
                if (CoopSession.IsHost && GameRules.Linked && !CoopSession.ApplyingRemote && Plugin.Cfg.rules.shareHostMemoryCard)
                    GameRules.SendMemoryCard(identifier);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(RunModifierScript), nameof(RunModifierScript.OnRunModifierSet))]
        static class CardGrantPatch
        {
            // Snapshot before the card's grants, so they can be measured afterwards.
            static void Prefix(out (BigInteger, BigInteger, long) __state)
            {
                var d = GameplayData.Instance;
                // default when there is no run data. The Postfix returns early in that case
                // anyway.
                __state = d != null ? (FCoins(d), FDeposit(d), FTickets(d)) : default;
            }

            static void Postfix((BigInteger, BigInteger, long) __state)
            {
                var d = GameplayData.Instance;
                if (d == null) return;
                // A client playing the host's card gets none of its grants.
                if (GameRules.Linked && !CoopSession.IsHost && Plugin.Cfg.rules.shareHostMemoryCard)
                {
                    // Restores the snapshot, undoing every coin, deposit and ticket change made by
                    // the card.
                    FCoins(d) = __state.Item1; FDeposit(d) = __state.Item2; FTickets(d) = __state.Item3;
                    return;
                }
                if (!Plugin.Cfg.rules.scaleMemoryCardGrants) return;
                int mult = Plugin.Cfg.rules.startingResourcesMultiplier;
                BigInteger dCoins = FCoins(d) - __state.Item1;
                long dTickets = FTickets(d) - __state.Item3;
                // Only positive gains are scaled. Example: with mult 3, a 100-coin grant gets 200
                // more, 300 in total.
                if (dCoins.Sign > 0) FCoins(d) += dCoins * (mult - 1);
                if (dTickets > 0) FTickets(d) += dTickets * (mult - 1);
                // Likewise only a gain in the deposit is scaled, not the balance it had. Example: 20
                // to 70 with mult 3 gives 170.
                BigInteger dDeposit = FDeposit(d) - __state.Item2;
                if (dDeposit.Sign > 0) FDeposit(d) += dDeposit * (mult - 1);
            }
        }

        // With this card, the client skips its own interest growth during the deadline
        // cutscene, and the host grows it once more for the partner.
        [HarmonyLib.HarmonyPatch(typeof(GameplayData), nameof(GameplayData.InterestEarnedGrow))]
        static class InterestsGrowPatch
        {
            static bool Prefix()
            {
                // With card_05, a client in its deadline cutscene skips the game's interest growth
                // entirely.
                if (ClientInCutscene && GameplayData.RunModifier_GetCurrent() == RunModifierScript.Identifier.card_05) return false;
                return true;
            }

            static void Postfix()
            {
                // Linked clients never pay this extra growth.
                if (!Plugin.Cfg.rules.interestsGrowPaysForBoth || (Linked && !CoopSession.IsHost)) return;
                if (GameplayData.RunModifier_GetCurrent() != RunModifierScript.Identifier.card_05 || !ATMScript.DebtClearCutsceneIsPlaying()) return;
                // A second growth by the hypothetical amount, paid during the host's cutscene with
                // card_05.
                GameplayData.InterestEarnedGrow_Manual(GameplayData.InterestEarnedHypotetically());
            }
        }
    }
}
