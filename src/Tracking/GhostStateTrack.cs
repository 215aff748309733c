/*
 * Captures the local climber's non-movement state for a ghost and turns it into Base64 strings for
 * storage. SampleBars produces one 18-byte record per point tick, and SampleInventory produces
 * snapshots that are kept as a list of changes. EncodeBars and DecodeBars keep the list index
 * aligned with the point index. Because of that, InventoryAt and the readers can look up a moment
 * by tick or by elapsed time. Every reader treats null or short arrays as zeros, and both decoders
 * return null for corrupt data instead of throwing.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Timer;
using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Zustand des Ghosts neben der Bewegung: die Balken (Ausdauer, Zusatzausdauer, Statuswerte,
/// Flags) je Punkt-Takt und die Inventar-Aenderungen.
///
/// Balken-Layout (18 Byte, wie LiveState.ToBars): [0] Ausdauer, [1] Zusatzausdauer,
/// [2..16] die Statuswerte in STATUSTYPE-Reihenfolge, je 0..1 auf 0..255; [17] Flags:
/// Bit 1 Ausdauer leer, Bit 2 Schild, Bit 8 am Boden (bewusstlos/tot), oberes Nibble die
/// erreichten Abschnitte.
/// </summary>
public static class GhostStateTrack
{
    /// <summary>
    /// Equals 2 stamina bytes + StatusCount + 1 flags byte. DecodeBars slices stored data by this
    /// size, so changing it breaks existing tracks.
    /// </summary>
    public const int BarCount = 18;
    /// <summary>
    /// Only the first this many entries of currentStatuses are sampled, in STATUSTYPE order.
    /// </summary>
    public const int StatusCount = 15;

    /// <summary>
    /// The flags use bits 1, 2 and 8 of the low nibble, leaving bit 4 free; the high nibble is
    /// taken by the segment count.
    /// </summary>
    public const byte FlagStaminaEmpty = 1;
    public const byte FlagShield = 2;
    public const byte FlagDown = 8;

    /// <summary>Inventar-Datensatz: Zeit u32, Hand, 3 Guertel, Rucksacktyp, -plaetze, 4 Inhalte.</summary>
    private const int InventoryBytes = 22;

    // -------- Abtasten

    /// <summary>Die Balken der lokalen Figur; null ohne Figur.</summary>
    public static byte[] SampleBars()
    {
        try
        {
            // The whole sampling is inside the try: any exception, like a missing character,
            // yields null.
            Character character = Character.localCharacter;
            if (character == null || character.data == null) return null;
            CharacterData data = character.data;
            var bars = new byte[BarCount];
            // ToByte clamps before scaling. Example: 0.5 becomes RoundToInt(127.5), which is 128,
            // and 1.3 becomes 255.
            bars[0] = ToByte(data.currentStamina);
            bars[1] = ToByte(data.extraStamina);
            float[] statuses = character.refs != null && character.refs.afflictions != null
                ? character.refs.afflictions.currentStatuses : null;
            // If statuses is null or shorter than 15, the remaining status bytes stay 0.
            for (int i = 0; statuses != null && i < StatusCount && i < statuses.Length; i++)
                bars[2 + i] = ToByte(statuses[i]);

            int flags = 0;
            // Stamina at or below 0.001 counts as empty, not only stamina of exactly zero.
            if (data.currentStamina <= 0.001f) flags |= FlagStaminaEmpty;
            if (data.isInvincible) flags |= FlagShield;
            if (data.passedOut || data.fullyPassedOut || data.dead) flags |= FlagDown;
            RaceTimer timer = RaceTimer.Instance;
            int segments = timer != null && timer.Splits != null ? timer.Splits.Count : 0;
            // Example: Shield | Down = 10 and 3 splits give 10 | (3 << 4) = 58. Twenty splits
            // clamp to 15, which is 240 in the high nibble.
            bars[17] = (byte)(flags | (Mathf.Clamp(segments, 0, 15) << 4));
            return bars;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Das Inventar der lokalen Figur; ohne Figur ein leerer Stand, nie null.</summary>
    public static InventorySnapshot SampleInventory(long elapsedMs)
    {
        // Hand is sampled before the try, so it is set even when reading the slots fails. Fields
        // that are not reached keep the values InventorySnapshot starts with.
        var snapshot = new InventorySnapshot { ElapsedMs = elapsedMs, Hand = GhostItemTrack.SampleFromLocalCharacter() };
        try
        {
            Player player = Character.localCharacter != null ? Character.localCharacter.player : null;
            if (player == null) return snapshot;
            ItemSlot[] slots = player.itemSlots;
            // Only the first three item slots are recorded as the belt.
            for (int i = 0; slots != null && i < 3 && i < slots.Length; i++)
                snapshot.Belt[i] = IdOf(slots[i]);

            BackpackSlot pack = player.backpackSlot;
            // Without a backpack, the backpack fields keep their initial values and the snapshot
            // is returned as it is.
            if (pack == null || pack.prefab == null) return snapshot;
            snapshot.BackpackType = (byte)pack.backpackType;
            BackpackData contents;
            if (pack.data != null && pack.data.TryGetDataEntry(DataEntryKey.BackpackData, out contents)
                && contents != null && contents.itemSlots != null)
            {
                // At most four backpack items are recorded. Example: six slots store BackpackSlots
                // = 4, and items 5 and 6 are dropped.
                snapshot.BackpackSlots = (byte)Math.Min(4, contents.itemSlots.Length);
                for (int i = 0; i < snapshot.BackpackSlots; i++)
                    snapshot.BackpackItems[i] = IdOf(contents.itemSlots[i]);
            }
        }
        catch (Exception)
        {
        }
        return snapshot;
    }

    /// <summary>
    /// An empty or null slot is stored as GhostItemTrack.NoItem, so decoding can tell it apart from
    /// a real item id.
    /// </summary>
    private static ushort IdOf(ItemSlot slot)
        => slot != null && slot.prefab != null ? slot.prefab.itemID : GhostItemTrack.NoItem;

    private static byte ToByte(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);

    // -------- Lesen

    public static float StaminaFrom(byte[] bars) => At(bars, 0);

    public static float ExtraStaminaFrom(byte[] bars) => At(bars, 1);

    public static float StatusFrom(byte[] bars, CharacterAfflictions.STATUSTYPE type)
    {
        int index = (int)type;
        // A STATUSTYPE value outside 0..14 reads as 0 instead of touching the flags byte.
        return index >= 0 && index < StatusCount ? At(bars, 2 + index) : 0f;
    }

    /// <summary>Was die Statuswerte vom Balken uebrig lassen, 0..1.</summary>
    public static float HealthFrom(byte[] bars)
    {
        // Sums the quantised status values. Example: Injury byte 77 and Hunger byte 51 give about
        // 0.302 + 0.2, so health is about 0.498. A sum of 1 or more clamps to 0.
        if (bars == null) return 0f;
        float sum = 0f;
        for (int i = 0; i < StatusCount; i++) sum += At(bars, 2 + i);
        return Mathf.Clamp01(1f - sum);
    }

    /// <summary>
    /// Arrays of 17 bytes or fewer read as no flags.
    /// </summary>
    public static byte FlagsFrom(byte[] bars) => bars != null && bars.Length > 17 ? bars[17] : (byte)0;

    /// <summary>Erreichte Abschnitte aus dem oberen Nibble der Flags; 0 ohne Balken.</summary>
    public static int SegmentsFrom(byte[] bars) => FlagsFrom(bars) >> 4;

    /// <summary>
    /// An index at or past the end of the array reads as 0.
    /// </summary>
    private static float At(byte[] bars, int index)
        => bars != null && index < bars.Length ? bars[index] / 255f : 0f;

    // -------- Kodieren

    /// <summary>18 Byte je Takt als Base64; fehlende Takte als Nullen, damit der Index zum Punkt passt.</summary>
    public static string EncodeBars(List<byte[]> samples)
    {
        // No samples yields null, not an empty string.
        if (samples == null || samples.Count == 0) return null;
        // Null samples leave their 18 bytes zero, longer samples are cut to 18, and shorter ones
        // are padded with zeros. Example: three samples with the middle one null give 54 bytes,
        // with bytes 18..35 all zero.
        var data = new byte[samples.Count * BarCount];
        for (int i = 0; i < samples.Count; i++)
            if (samples[i] != null)
                Array.Copy(samples[i], 0, data, i * BarCount, Math.Min(BarCount, samples[i].Length));
        return Convert.ToBase64String(data);
    }

    public static List<byte[]> DecodeBars(string stateData)
    {
        if (string.IsNullOrEmpty(stateData)) return null;
        try
        {
            // Invalid Base64 throws a FormatException here, which the catch turns into null.
            byte[] data = Convert.FromBase64String(stateData);
            // Integer division drops a trailing partial record. Example: 40 bytes give two
            // samples, and the last 4 bytes are ignored.
            int count = data.Length / BarCount;
            var samples = new List<byte[]>(count);
            for (int i = 0; i < count; i++)
            {
                var bars = new byte[BarCount];
                Array.Copy(data, i * BarCount, bars, 0, BarCount);
                samples.Add(bars);
            }
            return samples;
        }
        catch (Exception)
        {
            return null; // kaputte Spur
        }
    }

    /// <summary>22 Byte je Aenderung, little-endian, in der Feldfolge des Live-Frames, als Base64.</summary>
    public static string EncodeInventory(List<InventorySnapshot> events)
    {
        if (events == null || events.Count == 0) return null;
        // Per record, offsets 0..3 hold the time, 4..5 the hand, 6..11 the belt, 12 the backpack
        // type, 13 the slot count and 14..21 four backpack items.
        var data = new byte[events.Count * InventoryBytes];
        for (int i = 0; i < events.Count; i++)
        {
            InventorySnapshot e = events[i];
            int o = i * InventoryBytes;
            // Clamps the time into the uint range: negative times become 0, and anything above
            // uint.MaxValue ms (about 49.7 days) becomes uint.MaxValue.
            uint ms = (uint)Math.Max(0L, Math.Min(e.ElapsedMs, uint.MaxValue));
            // Writes the low byte first. Example: 1000 ms (0x3E8) is stored as E8 03 00 00.
            for (int b = 0; b < 4; b++) data[o++] = (byte)(ms >> (8 * b));
            Put(data, ref o, e.Hand);
            // A null or short array is filled with NoItem, so every record keeps its fixed 22
            // bytes.
            for (int s = 0; s < 3; s++) Put(data, ref o, SlotOf(e.Belt, s));
            data[o++] = e.BackpackType;
            data[o++] = e.BackpackSlots;
            for (int s = 0; s < 4; s++) Put(data, ref o, SlotOf(e.BackpackItems, s));
        }
        return Convert.ToBase64String(data);
    }

    public static List<InventorySnapshot> DecodeInventory(string inventoryData)
    {
        if (string.IsNullOrEmpty(inventoryData)) return null;
        try
        {
            byte[] data = Convert.FromBase64String(inventoryData);
            // As with bars, a trailing partial record is dropped.
            int count = data.Length / InventoryBytes;
            var events = new List<InventorySnapshot>(count);
            for (int i = 0; i < count; i++)
            {
                int o = i * InventoryBytes;
                var e = new InventorySnapshot
                {
                    ElapsedMs = (uint)(data[o] | (data[o + 1] << 8) | (data[o + 2] << 16) | (data[o + 3] << 24))
                };
                o += 4;
                e.Hand = Get(data, ref o);
                for (int s = 0; s < 3; s++) e.Belt[s] = Get(data, ref o);
                e.BackpackType = data[o++];
                e.BackpackSlots = data[o++];
                // All four backpack ids are read back whatever BackpackSlots says, mirroring the
                // encoder, which always writes four.
                for (int s = 0; s < 4; s++) e.BackpackItems[s] = Get(data, ref o);
                events.Add(e);
            }
            return events;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Der letzte Stand mit ElapsedMs &lt;= ms; davor der erste. null ohne Aenderungen.
    /// </summary>
    public static InventorySnapshot InventoryAt(List<InventorySnapshot> events, long ms)
    {
        // The scan assumes events are sorted by ElapsedMs ascending; it stops at the first later
        // event.
        if (events == null || events.Count == 0) return null;
        InventorySnapshot found = events[0];
        foreach (InventorySnapshot e in events)
        {
            // Example: events at 0, 5000 and 9000 ms with ms = 7000 return the 5000 record. ms =
            // -10 breaks at once and returns the first event.
            if (e.ElapsedMs > ms) break;
            found = e;
        }
        return found;
    }

    private static ushort SlotOf(ushort[] slots, int index)
        => slots != null && index < slots.Length ? slots[index] : GhostItemTrack.NoItem;

    private static void Put(byte[] data, ref int offset, ushort value)
    {
        // Writes the low byte first. Example: 0x1234 becomes 34 12, and Get reads it back the same
        // way.
        data[offset++] = (byte)(value & 0xFF);
        data[offset++] = (byte)(value >> 8);
    }

    private static ushort Get(byte[] data, ref int offset)
    {
        ushort value = (ushort)(data[offset] | (data[offset + 1] << 8));
        offset += 2;
        return value;
    }
}
