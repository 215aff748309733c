/*
 * Gathers the GUID, name and version of every plugin that BepInEx's Chainloader lists. It sorts
 * them by GUID and derives a 16-hex-character fingerprint from their guid@version pairs. GetMods
 * and GetModSetHash share one lazy collection, and both return the cached values from then on, so
 * plugins listed later are not picked up. If reading the plugin table throws, the entries gathered
 * so far are cached as the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;

namespace RankedPeak.Services
{
    /// <summary>Ein vom Spiel geladenes Mod-Plugin (BepInEx-Katalog).</summary>
    public class ModEntry
    {
        public string guid;
        public string name;
        public string version;
    }

    /// <summary>
    /// Inventur der aktuell geladenen Mods (BepInEx-Plugin-Katalog):
    /// liest NUR Metadaten (GUID, Name, Version) - keinerlei Eingriff.
    /// </summary>
    public static class ModInventory
    {
        private static List<ModEntry> _mods;
        private static string _hash;

        /// <summary>Sortierte Liste der geladenen Plugins (guid, name, version) - einmalig aufgebaut.</summary>
        public static List<ModEntry> GetMods()
        {
            // Returns the cached list itself, so callers share one instance.
            EnsureCollected();
            return _mods;
        }

        /// <summary>16 Hexzeichen ueber guid@version der nach GUID sortierten Plugin-Liste; leer ohne Plugins.</summary>
        public static string GetModSetHash()
        {
            EnsureCollected();
            return _hash;
        }

        private static void EnsureCollected()
        {
            // _mods is non-null after the first run even when empty, so collection happens only
            // once.
            if (_mods != null)
                return;

            var list = new List<ModEntry>();
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var metadata = kv.Value?.Metadata;
                    if (metadata == null)
                        continue;
                    list.Add(new ModEntry
                    {
                        guid = metadata.GUID,
                        name = Shorten(metadata.Name, 60),
                        version = metadata.Version != null
                            ? (metadata.Version.Build >= 0 ? metadata.Version.ToString(3) : metadata.Version.ToString())
                            : string.Empty
                    });
                }
                // Ordinal GUID order makes the hash independent of the dictionary's enumeration
                // order.
                list.Sort((a, b) => string.CompareOrdinal(a.guid, b.guid));
            }
            catch (Exception e)
            {
                RankedLog.Warning("[ModInventory] Plugin-Liste nicht lesbar: " + e.Message);
            }

            _mods = list;
            _hash = ComputeHash(list);
            RankedLog.Info($"[ModInventory] {list.Count} Plugin(s) geladen (Satz {(_hash.Length > 0 ? _hash : "unbekannt")}): "
                + string.Join(", ", list.ConvertAll(m => m.guid + "@" + m.version).ToArray()));
        }

        /// <summary>16 Hexzeichen (SHA-256 gekuerzt) ueber guid@version der SORTIERTEN Liste.</summary>
        private static string ComputeHash(List<ModEntry> mods)
        {
            // No plugins gives an empty hash, which the log shows as "unbekannt".
            if (mods.Count == 0)
                return string.Empty;
            try
            {
                var sb = new StringBuilder();
                foreach (var m in mods)
                    sb.Append(m.guid).Append('@').Append(m.version).Append(';');
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    var hex = new StringBuilder(16);
                    // Eight digest bytes give the 16 hex characters.
                    for (int i = 0; i < 8; i++)
                        hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    return hex.ToString();
                }
            }
            catch (Exception e)
            {
                RankedLog.Warning("[ModInventory] Fingerabdruck fehlgeschlagen: " + e.Message);
                return string.Empty;
            }
        }

        private static string Shorten(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // Substring counts UTF-16 code units, so the cut may fall inside a surrogate pair.
            return value.Length > max ? value.Substring(0, max) : value;
        }
    }
}
