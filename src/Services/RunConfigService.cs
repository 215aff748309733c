using System;
using System.Collections.Generic;
using System.Linq;
using RankedPeak.Localization;
using RankedPeak.Models;
using UnityEngine;

namespace RankedPeak.Services
{
    /// <summary>
    /// Current run settings from The Peak:
    /// Ascents and Mini-Run (0 = whole game, 1-N = section N).
    ///
    /// A tenderfoot run is selected via Ascents.currentAscent = -1.
    /// </summary>
    public static class RunConfigService
    {
        /// <summary>Tenderfoot = the easiest ascent (currentAscent = -1).</summary>
        public const int TenderfootAscent = -1;

        /// <summary>Fallback for the highest ascent.</summary>
        private const int FallbackMaxAscent = 7;

        /// <summary>Standard section count as a fallback when the MiniRunBiome maxValue cannot be read.</summary>
        public const int FallbackMiniRunBiomeCount = 4;

        /// <summary>Cached section count – does not change for the lifetime of a session.</summary>
        private static int? _miniRunBiomeCount;

        /// <summary>
        /// The experimental, unfinished track. It is held back from the chooser while this flag is off.
        /// </summary>
        public const bool EnableExperimentalKilnRoute = false;

        /// <summary>
        /// Kept so ReapplyPendingCustomRun can repeat the last selection once the game has built
        /// its defaults. A null _pendingAscent means nothing is pending, and it also gates the use
        /// of _pendingRoute and _pendingRules.
        /// </summary>
        private static int? _pendingAscent;
        private static int _pendingRoute;
        private static RankedPeak.Models.RaceRules _pendingRules;

        /// <summary>
        /// The Mini-Run section count as the game defines it (MiniRunBiome.maxValue + 1).
        /// The reading is cached per session; an unreadable value falls back to the standard count.
        /// </summary>
        public static int MiniRunBiomeCount
        {
            get
            {
                // Only a positive reading is ever cached, so a cached zero can never block a later
                // real read.
                if (_miniRunBiomeCount != null && _miniRunBiomeCount.Value > 0)
                    return _miniRunBiomeCount.Value;

                int count = ReadMiniRunBiomeCount();
                // The fallback is not cached, so the next access tries to read the game value
                // again.
                if (count <= 0)
                    return FallbackMiniRunBiomeCount;

                _miniRunBiomeCount = count;
                // This warns once per session, because the cached value returns early on every
                // later access.
                if (count != FallbackMiniRunBiomeCount)
                    RankedLog.Warning($"[RunConfig] Das Spiel meldet {count} Mini-Run-Abschnitte statt der " +
                                      $"erwarteten {FallbackMiniRunBiomeCount} - die Streckenwahl passt sich an. " +
                                      "Biom-Namen und Leaderboard-Kategorien pruefen.");
                return count;
            }
        }

        /// <summary>
        /// Number of Mini-Run sections, from the game's "MiniRunBiome" max value; 0 if unreadable.
        /// </summary>
        private static int ReadMiniRunBiomeCount()
        {
            try
            {
                // maxValue is the highest zero-based biome index, so the section count is one
                // more. For example, maxValue 3 gives 4 sections, tracks 1-4 and biome indices
                // 0-3.
                if (RunSettings.defaultRunSettings != null &&
                    RunSettings.defaultRunSettings.TryGetValue("MiniRunBiome", out var t) &&
                    t != null && t.maxValue > 0)
                    return t.maxValue + 1;
            }
            catch (Exception ex) { RankedLog.Warning("[RunConfig] Standard-Streckenwerte nicht lesbar: " + ex.Message); }

            // This is the second source, used when the defaults table is missing, lacks the key or
            // throws.
            try
            {
                int max = RunSettings.GetMaxValue("MiniRunBiome");
                if (max > 0) return max + 1;
            }
            catch (Exception ex) { RankedLog.Warning("[RunConfig] Streckenanzahl nicht lesbar: " + ex.Message); }

            // Returning 0 tells MiniRunBiomeCount to use FallbackMiniRunBiomeCount without caching
            // it.
            return 0;
        }

