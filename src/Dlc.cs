/*
 * Decides whether the local player may use the paid add-on. It asks the platform API for
 * ownership, and a config switch can force the add-on off. Harmony prefixes make the platform's
 * own ownership checks answer false while it is forced off, except during the lookup LocalOwns
 * makes itself. Leaderboard score uploads are always suppressed.
 */
using Panik;

namespace CloverPitCoop
{
    internal static class Dlc
    {
        static bool raw;
        static bool latched;
        static bool latchedSet;

        public static bool LocalOwns
        {
            get
            {
                if (PlatformAPI.instance == null) return false;
                // raw lets the Steam and Noone prefixes pass through to the real answer. The
                // finally resets it even when the platform call throws.
                raw = true;
                try { return PlatformAPI.instance.OwnsDlc1_UnholyFusion(); }
                catch { return false; }
                finally { raw = false; }
            }
        }

        public static bool ForcedOff
        {
            get
            {
                // The config is re-read on first use and whenever no run is in progress, so a
                // change made mid-run only takes effect once the run is over.
                if (!latchedSet || !CoopSession.LocalInRun) { latched = Plugin.Cfg.rules.forceDisableDlc; latchedSet = true; }
                return latched;
            }
        }

        public static bool LocalActive => !ForcedOff && LocalOwns;

        public static bool IsDlcCard(RunModifierScript.Identifier id) => (int)id >= 20 && (int)id <= 26;

        public static string CardLabel(RunModifierScript.Identifier id)
        {
            try
            {
                string name = RunModifierScript.GetCardPrefabName(id);
                // Strips a leading "Card " from the prefab name, so "Card X" shows as "X". An
                // empty name or an exception falls back to the enum name.
                if (!string.IsNullOrEmpty(name)) return name.StartsWith("Card ") ? name.Substring(5) : name;
            } catch { }
            return id.ToString();
        }

        [HarmonyLib.HarmonyPatch]
        static class Patches
        {
            // Raw false when forced, so every entitlement lookup answers consistently.
            [HarmonyLib.HarmonyPatch(typeof(PlatformAPI_Steam), nameof(PlatformAPI_Steam.OwnsDlc1_UnholyFusion))]
            [HarmonyLib.HarmonyPrefix]
            static bool Steam(ref bool __result) { if (raw || !ForcedOff) return true; __result = false; return false; }

            [HarmonyLib.HarmonyPatch(typeof(PlatformAPI_Noone), nameof(PlatformAPI_Noone.OwnsDlc1_UnholyFusion))]
            [HarmonyLib.HarmonyPrefix]
            static bool Noone(ref bool __result) { if (raw || !ForcedOff) return true; __result = false; return false; }

            /// <summary>
            /// Skips the original and answers false, so no score is ever uploaded while this plugin
            /// is loaded.
            /// </summary>
            [HarmonyLib.HarmonyPatch(typeof(PlatformAPI), "Leaderboards_PlayerHighcoreSet_Try")]
            [HarmonyLib.HarmonyPrefix]
            static bool NoLeaderboardUpload(ref bool __result) { __result = false; return false; }
        }
    }
}
