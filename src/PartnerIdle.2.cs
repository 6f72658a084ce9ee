using System;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using Panik;
using UnityEngine;

namespace CloverPitCoop
{
    /// <summary>
    /// Brings the partner room's copies of the props into an idle in-run state: giant number, posters, charm
    /// counter, red button, golden knob and memory card. Each step runs in its own try/catch, so a failing step
    /// does not stop the rest.
    /// </summary>
    internal static class PartnerIdle
    {
        /// <summary>
        /// The steps run in a fixed order. A missing singleton or copy makes its step return
        /// quietly, with no warning.
        /// </summary>
        public static void Apply()
        {
            Try("giant number",      () =>
            {
                for (int i = 0; i < RoomLayout.PropCount; i++)
                {
                    var (go, partner, trunc) = RoomLayout.GetProp(i);
                    // The match uses partner's name, and the text is written on go. The number
                    // display shows "00".
                    if (partner == null || go == null || partner.name != "Giant Number") continue;
                    var tmp = go.GetComponent<TMPro.TMP_Text>();
                    if (tmp != null) tmp.text = "00";
                }
            });
            Try("posters",           () =>
            {
                foreach (var poster in UnityEngine.Object.FindObjectsByType<PosterScript>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (poster == null || poster.text == null) continue;
                    var t = RoomLayout.CopyOf(poster.text.transform);
                    var tmp = t != null ? t.GetComponent<TMPro.TMP_Text>() : null;
                    if (tmp == null) continue;
                    // Fill the copy's text, then make sure it and every parent up to the partner half are active
                    // and their canvases enabled.
                    tmp.text    = poster.posterKind == PosterScript.PosterKind.Symbols ? SymbolsText() : PatternsText();
                    tmp.enabled = true;
                    // An inactive or disabled parent would hide the text even when the text itself
                    // is enabled. If PartnerHalf is null, the walk goes up to the scene root.
                    for (var p = t; p != null && p != RoomLayout.PartnerHalf?.transform; p = p.parent)
                    {
                        if (!p.gameObject.activeSelf) p.gameObject.SetActive(true);
                        var cv = p.GetComponent<Canvas>();
                        if (cv != null) cv.enabled = true;
                    }
                }
            });
            Try("charm counter",     () =>
            {
                var io = ItemOrganizerScript.instance;
                if (io == null || io.alarmText == null) return;
                var t   = RoomLayout.CopyOf(io.alarmText.transform);
                var tmp = t?.GetComponent<TMPro.TMP_Text>();
                if (tmp == null) return;
                int max = 7;
                try { max = GameplayData.MaxEquippablePowerupsGet(); } catch { }   // fallback capacity is 7
                // For example, with the fallback this reads "0 / 7", meaning no charms equipped.
                tmp.text = "<sprite name=\"Horse Shoe\">: 0 / " + max.ToString();
            });
            Try("red button",        () =>
            {
                var rb = RedButtonScript.instance;
                if (rb == null || rb.buttonMaterial_Off == null) return;
                // Both the button and its base get the "Off" material on the partner copy.
                foreach (var rnd in new[] { rb.buttonRenderer, rb.buttonBaseRenderer })
                {
                    var t  = rnd != null ? RoomLayout.CopyOf(rnd.transform) : null;
                    var r2 = t != null ? t.GetComponent<Renderer>() : null;
                    if (r2 != null) r2.sharedMaterial = rb.buttonMaterial_Off;
                }
            });
            Try("golden knob",       () =>
            {
                var m = SlotMachineScript.instance;
                // The array is checked for null and for being empty before element 0 is read
                // below.
                if (m == null || m.materialBurningSlotMachine == null || m.materialBurningSlotMachine.Length == 0) return;
                // The burning material on the copied slot machine body and lever.
                foreach (var rnd in new[] { m.meshRendererSlotMachine, m.meshRendererLever })
                {
                    var r2 = rnd != null ? RoomLayout.CopyOf(rnd.transform)?.GetComponent<Renderer>() : null;
                    if (r2 != null && m.materialBurningSlotMachine[0] != null) { r2.sharedMaterial = m.materialBurningSlotMachine[0]; }
                }
                // The copied golden knob light stays off.
                var l0g = m.goldenKnobLight != null ? RoomLayout.CopyOf(m.goldenKnobLight.transform)?.GetComponent<Light>() : null;
                if (l0g != null) l0g.enabled = false;
            });
            // When PartnerView.Instance is null this step does nothing and logs nothing.
            Try("memory card",       () => PartnerView.Instance?.ClearCard());
        }

