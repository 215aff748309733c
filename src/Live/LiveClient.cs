/*
 * Holds what a spectator sees of one participant in LiveState and encodes it with LiveFrame as a
 * little-endian frame: a 16-bit mask, then only the fields whose bits are set, in field-index
 * order. A sender builds its own state with SampleLocal, compares it with the state it last sent
 * using DiffMask, sizes a buffer with MaskedBytes and fills it with Write. A receiver keeps a
 * LiveState and lets Read overwrite only the fields the frame announces, so values from earlier
 * frames stay until they change. PositionUpdated and PoseUpdated tell the receiver whether those
 * two fields came in the latest frame.
 */
using System.Text;
using UnityEngine;

namespace RankedPeak.Live
{
    using RankedPeak.Tracking;

    /// Vereinigter Live-Zustand: alles, was ein Zuschauer am Roboter sieht.
    public class LiveState
    {
        public uint TimeMs;
        public ushort Progress;
        public Vector3 Position;
        /// <summary>
        /// Write and Read always move exactly 11 bytes of this array (FieldBytes entry for Anim),
        /// so it must hold at least that many.
        /// </summary>
        public byte[] Anim = new byte[GhostAnimParams.BytesPerSample];
        public byte Stamina;
        public byte ExtraStamina;
        /// <summary>
        /// Write and Read always move exactly 15 bytes of this array, whatever its length.
        /// </summary>
        public byte[] Status = new byte[GhostStateTrack.StatusCount];

        /// <summary>
        /// Starts at 0xffff, as do all belt and pack slots. Write and Read handle exactly 3 belt
        /// and 4 pack entries as 16-bit values.
        /// </summary>
        public ushort Item = 0xffff;
        public ushort[] Belt = { 0xffff, 0xffff, 0xffff };
        public ushort[] Pack = { 0xffff, 0xffff, 0xffff, 0xffff };
        public byte BackpackType;
        public byte BackpackSlots;

        /// <summary>
        /// Index into LiveFrame.StateCodes, set through StateCode and read back through StateName.
        /// </summary>
        public byte State;
        public byte Rank;
        public byte Flags;
        /// Blick-Yaw als Winkeleinheit: Grad = LookYaw / 65536 * 360.
        public ushort LookYaw;
        /// Blick-Pitch in Hundertsteln Grad, vorzeichenbehaftet.
        public short LookPitch;
        /// Halteoffset des Gegenstands in Zentimetern, je Achse
        /// vorzeichenbehaftet (Wert 0 = nicht gemessen).
        public sbyte HoldX;
        public sbyte HoldY;
        public sbyte HoldZ;
        /// Blick und Halteoffset liegen nur vor, wenn ein gelesenes Paket sie enthielt.
        public bool LookKnown;
        public byte[] Pose = new byte[GhostPose.Bytes];

        /// Ob das zuletzt gelesene Paket die Pose enthielt.
        public bool PoseUpdated;
        /// Empfangszeit in Sekunden.
        public float ReceivedAt;

        /// Ob das zuletzt gelesene Paket die Position enthielt.
        public bool PositionUpdated;

        /// <summary>
        /// Works because ToCentimetres never stores 0 for a measured axis, so all three being 0 can
        /// only mean no measurement.
        /// </summary>
        public bool HoldKnown => HoldX != 0 || HoldY != 0 || HoldZ != 0;
        public Vector3 HoldOffset => new Vector3(HoldX, HoldY, HoldZ) / 100f;
        /// <summary>
        /// Example: LookYaw 16384 gives 16384 / 65536 * 360 = 90 degrees.
        /// </summary>
        public float LookYawDegrees => LookYaw / 65536f * 360f;
        public float LookPitchDegrees => LookPitch / 100f;
        /// <summary>
        /// Example: Progress 16384 gives about 0.25; 65535 gives exactly 1.
        /// </summary>
        public float ProgressFraction => Progress / 65535f;

