/*
 * Puts the partner's copy of the room into a neutral idle look. The game's own objects are left
 * alone, and only their copies, found through RoomLayout, are edited. Apply runs independent reset
 * steps for the big number, posters, charm counter, red button, slot machine and memory card.
 * Poster text is rebuilt from the basic symbol and pattern values, so it shows the starting odds
 * and payouts rather than the local player's current ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Panik;

namespace CloverPitCoop
{
    internal static class PartnerIdle
    {
        /// <summary>
        /// Each step runs inside Try, so a step that throws is logged and the remaining steps still
        /// run.
        /// </summary>
        public static void Apply()
        {
            Try("giant number", () =>
            {
                for (int i = 0; i < RoomLayout.PropCount; i++)
                {
                    var (copy, src, _) = RoomLayout.GetProp(i);
                    // Only props whose source is named "Giant Number" and that have a copy are
                    // reset.
                    if (src == null || copy == null || src.name != "Giant Number") continue;
                    var t = copy.GetComponent<TMPro.TMP_Text>();
                    if (t != null) t.text = "00";
                }
            });

            Try("posters", () =>
            {
                // Inactive posters are included so that every poster gets its copy filled.
                foreach (var ps in UnityEngine.Object.FindObjectsByType<PosterScript>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (ps == null || ps.text == null) continue;
                    var copy = RoomLayout.CopyOf(((TMPro.TMP_Text)ps.text).transform);
                    var t = copy != null ? copy.GetComponent<TMPro.TMP_Text>() : null;
                    if (t == null) continue;
                    t.text = ps.posterKind == PosterScript.PosterKind.Symbols ? SymbolsText() : PatternsText();
                    t.enabled = true;
                    // Walks up from the copied text, activating objects and enabling canvases so
                    // the text shows even where the source was hidden. The walk stops at the
                    // partner half's root, or runs to the scene root when PartnerHalf is null.
                    for (var tr = copy; tr != null && tr != RoomLayout.PartnerHalf?.transform; tr = tr.parent)
                    {
                        if (!tr.gameObject.activeSelf) tr.gameObject.SetActive(true);
                        var cv = tr.GetComponent<Canvas>();
                        if (cv != null) cv.enabled = true;
                    }
                }
            });

            Try("charm counter", () =>
            {
                var organizer = ItemOrganizerScript.instance;
                if (organizer == null || organizer.alarmText == null) return;
                var copy = RoomLayout.CopyOf(((TMPro.TMP_Text)organizer.alarmText).transform);
                var t = copy?.GetComponent<TMPro.TMP_Text>();
                if (t == null) return;
                // Falls back to 7 when the maximum cannot be read.
                int m = 7;
                try { m = GameplayData.MaxEquippablePowerupsGet(false); } catch { }
                t.text = "<sprite name=\"Horse Shoe\">: 0 / " + m;
            });

            Try("red button", () =>
            {
                var rb = RedButtonScript.instance;
                if (rb == null || rb.buttonMaterial_Off == null) return;
                foreach (var r in new Renderer[] { rb.buttonRenderer, rb.buttonBaseRenderer })
                {
                    var c = r != null ? RoomLayout.CopyOf(r.transform)?.GetComponent<Renderer>() : null;
                    if (c != null) c.sharedMaterial = rb.buttonMaterial_Off;
                }
            });

            Try("golden knob", () =>
            {
                var s = SlotMachineScript.instance;
                if (s == null || s.materialBurningSlotMachine == null || s.materialBurningSlotMachine.Length == 0) return;
                // Only the first burning material is used, applied to both the machine and lever
                // copies.
                var mat = s.materialBurningSlotMachine[0];
                foreach (var r in new Renderer[] { s.meshRendererSlotMachine, s.meshRendererLever })
                {
                    var c = r != null ? RoomLayout.CopyOf(r.transform)?.GetComponent<Renderer>() : null;
                    if (c != null && mat != null) c.sharedMaterial = mat;
                }
                var lt = s.goldenKnobLight != null ? RoomLayout.CopyOf(s.goldenKnobLight.transform)?.GetComponent<Light>() : null;
                // The copied knob light is switched off.
                if (lt != null) lt.enabled = false;
            });

            Try("memory card", () =>
            {
                PartnerView.Instance?.ClearCard();
            });
        }

        static void Try(string what, Action a)
        {
            try { a(); } catch (Exception e) { Plugin.Log.LogWarning("PartnerIdle " + what + ": " + e.Message); }
        }

        /// <summary>
        /// Builds the symbols poster: symbols sorted by basic coin value, each with its value and
        /// its share of the total basic chance. For example, chances 1, 2 and 1 show 25.0%, 50.0%
        /// and 25.0%. A total of 0 shows 0% for each.
        /// </summary>
        static string SymbolsText()
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append(" - ").Append(Panik.Translation.Get("SYMBOLS_POSTER_TITLE")).Append(" - \n");
            var kinds = new List<SymbolScript.Kind>(GameplayData.SymbolsAvailable_GetAll(false));
            kinds.Sort((a, b) => GameplayData.Symbol_CoinsValue_GetBasic(a).CompareTo(GameplayData.Symbol_CoinsValue_GetBasic(b)));
            float tot = 0f;
            foreach (var k in kinds) tot += GameplayData.Symbol_Chance_GetBasic(k);
            foreach (var k in kinds)
            {
                float pct = tot > 0f ? GameplayData.Symbol_Chance_GetBasic(k) * 100f / tot : 0f;
                sb.Append(Strings.GetSpriteString_SlotMachineSymbol(k)).Append("  ");
                sb.Append("<sprite name=\"CoinSymbolOrange64\">: <color=white>").Append(GameplayData.Symbol_CoinsValue_GetBasic(k)).Append("</color>   ");
                // Invariant culture keeps a dot as the decimal separator whatever the system
                // locale.
                sb.Append("<sprite name=\"Dice\">:<color=white>").Append(pct.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>%\n");
            }
            sb.Append("<size=0.05>\n</size>");
            // The multiplier line always ends in 1, matching the idle state.
            sb.Append(Strings.Sanitize(Strings.SantizationKind.ExactMatch, Panik.Translation.Get("VARIOUS_POSTER_ALL_SYMBOLS_MULTIPLIER"))).Append("1");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the patterns poster with the same layout as the symbols poster, listing each
        /// pattern's short name and basic multiplier.
        /// </summary>
        static string PatternsText()
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append(" - ").Append(Panik.Translation.Get("PATTERNS_POSTER_TITLE")).Append(" - \n");
            var kinds = new List<PatternScript.Kind>(GameplayData.PatternsAvailable_GetAll());
            kinds.Sort((a, b) =>
            {
                // Patterns whose enum name contains "jackpot" sort after all others; within each
                // group, ascending basic value decides the order.
                bool ja = a.ToString().IndexOf("jackpot", StringComparison.OrdinalIgnoreCase) >= 0;
                bool jb = b.ToString().IndexOf("jackpot", StringComparison.OrdinalIgnoreCase) >= 0;
                if (ja != jb) return ja ? 1 : -1;
                return GameplayData.Pattern_Value_GetBasic(a).CompareTo(GameplayData.Pattern_Value_GetBasic(b));
            });
            foreach (var k in kinds)
            {
                sb.Append(Strings.GetSpriteString_SlotMachinePattern(k)).Append(PatternScript.GetPatterTranslatedName_Short(k)).Append(" ");
                sb.Append("<sprite name=\"CoinSymbolOrange64\">X<color=white>").Append(GameplayData.Pattern_Value_GetBasic(k).ToStringSmart("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>\n");
            }
            sb.Append("<size=0.075>\n</size>");
            sb.Append(Strings.Sanitize(Strings.SantizationKind.ExactMatch, Panik.Translation.Get("VARIOUS_POSTER_ALL_PATTERNS_MULTIPLIER"))).Append("1");
            return sb.ToString();
        }
    }
}
