using System;
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Koerperhaltung als 74 Byte: die Hueftposition relativ zum Brustpunkt (3x int16 in mm),
/// danach die Weltdrehung der 17 Knochen aus <see cref="BoneNames"/> (je 32 Bit,
/// "kleinste drei": 2 Bit Index der groessten Komponente, 3x 10 Bit die uebrigen).
/// Ein Knochen, der fehlt, steht als 0; ein ganz leerer Satz heisst "keine Pose".
/// GhostMotionTrack legt seine Delta-Felder auf genau diese Grenzen (3x 2, 17x 4 Byte).
/// </summary>
public static class GhostPose
{
    public const int Bytes = 74;
    public const int BoneCount = 17;

    /// <summary>Eltern vor Kindern, damit jede gesetzte Weltdrehung stehen bleibt. [0] ist die Huefte.</summary>
    public static readonly string[] BoneNames =
    {
        "Hip", "Mid", "Torso", "Neck", "Head",
        "Arm_R", "Elbow_R", "Hand_R", "Arm_L", "Elbow_L", "Hand_L",
        "Leg_R", "Knee_R", "Foot_R", "Leg_L", "Knee_L", "Foot_L",
    };

    private const float ComponentRange = 0.70710677f; // groesste Nicht-Maximum-Komponente: 1/sqrt(2)

    private static GhostPoseRig _localRig;
    private static Transform _localRoot;

    /// <summary>
    /// Haltung der lokalen Figur relativ zum Brustpunkt nach target[offset..offset+74];
    /// ohne Figur oder Knochen bleiben dort Nullen.
    /// </summary>
    public static void SampleLocal(Vector3 chest, byte[] target, int offset)
    {
        Array.Clear(target, offset, Bytes);
        Character character = Character.localCharacter;
        Animator animator = character != null && character.refs != null ? character.refs.animator : null;
        if (animator == null) return;
        // The rig of the local figure is looked up once per animator, not on every sample.
        if (_localRoot != animator.transform || _localRig == null)
        {
            _localRoot = animator.transform;
            _localRig = GhostPoseRig.From(_localRoot);
        }
        if (_localRig == null) return;

        Transform hip = _localRig.Bones[0];
        if (hip != null)
        {
            Vector3 local = (hip.position - chest) * 1000f;
            PutInt16(target, offset, local.x);
            PutInt16(target, offset + 2, local.y);
            PutInt16(target, offset + 4, local.z);
        }
        for (int i = 0; i < BoneCount; i++)
        {
            Transform bone = _localRig.Bones[i];
            uint packed = bone != null ? Pack(bone.rotation) : 0u;
            int o = offset + 6 + i * 4;
            for (int b = 0; b < 4; b++) target[o + b] = (byte)(packed >> (8 * b));
        }
    }

    /// <summary>null bei fehlendem, zu kurzem oder leerem Satz.</summary>
    public static GhostPoseFrame Decode(byte[] pose)
    {
        if (pose == null || pose.Length < Bytes) return null;
        var frame = new GhostPoseFrame();
        for (int i = 0; i < BoneCount; i++)
        {
            int o = 6 + i * 4;
            uint packed = (uint)(pose[o] | (pose[o + 1] << 8) | (pose[o + 2] << 16) | (pose[o + 3] << 24));
            if (packed == 0) continue;
            frame.Known |= 1u << i;
            frame.Rotations[i] = Unpack(packed);
        }
        if (frame.Known == 0) return null;
        frame.HipOffset = new Vector3(GetInt16(pose, 0), GetInt16(pose, 2), GetInt16(pose, 4)) / 1000f;
        return frame;
    }

    /// <summary>Zwischenhaltung; ein Knochen, den nur eine Seite kennt, kommt von dieser.</summary>
    public static GhostPoseFrame Lerp(GhostPoseFrame a, GhostPoseFrame b, float t)
    {
        if (a == null || b == null) return a ?? b;
        t = Mathf.Clamp01(t);
        var frame = new GhostPoseFrame { Known = a.Known | b.Known };
        for (int i = 0; i < BoneCount; i++)
        {
            bool inA = (a.Known & (1u << i)) != 0, inB = (b.Known & (1u << i)) != 0;
            frame.Rotations[i] = inA && inB ? Quaternion.Slerp(a.Rotations[i], b.Rotations[i], t)
                : inA ? a.Rotations[i] : b.Rotations[i];
        }
        bool hipA = (a.Known & 1u) != 0, hipB = (b.Known & 1u) != 0;
        frame.HipOffset = hipA && hipB ? Vector3.Lerp(a.HipOffset, b.HipOffset, t)
            : hipA ? a.HipOffset : b.HipOffset;
        return frame;
    }

