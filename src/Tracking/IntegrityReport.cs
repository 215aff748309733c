using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace RankedPeak.Tracking;

/// <summary>
/// Integritaetsbericht eines Laufs, wie RunSentinel ihn fuellt. Geht als `integrityData`
/// mit dem Run-Upload und steht in der Upload-Queue: die Feldnamen sind der Vertrag.
/// </summary>
public class IntegrityReport
{
    public int sampleCount;
    public long gameElapsedMs;
    public long realElapsedMs;
    public long unscaledElapsedMs;
    /// <summary>Unskalierte Zeit durch echte Zeit; 1.0 ist eine ehrliche Uhr.</summary>
    public double clockRatio;
    public float minTimeScale;
    public float maxTimeScale;
    public int timeScaleFrames;
    public int pausedFrames;
    public MotionStats motion;
    public List<IntegrityEvent> events;
    public List<IntegrityPatch> census;
    public string censusHash;
    public List<string> missingAnchors;
    public int guardedCommands;
    /// <summary>IntegrityFlags je Tick (siehe EncodeTicks).</summary>
    public string ticks;
    /// <summary>Affliction-Bitmaske je Tick (siehe EncodeAfflictions).</summary>
    public string afflictions;
    public AscentSnapshot ascent;

    /// <summary>
    /// SHA-256 (hex, klein) ueber die Zeilen "target|owner|kind|self" in Listenreihenfolge;
    /// der Sentinel sortiert vorher, also haengt der Wert nur vom Inhalt ab.
    /// </summary>
    public static string HashCensus(List<IntegrityPatch> census)
    {
        var text = new StringBuilder();
        if (census != null)
            foreach (IntegrityPatch p in census)
                if (p != null)
                    text.Append(p.target).Append('|').Append(p.owner).Append('|').Append(p.kind)
                        .Append('|').Append(p.self ? '1' : '0').Append('\n');
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
            var hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }

    /// <summary>Je Tick 2 Byte little-endian, GZip, Base64. Fast nur Nullen: packt sehr klein.</summary>
    public static string EncodeTicks(List<ushort> ticks)
    {
        if (ticks == null) return null;
        var bytes = new byte[ticks.Count * 2];
        for (int i = 0; i < ticks.Count; i++)
        {
            bytes[i * 2] = (byte)(ticks[i] & 0xFF);
            bytes[i * 2 + 1] = (byte)(ticks[i] >> 8);
        }
        return Pack(bytes);
    }

    /// <summary>Je Tick 4 Byte little-endian (Bit = AfflictionType), GZip, Base64.</summary>
    public static string EncodeAfflictions(List<uint> masks)
    {
        if (masks == null) return null;
        var bytes = new byte[masks.Count * 4];
        for (int i = 0; i < masks.Count; i++)
            for (int b = 0; b < 4; b++)
                bytes[i * 4 + b] = (byte)(masks[i] >> (8 * b));
        return Pack(bytes);
    }

    private static string Pack(byte[] bytes)
    {
        using (var raw = new MemoryStream())
        {
            // The GZip trailer is written on dispose, before ToArray.
            using (var gz = new GZipStream(raw, CompressionLevel.Optimal, true))
                gz.Write(bytes, 0, bytes.Length);
            return Convert.ToBase64String(raw.ToArray());
        }
    }
}

/// <summary>Ein beobachtetes Ereignis: Laufzeit, Art, gekuerzter Text, Akteur (-1 = lokal).</summary>
public class IntegrityEvent
{
    public long ms;
    public string type;
    public string detail;
    public int actor;
}

/// <summary>Ein fremder Harmony-Patch auf der Schutzoberflaeche oder auf eigenem Code.</summary>
public class IntegrityPatch
{
    public string target;
    public string owner;
    /// <summary>"pre", "post", "trans", "fin", mit "+" verbunden.</summary>
    public string kind;
    /// <summary>Ziel liegt im eigenen Code (RankedPeak.*).</summary>
    public bool self;
}

/// <summary>Bewegungs-Kennzahlen ueber alle Ticks.</summary>
public class MotionStats
{
    public float maxStepHorizontal;
    public float maxStepUp;
    public float maxStepDown;
    public float maxFreeRise;
    public int climbTicks;
    public int groundedTicks;
    public int airborneTicks;
}

/// <summary>Aufstieg und Multiplikatoren zu Laufbeginn.</summary>
public class AscentSnapshot
{
    public int level;
    public bool customRun;
    public float climbStamina;
    public float hungerRate;
    public float fallDamage;
    public float timeScale;
    public bool grappleMode;
}

/// <summary>Die 16 Bit eines Ticks.</summary>
public static class IntegrityFlags
{
    /// <summary>Tick nicht auswertbar (keine Figur, Lesefehler).</summary>
    public const ushort Error = 1 << 0;
    public const ushort TimeScale = 1 << 1;
    public const ushort StamOutsideZone = 1 << 2;
    public const ushort ExtraStamina = 1 << 3;
    public const ushort NoDrain = 1 << 4;
    public const ushort StatusLocked = 1 << 5;
    public const ushort StatusFrozen = 1 << 6;
    public const ushort Speed = 1 << 7;
    public const ushort GroundedFake = 1 << 8;
    public const ushort KinematicWithoutCause = 1 << 9;
    public const ushort TeleportLike = 1 << 10;
    public const ushort GroundedSpeed = 1 << 11;
    public const ushort Flight = 1 << 12;
    public const ushort ClockMismatch = 1 << 13;
}