        /// <summary>
        /// Arrays are cloned so that later changes to this state do not change a copy kept as the
        /// DiffMask baseline. PositionUpdated and PoseUpdated are not copied, so both start false
        /// in the copy.
        /// </summary>
        public LiveState Copy()
        {
            return new LiveState
            {
                TimeMs = TimeMs,
                Progress = Progress,
                Position = Position,
                Anim = (byte[])Anim.Clone(),
                Stamina = Stamina,
                ExtraStamina = ExtraStamina,
                Status = (byte[])Status.Clone(),
                Flags = Flags,
                LookYaw = LookYaw,
                LookPitch = LookPitch,
                HoldX = HoldX,
                HoldY = HoldY,
                HoldZ = HoldZ,
                LookKnown = LookKnown,
                Pose = (byte[])Pose.Clone(),
                Item = Item,
                Belt = (ushort[])Belt.Clone(),
                BackpackType = BackpackType,
                BackpackSlots = BackpackSlots,
                Pack = (ushort[])Pack.Clone(),
                State = State,
                Rank = Rank,
                ReceivedAt = ReceivedAt
            };
        }

        public byte[] ToBars()
        {
            // Layout: stamina at 0, extra stamina at 1, status bytes from 2 on (only as far as the
            // array allows), flags at the fixed index 17.
            var bars = new byte[GhostStateTrack.BarCount];
            bars[0] = Stamina;
            bars[1] = ExtraStamina;
            for (var i = 0; i < Status.Length && 2 + i < bars.Length; i++)
            {
                bars[2 + i] = Status[i];
            }
            bars[17] = Flags;
            return bars;
        }

        public InventorySnapshot ToInventory()
        {
            // Belt and pack are cloned so the snapshot does not share arrays with this state.
            return new InventorySnapshot
            {
                ElapsedMs = TimeMs,
                Hand = Item,
                Belt = (ushort[])Belt.Clone(),
                BackpackType = BackpackType,
                BackpackSlots = BackpackSlots,
                BackpackItems = (ushort[])Pack.Clone()
            };
        }
    }

    /// Binaerkodierung der Zuschauer-Live-Daten. Jedes Feld ist eigenstaendig adressierbar,
    /// damit unveraenderte Felder nicht uebertragen werden; die Maske im Kopf sagt, welche.
    public static class LiveFrame
    {
        public const byte MsgSample = 1;
        public const byte MsgBundle = 2;
        /// Protokollversion.
        public const int ProtocolVersion = 3;
        /// Groesse eines vollen Stands (alle 14 Felder).
        public const int FullBytes = 150;

        private const int FieldTime = 0;
        private const int FieldProgress = 1;
        private const int FieldPosition = 2;
        private const int FieldAnim = 3;
        private const int FieldVitals = 4;
        private const int FieldStatus = 5;
        private const int FieldItem = 6;
        private const int FieldBelt = 7;
        private const int FieldPack = 8;
        private const int FieldState = 9;
        private const int FieldRank = 10;
        private const int FieldFlags = 11;
        private const int FieldLook = 12;
        private const int FieldPose = 13;
        private const int FieldCount = 14;

        /// <summary>
        /// Byte sizes per field index. They add up to 148; with the 2-byte mask that gives
        /// FullBytes (150). Write, Read and MaskedBytes all rely on these sizes, so a change here
        /// must match the write and read code.
        /// </summary>
        private static readonly int[] FieldBytes = { 4, 2, 12, 11, 2, 15, 2, 6, 10, 1, 1, 1, 7, 74 };

        /// <summary>Zustandsnamen der Teilnehmer; der Index ist der uebertragene Code.</summary>
        public static readonly string[] StateCodes = { "joined", "loading", "race_ready", "running", "finished", "dnf", "disconnected" };

        public static byte StateCode(string state)
        {
            // Unknown or null names fall through and give code 0, the same code as "joined".
            for (byte i = 0; i < StateCodes.Length; i++)
            {
                if (StateCodes[i] == state) { return i; }
            }
            return 0;
        }

        public static string StateName(byte code)
        {
            // Codes beyond the table read as "joined", matching the StateCode fallback.
            return code < StateCodes.Length ? StateCodes[code] : "joined";
        }

