#nullable disable

using System;
using System.IO;
using System.Numerics;
using CloverPitCoop.Net;
using HarmonyLib;
using UnityEngine;

namespace CloverPitCoop
{
    /// <summary>
    /// How a shared run differs from a normal one. Every patch here starts by
    /// asking the session if it is linked, so a normal single-player run is
    /// untouched.
    /// </summary>
    internal static class GameRules
    {
        /// <summary>
        /// Ids off the wire are only ever handed to Enum.IsDefined; a crafted
        /// name must never reach Enum.Parse, which treats the string as a
        /// comma separated list of flags.
        /// </summary>
        public static bool TryParseId<T>(string name, out T id) where T : struct
        {
            id = default(T);
            // Enum.TryParse also accepts numeric text, so a leading digit or minus is refused to
            // keep plain numbers out; the 64 cap bounds what a peer can send.
            if (string.IsNullOrEmpty(name) || name.Length > 64 || char.IsDigit(name[0]) || name[0] == '-')
            {
                return false;
            }
            // Case must match exactly. A comma list of names can parse to an OR of values, and
            // IsDefined refuses it unless that exact value is declared.
            return Enum.TryParse(name, false, out id) && Enum.IsDefined(typeof(T), id);
        }

        private static CoopSession S => CoopSession.Instance;
        /// <summary>
        /// Checks S for null first, so callers can read S.IsLinked through this without a null
        /// check of their own.
        /// </summary>
        private static bool Linked => S != null && S.IsLinked;

        /// <summary>True while the door is shut and one of us has already clicked.</summary>
        public static bool LocalAtDoor { get; private set; }
        /// <summary>True once the partner has clicked too.</summary>
        public static bool PartnerAtDoor { get; private set; }

        public static void ResetDoor()
        {
            LocalAtDoor = false;
            PartnerAtDoor = false;
        }

        /// <summary>
        /// Set while asking only about our own key, so DoorPatch leaves the
        /// answer alone.
        /// </summary>
        private static bool _rawDoorCheck;

        public static bool LocalHasDoorKey()
        {
            // DoorPatch would otherwise turn our own true into false whenever the partner lacks a
            // key.
            _rawDoorCheck = true;
            try { return DoorScript.IsInConditionToUnlock(); }
            catch { return false; }
            finally { _rawDoorCheck = false; }
        }

