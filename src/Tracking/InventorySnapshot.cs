namespace RankedPeak.Tracking;

/// <summary>
/// Inventar zu einem Zeitpunkt: Hand, drei Guertelplaetze, Rucksack (Typ, Plaetze, Inhalt).
/// 65535 ist ein leerer Platz, Rucksacktyp 0 kein Rucksack.
/// </summary>
public class InventorySnapshot
{
    public long ElapsedMs;
    public ushort Hand = GhostItemTrack.NoItem;
    public ushort[] Belt = { GhostItemTrack.NoItem, GhostItemTrack.NoItem, GhostItemTrack.NoItem };
    public byte BackpackType;
    public byte BackpackSlots;
    public ushort[] BackpackItems = { GhostItemTrack.NoItem, GhostItemTrack.NoItem, GhostItemTrack.NoItem, GhostItemTrack.NoItem };

    /// <summary>Gleicher Inhalt, die Zeit zaehlt nicht.</summary>
    public bool SameContentAs(InventorySnapshot other)
    {
        if (other == null || Hand != other.Hand || BackpackType != other.BackpackType
            || BackpackSlots != other.BackpackSlots) return false;
        return Same(Belt, other.Belt) && Same(BackpackItems, other.BackpackItems);
    }

    private static bool Same(ushort[] a, ushort[] b)
    {
        if (a == null || b == null) return a == b;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