        public static int DiffMask(LiveState previous, LiveState next)
        {
            // Ohne Vorzustand (neuer Zuschauer) kommt ganz normal ein volles Bild mit allen Feldern.
            if (previous == null) { return 0x3fff; }

            // One bit per field index. Example: only TimeMs and Rank changed gives bits 0 and 10,
            // mask 0x401.
            var mask = 0;
            if (previous.TimeMs != next.TimeMs) { mask |= 1 << FieldTime; }
            if (previous.Progress != next.Progress) { mask |= 1 << FieldProgress; }
            // Unity's Vector3 inequality is approximate, so movements smaller than about 1e-5 do
            // not set the position bit.
            if (previous.Position != next.Position) { mask |= 1 << FieldPosition; }
            if (!Same(previous.Anim, next.Anim)) { mask |= 1 << FieldAnim; }
            // Both vitals share one bit, so a change to either sends both bytes.
            if (previous.Stamina != next.Stamina || previous.ExtraStamina != next.ExtraStamina) { mask |= 1 << FieldVitals; }
            if (!Same(previous.Status, next.Status)) { mask |= 1 << FieldStatus; }
            if (previous.Item != next.Item) { mask |= 1 << FieldItem; }
            if (!Same(previous.Belt, next.Belt)) { mask |= 1 << FieldBelt; }
            // Type, slot count and the four pack items share one bit and are sent together as 10
            // bytes.
            if (previous.BackpackType != next.BackpackType || previous.BackpackSlots != next.BackpackSlots || !Same(previous.Pack, next.Pack)) { mask |= 1 << FieldPack; }
            if (previous.State != next.State) { mask |= 1 << FieldState; }
            if (previous.Rank != next.Rank) { mask |= 1 << FieldRank; }
            if (previous.Flags != next.Flags) { mask |= 1 << FieldFlags; }
            // Yaw, pitch and the three hold axes share the Look bit; any change sends all 7 bytes.
            if (previous.LookYaw != next.LookYaw || previous.LookPitch != next.LookPitch
                || previous.HoldX != next.HoldX || previous.HoldY != next.HoldY || previous.HoldZ != next.HoldZ) { mask |= 1 << FieldLook; }
            // Same reports a difference on unequal array lengths too, so a differently sized array
            // always counts as changed.
            if (!Same(previous.Pose, next.Pose)) { mask |= 1 << FieldPose; }

            return mask;
        }

        public static int MaskedBytes(int mask)
        {
            // Starts with the 2-byte mask. Only the 14 field bits are counted; higher mask bits
            // add nothing. Example: mask 0x401 gives 2 + 4 + 1 = 7 bytes.
            var bytes = 2;
            for (var field = 0; field < FieldCount; field++)
            {
                if ((mask & (1 << field)) != 0) { bytes += FieldBytes[field]; }
            }
            return bytes;
        }

        public static int Write(byte[] target, int offset, int mask, LiveState state)
        {
            // The mask goes first so Read knows which fields follow. The target must have
            // MaskedBytes(mask) bytes free from offset; the return value is the offset just past
            // the frame.
            WriteUInt16(target, ref offset, (ushort)mask);
            if ((mask & (1 << FieldTime)) != 0) { WriteUInt32(target, ref offset, state.TimeMs); }
            if ((mask & (1 << FieldProgress)) != 0) { WriteUInt16(target, ref offset, state.Progress); }
            if ((mask & (1 << FieldPosition)) != 0)
            {
                WriteFloat(target, ref offset, state.Position.x);
                WriteFloat(target, ref offset, state.Position.y);
                WriteFloat(target, ref offset, state.Position.z);
            }
            if ((mask & (1 << FieldAnim)) != 0)
            {
                // Copies exactly 11 bytes, so state.Anim must hold at least that many.
                for (var i = 0; i < FieldBytes[FieldAnim]; i++) { target[offset++] = state.Anim[i]; }
            }
            if ((mask & (1 << FieldVitals)) != 0)
            {
                target[offset++] = state.Stamina;
                target[offset++] = state.ExtraStamina;
            }
            if ((mask & (1 << FieldStatus)) != 0)
            {
                // Copies exactly 15 bytes from state.Status.
                for (var i = 0; i < FieldBytes[FieldStatus]; i++) { target[offset++] = state.Status[i]; }
            }
            if ((mask & (1 << FieldItem)) != 0) { WriteUInt16(target, ref offset, state.Item); }
            if ((mask & (1 << FieldBelt)) != 0)
            {
                for (var i = 0; i < 3; i++) { WriteUInt16(target, ref offset, state.Belt[i]); }
            }
            if ((mask & (1 << FieldPack)) != 0)
            {
                target[offset++] = state.BackpackType;
                target[offset++] = state.BackpackSlots;
                for (var i = 0; i < 4; i++) { WriteUInt16(target, ref offset, state.Pack[i]); }
            }
            if ((mask & (1 << FieldState)) != 0) { target[offset++] = state.State; }
            if ((mask & (1 << FieldRank)) != 0) { target[offset++] = state.Rank; }
            if ((mask & (1 << FieldFlags)) != 0) { target[offset++] = state.Flags; }
            if ((mask & (1 << FieldLook)) != 0)
            {
                WriteUInt16(target, ref offset, state.LookYaw);
                // Negative pitch is sent in two's complement; Read turns it back with a short
                // cast.
                WriteUInt16(target, ref offset, (ushort)state.LookPitch);
                // Negative hold offsets are sent as their two's-complement byte and restored by
                // the sbyte cast in Read.
                target[offset++] = (byte)state.HoldX;
                target[offset++] = (byte)state.HoldY;
                target[offset++] = (byte)state.HoldZ;
            }
            if ((mask & (1 << FieldPose)) != 0)
            {
                // Copies exactly 74 pose bytes, so state.Pose must hold at least that many.
                System.Buffer.BlockCopy(state.Pose, 0, target, offset, FieldBytes[FieldPose]);
                offset += FieldBytes[FieldPose];
            }
            return offset;
        }