        /// <summary>
        /// Only the exception message is logged, not the stack trace.
        /// </summary>
        private static void Try(string what, Action a)
        {
            try { a(); } catch (Exception e) { Plugin.Log.LogWarning("PartnerIdle " + what + ": " + e.Message); }
        }

        // Symbols poster text: every available symbol sorted by base coin value (ascending), with its value and its
        // share of the total base chance, followed by the all-symbols multiplier line at 1.
        private static string SymbolsText()
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append(" - ").Append(Panik.Translation.Get("SYMBOLS_POSTER_TITLE")).Append(" - \n");
            var all = new System.Collections.Generic.List<SymbolScript.Kind>(GameplayData.SymbolsAvailable_GetAll());
            // List.Sort is not stable, so symbols with the same coin value can appear in any
            // order.
            all.Sort((a, b) => GameplayData.Symbol_CoinsValue_GetBasic(a).CompareTo(GameplayData.Symbol_CoinsValue_GetBasic(b)));
            float totalChance = 0; foreach (var k in all) totalChance += GameplayData.Symbol_Chance_GetBasic(k);
            foreach (var k in all)
            {
                // For example, chances of 2, 1 and 1 give 50.0, 25.0 and 25.0. A total of 0 shows
                // 0.0 for every symbol rather than dividing by zero.
                var chance = totalChance > 0 ? GameplayData.Symbol_Chance_GetBasic(k) * 100 / totalChance : 0f;
                sb.Append(Strings.GetSpriteString_SlotMachineSymbol(k)).Append("  ");
                sb.Append("<sprite name=\"CoinSymbolOrange64\">: <color=white>").Append(GameplayData.Symbol_CoinsValue_GetBasic(k)).Append("</color>   ");
                // InvariantCulture keeps a dot as the decimal mark on every system locale.
                sb.Append("<sprite name=\"Dice\">:<color=white>").Append(chance.ToString("0.0", CultureInfo.InvariantCulture)).Append("</color>%\n");
            }
            sb.Append("<size=0.05>\n</size>");
            sb.Append(Strings.Sanitize(Strings.SantizationKind.Color_Effects_And_Text, Panik.Translation.Get("VARIOUS_POSTER_ALL_SYMBOLS_MULTIPLIER"))).Append("1");
            return sb.ToString();
        }

        // Patterns poster text: every available pattern with its base value, jackpot patterns last and the rest
        // sorted by base value (ascending), followed by the all-patterns multiplier line at 1.
        private static string PatternsText()
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append(" - ").Append(Panik.Translation.Get("PATTERNS_POSTER_TITLE")).Append(" - \n");
            var all = new System.Collections.Generic.List<PatternScript.Kind>(GameplayData.PatternsAvailable_GetAll());
            all.Sort((a, b) => {
                // A jackpot pattern is any kind whose enum name contains "jackpot", ignoring case.
                // Returning 1 for a jackpot puts it after the others.
                bool ja = a.ToString().IndexOf("jackpot", StringComparison.OrdinalIgnoreCase) >= 0;
                bool jb = b.ToString().IndexOf("jackpot", StringComparison.OrdinalIgnoreCase) >= 0;
                if (ja != jb) return ja ? 1 : -1;
                return GameplayData.Pattern_Value_GetBasic(a).CompareTo(GameplayData.Pattern_Value_GetBasic(b));
            });
            foreach (var k in all)
            {
                sb.Append(Strings.GetSpriteString_SlotMachinePattern(k)).Append(PatternScript.GetPatterTranslatedName_Short(k)).Append(" ");
                sb.Append("<sprite name=\"CoinSymbolOrange64\">X<color=white>").Append(ClassExtensions.ToStringSmart(GameplayData.Pattern_Value_GetBasic(k), "0.0", CultureInfo.InvariantCulture)).Append("</color>\n");
            }
            sb.Append("<size=0.075>\n</size>");
            sb.Append(Strings.Sanitize(Strings.SantizationKind.Color_Effects_And_Text, Panik.Translation.Get("VARIOUS_POSTER_ALL_PATTERNS_MULTIPLIER"))).Append("1");
            return sb.ToString();
        }
    }
}
