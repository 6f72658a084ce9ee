/*
 * Silences the game's input while Blocked is set. Reflection picks the Controls getters to patch,
 * and Harmony prefixes then skip the original methods, answering false for buttons and 0 for axes.
 * When Blocked is false, every original runs unchanged.
 */
using HarmonyLib;
using Panik;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CloverPitCoop
{
    // While Blocked, the game's button reads report nothing pressed and its axis
    // reads report zero.
    internal static class InputBlock
    {
        public static bool Blocked;

        /// <summary>
        /// Yields the declared Controls methods with the given return type and one of the names
        /// whose first parameter is Controls.PlayerExt. Overloads without that parameter are left
        /// unpatched.
        /// </summary>
        static IEnumerable<MethodBase> Find(Type returns, params string[] names)
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Controls)))
            {
                if (m.ReturnType != returns || Array.IndexOf(names, m.Name) < 0) continue;
                var ps = m.GetParameters();
                if (ps.Length != 0 && ps[0].ParameterType == typeof(Controls.PlayerExt)) yield return m;
            }
        }

        [HarmonyLib.HarmonyPatch]
        static class Buttons
        {
            /// <summary>
            /// TargetMethods lets one prefix patch every matched overload.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
                => Find(typeof(bool), "ActionButton_PressedGet", "ActionButton_ReleasedGet", "ActionButton_HoldGet");

            static bool Prefix(ref bool __result)
            {
                // Unblocked input reaches the game unchanged.
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch]
        static class Axes
        {
            static IEnumerable<MethodBase> TargetMethods()
                => Find(typeof(float), "ActionAxis_GetValue", "ActionAxisPair_GetValue", "MouseAxis_ValueGet", "JoystickAxis_ValueGet");

            static bool Prefix(ref float __result)
            {
                if (!Blocked) return true;
                // Zero means no movement on every axis.
                __result = 0f;
                return false;
            }
        }
    }
}
