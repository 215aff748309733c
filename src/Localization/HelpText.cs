using System;
using System.Collections.Generic;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using UnityEngine;

namespace RankedPeak.Localization
{
    /// <summary>
    /// Bausteine der Hilfetexte (Rich-Text fuer das helle Hilfefenster) und die Wahl des
    /// Hilfetexts nach Sprache. Die HelpText*-Dateien decken die Reiter 0 bis 13 ab; Reiter 14
    /// sind die Credits aus den help.credits.*-Schluesseln.
    /// </summary>
    internal static class HelpText
    {
        private const int CreditsSection = 14;

        internal static string Head(string text)
            => "<b><color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Heading) + ">" + text + "</color></b>";

        internal static string Muted(string text)
            => "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted) + ">" + text + "</color>";

        /// <summary>Die belegte Taste in Klammern, z. B. [F8]; eine freie Belegung heisst "not bound".</summary>
        internal static string Key(KeyCode key)
            => Head("[" + (KeyLabels.Describe(key) ?? Loc.T("common.notBoundLower")) + "]");

        /// <summary>Text des Reiters in der aktuellen Sprache.</summary>
        internal static string Section(int index)
        {
            if (index == CreditsSection) return Credits();
            switch (Loc.Current)
            {
                case ModLanguage.German: return HelpTextDe.Section(index);
                case ModLanguage.Korean: return HelpTextKo.Section(index);
                case ModLanguage.ChineseSimplified: return HelpTextZh.Section(index);
                case ModLanguage.ChineseTraditional: return HelpTextZhHant.Section(index);
                default: return HelpTextEn.Section(index);
            }
        }

        /// <summary>
        /// Die Allowlist, eine Zeile je ID: installierte Mods mit ihrem Namen vorn, die ID grau.
        /// Leer, solange keine Liste geladen ist.
        /// </summary>
        internal static string AllowedModsList()
        {
            var installed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ModEntry mod in ModInventory.GetMods())
            {
                if (!string.IsNullOrEmpty(mod.guid)) installed[mod.guid] = mod.name;
            }

            var lines = new List<string>();
            foreach (string id in ModAllowlistService.AllowedSnapshot())
            {
                lines.Add(installed.TryGetValue(id, out string name) && !string.IsNullOrEmpty(name)
                    ? "•  " + Head(name) + "   " + Muted(id)
                    : "•  " + Muted(id));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Die gesperrten Items, eine Zeile je Objektname: der Anzeigename aus der Item-Datenbank
        /// vorn (falls gefunden), der Objektname grau. Leer, wenn nichts gesperrt ist.
        /// </summary>
        internal static string BlockedItemsList()
        {
            var displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var lookup = Zorro.Core.SingletonAsset<ItemDatabase>.Instance?.itemLookup;
                if (lookup != null)
                {
                    foreach (Item item in lookup.Values)
                    {
                        string display = item != null ? item.UIData?.itemName : null;
                        if (!string.IsNullOrEmpty(display)) displayNames[item.gameObject.name] = display;
                    }
                }
            }
            catch (Exception)
            {
                // Ohne Datenbank bleiben es die Objektnamen.
            }

            var lines = new List<string>();
            foreach (string name in ItemBlocklistService.BlockedSnapshot())
            {
                lines.Add(displayNames.TryGetValue(name, out string display)
                    ? "•  " + Head(display) + "   " + Muted(name)
                    : "•  " + Muted(name));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Die Credits. Der Name hinter der chinesischen Uebersetzung steht nirgends im Code; bis er
        /// eingetragen ist, steht dort "anonym".
        /// </summary>
        private static string Credits()
        {
            return Loc.T("help.credits.intro") + "\n\n" +
                   Head(Loc.T("help.credits.translations")) + "\n" +
                   Muted(Loc.T("help.credits.chinese.languages")) + "   " +
                   Loc.T("help.credits.chinese", Loc.T("common.anonymous"));
        }
    }
}
