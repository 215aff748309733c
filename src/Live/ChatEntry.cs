namespace RankedPeak.Live;

using UnityEngine;

/// <summary>
/// Eine Chat-Zeile: Daten und zwischengespeichertes Layout.
/// </summary>
public class ChatEntry
{
    public const int MaxLength = 200;

    public ChatEntryKind Kind;
    public string Name = string.Empty;
    public string SteamId = string.Empty;
    public string Body = string.Empty;
    public float ReceivedAt;
    public bool Seen;

    /// <summary>Die lokal erzeugte Zeile.</summary>
    public bool Mine;

    // Zeilenumbruch-Cache pro Breite.
    public string LayoutText;
    /// <summary>
    /// LayoutText, LayoutWidth and LayoutHeight are valid only for the width stored here.
    /// </summary>
    public float LayoutForWidth;
    public float LayoutWidth;
    public float LayoutHeight;
}
