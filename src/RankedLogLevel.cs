namespace RankedPeak
{
    /// <summary>
    /// Schwelle fuer RankedLog. Die Reihenfolge ist Vertrag: schwerere Stufen haben kleinere Werte
    /// (RankedLog vergleicht mit &lt;=), und das Einstellungsfenster castet den Options-Index.
    /// </summary>
    public enum RankedLogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }
}
