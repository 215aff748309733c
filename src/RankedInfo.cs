namespace RankedPeak
{
    /// <summary>Versionsangabe fuer Server und Update-Pruefung.</summary>
    public static class RankedInfo
    {
        public const string VERSION = Plugin.PluginVersion;
    }
}
