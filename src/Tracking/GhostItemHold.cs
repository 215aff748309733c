using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Macht einen gehaltenen Gegenstand auf der Ghost-Figur sichtbar: der
/// Gegenstand wird relativ zum Kopf platziert, die Haende gehen per
/// Zwei-Knochen-IK an seine Griffe (Hand_R/Hand_L).
/// </summary>
public static class GhostItemHold
{
    /// <summary>
    /// Die Blickrichtung aus Yaw und Pitch.
    /// </summary>
    public static Vector3 LookDirection(float yaw, float pitch)
        => Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

    /// <summary>
    /// Den Gegenstand auf den Knochen platzieren. Ist
    /// <paramref name="measuredHold"/> gesetzt, ersetzt es das
    /// Haltepunkt-Offset des Prefabs.
    /// </summary>
    public static bool Apply(GhostArmRig rig, Transform item, Item prefab,
        float yaw, float pitch, Vector3 lookScale, Vector3? measuredHold = null)
    {
        // False means nothing was placed and the arms keep their animated pose.
        if (rig == null || !rig.IsComplete || item == null || prefab == null)
            return false;
        // Pitch is negated because a positive X rotation tilts downward in Unity. Yaw 90 with
        // pitch 0 gives +X.
        Vector3 forward = LookDirection(yaw, pitch);
        // At pitch ±90 the look direction is parallel to up, so right and up become zero vectors.
        Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
        Vector3 up = Vector3.Cross(forward, right).normalized;
        // Der Yaw dreht die ganze Figur, der halbe Pitch gibt die
        // Oberkoerperneigung dazu.
        Quaternion yawRotation = Quaternion.Euler(-pitch * 0.5f, yaw, 0f);
        // Position: Kopf plus gedrehtes Haltepunkt-Offset.
        Vector3 holdOffset = measuredHold ?? Vector3.Scale(prefab.defaultPos, lookScale);
        // Half pitch: a pitch of 40 tilts the body by 20. measuredHold is in this same yaw and
        // half-pitch frame (see MeasureLocalHold), so both rotations must stay identical.
        Vector3 holdPosition = rig.Head.position + yawRotation * holdOffset;
        // Drehung: in Blickrichtung.
        item.SetPositionAndRotation(holdPosition, Quaternion.LookRotation(forward, up));

        // Transform.Find searches only direct children by name, so the grips must sit directly
        // under the item.
        var rightHandIK = item.Find("Hand_R");
        var leftHandIK = item.Find("Hand_L");
        if (rightHandIK != null)
            SolveTwoBone(rig.ArmR, rig.ElbowR, rig.HandR,
                rightHandIK.position, rightHandIK.rotation);
        // Items marked rightHandOnly leave the left arm in its animated pose.
        if (leftHandIK != null && !prefab.rightHandOnly)
            SolveTwoBone(rig.ArmL, rig.ElbowL, rig.HandL,
                leftHandIK.position, leftHandIK.rotation);
        return true;
    }