        /// <summary>The index after the last Mini-Run section – held back.</summary>
        private static int ExperimentalRouteIndex => MiniRunBiomeCount + 1;

        /// <summary>
        /// Integer choices for Track: 0 = whole game, then one per Mini-Run section. The
        /// experimental track is excluded while the flag is off.
        /// </summary>
        public static int RouteCount =>
            1 + MiniRunBiomeCount + (EnableExperimentalKilnRoute ? 1 : 0);

        /// <summary>Whether the index is the unfinished experimental track, not produced by the picker.</summary>
        public static bool IsExperimentalRoute(int routeIndex) =>
            EnableExperimentalKilnRoute && routeIndex == ExperimentalRouteIndex;

        /// <summary>Highest playable ascent.</summary>
        public static int MaxAscent
        {
            get
            {
                try
                {
                    int max = 8;
                    return max > 0 ? max : FallbackMaxAscent;
                }
                catch (Exception ex) { RankedLog.Warning("[RunConfig] MAX_ASCENT nicht lesbar: " + ex.Message); return FallbackMaxAscent; }
            }
        }

        /// <summary>
        /// Overview name of an ascent (the tenderfoot gets its own branch).
        /// </summary>
        public static string GetAscentName(int ascent)
        {
            // Any value below -1 is also treated as tenderfoot.
            if (ascent <= TenderfootAscent) return Loc.T("config.ascent.tenderfoot");
            if (ascent == 0) return Loc.T("config.ascent.peak");
            return Loc.T("config.ascent.numbered", ascent);
        }

        /// <summary>Short name for multi-select checklists.</summary>
        public static string GetAscentShortName(int ascent)
        {
            // Numbered ascents show only the digit to keep checklist entries short.
            if (ascent <= TenderfootAscent) return Loc.T("config.ascent.tenderfoot");
            if (ascent == 0) return Loc.T("config.ascent.peak");
            return $"{ascent}";
        }

        /// <summary>Starting situation of an ascent.</summary>
        public static string GetAscentDescription(int ascent)
        {
            if (ascent <= TenderfootAscent) return Loc.T("config.ascent.desc.tenderfoot");
            switch (ascent)
            {
                case 0: return Loc.T("config.ascent.desc.0");
                case 1: return Loc.T("config.ascent.desc.1");
                case 2: return Loc.T("config.ascent.desc.2");
                case 3: return Loc.T("config.ascent.desc.3");
                case 4: return Loc.T("config.ascent.desc.4");
                case 5: return Loc.T("config.ascent.desc.5");
                case 6: return Loc.T("config.ascent.desc.6");
                // Ascent 7 falls through to the "more" text, and every ascent of 8 or above shares
                // one text.
                case >= 8: return Loc.T("config.ascent.desc.8");
                default: return Loc.T("config.ascent.desc.more");
            }
        }

        /// <summary>
        /// Mini-Run name of a track. Track N shows the biome that run N begins in
        /// (MapCatalog.SegmentBiomeName) instead of a bare number. The experimental track keeps
        /// its number label; unknown biomes fall back to the generic track name.
        /// </summary>
        public static string GetRouteName(int routeIndex, int levelIndex)
        {
            // Track N maps to segment N-1 of the level. Track 0 and the experimental track skip
            // the biome lookup.
            if (routeIndex > 0 && !IsExperimentalRoute(routeIndex))
            {
                string biome = MapCatalog.SegmentBiomeName(levelIndex, routeIndex - 1);
                if (!string.IsNullOrEmpty(biome)) return biome;
            }
            return GetRouteName(routeIndex);
        }

        /// <summary>Description of a track, enriched with the starting biome when known.</summary>
        public static string GetRouteDescription(int routeIndex, int levelIndex)
        {
            // The same mapping as GetRouteName, so a track's name and description name the same
            // biome.
            if (routeIndex > 0 && !IsExperimentalRoute(routeIndex))
            {
                string biome = MapCatalog.SegmentBiomeName(levelIndex, routeIndex - 1);
                if (!string.IsNullOrEmpty(biome))
                    return Loc.T("config.route.desc.miniKnown", routeIndex, biome);
            }
            return GetRouteDescription(routeIndex);
        }

