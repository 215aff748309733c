/*
 * Records the local player's motion as timed samples and turns a list of them into GZip-compressed
 * Base64 text, then reads that text back for playback. Encoding writes each sample into a fixed
 * 97-byte record. Each record is delta-coded field by field against the one before it, and the
 * bytes are stored column by column. Decoding accepts this RPM2 layout and the older per-sample
 * RPM1 layout. IndexAt then finds the sample for a playback time. The shared Fields table sets the
 * byte boundaries, and encoder and decoder must both use the same table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RankedPeak.Tracking
{
    /// <summary>
    /// Bewegungsspur eines Ghosts: Position, Blickrichtung, Versatz des gehaltenen
    /// Gegenstands und Koerperzustand, in festem Takt (alle 0,1 s), GZip-komprimiert,
    /// als Base64-Text.
    ///
    /// Format RPM2: Magic, Anzahl (u32), danach die 97-Byte-Datensaetze als
    /// feldweise Deltas zum Vorgaenger, spaltenweise abgelegt (Byte j aller Samples
    /// hintereinander).
    /// </summary>
    public static class GhostMotionTrack
    {
        public sealed class Sample
        {
            /// <summary>
            /// Milliseconds since the start of the recording; IndexAt expects this to be ascending
            /// across the list.
            /// </summary>
            public uint Ms;
            public Vector3 Position;
            /// <summary>
            /// A full turn in 65536 steps, so 16384 reads as 90 degrees in YawDegrees.
            /// </summary>
            public ushort Yaw;
            /// <summary>
            /// Hundredths of a degree, kept within -9000..9000 (±90°) by SampleLocal.
            /// </summary>
            public short Pitch;
            /// <summary>
            /// Centimetres; Centimetres() never produces 0 for a measured value, so all three at 0
            /// can mean "nothing held".
            /// </summary>
            public sbyte HoldX;
            public sbyte HoldY;
            public sbyte HoldZ;
            /// <summary>Roher Koerperzustand (74 Byte, siehe GhostPoseFrame).</summary>
            public byte[] Pose;
            /// <summary>
            /// Cache for PoseFrame; _decoded is set before decoding, so Decode is tried at most
            /// once per sample and a throwing decode leaves the cache null.
            /// </summary>
            private GhostPoseFrame _frame;
            private bool _decoded;

            public float YawDegrees { get { return Yaw / 65536f * 360f; } }
            public float PitchDegrees { get { return Pitch / 100f; } }
            /// <summary>Gehaltener Gegenstand bekannt? (0,0,0) = leere Hand / unbekannt</summary>
            public bool HoldKnown { get { return HoldX != 0 || HoldY != 0 || HoldZ != 0; } }
            public Vector3 HoldOffset { get { return new Vector3(HoldX, HoldY, HoldZ) / 100f; } }

            /// <summary>Koerperpunkte dieser Abtastung (lazy dekodiert, danach gecacht).</summary>
            public GhostPoseFrame PoseFrame
            {
                get
                {
                    if (!_decoded)
                    {
                        _decoded = true;
                        _frame = GhostPose.Decode(Pose);
                    }
                    return _frame;
                }
            }
        }

        /// <summary>0,1 s zwischen zwei Abtastungen.</summary>
        public const float IntervalSeconds = 0.1f;

        /// <summary>
        /// Used only when reading RPM1: when set, the sample carries an absolute float position
        /// instead of a millimetre delta.
        /// </summary>
        private const byte FlagAbsolute = 1;

        /// <summary>Zeit (u32) + Position in mm (3x u32) + Yaw/Pitch (2x u16) +
        /// Hand-Versatz (3x i8) plus 74-Byte-Koerperzustand.</summary>
        private const int RecordBytes = 97;
        /// <summary>Altes Format RPM1 (Einzelsamples mit Positions-Deltas).</summary>
        private static readonly byte[] Magic = { (byte)'R', (byte)'P', (byte)'M', (byte)'1' };
        /// <summary>Aktuelles Format RPM2 (spaltenweise Feld-Deltas).</summary>
        private static readonly byte[] Magic2 = { (byte)'R', (byte)'P', (byte)'M', (byte)'2' };
        /// <summary>Feldgrenzen (Offset, Breite) eines Datensatzes fuer die Delta-Kodierung.</summary>
        private static readonly (int offset, int width)[] Fields = BuildFields();

        // ------------------------------------------------------------------
        // Aufnahme
        // ------------------------------------------------------------------
        /// <summary>Liest eine Abtastung des lokalen Spielers.
        /// Rueckgabe null, wenn noch keine Kamera da ist.</summary>
        public static Sample SampleLocal(uint elapsedMs)
        {
            var camera = Camera.main;
            // Returning null lets the caller skip a tick until a main camera exists.
            if (camera == null) return null;

            var sample = new Sample
            {
                Ms = elapsedMs,
                // Brust statt Kamera: 0,8 m unter der Kamera
                Position = camera.transform.position + Vector3.down * 0.8f,
                Pose = new byte[GhostPose.Bytes],
            };

            try
            {
                var character = Character.localCharacter;
                // With no character or data, look defaults to zero, so yaw and pitch are written
                // as 0.
                Vector2 look = character != null && character.data != null ? character.data.lookValues : Vector2.zero;
                // yaw 0..360 -> 0..65535
                sample.Yaw = (ushort)(Mathf.Repeat(look.x, 360f) / 360f * 65536f % 65536f);
                sample.Pitch = (short)Mathf.Clamp(Mathf.RoundToInt(look.y * 100f), -9000, 9000);

                Vector3? hold = GhostItemHold.MeasureLocalHold();
                if (hold != null)
                {
                    sample.HoldX = Centimetres(hold.Value.x);
                    sample.HoldY = Centimetres(hold.Value.y);
                    sample.HoldZ = Centimetres(hold.Value.z);
                }
                // If anything here throws, the sample is still returned with whatever was filled
                // in before the exception; a pose never written stays all zeros.
                GhostPose.SampleLocal(sample.Position, sample.Pose, 0);
            }
            catch (Exception) { }
            return sample;
        }

        private static sbyte Centimetres(float metres)
        {
            // The clamp keeps values within ±127 cm. For example, 2.5 m → 250 → 127. A reading of
            // 0.004 m rounds to 0 and is stored as 1.
            int c = Mathf.Clamp(Mathf.RoundToInt(metres * 100f), sbyte.MinValue + 1, sbyte.MaxValue);
            // 0 steht fuer "unbekannt/leere Hand" - ein echtes 0-cm-Datum soll davon
            // unterscheidbar bleiben
            return (sbyte)(c == 0 ? 1 : c);
        }

        /// <summary>Kodiert die Spur als komprimierten Base64-Text. null, wenn zu kurz.</summary>
        public static string Encode(List<Sample> samples)
        {
            // Fewer than two samples give no usable track, so no text is produced.
            if (samples == null || samples.Count < 2) return null;

            int count = samples.Count;
            var columns = new byte[RecordBytes * count];
            var prev = new byte[RecordBytes];
            var current = new byte[RecordBytes];
            for (int i = 0; i < count; i++)
            {
                WriteRecord(samples[i], current);
                // prev starts as all zeros, so the first record's delta is its absolute values.
                DeltaEncode(current, prev, out byte[] delta);
                // Byte b of sample i goes to b*count+i, which keeps the same byte of consecutive
                // samples next to each other for GZip.
                for (int b = 0; b < RecordBytes; b++) columns[b * count + i] = delta[b];
                Array.Copy(current, prev, RecordBytes);
            }

            using (var raw = new MemoryStream())
            {
                // leaveOpen is true so the stream is flushed on dispose while raw stays readable
                // for ToArray.
                using (var gz = new GZipStream(raw, CompressionLevel.Optimal, true))
                {
                    gz.Write(Magic2, 0, 4);
                    byte[] countBytes = BitConverter.GetBytes((uint)count);
                    // The count is forced to little-endian to match BinaryReader.ReadUInt32 in
                    // DecodeRpm2.
                    if (!BitConverter.IsLittleEndian) Array.Reverse(countBytes);
                    gz.Write(countBytes, 0, 4);
                    gz.Write(columns, 0, columns.Length);
                }
                string text = Convert.ToBase64String(raw.ToArray());
                RankedLog.Info($"[Ghost/Motion] Bewegungsspur: {count} Samples, roh {(columns.Length + 8) / 1024f:0.0} KB, "
                    + $"gzip {raw.Length / 1024f:0.0} KB, Base64 {text.Length / 1024f:0.0} KB.");
                return text;
            }
        }

        private static (int, int)[] BuildFields()
        {
            var fields = new List<(int, int)>
            {
                (0, 4), (4, 4), (8, 4), (12, 4), (16, 2), (18, 2), (20, 1), (21, 1), (22, 1), (23, 2), (25, 2), (27, 2)
            };
            // The first twelve entries cover bytes 0..28: time, three position axes, yaw, pitch,
            // three hold bytes and three 2-byte fields at the start of the pose block. Each bone
            // then adds one 4-byte field from byte 29. A byte belongs in exactly one field for it
            // to survive a round trip.
            for (int b = 0; b < GhostPose.BoneCount; b++) fields.Add((29 + 4 * b, 4));
            return fields.ToArray();
        }

        private static void WriteRecord(Sample s, byte[] r)
        {
            PutU32(r, 0, s.Ms);
            // Millimetres as a signed int reinterpreted as uint. For example, -1.234 m → -1234 →
            // 0xFFFFFB2E, which ReadRecord casts back to int.
            PutU32(r, 4, (uint)Mathf.RoundToInt(s.Position.x * 1000f));
            PutU32(r, 8, (uint)Mathf.RoundToInt(s.Position.y * 1000f));
            PutU32(r, 12, (uint)Mathf.RoundToInt(s.Position.z * 1000f));
            r[16] = (byte)(s.Yaw & 0xFF);
            r[17] = (byte)(s.Yaw >> 8);
            ushort pitch = (ushort)s.Pitch;
            r[18] = (byte)(pitch & 0xFF);
            r[19] = (byte)(pitch >> 8);
            r[20] = (byte)s.HoldX;
            r[21] = (byte)s.HoldY;
            r[22] = (byte)s.HoldZ;
            // A missing or short pose is written as zeros instead of failing the whole record.
            if (s.Pose != null && s.Pose.Length >= GhostPose.Bytes)
                Array.Copy(s.Pose, 0, r, 23, GhostPose.Bytes);
            else Array.Clear(r, 23, GhostPose.Bytes);
        }

        private static Sample ReadRecord(byte[] r)
        {
            var poseBytes = new byte[GhostPose.Bytes];
            // The pose is copied into its own array because the caller reuses the record buffer
            // for every sample.
            Array.Copy(r, 23, poseBytes, 0, GhostPose.Bytes);
            return new Sample
            {
                Ms = GetU32(r, 0),
                Position = new Vector3((int)GetU32(r, 4), (int)GetU32(r, 8), (int)GetU32(r, 12)) / 1000f,
                Yaw = (ushort)(r[16] | (r[17] << 8)),
                Pitch = (short)(r[18] | (r[19] << 8)),
                HoldX = (sbyte)r[20],
                HoldY = (sbyte)r[21],
                HoldZ = (sbyte)r[22],
                Pose = poseBytes,
            };
        }

        private static void DeltaEncode(byte[] current, byte[] previous, out byte[] delta)
        {
            delta = new byte[RecordBytes];
            foreach (var field in Fields)
            {
                // Unsigned subtraction wraps and SetField keeps only the field's width. For a
                // 2-byte yaw going from 65500 to 30, the difference keeps its low 16 bits, 66.
                // DeltaDecode's 65500 + 66 = 65566 then truncates back to 30.
                uint value = GetField(current, field.offset, field.width) - GetField(previous, field.offset, field.width);
                SetField(delta, field.offset, field.width, value);
            }
        }

        private static void DeltaDecode(byte[] delta, byte[] previous, byte[] current)
        {
            foreach (var field in Fields)
            {
                uint value = GetField(previous, field.offset, field.width) + GetField(delta, field.offset, field.width);
                SetField(current, field.offset, field.width, value);
            }
        }

        private static uint GetField(byte[] r, int offset, int width)
        {
            uint value = 0;
            // Little-endian: byte b supplies bits 8b..8b+7, matching SetField.
            for (int b = 0; b < width; b++) value |= (uint)r[offset + b] << (8 * b);
            return value;
        }

        private static void SetField(byte[] r, int offset, int width, uint value)
        {
            for (int b = 0; b < width; b++) r[offset + b] = (byte)(value >> (8 * b));
        }

        private static void PutU32(byte[] r, int offset, uint value)
        {
            SetField(r, offset, 4, value);
        }

        private static uint GetU32(byte[] r, int offset)
        {
            return GetField(r, offset, 4);
        }

        private static List<Sample> DecodeRpm2(BinaryReader reader)
        {
            int count = (int)reader.ReadUInt32();
            // Counts outside 2..200000 are rejected before allocating the column buffer.
            if (count < 2 || count > 200000) return null;
            byte[] columns = reader.ReadBytes(RecordBytes * count);
            // ReadBytes returns fewer bytes at the end of the stream, so a truncated track yields
            // null instead of a partial list.
            if (columns.Length != RecordBytes * count) return null;

            var samples = new List<Sample>(count);
            var prev = new byte[RecordBytes];
            var delta = new byte[RecordBytes];
            var current = new byte[RecordBytes];
            for (int i = 0; i < count; i++)
            {
                // Gathers sample i's delta back from the column layout written by Encode.
                for (int b = 0; b < RecordBytes; b++) delta[b] = columns[b * count + i];
                DeltaDecode(delta, prev, current);
                samples.Add(ReadRecord(current));
                // The decoded record becomes the base for the next delta, mirroring Encode.
                Array.Copy(current, prev, RecordBytes);
            }
            return samples;
        }

        // ------------------------------------------------------------------
        // Wiedergabe
        // ------------------------------------------------------------------
        /// <summary>Dekodiert komprimierte Spuren beider Formate (RPM1/RPM2).</summary>
        public static List<Sample> Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                using (var raw = new MemoryStream(Convert.FromBase64String(text)))
                using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    byte[] magic = r.ReadBytes(4);
                    // RPM2 is checked first, and only a non-matching header falls through to the
                    // RPM1 check below.
                    if (magic.Length == 4 && magic[0] == Magic2[0] && magic[1] == Magic2[1] && magic[2] == Magic2[2] && magic[3] == Magic2[3])
                        return DecodeRpm2(r);
                    if (magic.Length != 4 || magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3])
                    {
                        RankedLog.Warning("[Ghost/Motion] Unbekanntes Format - Ghost ohne Bewegungsspur.");
                        return null;
                    }

                    // RPM1 layout per sample is a flag byte and a u16 time delta. Next comes
                    // either three floats or three int16 millimetre deltas, then yaw, pitch, three
                    // hold bytes and the raw pose.
                    uint count = r.ReadUInt32();
                    if (count > 200000) return null;
                    var samples = new List<Sample>((int)count);
                    Vector3 pos = Vector3.zero;
                    uint ms = 0;
                    for (uint i = 0; i < count; i++)
                    {
                        byte flags = r.ReadByte();
                        ms += r.ReadUInt16();
                        // Relative positions add onto the running pos, so one absolute sample
                        // resets any drift before it.
                        if ((flags & FlagAbsolute) != 0) pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        else pos += new Vector3(r.ReadInt16(), r.ReadInt16(), r.ReadInt16()) / 1000f;
                        var sample = new Sample
                        {
                            Ms = ms,
                            Position = pos,
                            Yaw = r.ReadUInt16(),
                            Pitch = r.ReadInt16(),
                            HoldX = r.ReadSByte(),
                            HoldY = r.ReadSByte(),
                            HoldZ = r.ReadSByte(),
                            Pose = r.ReadBytes(GhostPose.Bytes),
                        };
                        samples.Add(sample);
                    }
                    // Running out of data mid-sample throws from BinaryReader and ends up in the
                    // catch below.
                    return samples.Count >= 2 ? samples : null;
                }
            }
            catch (Exception e)
            {
                // Bad Base64, a broken GZip stream or an early end all land here and give a
                // track-less ghost.
                RankedLog.Warning("[Ghost/Motion] Bewegungsspur nicht lesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>Letzter Index mit Ms <= ms (monoton im Abspielen: hint beschleunigt).</summary>
        public static int IndexAt(List<Sample> samples, uint ms, int hint)
        {
            int lo;
            // The fast path applies only when the hint already lies at or before ms. Samples must
            // be sorted by Ms, and the list must not be empty.
            if (hint >= 0 && hint < samples.Count && samples[hint].Ms <= ms)
            {
                lo = hint;
                // vorwaerts laufend bleiben (kleiner Schritt)
                while (lo + 1 < samples.Count && samples[lo + 1].Ms <= ms && lo - hint < 8) lo++;
                // If the scan stopped because the next sample is past ms, lo is the answer;
                // otherwise a big jump falls through to the binary search.
                if (lo + 1 >= samples.Count || samples[lo + 1].Ms > ms) return lo;
            }
            lo = 0;
            int hi = samples.Count - 1;
            // A time before the first sample still returns index 0, never -1.
            if (samples[0].Ms > ms) return 0;
            while (lo < hi)
            {
                // Rounding mid up keeps lo moving when lo = mid. For example, with Ms
                // 0,100,200,300 and ms 250, mid 2 gives lo = 2, then mid 3 gives hi = 2, so the
                // result is 2.
                int mid = (lo + hi + 1) / 2;
                if (samples[mid].Ms <= ms) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }
    }
}