    /// <summary>
    /// Exaktes Haltepunkt-Offset: die Position des gehaltenen Items minus
    /// der Kopfposition der lokalen Figur, zurueckgedreht um Yaw und halben
    /// Pitch in den Koerperframe.
    /// null = nichts gemessen (kein Item, kein Koerper, Fehler).
    /// </summary>
    public static Vector3? MeasureLocalHold()
    {
        try
        {
            Character character = Character.localCharacter;
            Item item = character != null && character.data != null
                ? character.data.currentItem : null;
            if (item == null) return null;
            Vector3 anchor = character.GetBodypart(BodypartType.Head).transform.position;
            Vector2 look = character.data.lookValues;
            // This is the inverse of the rotation Apply uses, so passing the result back to Apply
            // puts the item at the same place relative to the head.
            return Quaternion.Inverse(Quaternion.Euler(-look.y * 0.5f, look.x, 0f))
                * (item.transform.position - anchor);
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>
    /// Static, so the scale is logged only once per process.
    /// </summary>
    private static bool _scaleLogged;

    /// <summary>
    /// Skalierung des animationLookTransform der lokalen Figur (einmalig geloggt).
    /// </summary>
    public static Vector3 LookScale()
    {
        try
        {
            Transform lookTransform = Character.localCharacter != null
                ? Character.localCharacter.refs.animationLookTransform : null;
            Vector3 scale = lookTransform != null ? lookTransform.lossyScale : Vector3.one;
            if (!_scaleLogged)
            {
                _scaleLogged = true;
                RankedLog.Info($"[Ghost] Haltepunkt: Skalierung des Blick-Transforms {scale}.");
            }
            return scale;
        }
        catch (System.Exception) { return Vector3.one; }
    }

    /// <summary>
    /// Zwei-Knochen-IK: das Dreieck Schulter-Ellbogen-Hand strecken, bis
    /// der Handknochen den Griff trifft.
    /// </summary>
    private static void SolveTwoBone(Transform upper, Transform lower, Transform end,
        Vector3 target, Quaternion targetRotation)
    {
        Vector3 root = upper.position, middle = lower.position, tip = end.position;
        float a = (middle - root).magnitude;
        float b = (middle - tip).magnitude;
        if (a < 0.0001f || b < 0.0001f) return;
        // Clamping the target distance keeps the triangle solvable. A target out of reach gives an
        // almost straight arm instead of NaN.
        float c = Mathf.Clamp((target - root).magnitude, Mathf.Abs(a - b) + 0.001f, a + b - 0.001f);

        float a1 = Angle(tip - root, middle - root);
        float a2 = Angle(root - middle, tip - middle);
        // Law of cosines for the new shoulder and elbow angles. With a = b = c = 1, both come out
        // as 60 degrees.
        float a1n = Mathf.Acos(Mathf.Clamp((b * b - a * a - c * c) / (-2 * a * c), -1f, 1f));
        float a2n = Mathf.Acos(Mathf.Clamp((c * c - a * a - b * b) / (-2 * a * b), -1f, 1f));

        var normal = Vector3.Cross(tip - root, middle - root);
        // A straight arm has no bend plane, so the bend falls back to a plane containing the
        // downward direction.
        if (normal.sqrMagnitude < 1e-8f)
            normal = Vector3.Cross(tip - root, Vector3.down);
        normal.Normalize();

        Quaternion preRotationA = Quaternion.AngleAxis((a1n - a1) * Mathf.Rad2Deg, normal);
        Quaternion preRotationB = Quaternion.AngleAxis((a2n - a2) * Mathf.Rad2Deg, normal);
        // The elbow's rotation is taken before the shoulder turns, because the child would
        // otherwise inherit that turn twice.
        Quaternion lowerRotation = lower.rotation;
        upper.rotation = preRotationA * upper.rotation;
        lower.rotation = preRotationA * preRotationB * lowerRotation;
        Vector3 shoulderToHand = end.position - root;
        // After bending, the whole chain swings so the hand lies on the line from the shoulder to
        // the target.
        if (shoulderToHand.sqrMagnitude > 1e-8f)
            upper.rotation = Quaternion.FromToRotation(shoulderToHand, target - root) * upper.rotation;
        end.rotation = targetRotation;
    }

    private static float Angle(Vector3 from, Vector3 to)
    {
        float denominator = from.magnitude * to.magnitude;
        // Zero-length vectors give 0 instead of NaN from Acos.
        return denominator < 1e-8f ? 0f
            : Mathf.Acos(Mathf.Clamp(Vector3.Dot(from, to) / denominator, -1f, 1f));
    }
}

/// <summary>
/// Die Arm-Knochen der Ghost-Figur: Schulter (Arm_R/Arm_L), Ellbogen,
/// Hand, Kopf - jeweils als erstes Transform dieses Namens im Baum.
/// </summary>
public class GhostArmRig
{
    public Transform Head, ArmR, ElbowR, HandR, ArmL, ElbowL, HandL;

    public bool IsComplete => Head != null && ArmR != null && ElbowR != null
        && HandR != null && ArmL != null && ElbowL != null && HandL != null;

    public static GhostArmRig From(Transform root)
    {
        // The first transform with each name wins, in GetComponentsInChildren order, which
        // includes the root and inactive children.
        var byName = new System.Collections.Generic.Dictionary<string, Transform>();
        // Das erste Transform je Name gilt.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;
        var rig = new GhostArmRig
        {
            Head = Find(byName, "Head"),
            ArmR = Find(byName, "Arm_R"),
            ElbowR = Find(byName, "Elbow_R"),
            HandR = Find(byName, "Hand_R"),
            ArmL = Find(byName, "Arm_L"),
            ElbowL = Find(byName, "Elbow_L"),
            HandL = Find(byName, "Hand_L"),
        };
        // An incomplete rig is still returned. Apply then returns false for it.
        if (!rig.IsComplete)
            RankedLog.Warning(
                $"[Ghost] Arm-Knochen unvollstaendig - Items bleiben an der Hand: " +
                $"Head={rig.Head != null}, Arm_R={rig.ArmR != null}, Elbow_R={rig.ElbowR != null}, " +
                $"Hand_R={rig.HandR != null}, Arm_L={rig.ArmL != null}, " +
                $"Elbow_L={rig.ElbowL != null}, Hand_L={rig.HandL != null}.");
        return rig;
    }

    private static Transform Find(System.Collections.Generic.Dictionary<string, Transform> byName, string name)
        => byName.TryGetValue(name, out var t) ? t : null;
}