        /// <summary>
        /// Display label for overviews and overlays that have no level context.
        /// Index 0 = whole game, 1..N = Mini-Run section 1-N.
        /// </summary>
        public static string GetRouteName(int routeIndex)
        {
            // Negative indices are also shown as the whole game.
            if (routeIndex <= 0) return Loc.T("config.route.whole");
            if (!IsExperimentalRoute(routeIndex)) return Loc.T("config.route.biome", routeIndex);
            return Loc.T("config.route.biomeTest", routeIndex);
        }

        /// <summary>Status under the headline for overviews and overlays without level context.</summary>
        public static string GetRouteDescription(int routeIndex)
        {
            if (routeIndex <= 0) return Loc.T("config.route.desc.whole");
            if (IsExperimentalRoute(routeIndex)) return Loc.T("config.route.desc.experimental");
            return Loc.T("config.route.desc.mini", routeIndex);
        }

        /// <summary>
        /// Translates the menu selection into game settings:
        ///   1. assign Ascents.currentAscent (-1 sets the tenderfoot race),
        ///   2. reset all run settings to their defaults and mark the run as custom,
        ///   3. switch Mini-Run on/off and set the biome index (track N = biome index N-1),
        ///   4. mirror the ascent onto the sliders.
        /// </summary>
        public static void ApplyCustomRun(int ascent, int routeIndex)
        {
            // The result is bounded to -1..MaxAscent. For example, 12 becomes MaxAscent and -5
            // becomes the tenderfoot value -1.
            int clampedAscent = Mathf.Clamp(ascent, TenderfootAscent, MaxAscent);
            bool miniRun = routeIndex > 0;

            // This is stored before the try, so a failure below still leaves the selection
            // available for ReapplyPendingCustomRun.
            _pendingAscent = clampedAscent;
            _pendingRoute = routeIndex;

            try
            {
                Ascents.currentAscent = clampedAscent;
                RankedGameLauncher.RunAscent = clampedAscent;

                // Normalize first, so that no value from an earlier run carries over.
                ResetAllRunSettingsToDefaults();

                // The custom flag, mini-run values and sliders are all written after the reset, so
                // the reset cannot overwrite them.
                RunSettings.IsCustomRun = true;

                // The whole game writes biome index 0 with mini-run switched off. Track 3 writes
                // biome index 2.
                int biomeIndex = miniRun ? routeIndex - 1 : 0;

                RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRun, miniRun ? 1 : 0);
                // The result is only logged; a rejected value does not stop the slider mirroring.
                bool miniRunOk = RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRunBiome, biomeIndex);
                MirrorAscentIntoRunSettings(clampedAscent);

