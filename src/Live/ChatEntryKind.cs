namespace RankedPeak.Live;

/// <summary>Herkunft einer Chat-Zeile: ein Teilnehmer, der Server (sys) oder ein lokaler Hinweis.</summary>
public enum ChatEntryKind
{
    Player,
    System,
    Local
}
