using System;

namespace RankedPeak.Services
{
    /// <summary>
    /// Ermittelt die SteamID64 des angemeldeten Steam-Clients fuer Run-Uploads.
    /// </summary>
    public static class SteamIdentity
    {
        /// <summary>
        /// Only a non-empty ID is cached. After a null result every later call asks Steam again.
        /// </summary>
        private static string _cachedSteamId64;

        /// <summary>
        /// Gibt die SteamID64 des angemeldeten Steam-Clients zurueck oder null, wenn sie
        /// noch nicht verfuegbar ist. Caching
        /// erst nach stabilem (nicht-Nil) Ergebnis.
        /// </summary>
        public static string GetSteamId64()
        {
            if (!string.IsNullOrEmpty(_cachedSteamId64))
                return _cachedSteamId64;

            // Any exception from Steamworks counts as "not ready yet" rather than as an error.
            try
            {
                var steamId = Steamworks.SteamUser.GetSteamID();
                // Nil, invalid and zero IDs are all treated as not available.
                if (steamId != Steamworks.CSteamID.Nil && steamId.IsValid() && steamId.m_SteamID != 0)
                {
                    _cachedSteamId64 = steamId.m_SteamID.ToString();
                    RankedLog.Info($"[SteamIdentity] SteamID64 erfolgreich ermittelt: {_cachedSteamId64}");
                    return _cachedSteamId64;
                }
            }
            catch (Exception e)
            {
                RankedLog.Debug($"[SteamIdentity] SteamID noch nicht bereit ({e.Message}).");
            }
            // FromRun stores this null as steamId, so a run queued before Steam is ready is
            // uploaded without an ID.
            return null;
        }
    }
}
