using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RankedPeak.Services
{
    /// <summary>
    /// Liest den Karten-Katalog LIVE aus der geladenen Spielversion (MapBaker-Daten)
    /// und protokolliert ihn: Zuordnung LevelIndex -> Szene/Slot/Biome.
    /// </summary>
    public static class MapCatalog
    {
        /// <summary>
        /// These three fields are filled together by EnsureCatalog. A non-null _sceneNames means
        /// the other two are set as well.
        /// </summary>
        private static string[] _sceneNames;
        private static string[] _biomeIds;
        private static string _mapSetHash;

        /// <summary>Herstellerkennung der geladenen Spielversion (z. B. "1.2.0").</summary>
        public static string GameVersion
        {
            get
            {
                // If the version cannot be read the result is empty, and HasMountain then skips
                // its version check.
                try { return Application.version ?? string.Empty; }
                catch (Exception e) { RankedLog.Warning("[MapCatalog] Application.version nicht lesbar: " + e.Message); return string.Empty; }
            }
        }

        /// <summary>Anzahl gefuehrter Karten-Slots (= MapBaker.ScenePaths.Length).</summary>
        public static int SlotCount
        {
            get { EnsureCatalog(); return _sceneNames?.Length ?? 0; }
        }

        /// <summary>
        /// Aktueller LevelIndex inkl. Debug-Offset.
        /// </summary>
        public static int CurrentLevelIndex
        {
            get
            {
                try
                {
                    var nextLevel = GameHandler.GetService<NextLevelService>();
                    // The offset is added after the fallback, so without the service the index
                    // equals the offset alone.
                    return (nextLevel?.NextLevelIndexOrFallback ?? 0) + NextLevelService.debugLevelIndexOffset;
                }
                catch (Exception e)
                {
                    RankedLog.Warning("[MapCatalog] Level-Index nicht lesbar: " + e.Message);
                    return 0;
                }
            }
        }

        /// <summary>True, wenn ein echter Level-Index vom Server empfangen wurde (nicht nur der Fallback).</summary>
        public static bool HasServerLevelIndex
        {
            get
            {
                try
                {
                    var nextLevel = GameHandler.GetService<NextLevelService>();
                    return nextLevel != null && nextLevel.HasReceivedLevelIndex;
                }
                catch { return false; }
            }
        }

        /// <summary>Szenenname des Slots zu einem LevelIndex (Index modulo Slot-Anzahl).</summary>
        public static string GetSceneName(int levelIndex)
        {
            EnsureCatalog();
            return Pick(_sceneNames, levelIndex) ?? string.Empty;
        }

        /// <summary>Rohe Biome-ID des Slots zu einem LevelIndex, leer wenn unbekannt.</summary>
        public static string GetBiomeId(int levelIndex)
        {
            EnsureCatalog();
            return Pick(_biomeIds, levelIndex) ?? string.Empty;
        }

        /// <summary>
        /// Die Landschaften des Levels in Anzeige-Schreibweise (G = Gloom).
        /// </summary>
        public static string GetBiomeLabel(int levelIndex)
        {
            return ToDisplaySignature(GetBiomeId(levelIndex));
        }

        /// <summary>
        /// Landschaft EINES Segments des gegebenen Levels; null bei ungueltigem Index oder unbekanntem Zeichen.
        /// </summary>
        public static string SegmentBiomeName(int levelIndex, int segmentIndex)
        {
            // Negative indices are rejected here, even though Pick would wrap a negative level
            // index.
            if (levelIndex < 0 || segmentIndex < 0)
                return null;
            string signature = GetBiomeLabel(levelIndex);
            if (segmentIndex >= signature.Length)
                return null;
            // Reads the display signature, so an 'S' after position 0 arrives here as 'G'.
            switch (signature[segmentIndex])
            {
                case 'S': return "SHORE";
                case 'T': return "TROPICS";
                case 'R': return "ROOTS";
                case 'A': return "ALPINE";
                case 'M': return "MESA";
                case 'V': return "CALDERA";
                case 'G': return "GLOOM";
                default: return null;
            }
        }

        /// <summary>
        /// Anzeige-Schreibweise einer Biome-ID: ein 'S' an Stelle 0 bleibt (Shore), jedes weitere 'S'
        /// wird als 'G' (Gloom) dargestellt. Rohe Ids bleiben ueber GetBiomeId verfuegbar.
        /// </summary>
        public static string ToDisplaySignature(string rawBiomeId)
        {
            if (string.IsNullOrEmpty(rawBiomeId))
                return string.Empty;
            var chars = rawBiomeId.ToCharArray();
            // Starts at 1 so the first character keeps its 'S': "STSA" becomes "STGA".
            for (int i = 1; i < chars.Length; i++)
            {
                if (chars[i] == 'S')
                    chars[i] = 'G';
            }
            return new string(chars);
        }

        /// <summary>Erwarteter Szenenname des Slots (dient der Protokollierung).</summary>
        public static string ExpectedSceneName(int slot)
        {
            return "Level_" + slot.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True, wenn der Szenenname des Slots dem Erwartungswert entspricht oder unbekannt ist.
        /// </summary>
        public static bool IsSlotAuthentic(int levelIndex)
        {
            string sceneName = GetSceneName(levelIndex);
            if (string.IsNullOrEmpty(sceneName))
                return true; // unbekannt, nicht verdaechtig
            // Compares against the wrapped slot: with 10 slots, index 13 must be "Level_3".
            return sceneName == ExpectedSceneName(SlotOf(levelIndex));
        }

        /// <summary>
        /// Abweichungen des Katalogs vom Erwartungswert Slot = Szenenname, leer wenn unveraendert.
        /// </summary>
        public static string DescribeCatalogDeviations()
        {
            EnsureCatalog();
            if (_sceneNames == null)
                return string.Empty;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _sceneNames.Length; i++)
            {
                string expected = ExpectedSceneName(i);
                if (_sceneNames[i] != expected)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append($"Slot {i}: {_sceneNames[i]} (erwartet {expected})");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ist das Level (Szene, optional mit Biome-ID) im geladenen Spielkatalog bekannt?
        /// Abweichende Spielversion = nein; fehlende Szene oder fehlender Katalog = ja.
        /// </summary>
        public static bool HasMountain(string sceneName, string biomeId, string gameVersion)
        {
            // A version mismatch counts only when both versions are known. If either is empty, the
            // check is skipped.
            if (!string.IsNullOrEmpty(gameVersion)
                && !string.IsNullOrEmpty(GameVersion)
                && gameVersion != GameVersion)
            {
                return false;
            }
            if (string.IsNullOrEmpty(sceneName))
                return true; // keine Szene gegeben, nicht isoliert belegbar
            EnsureCatalog();
            if (_sceneNames == null)
                return true; // Referenzdaten fehlen, nicht isoliert belegbar
            for (int slot = 0; slot < _sceneNames.Length; slot++)
            {
                if (_sceneNames[slot] != sceneName)
                    continue;
                // Szene kommt vor; mit Landschaft gilt nur der Slot, der dazu passt.
                if (string.IsNullOrEmpty(biomeId) || _biomeIds[slot] == biomeId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Slot eines LevelIndex (modulo Slot-Anzahl, nie negativ), 0 ohne Katalog.
        /// </summary>
        public static int SlotOf(int levelIndex)
        {
            int count = SlotCount;
            if (count <= 0)
                return 0;
            // C# % keeps the sign of the dividend: -1 % 10 is -1, shifted to 9.
            int slot = levelIndex % count;
            return slot >= 0 ? slot : slot + count;
        }

        /// <summary>
        /// 8stelliger Fingerabdruck ueber Szenen UND Landschaften aller Slots des Katalogs;
        /// leer ohne Katalog.
        /// </summary>
        public static string MapSetHash
        {
            get
            {
                EnsureCatalog();
                return _mapSetHash ?? string.Empty;
            }
        }

        private static string Pick(string[] source, int levelIndex)
        {
            if (source == null || source.Length == 0)
                return null;
            // Same wrap as SlotOf: -1 with 10 entries picks index 9.
            int index = levelIndex % source.Length;
            if (index < 0)
                index += source.Length;
            return source[index];
        }

        private static void EnsureCatalog()
        {
            if (_sceneNames != null)
                return;
            try
            {
                var baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
                // Leaving _sceneNames null means every later call tries the baker again.
                if (baker?.ScenePaths == null || baker.ScenePaths.Length == 0)
                    return; // nicht cachen - der Baker kann spaeter noch laden
                int count = baker.ScenePaths.Length;
                var names = new string[count];
                var biomes = new string[count];
                for (int i = 0; i < count; i++)
                {
                    names[i] = baker.GetLevel(i);
                    biomes[i] = baker.GetBiomeID(i);
                }
                // Assigned only after the loop completes, so an exception partway leaves the cache
                // null and the next call retries.
                _sceneNames = names;
                _biomeIds = biomes;
                // Bindung Szenen+Landschaften.
                _mapSetHash = ComputeMapSetHash(names, biomes);
            }
            catch (Exception e)
            {
                RankedLog.Warning("[MapCatalog] MapBaker nicht lesbar: " + e.Message);
            }
        }

        /// <summary>8 Hexzeichen, nicht-kryptografisch: FNV-1a ueber "Szene:Biome|" je Slot.</summary>
        private static string ComputeMapSetHash(string[] scenes, string[] biomes)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < scenes.Length; i++)
                sb.Append(scenes[i]).Append(':').Append(biomes[i]).Append('|');
            // 32-bit FNV-1a offset basis and prime. The multiplication relies on unchecked uint
            // overflow, which wraps modulo 2^32.
            uint fnv = 2166136261u;
            string text = sb.ToString();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // XORs each UTF-16 code unit rather than UTF-8 bytes, so for non-ASCII text the
                // result differs from byte-wise FNV-1a.
                fnv = (fnv ^ ch) * 16777619u;
            }
            return fnv.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>Eine Zeile fuer Logs und Diagnose: Spielversion, Szene, Index, Slot, Biome.</summary>
        public static string Describe(int levelIndex)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} | {1} (#{2}, Slot {3}, {4}) | Set {5}",
                GameVersion, GetSceneName(levelIndex), levelIndex, SlotOf(levelIndex),
                GetBiomeLabel(levelIndex), MapSetHash);
        }

        /// <summary>
        /// Wurde der gesamte Katalog in dieser Spielsitzung schon protokolliert? Danach schreibt
        /// LogDiagnostics nur noch die Kurzzeile.
        /// </summary>
        private static bool _fullDiagnosticsLogged;

        public static void LogDiagnostics(string context)
        {
            try
            {
                // Read before the once-only check, so both log forms use the same index.
                int levelIndex = CurrentLevelIndex;

                // Volle Katalogtabelle nur einmal pro Spielsitzung.
                if (_fullDiagnosticsLogged)
                {
                    RankedLog.Info("[MapCatalog] " + context + ": " + Describe(levelIndex));
                    return;
                }

                EnsureCatalog();
                // The flag stays false here, so a later call still writes the full table once the
                // catalog can be read.
                if (_sceneNames == null)
                {
                    RankedLog.Warning("[MapCatalog] " + context + ": Katalog noch nicht lesbar "
                        + string.Format(CultureInfo.InvariantCulture, "(Spielversion {0}, Index {1}).", GameVersion, levelIndex));
                    return;
                }

                // Set before the table is built, so if building throws, the full table is not
                // attempted again this session.
                _fullDiagnosticsLogged = true;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[MapCatalog] " + context + " - Karten-Katalog dieser Spielversion:");
                sb.AppendLine("  Spielversion (Application.version): " + GameVersion);
                sb.AppendLine("  Unity: " + Application.unityVersion);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  Slots (MapBaker.ScenePaths): {0}", _sceneNames.Length));
                sb.AppendLine("  MapSetHash: " + MapSetHash);
                string deviations = DescribeCatalogDeviations();
                sb.AppendLine("  Katalog: " + (string.IsNullOrEmpty(deviations)
                    ? "unveraendert" : deviations));
                sb.AppendLine("  Server-Index empfangen: " + HasServerLevelIndex);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  LevelIndex (inkl. Debug-Offset {0}): {1}", NextLevelService.debugLevelIndexOffset, levelIndex));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  => heutige Karte: {0} (Slot {1}, Biome {2})", GetSceneName(levelIndex), SlotOf(levelIndex), GetBiomeLabel(levelIndex)));
                for (int i = 0; i < _sceneNames.Length; i++)
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "    [{0,2}] {1,-10} {2} (roh {3})", i, _sceneNames[i], ToDisplaySignature(_biomeIds[i]), _biomeIds[i]));
                RankedLog.Info(sb.ToString().TrimEnd());
            }
            catch (Exception e)
            {
                RankedLog.Warning("[MapCatalog] Diagnose fehlgeschlagen: " + e.Message);
            }
        }
    }
}
