using System.Collections.Generic;
using System.IO;
using CloverPitCoop.Net;
using HarmonyLib;
using Panik;
using UnityEngine;

namespace CloverPitCoop
{
    /// <summary>
    /// Sound sync. Sender: a Harmony Prefix on Sound._Play forwards selected sounds over the link while both
    /// players are in a run, filtered by name prefix and position and capped per second. Receiver: plays the
    /// named clip through the game's own Sound.Play3D, moved into the partner half of the room.
    /// </summary>
    internal static class PartnerSounds
    {
        /// <summary>Name prefixes of sounds forwarded to the partner.</summary>
        private static readonly string[] Forwarded = {
            "SoundSlot",
            "SoundAutoToggle",
            "SoundCoinsMultipleFall",
            "SoundRedButton", "SoundPowerup", "SoundStoreBuy", "SoundTerminal", "SoundPhone", "SoundToyPhone",
            "SoundRewardBox", "SoundSkeletonImpact", "SoundDrawer", "SoundKeyboardType", "SoundSpecialPattern",
            "SoundWc",
            "SoundSpark",
        };
        /// <summary>Sounds of the slot machine itself; optionally muted from the partner while the own machine runs.</summary>
        private static readonly string[] MachineSounds = { "SoundSlot", "SoundAutoToggle", "SoundRedButton", "SoundSpecialPattern", "SoundCoinsMultipleFall" };
        /// <summary>
        /// Names longer than this are refused both when sending and when receiving.
        /// </summary>
        private const int MaxName = 64;
        private static bool IsMachineSound(string name)
        {
            foreach (var m in MachineSounds) if (name.StartsWith(m)) return true;
            return false;
        }
        private static bool PlayingOwnMachine() =>
            GameplayMaster.instance != null && (GameplayMaster.GetGamePhase() == GameplayMaster.GamePhase.SLOT_MACHINE_ROUND || SlotMachineScript.IsSpinning());
        private static bool _replaying;                      // set by Receive(); the local play must not re-send
        /// <summary>
        /// Names that have no local clip are remembered here, so later messages for them are
        /// dropped before any lookup.
        /// </summary>
        private static readonly HashSet<string> _unknown = new HashSet<string>();
        private static CoopSession S => CoopSession.Instance;

        private static bool IsForwarded(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxName) return false;
            foreach (var f in Forwarded) if (name.StartsWith(f)) return true;
            return false;
        }

        // Per-second budget on unscaled time, one counter for sending and one for playing received sounds;
        // both reset together when the window rolls over.
        private static float _windowStart;
        private static int _sentInWindow;
        private static int _playedInWindow;
        private static bool Budget(ref int counter)
        {
            // The windows are fixed, not sliding. With a cap of 10, ten sounds at 0.9 s and ten
            // more at 1.0 s all pass. Whichever side rolls the window over resets both counters.
            if (UnityEngine.Time.unscaledTime - _windowStart >= 1f) { _windowStart = UnityEngine.Time.unscaledTime; _sentInWindow = 0; _playedInWindow = 0; }
            // Over budget the sound is dropped, not deferred.
            if (counter >= Plugin.Cfg.sync.maxSoundsPerSecond) return false;
            counter++;
            return true;
        }

        [HarmonyPatch(typeof(Sound), "_Play")]
        private static class PlayPatch
        {
            private static void Prefix(AudioClip sound, bool _3d, Vector3 position, float vol, float pitch)
            {
                // Because of _replaying, a sound played by Receive is not sent back, which would
                // otherwise echo between the players.
                if (_replaying || sound == null || S == null || !S.IsLinked || !Plugin.Cfg.sync.syncSounds) return;
                if (!CoopSession.LocalInRun || !S.Partner.InRun) return;
                // 3D sounds beyond x = 3.75 are not forwarded, and use none of the budget.
                if (!IsForwarded(sound.name) || (_3d && position.x > 3.75f) || !Budget(ref _sentInWindow)) return;
                var (stream, w) = Msg.Begin(MsgType.Sound);
                // The field order here must match the reads in Receive. 2D sounds send a zero
                // position.
                w.Write(sound.name); w.Write(_3d); Msg.Write(w, _3d ? position : Vector3.zero); w.Write(vol); w.Write(pitch);
                S.Send(stream);
            }
        }

        public static void Receive(BinaryReader r)
        {
            // All fields are read, in the order PlayPatch writes them, before any check can
            // return.
            string name = r.ReadString(); bool is3d = r.ReadBoolean(); var pos = Msg.ReadVector3(r);
            float vol = r.ReadSingle(); float pitch = r.ReadSingle();
            if (!Plugin.Cfg.sync.syncSounds || !CoopSession.LocalInRun || !IsForwarded(name) || _unknown.Contains(name)) return;
            if (float.IsNaN(vol) || float.IsNaN(pitch) || float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z)) return;
            // Optionally skip the partner's machine sounds while the own machine is running.
            if (Plugin.Cfg.sync.mutePartnerMachineWhilePlaying && IsMachineSound(name) && PlayingOwnMachine()) return;
            if (!Budget(ref _playedInWindow)) return;  // see Budget: over the cap the sound is dropped
            // For example, a 3D sound 60 units from the origin is moved to the machine area, the
            // same as a 2D sound.
            if (!is3d || pos.magnitude > 50f) pos = SlotMachineScript.instance != null // 2D or far-off sounds: machine area
                ? SlotMachineScript.instance.transform.position + Vector3.up * 2 : new Vector3(0, 4, 4);
            // Moved into the partner half
            pos += new Vector3(RoomLayout.PartnerShiftFor(pos), 0f, 0f);
            if (AssetMaster.GetSound(name) == null) { _unknown.Add(name); return; } // clip doesn't live in this build
            // The flag covers the Play3D call so that the Prefix skips it, and finally clears the
            // flag even if Play3D throws.
            _replaying = true;
            // Volume is clamped to 0..1 and pitch to 0.1..3 before the config factors are applied.
            try { Sound.Play3D(name, pos, Plugin.Cfg.sync.partnerSoundDistance, Mathf.Clamp01(vol) * Plugin.Cfg.sync.partnerSoundVolume,
                                Mathf.Clamp(pitch, 0.1f, 3f), AudioRolloffMode.Linear); }
            finally { _replaying = false; }
        }
    }
}
