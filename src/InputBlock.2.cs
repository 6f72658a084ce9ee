/*
 * Mutes player input by Harmony-patching the reads in Panik.Controls. Find picks the targets by
 * return type, by name and by a leading PlayerExt parameter, and the two nested patch classes hand
 * those targets to Harmony. Their prefixes check the static Blocked flag on every call, so setting
 * or clearing it takes effect on the very next read.
 */
#nullable disable

using System.Collections.Generic;
using System.Reflection;
using Panik;
using HarmonyLib;

namespace CloverPitCoop
{
    /// <summary>
    /// Blocks the game's button and axis reads from Panik.Controls while
    /// Blocked is set.
    /// </summary>
    internal static class InputBlock
    {
        /// <summary>While true, every button reads as up and every axis as zero.</summary>
        public static bool Blocked;

        /// <summary>
        /// Each overload is judged on its own. A same-named overload without a PlayerExt first
        /// parameter is left unpatched.
        /// </summary>
        private static IEnumerable<MethodBase> Find(System.Type returns, params string[] names)
        {
            MethodInfo[] all = AccessTools.GetDeclaredMethods(typeof(Controls)).ToArray();
            foreach (MethodInfo m in all)
            {
                if (m.ReturnType != returns)
                {
                    continue;
                }
                if (System.Array.IndexOf(names, m.Name) < 0)
                {
                    continue;
                }
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(Controls.PlayerExt))
                {
                    continue;
                }
                yield return m;
            }
        }

        [HarmonyPatch]
        private static class Buttons
        {
            /// <summary>
            /// Harmony asks for these targets once, while patching. A name added to this list must
            /// also return bool, or Find passes over it.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Find(typeof(bool), "ActionButton_PressedGet", "ActionButton_ReleasedGet", "ActionButton_HoldGet");
            }

            static bool Prefix(ref bool __result)
            {
                if (!Blocked)
                {
                    return true;
                }
                // Returning false skips the original method, so the caller receives the forced
                // value.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class Axes
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Find(typeof(float), "ActionAxis_GetValue", "ActionAxisPair_GetValue", "MouseAxis_ValueGet", "JoystickAxis_ValueGet");
            }

            static bool Prefix(ref float __result)
            {
                if (!Blocked)
                {
                    return true;
                }
                __result = 0f;
                return false;
            }
        }
    }
}
