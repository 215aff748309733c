using System;
using System.Text.RegularExpressions;

namespace RankedPeak.Services
{
    /// <summary>
    /// Makes player-supplied name text safe for rich-text display.
    /// It strips TextMeshPro tags and control characters, collapses whitespace and limits the length.
    /// </summary>
    public static class PlayerNameSanitizer
    {
        private const int MaxLength = 48;

        // Tag names TextMeshPro parses.
        private const string TagNames = "align|allcaps|alpha|b|br|color|cspace|font|gradient|i|indent|line-height|line-indent|link|lowercase|margin|mark|material|mspace|nobr|noparse|page|pos|quad|rotate|s|size|smallcaps|space|sprite|strikethrough|style|sub|sup|u|uppercase|voffset|width";

        private static readonly Regex TagPattern = new Regex(
            @"</?(?:" + TagNames + @")(?:[=\s][^<>]*)?>",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ControlPattern = new Regex(@"[\x00-\x1F\x7F]", RegexOptions.CultureInvariant);
        private static readonly Regex MultiSpacePattern = new Regex(@"\s{2,}", RegexOptions.CultureInvariant);

        /// <summary>Null when nothing usable is left, else the cleaned name.</summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string s = raw, prev;
            do { prev = s; s = TagPattern.Replace(s, string.Empty); } while (s != prev);
            s = ControlPattern.Replace(s, " ");
            s = MultiSpacePattern.Replace(s, " ").Trim();
            // Trimming after the cut can leave fewer than 48 characters, for example when
            // character 48 is a space.
            if (s.Length > MaxLength) s = s.Substring(0, MaxLength).Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>This client's Photon player name, cleaned, or the fallback when none is usable.</summary>
        public static string Current(string fallback = null)
        {
            try
            {
                // Any Photon failure falls through to the fallback.
                string clean = Clean(Photon.Pun.PhotonNetwork.NickName);
                if (clean != null) return clean;
            }
            catch (Exception) { }
            return fallback;
        }
    }
}
