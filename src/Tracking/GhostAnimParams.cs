using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Der minimale Parametersatz des Animators, den die Ghost-Figur abspielt:
/// sechs Float- und acht Bool-Parameter, in dieser Reihenfolge.
/// </summary>
public static class GhostAnimParams
{
    /// <summary>
    /// Layout of every sample: the six floats at indices 0 to 5, then the eight bools at 6 to 13,
    /// stored as 1 or 0. GhostFacing reads the climb flags by these indices.
    /// </summary>
    public const int ValueCount = 14;

    // Die Namen der Animator-Parameter.
    public static readonly string[] FloatNames =
    {
        "Input X", "Input Y", "Velocity Y", "Velocity Z", "Look X", "Look Y",
    };

    public static readonly string[] BoolNames =
    {
        "Is Grounded", "Sprint", "Crouch", "Climb Surface", "Climb Rope",
        "Hang", "Is Sliding", "InWater",
    };

    // Die Hashes einmal berechnen - Animator.StringToHash pro Bild und
    // Figur waere unnoetige Arbeit.
    private static int[] _floatHashes;
    private static int[] _boolHashes;

    private static void EnsureHashes()
    {
        // Only the float array is checked, so both arrays must always be filled together in this
        // method.
        if (_floatHashes != null) return;
        _floatHashes = new int[FloatNames.Length];
        _boolHashes = new int[BoolNames.Length];
        for (int i = 0; i < FloatNames.Length; i++)
            _floatHashes[i] = Animator.StringToHash(FloatNames[i]);
        for (int i = 0; i < BoolNames.Length; i++)
            _boolHashes[i] = Animator.StringToHash(BoolNames[i]);
    }

    /// <summary>Die Werte des Animator-Parametersatzes der lokalen Figur.</summary>
    public static float[] SampleFromLocalCharacter()
    {
        try
        {
            Character character = Character.localCharacter;
            Animator animator = character != null && character.refs != null
                ? character.refs.animator
                : null;
            // Null means no sample this frame, for example in the menu. It is never a zero-filled
            // array.
            if (animator == null) return null;
            EnsureHashes();
            var values = new float[ValueCount];
            for (int i = 0; i < _floatHashes.Length; i++)
                values[i] = animator.GetFloat(_floatHashes[i]);
            for (int i = 0; i < _boolHashes.Length; i++)
                values[_floatHashes.Length + i] = animator.GetBool(_boolHashes[i]) ? 1f : 0f;
            return values;
        }
        catch (Exception)
        {
            return null; // Figur steht nicht (Menue o.ae.)
        }
    }

    /// <summary>
    /// Die Werte in den Animator der Ghost-Figur schreiben. Nur die
    /// gelisteten Parameter - der Rest des Animators bleibt, wie die
    /// Figur von sich aus ist.
    /// </summary>
    public static void ApplyTo(Animator animator, float[] values)
    {
        // A short or missing array writes nothing at all, so the animator keeps its previous
        // values.
        if (animator == null || values == null || values.Length < ValueCount) return;
        EnsureHashes();
        for (int i = 0; i < _floatHashes.Length; i++)
            animator.SetFloat(_floatHashes[i], values[i]);
        for (int i = 0; i < _boolHashes.Length; i++)
            animator.SetBool(_boolHashes[i], values[_floatHashes.Length + i] >= 0.5f);
    }

    /// <summary>
    /// Lineare Zwischenwerte zweier Proben.
    /// </summary>
    public static float[] Lerp(float[] a, float[] b, float t)
    {
        // If either sample is unusable, the other is returned as it is (a first). The result is
        // null only when both are null.
        if (a == null || b == null || a.Length < ValueCount || b.Length < ValueCount)
            return a ?? b;
        var result = new float[ValueCount];
        for (int i = 0; i < ValueCount; i++)
            result[i] = Mathf.Lerp(a[i], b[i], t);
        return result;
    }

    /// <summary>
    /// Parameter aus der Bewegung ableiten (alte Spuren ohne gespeicherte
    /// Animator-Werte): grob, aber der Gang/Sprint-Wechsel funktioniert.
    /// </summary>
    public static float[] DeriveFromMovement(float speed)
    {
        // Gives one full sample of 14 values. A speed of 7 sets Sprint and a speed of 6 does not.
        return new[]
        {
            0f,                    // Input X (Rotation regelt die Figur)
            0f,                    // Input Y
            0f,                    // Velocity Y (waagerechte Bewegung)
            speed,                 // Velocity Z (vorwaerts)
            0f,                    // Look X
            0f,                    // Look Y
            1f,                    // Is Grounded (Spuren sind Gehen/Laufen)
            speed > 6f ? 1f : 0f,  // Sprint
            0f, 0f, 0f, 0f, 0f, 0f, // Crouch, Climb*, Hang, Sliding, InWater
        };
    }

    /// <summary>
    /// Eine Animationsprobe kompakt kodieren: 2 signierte Bytes (Input
    /// -1..1), 4 Int16 (Velocity Y/Z, Look X/Y) plus 8 Bool-Bits = 11 Byte.
    /// </summary>
    public const int BytesPerSample = 11;

