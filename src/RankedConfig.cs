using BepInEx.Configuration;

namespace RankedPeak
{
    /// <summary>
    /// Server-Anbindung. ApiBaseUrl ist die Einstellung [Server] ApiBaseUrl in der .cfg des Plugins;
    /// sie wird beim ersten Lesen nach Plugin.InitializeConfig gebunden. Vorher (und ohne Plugin)
    /// gilt die Vorgabe.
    /// </summary>
    public static class RankedConfig
    {
        public const string DefaultApiBaseUrl = "https://ranked-api.example";
        public const string ApiKey = "YOUR_API_KEY";

        private static ConfigEntry<string> _apiBaseUrl;

        /// <summary>Ohne abschliessenden Schraegstrich; die Aufrufer haengen "/ranked/..." an.</summary>
        public static string ApiBaseUrl
        {
            get
            {
                if (_apiBaseUrl == null && Plugin.ConfigFile != null)
                {
                    _apiBaseUrl = Plugin.ConfigFile.Bind("Server", "ApiBaseUrl", DefaultApiBaseUrl,
                        "Basis-URL des Ranked-Servers. Alle Abfragen, Uploads und die Live-Verbindung haengen ihren Pfad hier an.");
                }
                string url = _apiBaseUrl?.Value;
                return string.IsNullOrEmpty(url) ? DefaultApiBaseUrl : url.TrimEnd('/');
            }
        }
    }
}
