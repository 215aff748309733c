using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RankedPeak.Utils;

/// <summary>
/// Kompression der Punktspur (ein Punkt je 0,5 s), Format 1 (der Upload sendet
/// compressionVersion 1): GZip ueber Versionsbyte, Anzahl und je Achse die Differenz der
/// Float-Bitmuster zum Vorgaenger als ZigZag-Varint. Verlustfrei: jeder Punkt kommt
/// bitgleich zurueck.
/// </summary>
public static class ClimbDataCrusher
{
    public const byte Version = 1;

    public static void WriteClimbData(Stream output, List<Vector3> points)
    {
        // leaveOpen: the caller reads the stream after the GZip trailer is written on dispose.
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, true))
        {
            int count = points != null ? points.Count : 0;
            gz.WriteByte(Version);
            WriteVarint(gz, (uint)count);
            int px = 0, py = 0, pz = 0;
            for (int i = 0; i < count; i++)
            {
                int x = BitConverter.SingleToInt32Bits(points[i].x);
                int y = BitConverter.SingleToInt32Bits(points[i].y);
                int z = BitConverter.SingleToInt32Bits(points[i].z);
                // Wrapping subtraction; ReadClimbData adds back with the same wrap.
                WriteVarint(gz, ZigZag(unchecked(x - px)));
                WriteVarint(gz, ZigZag(unchecked(y - py)));
                WriteVarint(gz, ZigZag(unchecked(z - pz)));
                px = x; py = y; pz = z;
            }
        }
    }

    /// <summary>Liest Format 1; null bei unbekannter Version. Kaputte Daten werfen.</summary>
    public static List<Vector3> ReadClimbData(byte[] data)
    {
        if (data == null || data.Length == 0) return null;
        using (var raw = new MemoryStream(data))
        using (var gz = new GZipStream(raw, CompressionMode.Decompress))
        {
            if (gz.ReadByte() != Version) return null;
            uint count = ReadVarint(gz);
            // Capacity is capped, so a corrupt count reserves no huge list; it ends in EndOfStream.
            var points = new List<Vector3>((int)Math.Min(count, 1u << 16));
            int x = 0, y = 0, z = 0;
            for (uint i = 0; i < count; i++)
            {
                x = unchecked(x + UnZigZag(ReadVarint(gz)));
                y = unchecked(y + UnZigZag(ReadVarint(gz)));
                z = unchecked(z + UnZigZag(ReadVarint(gz)));
                points.Add(new Vector3(BitConverter.Int32BitsToSingle(x),
                    BitConverter.Int32BitsToSingle(y), BitConverter.Int32BitsToSingle(z)));
            }
            return points;
        }
    }

    private static uint ZigZag(int value) => (uint)((value << 1) ^ (value >> 31));

    private static int UnZigZag(uint value) => (int)(value >> 1) ^ -(int)(value & 1);

    private static void WriteVarint(Stream s, uint value)
    {
        while (value >= 0x80)
        {
            s.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        s.WriteByte((byte)value);
    }

    private static uint ReadVarint(Stream s)
    {
        uint value = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException("Punktspur endet mitten im Wert");
            value |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        throw new InvalidDataException("Varint zu lang");
    }
}