                RankedLog.Info($"[RunConfig] Custom Run: Ascent={clampedAscent}, Strecke={GetRouteName(routeIndex)} " +
                               $"(MiniRun={miniRun}, Biom-Index={biomeIndex}, SetValue={miniRunOk})");
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunConfig] Custom-Run-Einstellungen fehlgeschlagen: {ex}");
            }
            // This sits outside the try, so the readback is logged even when applying throws.
            LogSettingsReadback();
        }

        /// <summary>
        /// Reads back the biome index and its maximum from the RunSettings getter.
        /// </summary>
        private static void LogSettingsReadback()
        {
            try
            {
                // In the menu the getters are not usable yet, so the readback is skipped rather
                // than logging misleading values.
                if (!RunSettings.initialized)
                {
                    RankedLog.Info("[RunConfig] Readback übersprungen - RunSettings ist im Menü noch nicht initialisiert.");
                    return;
                }
                int biomeIndex = RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRunBiome, false);
                int max = RunSettings.GetMaxValue(RunSettings.SETTINGTYPE.MiniRunBiome);
                RankedLog.Info($"[RunConfig] Readback: Biom-Index={biomeIndex}, MaxValue laut Spiel={max}");
            }
            catch (Exception ex)
            {
                RankedLog.Info("[RunConfig] Readback nicht möglich: " + ex.Message);
            }
        }

        /// <summary>
        /// The track as an integer: 0 = whole game (or not a Mini-Run),
        /// otherwise the biome index the Mini-Run starts at + 1.
        /// </summary>
        public static int GetCurrentRouteIndex()
        {
            try
            {
                int miniRun = RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRun);
                // With mini-run off this is track 0, whatever biome index is still stored.
                if (miniRun <= 0) return 0;

                int n = RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRunBiome);
                // This is the inverse of ApplyCustomRun: biome index 2 gives track 3. A negative
                // index reads as the whole game.
                return n >= 0 ? n + 1 : 0;
            }
            catch (Exception ex) { RankedLog.Warning("[RunConfig] Strecke nicht lesbar: " + ex.Message); return 0; }
        }

        /// <summary>
        /// Puts the race settings back to their defaults – called when leaving the ranked race,
        /// otherwise ingame restart / new game would load the race values.
        /// </summary>
        public static void ResetToRankedDefaults()
        {
            RankedGameLauncher.RunAscent = 0;
            // Clearing the pending values keeps ReapplyPendingCustomRun from restoring the race
            // after leaving it. _pendingRoute is left as is but is never read without an ascent.
            _pendingAscent = null;
            _pendingRules = null;

            try
            {
                // Only the mini-run values and the custom flag are reset here; slider and rule
                // values are not touched.
                RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRun, 0);
                RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRunBiome, 0);
                RunSettings.IsCustomRun = false;
            }
            catch (Exception ex) { RankedLog.Warning("[RunConfig] Zuruecksetzen der Runeinstellungen fehlgeschlagen: " + ex.Message); }
        }

        /// <summary>
        /// Resets all run settings to the game's defaults via RunSettings.SetValuesToDefault.
        /// </summary>
        private static void ResetAllRunSettingsToDefaults()
        {
            try
            {
                if (RunSettings.defaultRunSettings == null || RunSettings.defaultRunSettings.Count == 0)
                {
                    // Defaults are not built yet; the LoadFromDisk patch resets again once built.
                    RankedLog.Info("[RunConfig] Standardwerte noch nicht aufgebaut - Reset " +
                                   "laeuft ueber den LoadFromDisk-Patch nach.");
                    return;
                }
                // This runs only once defaults exist, because the early return above skips it
                // otherwise.
                RunSettings.SetValuesToDefault();
                RankedLog.Info("[RunConfig] Alle Runeinstellungen auf Vanilla-Standard gesetzt.");
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RunConfig] Runeinstellungen nicht auf Standard setzbar: " + ex.Message);
            }
        }

        /// <returns>The slider settings for an ascent as plain (key, int) values.</returns>
        public static (RunSettings.SETTINGTYPE key, int value)[] AscentSliderValues(int ascent)
        {
            // For example, ascent 3 gives Stamina 3, Penalty_Fall 2, Affliction_Curse 2,
            // Additional_Item 1, Manpads 0, Challenge_ActionPhotos 1. Tenderfoot (-1) gives 1, 1,
            // 1, 1, 0, 0.
            return new[]
            {
                (RunSettings.SETTINGTYPE.Stamina,              ascent <= TenderfootAscent ? 1 : (ascent >= 2 ? 3 : 2)),
                (RunSettings.SETTINGTYPE.Penalty_Fall,         ascent <= TenderfootAscent ? 1 : (ascent >= 6 ? 3 : 2)),
                (RunSettings.SETTINGTYPE.Affliction_Curse,     ascent >= 3 ? 2 : 1),
                (RunSettings.SETTINGTYPE.Additional_Item,      ascent <  4 ? 1 : 0),
                (RunSettings.SETTINGTYPE.Manpads,              ascent >= 5 ? 1 : 0),
                (RunSettings.SETTINGTYPE.Challenge_ActionPhotos, ascent > TenderfootAscent ? 1 : 0),
            };
        }

        /// <summary>
        /// The slider value for a key at an ascent - the ascent curve (AscentSliderValues)
        /// when one exists, else the game's default from defaultRunSettings.
        /// </summary>
        public static int BaselineValue(string key, int ascent)
        {
            // Keys are matched by enum name. A key not on the ascent curve falls back to the
            // vanilla default, which is -1 when unknown.
            foreach (var s in AscentSliderValues(ascent))
                if (s.key.ToString() == key) return s.value;
            return VanillaValue(key);
        }

        /// <summary>
        /// Writes the ascent's slider values (AscentSliderValues) into the run settings and logs
        /// what was set; values the game did not accept are marked with "?".
        /// </summary>
        private static void MirrorAscentIntoRunSettings(int ascent)
        {
            var sliders = AscentSliderValues(ascent);
            var written = new List<string>();
            foreach (var s in sliders)
            {
                try
                {
                    // Each slider has its own try, so one failure does not stop the rest. A slider
                    // that throws is missing from the logged list rather than marked "?".
                    bool ok = RunSettings.SetValue(s.key, s.value);
                    written.Add($"{s.key}={s.value}{(ok ? "" : "?")}");
                }
                catch (Exception ex)
                {
                    RankedLog.Warning($"[RunConfig] Slider {s.key} nicht setzbar: {ex.Message}");
                }
            }
            RankedLog.Info($"[RunConfig] Stufe {ascent} auf die Slider gespiegelt: {string.Join(", ", written)}");
        }

        /// <summary>Re-applies the pending race configuration and rules once the game has built
        /// its run settings defaults.</summary>
        public static void ReapplyPendingCustomRun()
        {
            // Nothing is pending before the first ApplyCustomRun or after ResetToRankedDefaults.
            if (_pendingAscent == null) return;
            RankedLog.Info("[RunConfig] Gespeicherte Terminal-Werte nachgeladen - " +
                           "Race-Konfiguration wird erneut angewendet.");
            // The custom run must come first because it resets every setting to its default, which
            // would erase rules applied before it. ApplyCustomRun leaves _pendingRules unchanged,
            // so the same rules reach the next call.
            ApplyCustomRun(_pendingAscent.Value, _pendingRoute);
            ApplyRaceRules(_pendingRules);
        }

        /// <summary>
        /// Applies the mode's pinned rules on top of everything the ascent and track configuration
        /// wrote. Settings go through name lookup, items through "Item_" + id. The rules are kept
        /// pending so they can be re-applied later.
        /// </summary>
        public static void ApplyRaceRules(RankedPeak.Models.RaceRules rules)
        {
            // Rules are stored before the defaults check, so the early return below keeps them for
            // a later reapply. Null or empty rules clear any earlier pending rules.
            _pendingRules = rules != null && !rules.IsEmpty ? rules : null;
            if (_pendingRules == null) return;
            int applied = 0;
            var unknown = new List<string>();
            try
            {
                if (RunSettings.defaultRunSettings == null || RunSettings.defaultRunSettings.Count == 0)
                {
                    RankedLog.Info("[RunConfig] Regeln vorgemerkt - das Spiel hat seine Runeinstellungen noch nicht aufgebaut.");
                    return;
                }
                foreach (var kv in _pendingRules.Settings)
                    if (RunSettings.SetValue(kv.Key, kv.Value)) applied++; else unknown.Add(kv.Key);
                foreach (var kv in _pendingRules.Items)
                    if (RunSettings.SetValue("Item_" + kv.Key, kv.Value)) applied++; else unknown.Add("Item_" + kv.Key);
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunConfig] Renn-Regeln nicht anwendbar: {ex}");
                // On an exception no summary is logged, and the rules stay pending.
                return;
            }
            RankedLog.Info($"[RunConfig] Renn-Regeln angewendet: {applied} von {_pendingRules.Count}" +
                           (unknown.Count > 0 ? ", unbekannt: " + string.Join(", ", unknown) : string.Empty) + ".");
        }

        /// <summary>Vanilla default lookup (defaultRunSettings), -1 if unknown.</summary>
        public static int VanillaValue(string key)
        {
            try
            {
                // Callers must treat -1 as "no value", both for an unknown key and for a lookup
                // that throws.
                return RunSettings.defaultRunSettings != null &&
                       RunSettings.defaultRunSettings.TryGetValue(key, out var s) ? s.defaultValue : -1;
            }
            catch (Exception) { return -1; }
        }
    }
}