        /// <summary>
        /// Remote state is only applied while the run is playing, and not mid
        /// cutscene, slot spin or dialogue.
        /// </summary>
        public static bool IsSafeToApplyRemote()
        {
            // Checked first, because every later check reads game state.
            if (GameplayMaster.instance == null)
            {
                return false;
            }
            if (GameplayMaster.GetGamePhase() != GameplayMaster.GamePhase.Running)
            {
                return false;
            }
            if (DialogueScript.IsEnabled() || ATMScript.DebtClearCutsceneIsPlaying() || SlotMachineScript.IsSpinning())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Our shared state reaches the partner the moment we link.
        /// </summary>
        public static void OnLinked()
        {
            if (CoopSession.IsHost)
            {
                // Only the host announces a card. Without run data there is nothing to announce
                // yet.
                if (GameplayData.Instance != null && GameplayData.RunModifier_AlreadyPicked())
                {
                    SendMemoryCard(GameplayData.RunModifier_GetCurrent());
                }
            }
            SendAllSkeletonPieces();
        }

        public static void ReceiveGameOver()
        {
            if (S == null || !Plugin.Cfg.rules.loseTogether)
            {
                return;
            }
            // Set before the deferred death, so DiePatch and DeathWaitPatch stop holding this side
            // back.
            S.PartnerDied = true;
            S.Toast(S.Partner.Name + " is out. The run is lost.");
            S.Defer(delegate
            {
                // Skipped if this side has already reached GameOver, so a run never dies twice.
                if (GameplayMaster.instance == null || GameplayMaster.GetGamePhase() == GameplayMaster.GamePhase.GameOver)
                {
                    return;
                }
                // Lets DiePatch run the real death, and keeps its Postfix from sending GameOver
                // back to the partner.
                CoopSession.ApplyingRemote = true;
                try { GameplayMaster.instance.DieTry(GameplayMaster.DeathStep.Out_Immediately, false); }
                finally { CoopSession.ApplyingRemote = false; }
            }, true);
        }

        /// <summary>
        /// Both must want to leave. If one of us is still in the shop or the
        /// slot machine they simply come along when theirs opens.
        /// </summary>
        public static void ReceiveDoorReady(BinaryReader r)
        {
            bool ready = r.ReadBoolean();
            // Also stored when false, so a later local click does not open the door on a stale
            // yes.
            PartnerAtDoor = ready;
            if (!ready)
            {
                S.Toast(S.Partner.Name + " stepped away from the door.");
                return;
            }
            // Both have clicked now. The open waits for the session's deferred slot rather than
            // running inside packet handling.
            if (LocalAtDoor)
            {
                S.Defer(OpenDoorNow, true);
                return;
            }
            S.Toast(S.Partner.Name + " is at the door. Click the door to leave together.");
        }

        private static bool _doorGo;

        private static void SendDoor(bool ready)
        {
            var p = Msg.Begin(MsgType.DoorReady);
            p.w.Write(ready);
            S.Send(p.ms, false);
        }

        private static void OpenDoorNow()
        {
            if (GameplayMaster.instance == null)
            {
                return;
            }
            // Makes DoorClickPatch pass this call to the game instead of counting it as a click.
            _doorGo = true;
            try { GameplayMaster.instance.FCall_DoorOpenTry(); }
            finally { _doorGo = false; ResetDoor(); }
        }

        // ----------------------------------------------------------------
        // Debt and rounds
        // ----------------------------------------------------------------

        /// <summary>
        /// Every debt is scaled by the configured multiplier; a linked client
        /// uses the host's exact figure for the current deadline.
        /// </summary>
        [HarmonyPatch(typeof(GameplayData), nameof(GameplayData.DebtGetExt))]
        private static class DebtPatch
        {
            static void Postfix(BigInteger debtIndex, ref BigInteger __result)
            {
                // The host's figure is used only for the deadline the host reported, and only
                // while it is also the current one. Sign > 0 means a figure has arrived.
                if (Plugin.Cfg.rules.clientUsesHostDebt && Linked && !CoopSession.IsHost
                    && S.Partner.Debt.Sign > 0
                    && debtIndex == S.Partner.DebtIndex
                    && debtIndex == GameplayData.DebtIndexGet())
                {
                    // Taken as is and not multiplied again.
                    __result = S.Partner.Debt; // exact copy
                    return;
                }
                // For example, a debt of 1000 with a multiplier of 3 becomes 3000. A multiplier of
                // 1 leaves it unchanged.
                __result = __result * Plugin.Cfg.rules.debtMultiplier;
            }
        }

        /// <summary>
        /// Inside ATMScript.UpdateStrings only, which draws the number that sits
        /// under the debt. Every other question still gets the real count, so
        /// the deadlines, the death path and the victory screen are untouched.
        /// </summary>
        private static bool _inAtmText;

        [HarmonyPatch(typeof(ATMScript), nameof(ATMScript.UpdateStrings))]
        private static class AtmTextPatch
        {
            static void Prefix() { _inAtmText = true; }
            /// <summary>
            /// A Finalizer runs even if UpdateStrings throws, so the flag can never stay set.
            /// </summary>
            static void Finalizer() { _inAtmText = false; }
        }

        [HarmonyPatch(typeof(GameplayData), nameof(GameplayData.RoundsLeftToDeadline))]
        private static class RoundsShownPatch
        {
            static void Postfix(ref int __result)
            {
                // For example, 2 rounds left here and 3 for the partner shows 5. A negative
                // partner count adds nothing.
                if (_inAtmText && Plugin.Cfg.rules.atmShowsCombinedRounds && Linked && S.Partner.InRun)
                {
                    // Shows what both have left together.
                    __result += Mathf.Max(0, S.Partner.RoundsLeft);
                }
            }
        }

        [HarmonyPatch(typeof(GameplayMaster), nameof(GameplayMaster.IsDeathCondition))]
        private static class DeathWaitPatch
        {
            private static float _nextToast;
            static void Postfix(bool considerRounds, ref bool __result)
            {
                // A round check that finds no death clears any earlier hold.
                if (considerRounds && !__result)
                {
                    LocalReadyToDie = false;
                }
                if (!__result || !considerRounds || !Linked || !S.Partner.InRun || !Plugin.Cfg.rules.waitForPartnerRoundsBeforeDying)
                {
                    return;
                }
                // The partner may be spinning their last round with none left
                // to show; wait for that too.
                bool hostSpinning = S.Partner.Phase == 5;
                // Once the partner is dead there is nothing to wait for, so the death goes
                // through.
                if ((S.Partner.RoundsLeft > 0 || hostSpinning) && !S.PartnerDied)
                {
                    __result = false; // not dead yet, just waiting their turn
                    LocalReadyToDie = false;
                    if (Time.unscaledTime > _nextToast)
                    {
                        // Unscaled time keeps the 20 second throttle running while the game's time
                        // scale is changed.
                        _nextToast = Time.unscaledTime + 20f;
                        S.Toast(S.Partner.RoundsLeft > 0
                            ? "Out of rounds. Waiting for " + S.Partner.Name + " (" + S.Partner.RoundsLeft + " left)..."
                            : "Out of rounds. " + S.Partner.Name + " is playing their last round...");
                    }
                }
            }
        }

        /// <summary>Set while we have been asked to die and are waiting on the partner.</summary>
        public static bool LocalReadyToDie;

        [HarmonyPatch(typeof(GameplayMaster), nameof(GameplayMaster.DieTry))]
        private static class DiePatch
        {
            private static float _nextToast;
            static bool Prefix(GameplayMaster __instance, bool callLastChanceCallback, ref bool __result)
            {
                // The real death runs when it came from the partner, the partner is already out or
                // not in a run, or the rule is off.
                if (!Linked || CoopSession.ApplyingRemote || S.PartnerDied || !S.Partner.InRun || !Plugin.Cfg.rules.holdDeathForPartnerLastChance)
                {
                    return true;
                }
                // The last-chance callback must still run.
                if (callLastChanceCallback && __instance.onDeathLastChance != null)
                {
                    return true;
                }
                // If the partner is also waiting to die, both are out and the run ends.
                if (S.Partner.ReadyToDie || S.Partner.Phase == 6)
                {
                    return true;
                }

                LocalReadyToDie = true;
                // The caller sees that no death happened. LocalReadyToDie stays set until a round
                // check finds no death.
                __result = false;
                if (Time.unscaledTime > _nextToast)
                {
                    _nextToast = Time.unscaledTime + 15f;
                    S.Toast("Out of luck... waiting to see if " + S.Partner.Name + " can save the run.");
                }
                return false;
            }

            /// <summary>
            /// Tell the partner the moment we really die, so the survivor is
            /// not left playing out their remaining rounds on a run that is
            /// already lost.
            /// </summary>
            static void Postfix(bool __result)
            {
                // Harmony also runs this Postfix when the Prefix skipped DieTry. __result is false
                // then, so a held death sends nothing.
                if (!__result || CoopSession.ApplyingRemote || !Linked || !Plugin.Cfg.rules.loseTogether)
                {
                    return;
                }
                S.Send(Msg.Begin(MsgType.GameOver).ms, false);
            }
        }

        /// <summary>
        /// With both keys required, the door stays locked until the partner
        /// has theirs too.
        /// </summary>
        [HarmonyPatch(typeof(DoorScript), nameof(DoorScript.IsInConditionToUnlock))]
        private static class DoorPatch
        {
            private static float _nextToast;
            static void Postfix(ref bool __result)
            {
                // This only ever turns an unlock into a refusal, never the other way round.
                if (_rawDoorCheck || !__result || !Linked || !Plugin.Cfg.rules.doorNeedsBothKeys)
                {
                    return;
                }
                if (!S.Partner.HasDoorKey)
                {
                    __result = false;
                    if (Time.unscaledTime > _nextToast)
                    {
                        _nextToast = Time.unscaledTime + 10f;
                        S.Toast("The door needs both keys. " + S.Partner.Name + " doesn't have theirs yet.");
                    }
                }
            }
        }

        /// <summary>
        /// The door only opens once both players have clicked it. Clicking
        /// again before then takes it back.
        /// </summary>
        [HarmonyPatch(typeof(GameplayMaster), nameof(GameplayMaster.FCall_DoorOpenTry))]
        private static class DoorClickPatch
        {
            static bool Prefix()
            {
                if (_doorGo || !Linked || !Plugin.Cfg.rules.doorNeedsBothClicks)
                {
                    return true;
                }
                // Without both keys the click goes to the game, so its own refusal and DoorPatch's
                // toast explain why.
                if (!LocalHasDoorKey() || (Plugin.Cfg.rules.doorNeedsBothKeys && !S.Partner.HasDoorKey))
                {
                    return true; // the game or the other gate will explain why
                }
                // A second click while waiting withdraws our yes and tells the partner.
                if (LocalAtDoor)
                {
                    LocalAtDoor = false;
                    SendDoor(false);
                    S.Toast("You stepped away from the door.");
                    return false; // our click, taken back
                }
                LocalAtDoor = true;
                SendDoor(true);
                if (PartnerAtDoor)
                {
                    // This call re-enters FCall_DoorOpenTry with _doorGo set. Returning false
                    // stops the outer call from opening a second time.
                    OpenDoorNow();
                    return false;
                }
                S.Toast("Waiting for " + S.Partner.Name + " to click the door. Click it again to cancel.");
                return false;
            }
        }
        /// <summary>
        /// Holds our deadline cutscene while the partner is still spinning.
        /// Once it does start, remember what its base payout was for, so a
        /// client's copy can leave that payout out.
        /// </summary>
        [HarmonyPatch(typeof(ATMScript), "DebtClearCutsceneStart")]
        private static class DeadlineWaitPatch
        {
            static bool Prefix()
            {
                if (!Linked || !Plugin.Cfg.rules.holdDeadlineWhilePartnerSpins
                    || !S.Partner.InRun || S.Partner.Phase != 5)
                {
                    return true;
                }
                if (Time.unscaledTime > _nextDeadlineToast)
                {
                    _nextDeadlineToast = Time.unscaledTime + 15f;
                    S.Toast("Deadline paid. Waiting for " + S.Partner.Name + " to finish their round...");
                }
                // Skips starting the cutscene, so nothing is paid out while the partner is at
                // phase 5.
                return false;
            }

            static void Postfix()
            {
                // This also runs when the Prefix skipped the start, so it goes on only if a
                // cutscene is really playing.
                if (!ATMScript.DebtClearCutsceneIsPlaying())
                {
                    return;
                }
                // The base payouts depend on the deadline index and the rounds left, so both are
                // fixed at the moment the cutscene starts.
                _cutsceneDebtIndex = GameplayData.DebtIndexGet();
                // A negative round count is taken as zero.
                _cutsceneRoundsLeft = Mathf.Max(GameplayData.RoundsLeftToDeadline(), 0);
                // Only a linked client strips the base payouts. The host keeps its full payout.
                bool viewer = Linked && !CoopSession.IsHost;
                _baseInterestPending = viewer;
                _baseTicketsPending = viewer;
            }
        }

        private static float _nextDeadlineToast;
        private static BigInteger _cutsceneDebtIndex;
        private static int _cutsceneRoundsLeft;
        private static bool _baseTicketsPending;
        private static bool _baseInterestPending;

        private static bool ClientInCutscene => Linked && !CoopSession.IsHost && ATMScript.DebtClearCutsceneIsPlaying();

        /// <summary>
        /// Remove the base deadline tickets from the first grant of a
        /// client's deadline cutscene.
        /// </summary>
        [HarmonyPatch(typeof(GameplayData), nameof(GameplayData.CloverTicketsAdd))]
        private static class DeadlineTicketsPatch
        {
            static void Prefix(ref long value, bool addToStats)
            {
                // Only the first ticket grant counted in stats during a client's cutscene is
                // reduced.
                if (!_baseTicketsPending || !addToStats || !ClientInCutscene)
                {
                    return;
                }
                _baseTicketsPending = false;
                long basePay = GameplayData.DeadlineReward_CloverTickets(_cutsceneRoundsLeft);
                // For example, a grant of 12 with a base of 5 pays 7. A grant of 3 with a base of
                // 5 pays 0, never a negative amount.
                value = Math.Max(0L, value - basePay);
            }
        }

        /// <summary>
        /// Cancel only the BASE interest grant of a client's deadline
        /// cutscene, recognised by its exact amount, and only once.
        /// </summary>
        [HarmonyPatch(typeof(GameplayData), nameof(GameplayData.InterestEarnedGrow_Manual))]
        private static class DeadlineInterestPatch
        {
            static bool Prefix(BigInteger value)
            {
                if (!_baseInterestPending || !ClientInCutscene)
                {
                    return true;
                }
                // Any grant whose amount differs from the base interest passes through, and the
                // flag stays set for a later match.
                if (value != GameplayData.DeadlineReward_CoinsGet(_cutsceneDebtIndex))
                {
                    return true;
                }
                _baseInterestPending = false;
                return false;
            }
        }
        // ----------------------------------------------------------------
        // Shared limbs
        // ----------------------------------------------------------------

        internal static bool IsSkeleton(PowerupScript.Identifier id)
        {
            PowerupScript p = PowerupScript.GetPowerup_Quick(id);
            // An unknown id finds no powerup and counts as not a limb.
            return p != null && p.category == PowerupScript.Category.Equipment;
        }

        private static void SendSkeletonPiece(PowerupScript.Identifier id)
        {
            var p = Msg.Begin(MsgType.SkeletonPiece);
            // Sent by name, and the receiver accepts it only through TryParseId.
            p.w.Write(id.ToString());
            S.Send(p.ms, false);
        }

        private static void SendAllSkeletonPieces()
        {
            if (!Plugin.Cfg.rules.sharedSkeleton || GameplayData.Instance == null)
            {
                return;
            }
            // Empty slots in the equipped list are skipped.
            foreach (PowerupScript p in PowerupScript.list_EquippedSkeleton)
            {
                if (p != null)
                {
                    SendSkeletonPiece(p.identifier);
                }
            }
        }

        public static void ReceiveSkeletonPiece(BinaryReader r)
        {
            string name = r.ReadString();
            PowerupScript.Identifier id;
            // Checked on receipt as well, so a peer with the rule on cannot push limbs onto a side
            // with it off.
            if (!Plugin.Cfg.rules.sharedSkeleton || !TryParseId(name, out id) || !IsSkeleton(id))
            {
                return;
            }
            // It arrives between packets, where the game may be mid-way through
            // its own limb work, so it waits for a safe moment.
            S.Defer(delegate
            {
                // Duplicates, and echoes of limbs we already have, change nothing.
                if (PowerupScript.IsEquipped(id))
                {
                    return;
                }

                // Applying this as remote state must not bounce it straight back.
                CoopSession.ApplyingRemote = true;
                try
                {
                    // The shared limb fits even when our roster is full.
                    PowerupScript.EquipFlag_IgnoreSpaceCondition();
                    if (PowerupScript.Equip(id, false, false))
                    {
                        S.Toast(S.Partner.Name + " found a limb. It's on your skeleton too.");
                    }
                }
                finally { CoopSession.ApplyingRemote = false; }
            }, false);
        }

        /// <summary>
        /// A limb we equip ourselves goes onto the partner's skeleton too.
        /// </summary>
        [HarmonyPatch(typeof(PowerupScript), nameof(PowerupScript.Equip))]
        private static class EquipPatch
        {
            static void Postfix(PowerupScript.Identifier identifier, bool isInitializationCall, bool __result)
            {
                // Initialization calls are skipped so loading a run does not rebroadcast every
                // limb. ApplyingRemote stops received limbs from echoing back.
                if (!__result || isInitializationCall || CoopSession.ApplyingRemote || !Linked || !Plugin.Cfg.rules.sharedSkeleton)
                {
                    return;
                }
                if (IsSkeleton(identifier))
                {
                    SendSkeletonPiece(identifier);
                }
            }
        }

        /// <summary>
        /// An equipped limb is part of the shared skeleton, so it cannot be
        /// put in the drawer or thrown away.
        /// </summary>
        [HarmonyPatch(typeof(PowerupScript), nameof(PowerupScript.PutInDrawer))]
        private static class NoDrawerPatch
        {
            static bool Prefix(PowerupScript.Identifier identifier, bool isInitializationCall, ref bool __result)
            {
                // Initialization calls pass, so the game can still lay out limbs while setting up.
                if (isInitializationCall || !Linked || !Plugin.Cfg.rules.lockEquippedLimbs)
                {
                    return true;
                }
                if (IsSkeleton(identifier) && PowerupScript.IsEquipped(identifier))
                {
                    // The caller is told the move failed.
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Same rule as NoDrawerPatch, for throwing away.
        /// </summary>
        [HarmonyPatch(typeof(PowerupScript), nameof(PowerupScript.ThrowAway))]
        private static class NoThrowPatch
        {
            static bool Prefix(PowerupScript.Identifier identifier, bool isInitializationCall, ref bool __result)
            {
                if (isInitializationCall || !Linked || !Plugin.Cfg.rules.lockEquippedLimbs)
                {
                    return true;
                }
                if (IsSkeleton(identifier) && PowerupScript.IsEquipped(identifier))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A fresh run clears the shared death and door state; the host
        /// announces its card again, or that it has none yet.
        /// </summary>
        public static void OnLocalNewRun()
        {
            if (S == null)
            {
                return;
            }
            // Cleared before the link check, so stale death and door state never reaches a run
            // even while unlinked.
            S.PartnerDied = false;
            LocalReadyToDie = false;
            ResetDoor();
            if (!Linked)
            {
                return;
            }
            if (CoopSession.IsHost)
            {
                if (GameplayData.RunModifier_AlreadyPicked())
                {
                    SendMemoryCard(GameplayData.RunModifier_GetCurrent());
                    return;
                }
                var p = Msg.Begin(MsgType.MemoryCard);
                // An empty name tells the client the host has no card. ReceiveMemoryCard then
                // clears what it stored.
                p.w.Write("");
                S.Send(p.ms, false);
            }
        }

        // ----------------------------------------------------------------
        // Memory card
        // ----------------------------------------------------------------
        // The last card the host announced; null while they have none.
        private static RunModifierScript.Identifier? _hostCard;

        private static void SendMemoryCard(RunModifierScript.Identifier id)
        {
            var p = Msg.Begin(MsgType.MemoryCard);
            p.w.Write(id.ToString());
            S.Send(p.ms, false);
        }

        public static void ReceiveMemoryCard(BinaryReader r)
        {
            // The host never takes a card from the client.
            if (CoopSession.IsHost || !Plugin.Cfg.rules.shareHostMemoryCard)
            {
                return;
            }
            string name = r.ReadString();
            if (name.Length == 0)
            {
                _hostCard = null;
                return;
            }
            RunModifierScript.Identifier id;
            if (!TryParseId(name, out id))
            {
                return; // unknown card; keep the last good one
            }
            // Stored even when it cannot be applied yet, so CardPatch can swap it in when the
            // client picks.
            _hostCard = id;

            if (GameplayData.Instance == null)
            {
                return;
            }

            // A run gets one card. If it already has a different one, the client only warns.
            if (GameplayData.RunModifier_AlreadyPicked() || _cardAppliedRun == GameplayData.Instance)
            {
                if (GameplayData.RunModifier_GetCurrent() != id)
                {
                    S.Toast("The host is playing a different memory card. Start new runs together to share it.");
                }
                return;
            }

            // Marked first, so CardPatch refuses any later pick for this same run.
            _cardAppliedRun = GameplayData.Instance;
            // Makes CardPatch pass the host's id through unchanged. CardGrantPatch still puts the
            // client's resources back.
            CoopSession.ApplyingRemote = true;
            try
            {
                // The grant itself runs under CardGrantPatch, which takes it
                // back out of the client's wallet. This only declares the card.
                GameplayData.RunModifier_SetCurrent(id, false);
                RunModifierScript.OnRunModifierSet(id);
                S.Toast("Memory card: " + id + " (from the host).");
            }
            finally { CoopSession.ApplyingRemote = false; }
        }

        /// <summary>
        /// The run the host's card has already been applied to.
        /// </summary>
        private static GameplayData _cardAppliedRun;

        /// <summary>
        /// Reads and writes go straight to the private fields. All three are bound once, when the
        /// class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> FCoins =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("coins");
        private static readonly AccessTools.FieldRef<GameplayData, BigInteger> FDeposit =
            AccessTools.FieldRefAccess<GameplayData, BigInteger>("depositedCoins");
        private static readonly AccessTools.FieldRef<GameplayData, long> FTickets =
            AccessTools.FieldRefAccess<GameplayData, long>("cloverTickets");

        /// <summary>
        /// A client's memory card is always the host's: its own pick is swapped
        /// for the host's card, or refused until the host has picked one.
        /// </summary>
        [HarmonyPatch(typeof(GameplayData), nameof(GameplayData.RunModifier_SetCurrent))]
        private static class CardPatch
        {
            static bool Prefix(ref RunModifierScript.Identifier identifier, ref bool setByPlayer, out bool __state)
            {
                // __state carries the player's own setByPlayer value to the Postfix.
                __state = false;
                if (CoopSession.ApplyingRemote || !Linked || CoopSession.IsHost || !Plugin.Cfg.rules.shareHostMemoryCard)
                {
                    return true;
                }

                // Already applied to this run; refuse a second one.
                if (_cardAppliedRun != null && _cardAppliedRun == GameplayData.Instance)
                {
                    // A second card for a run that already has the host's is refused.
                    return false;
                }

                if (_hostCard.HasValue)
                {
                    _cardAppliedRun = GameplayData.Instance;
                    identifier = _hostCard.Value;
                    __state = setByPlayer;
                    // The original runs with setByPlayer cleared. The Postfix calls
                    // OnRunModifierSet itself when the pick came from the player.
                    setByPlayer = false;
                    return true;
                }

                S.Toast("Your memory card will be the host's. Waiting for them to pick...");
                // Nothing is set, and the pick is refused until the host's card arrives.
                return false;
            }

            static void Postfix(RunModifierScript.Identifier identifier, bool __state)
            {
                // Stays false whenever the Prefix refused, so a refused pick grants nothing.
                if (__state)
                {
                    RunModifierScript.OnRunModifierSet(identifier);
                }

                // The host announces every pick it makes.
                if (CoopSession.IsHost && Linked && !CoopSession.ApplyingRemote && Plugin.Cfg.rules.shareHostMemoryCard)
                {
                    SendMemoryCard(identifier);
                }
            }
        }

        /// <summary>
        /// OnRunModifierSet pays the chosen card's starting resources. On a
        /// linked client those are put back to what they were before the grant.
        /// Otherwise the grant may be scaled by the starting resources
        /// multiplier.
        /// </summary>
        [HarmonyPatch(typeof(RunModifierScript), nameof(RunModifierScript.OnRunModifierSet))]
        private static class CardGrantPatch
        {
            static void Prefix(out (BigInteger c, BigInteger d, long t) __state)
            {
                GameplayData d = GameplayData.Instance;
                // Without run data the snapshot is empty, and the Postfix returns before using it.
                __state = d != null
                    ? (FCoins(d), FDeposit(d), FTickets(d))
                    : default((BigInteger, BigInteger, long));
            }

            static void Postfix((BigInteger c, BigInteger d, long t) __state)
            {
                GameplayData d = GameplayData.Instance;
                if (d == null)
                {
                    return;
                }
                if (Linked && !CoopSession.IsHost && Plugin.Cfg.rules.shareHostMemoryCard)
                {
                    // All three are restored as a whole, so any change OnRunModifierSet made to
                    // them is undone.
                    FCoins(d) = __state.c;
                    FDeposit(d) = __state.d;
                    FTickets(d) = __state.t;
                    return;
                }

                if (!Plugin.Cfg.rules.scaleMemoryCardGrants)
                {
                    return;
                }
                int m = Plugin.Cfg.rules.startingResourcesMultiplier;
                BigInteger coins = FCoins(d) - __state.c;
                long tickets = FTickets(d) - __state.t;
                // Only gains are scaled, and a loss is left as it is. For example, m = 3 with a
                // grant of 100 coins adds 200 more, for 300 in all. m = 1 adds nothing.
                if (coins.Sign > 0) { FCoins(d) += coins * (m - 1); }
                if (tickets > 0) { FTickets(d) += tickets * (m - 1); }

                // Likewise only a gain in the deposit is scaled, not the balance it had. For
                // example, a deposit that went from 50 to 80 becomes 110 when m = 2.
                BigInteger deposit = FDeposit(d) - __state.d;
                if (deposit.Sign > 0) { FDeposit(d) += deposit * (m - 1); }
            }
        }

        /// <summary>
        /// A client leaves this card's growth during its deadline cutscene to
        /// the host. With the rule on, the host's growth during the cutscene is
        /// granted once more for the partner.
        /// </summary>
        [HarmonyPatch(typeof(GameplayData), nameof(GameplayData.InterestEarnedGrow))]
        private static class InterestsGrowPatch
        {
            static bool Prefix()
            {
                // A client skips this card's growth during its cutscene, and the host pays it
                // instead.
                if (ClientInCutscene && GameplayData.RunModifier_GetCurrent() == RunModifierScript.Identifier.InterestsGrow)
                {
                    return false;
                }
                return true;
            }

            static void Postfix()
            {
                // Only the host, or a run that is not linked, grants the extra copy.
                if (Plugin.Cfg.rules.interestsGrowPaysForBoth && (!Linked || CoopSession.IsHost))
                {
                    if (GameplayData.RunModifier_GetCurrent() == RunModifierScript.Identifier.InterestsGrow
                        && ATMScript.DebtClearCutsceneIsPlaying())
                    {
                        // Grants the hypothetical interest a second time, and only during the
                        // deadline cutscene with this card.
                        GameplayData.InterestEarnedGrow_Manual(GameplayData.InterestEarnedHypotetically());
                    }
                }
            }
        }
    }
}