    public static void EncodeSampleInto(float[] values, byte[] data, int offset)
    {
        // Input is clamped to -1..1 and scaled to -127..127. The cast through sbyte keeps negative
        // values in a single byte, so -1 is stored as 0x81.
        data[offset + 0] = (byte)(sbyte)(Mathf.Clamp(values[0], -1f, 1f) * 127f); // Input X
        data[offset + 1] = (byte)(sbyte)(Mathf.Clamp(values[1], -1f, 1f) * 127f); // Input Y
        // Velocities are scaled by 256, giving about ±128 in steps of 1/256 (3.5 is stored as
        // 896). Look values are scaled by 64, giving about ±512 in steps of 1/64 (90 is stored as
        // 5760).
        WriteInt16(data, offset + 2, Mathf.Clamp(values[2] * 256f, -32767f, 32767f)); // Velocity Y
        WriteInt16(data, offset + 4, Mathf.Clamp(values[3] * 256f, -32767f, 32767f)); // Velocity Z
        WriteInt16(data, offset + 6, Mathf.Clamp(values[4] * 64f, -32767f, 32767f)); // Look X
        WriteInt16(data, offset + 8, Mathf.Clamp(values[5] * 64f, -32767f, 32767f)); // Look Y
        byte bits = 0;
        for (int i = 0; i < 8; i++)
            if (values[FloatNames.Length + i] >= 0.5f) bits |= (byte)(1 << i);
        data[offset + 10] = bits;
    }

    public static float[] DecodeSample(byte[] data, int offset)
    {
        var values = new float[ValueCount];
        // A missing or too-short buffer yields an all-zero sample instead of throwing.
        if (data == null || offset + BytesPerSample > data.Length) return values;
        values[0] = (sbyte)data[offset + 0] / 127f;
        values[1] = (sbyte)data[offset + 1] / 127f;
        values[2] = ReadInt16(data, offset + 2) / 256f;
        values[3] = ReadInt16(data, offset + 4) / 256f;
        values[4] = ReadInt16(data, offset + 6) / 64f;
        values[5] = ReadInt16(data, offset + 8) / 64f;
        byte bits = data[offset + 10];
        for (int i = 0; i < 8; i++)
            values[FloatNames.Length + i] = (bits & (1 << i)) != 0 ? 1f : 0f;
        return values;
    }

    /// <summary>
    /// Ganze Spur kompakt: base64 ueber Gruppen zu 11 Bytes statt JSON-
    /// Zahlenliste.
    /// </summary>
    public static string EncodeSamples(List<float[]> samples)
    {
        if (samples == null || samples.Count == 0) return null;
        var data = new byte[samples.Count * BytesPerSample];
        for (int i = 0; i < samples.Count; i++)
            EncodeSampleInto(samples[i] ?? new float[ValueCount], data, i * BytesPerSample);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Eine Spur lesen: das kompakte Binaerformat ODER die alte JSON-Liste -
    /// fruehere Runs bleiben damit abspielbar.
    /// </summary>
    public static List<float[]> DecodeSamples(string animData)
    {
        if (string.IsNullOrEmpty(animData)) return null;
        try
        {
            // Base64 never contains '[', so this check reliably separates the old JSON list from
            // the binary format.
            if (animData.TrimStart().StartsWith("["))
                return JsonConvert.DeserializeObject<List<float[]>>(animData);
            byte[] data = Convert.FromBase64String(animData);
            // Trailing bytes that do not fill a whole 11-byte group are ignored.
            int count = data.Length / BytesPerSample;
            var samples = new List<float[]>(count);
            for (int i = 0; i < count; i++)
            {
                int offset = i * BytesPerSample;
                var values = new float[ValueCount];
                // Same decoding as DecodeSample. Both must stay in step with EncodeSampleInto.
                values[0] = (sbyte)data[offset + 0] / 127f;
                values[1] = (sbyte)data[offset + 1] / 127f;
                values[2] = ReadInt16(data, offset + 2) / 256f;
                values[3] = ReadInt16(data, offset + 4) / 256f;
                values[4] = ReadInt16(data, offset + 6) / 64f;
                values[5] = ReadInt16(data, offset + 8) / 64f;
                byte bits = data[offset + 10];
                for (int b = 0; b < 8; b++)
                    values[FloatNames.Length + b] = (bits & (1 << b)) != 0 ? 1f : 0f;
                samples.Add(values);
            }
            return samples;
        }
        catch (Exception)
        {
            return null; // kaputte Spur
        }
    }

    private static void WriteInt16(byte[] data, int offset, float value)
    {
        // The cast truncates toward zero. The low byte is written first (little-endian).
        short s = (short)value;
        data[offset + 0] = (byte)(s & 0xFF);
        data[offset + 1] = (byte)((s >> 8) & 0xFF);
    }

    private static int ReadInt16(byte[] data, int offset)
        => (short)(data[offset] | (data[offset + 1] << 8));
}
