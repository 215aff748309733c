namespace RankedPeak.Localization
{
    /// <summary>Die Sprachen der Mod-Texte; jede andere Spielsprache faellt auf Englisch.</summary>
    public enum ModLanguage
    {
        English,
        German,
        Korean,
        ChineseSimplified,
        ChineseTraditional
    }
}