    /// <summary>Setzt die Haltung auf die Figur: Huefte an Brustpunkt plus Versatz, alle Drehungen.</summary>
    public static void Apply(GhostPoseRig rig, GhostPoseFrame frame, Vector3 chest)
    {
        if (rig == null || frame == null) return;
        for (int i = 0; i < BoneCount; i++)
        {
            Transform bone = rig.Bones[i];
            if (bone == null || (frame.Known & (1u << i)) == 0) continue;
            if (i == 0) bone.position = chest + frame.HipOffset;
            bone.rotation = frame.Rotations[i];
        }
    }

    private static uint Pack(Quaternion q)
    {
        float[] c = { q.x, q.y, q.z, q.w };
        float length = Mathf.Sqrt(c[0] * c[0] + c[1] * c[1] + c[2] * c[2] + c[3] * c[3]);
        if (length < 1e-6f) return 0u;
        int largest = 0;
        for (int i = 1; i < 4; i++)
            if (Mathf.Abs(c[i]) > Mathf.Abs(c[largest])) largest = i;
        // q and -q are the same rotation: the largest component is made positive and dropped.
        float sign = c[largest] < 0f ? -1f : 1f;
        uint packed = (uint)largest << 30;
        int shift = 20;
        for (int i = 0; i < 4; i++)
        {
            if (i == largest) continue;
            float v = Mathf.Clamp(c[i] * sign / length / ComponentRange, -1f, 1f);
            packed |= (uint)Mathf.RoundToInt((v + 1f) * 0.5f * 1023f) << shift;
            shift -= 10;
        }
        // A unit quaternion never packs to 0 (that would need three components at -1/sqrt(2)).
        return packed;
    }

    private static Quaternion Unpack(uint packed)
    {
        int largest = (int)(packed >> 30);
        var c = new float[4];
        float sum = 0f;
        int shift = 20;
        for (int i = 0; i < 4; i++)
        {
            if (i == largest) continue;
            c[i] = (((packed >> shift) & 0x3FF) / 1023f * 2f - 1f) * ComponentRange;
            sum += c[i] * c[i];
            shift -= 10;
        }
        c[largest] = Mathf.Sqrt(Mathf.Max(0f, 1f - sum));
        return Quaternion.Normalize(new Quaternion(c[0], c[1], c[2], c[3]));
    }

    private static void PutInt16(byte[] target, int offset, float millimetres)
    {
        short s = (short)Mathf.Clamp(Mathf.RoundToInt(millimetres), short.MinValue, short.MaxValue);
        target[offset] = (byte)(s & 0xFF);
        target[offset + 1] = (byte)((s >> 8) & 0xFF);
    }

    private static short GetInt16(byte[] data, int offset) => (short)(data[offset] | (data[offset + 1] << 8));
}

/// <summary>Eine dekodierte Haltung: Hueftversatz zum Brustpunkt und Weltdrehungen je Knochen.</summary>
public sealed class GhostPoseFrame
{
    public Vector3 HipOffset;
    public readonly Quaternion[] Rotations = new Quaternion[GhostPose.BoneCount];
    /// <summary>Bit i: Knochen i ist belegt (Bit 0 auch fuer den Hueftversatz).</summary>
    public uint Known;
}

/// <summary>Die Knochen einer Figur in der Reihenfolge von GhostPose.BoneNames.</summary>
public sealed class GhostPoseRig
{
    public readonly Transform[] Bones = new Transform[GhostPose.BoneCount];

    /// <summary>
    /// Das erste Transform je Name unter root (inaktive eingeschlossen); null, wenn keiner der
    /// Knochen gefunden wird.
    /// </summary>
    public static GhostPoseRig From(Transform root)
    {
        if (root == null) return null;
        var byName = new Dictionary<string, Transform>();
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;
        var rig = new GhostPoseRig();
        bool any = false;
        for (int i = 0; i < GhostPose.BoneCount; i++)
        {
            byName.TryGetValue(GhostPose.BoneNames[i], out rig.Bones[i]);
            any |= rig.Bones[i] != null;
        }
        return any ? rig : null;
    }
}