        /// <summary>Liest ein Feldpaket in die Zielstruktur: nur die im Paket angekuendigten
        /// Felder werden ueberschrieben, der Rest bleibt wo er war.</summary>
        public static int Read(byte[] source, int offset, LiveState state)
        {
            // The length is checked before any field is read, so a short frame throws
            // FormatException before the state changes.
            if (offset + 2 > source.Length) { throw new System.FormatException("Frame endet vor der Maske"); }
            var mask = ReadUInt16(source, ref offset);
            // Expected payload length comes from the mask bits alone; bits above the 14 fields are
            // ignored and add nothing.
            var expected = MaskedBytes(mask) - 2;
            if (offset + expected > source.Length)
            {
                throw new System.FormatException($"Frame zu kurz fuer Maske 0x{mask:x}");
            }

            if ((mask & (1 << FieldTime)) != 0) { state.TimeMs = ReadUInt32(source, ref offset); }
            if ((mask & (1 << FieldProgress)) != 0) { state.Progress = ReadUInt16(source, ref offset); }
            // Reset on every call, so it is true only when this frame carried a position; the
            // stored Position itself stays from earlier frames.
            state.PositionUpdated = (mask & (1 << FieldPosition)) != 0;
            if (state.PositionUpdated)
            {
                state.Position = new Vector3(ReadFloat(source, ref offset), ReadFloat(source, ref offset), ReadFloat(source, ref offset));
            }
            if ((mask & (1 << FieldAnim)) != 0)
            {
                for (var i = 0; i < FieldBytes[FieldAnim]; i++) { state.Anim[i] = source[offset++]; }
            }
            if ((mask & (1 << FieldVitals)) != 0)
            {
                state.Stamina = source[offset++];
                state.ExtraStamina = source[offset++];
            }
            if ((mask & (1 << FieldStatus)) != 0)
            {
                for (var i = 0; i < FieldBytes[FieldStatus]; i++) { state.Status[i] = source[offset++]; }
            }
            if ((mask & (1 << FieldItem)) != 0) { state.Item = ReadUInt16(source, ref offset); }
            if ((mask & (1 << FieldBelt)) != 0)
            {
                for (var i = 0; i < 3; i++) { state.Belt[i] = ReadUInt16(source, ref offset); }
            }
            if ((mask & (1 << FieldPack)) != 0)
            {
                state.BackpackType = source[offset++];
                state.BackpackSlots = source[offset++];
                for (var i = 0; i < 4; i++) { state.Pack[i] = ReadUInt16(source, ref offset); }
            }
            if ((mask & (1 << FieldState)) != 0) { state.State = source[offset++]; }
            if ((mask & (1 << FieldRank)) != 0) { state.Rank = source[offset++]; }
            if ((mask & (1 << FieldFlags)) != 0) { state.Flags = source[offset++]; }
            if ((mask & (1 << FieldLook)) != 0)
            {
                state.LookYaw = ReadUInt16(source, ref offset);
                // Bits are reinterpreted as signed, e.g. 0xEE6C becomes -4500 (-45 degrees).
                state.LookPitch = (short)ReadUInt16(source, ref offset);
                state.HoldX = (sbyte)source[offset++];
                state.HoldY = (sbyte)source[offset++];
                state.HoldZ = (sbyte)source[offset++];
                // Only ever set to true here and never cleared, so once any frame carried the Look
                // field the values count as known.
                state.LookKnown = true;
            }
            // Like PositionUpdated, reset on every call and true only when this frame carried a
            // pose.
            state.PoseUpdated = (mask & (1 << FieldPose)) != 0;
            if (state.PoseUpdated)
            {
                System.Buffer.BlockCopy(source, offset, state.Pose, 0, FieldBytes[FieldPose]);
                offset += FieldBytes[FieldPose];
            }
            return offset;
        }

        /// <summary>Vollstaendiger eigener Zustand (Uhr, Fortschritt, Vitalwerte, Inventar) aus
        /// dem lokalen Spielerzustand. Zustand und Rang kommen vom Aufrufer, weil nur der den
        /// vollstaendigen Teilnehmerzustand kennt.</summary>
        public static LiveState SampleLocal(uint elapsedMs, float progress, bool withGhostFields, string participantState, int rank)
        {
            // Progress is scaled from a fraction to 0..65535 and clamped; e.g. 0.25 gives 16384,
            // while 1.2 clamps to 65535. Rank is clamped to 0..255.
            var state = new LiveState
            {
                TimeMs = elapsedMs,
                Progress = (ushort)Mathf.Clamp(Mathf.RoundToInt(progress * 65535f), 0, 65535),
                State = StateCode(participantState),
                Rank = (byte)Mathf.Clamp(rank, 0, 255)
            };

            // Any exception while sampling is logged and the state is returned with whatever was
            // filled in before it, so callers always get a usable, maybe partly default, state.
            try
            {
                var bars = GhostStateTrack.SampleBars();
                if (bars != null)
                {
                    // Missing entries in a short bars array give 0 instead of an index error.
                    state.Stamina = bars.Length > 0 ? bars[0] : (byte)0;
                    state.ExtraStamina = bars.Length > 1 ? bars[1] : (byte)0;
                    // Copies at most 15 status bytes and stops early if the bars array is shorter.
                    for (var i = 0; i < FieldBytes[FieldStatus] && 2 + i < bars.Length; i++) { state.Status[i] = bars[2 + i]; }
                    state.Flags = GhostStateTrack.FlagsFrom(bars);
                }

                var inventory = GhostStateTrack.SampleInventory(elapsedMs);
                if (inventory != null)
                {
                    state.Item = inventory.Hand;
                    // Cloned so the state does not share arrays with the inventory snapshot.
                    state.Belt = (ushort[])inventory.Belt.Clone();
                    state.BackpackType = inventory.BackpackType;
                    state.BackpackSlots = inventory.BackpackSlots;
                    state.Pack = (ushort[])inventory.BackpackItems.Clone();
                }

                // Without ghost fields, position, look, hold, pose and animation keep their
                // defaults, so DiffMask against an earlier state of the same kind reports no
                // change for them.
                if (withGhostFields)
                {
                    // Zuschauer-Live-Daten: Brust-Position und Blickrichtung vom eigenen Kopf.
                    var camera = Camera.main;
                    // Position is the camera position moved 0.8 m down; it stays at its default
                    // when there is no main camera.
                    if (camera != null) { state.Position = camera.transform.position + Vector3.down * 0.8f; }

                    // Blickrichtung und Halteoffset: ohne sie blickt das Geisterbild starr
                    // geradeaus und der Gegenstand klemmt in der Brust.
                    var look = Character.localCharacter != null && Character.localCharacter.data != null
                        ? Character.localCharacter.data.lookValues
                        : Vector2.zero;
                    // Yaw ist modulo 360 Grad definiert: Repeat nach 360 ist die richtige Normierung.
                    state.LookYaw = (ushort)((Mathf.Repeat(look.x, 360f) / 360f * 65536f) % 65536);
                    // Pitch is sent in hundredths of a degree and clamped to plus or minus 90
                    // degrees; e.g. 45.5 becomes 4550, 120 becomes 9000.
                    state.LookPitch = (short)Mathf.Clamp(Mathf.RoundToInt(look.y * 100f), -9000, 9000);
                    // Runs only when there is a camera, i.e. only when Position was actually set
                    // just above.
                    if (camera != null) { GhostPose.SampleLocal(state.Position, state.Pose, 0); }
                    var holdOffset = GhostItemHold.MeasureLocalHold();
                    // With no measurement, all hold axes stay 0, which HoldKnown reads as not
                    // measured.
                    if (holdOffset != null)
                    {
                        state.HoldX = ToCentimetres(holdOffset.Value.x);
                        state.HoldY = ToCentimetres(holdOffset.Value.y);
                        state.HoldZ = ToCentimetres(holdOffset.Value.z);
                    }
                    var animValues = GhostAnimParams.SampleFromLocalCharacter();
                    // Animation bytes are encoded only when at least 14 values come back;
                    // otherwise Anim keeps its earlier bytes.
                    if (animValues != null && animValues.Length >= FieldCount)
                    {
                        GhostAnimParams.EncodeSampleInto(animValues, state.Anim, 0);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged; the method goes on to return the partly
                // filled state.
                RankedLog.Warning("[Live] Eigener Zustand nur teilweise lesbar: " + ex.Message);
            }

            return state;
        }

        /// <summary>Meter als Zentimeter, je Achse ganzzahlig vorzeichenbehaftet.
        /// 0 ist der Platzhalter fuer "nicht gemessen", ein echter Wert folglich niemals 0.</summary>
        private static sbyte ToCentimetres(float metres)
        {
            // Example: 0.3 m gives 30, -1.5 m gives -127 after clamping.
            var centimetres = Mathf.Clamp(Mathf.RoundToInt(metres * 100f), -127, 127);
            // A real offset that rounds to 0 (e.g. 0.004 m) is stored as 1 so it is not taken for
            // "not measured".
            return (sbyte)(centimetres == 0 ? 1 : centimetres);
        }

        public static float[] ToAnimValues(LiveState state)
        {
            // Decodes the 11 animation bytes back into values through GhostAnimParams, the
            // counterpart of EncodeSampleInto in SampleLocal.
            return GhostAnimParams.DecodeSample(state.Anim, 0);
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Arrays of different lengths always count as different, before any element is
            // compared.
            if (a.Length != b.Length) { return false; }
            for (var i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        private static bool Same(ushort[] a, ushort[] b)
        {
            if (a.Length != b.Length) { return false; }
            for (var i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        private static void WriteUInt32(byte[] target, ref int offset, uint value)
        {
            // Lowest byte first (little-endian), done by shifts so the result does not depend on
            // the platform's byte order.
            target[offset++] = (byte)(value & 0xff);
            target[offset++] = (byte)((value >> 8) & 0xff);
            target[offset++] = (byte)((value >> 16) & 0xff);
            target[offset++] = (byte)((value >> 24) & 0xff);
        }

        private static void WriteUInt16(byte[] target, ref int offset, ushort value)
        {
            target[offset++] = (byte)(value & 0xff);
            target[offset++] = (byte)((value >> 8) & 0xff);
        }

        private static void WriteFloat(byte[] target, ref int offset, float value)
        {
            // BitConverter uses the platform's byte order, so the bytes are reversed on big-endian
            // systems to keep the frame little-endian.
            var b = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian) { System.Array.Reverse(b); }
            System.Buffer.BlockCopy(b, 0, target, offset, 4);
            offset += 4;
        }

        private static uint ReadUInt32(byte[] source, ref int offset)
        {
            // Byteweise little-endian, unabhaengig von der Byte-Reihenfolge der Plattform.
            var value = (uint)(source[offset] | (source[offset + 1] << 8) | (source[offset + 2] << 16) | (source[offset + 3] << 24));
            offset += 4;
            return value;
        }

        private static ushort ReadUInt16(byte[] source, ref int offset)
        {
            // Little-endian, the counterpart of WriteUInt16.
            var value = (ushort)(source[offset] | (source[offset + 1] << 8));
            offset += 2;
            return value;
        }

        private static float ReadFloat(byte[] source, ref int offset)
        {
            float value;
            // On little-endian platforms the bytes can be read in place; otherwise they are copied
            // and reversed first, the reverse of WriteFloat.
            if (System.BitConverter.IsLittleEndian) { value = System.BitConverter.ToSingle(source, offset); }
            else
            {
                var b = new byte[4];
                System.Buffer.BlockCopy(source, offset, b, 0, 4);
                System.Array.Reverse(b);
                value = System.BitConverter.ToSingle(b, 0);
            }
            offset += 4;
            return value;
        }
    }
}
