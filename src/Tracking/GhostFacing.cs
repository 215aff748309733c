using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Blickrichtung der Ghost-Figur: der Blickwinkel des Animators reicht
/// nicht - die Figur muss die LAUFRICHTUNG einnehmen, weiches Drehen
/// ueber ~0,15 s, abgeschaltet beim Klettern.
/// </summary>
public static class GhostFacing
{
    /// <summary>Zeitkonstante des weichen Drehens.</summary>
    public const float WindowSeconds = 0.15f;
    /// <summary>Drehgeschwindigkeit, mit der die Figur ueber 0,15 s folgt.</summary>
    private const float TurnRate = 10f;
    /// <summary>Unter diesem Weg je Bild zeigt die Figur weiter in den Blickwinkel.</summary>
    private const float MinTravel = 0.05f;

    // Indizes im Wertesatz von GhostAnimParams (erst Floats, dann Bools)
    private const int ClimbSurface = 9, ClimbRope = 10, Hang = 11;

    /// <summary>Parameter im Kletter-Zustand?</summary>
    public static bool IsClimbing(float[] anim) =>
        anim != null && anim.Length >= GhostAnimParams.ValueCount &&
        (anim[ClimbSurface] >= 0.5f || anim[ClimbRope] >= 0.5f || anim[Hang] >= 0.5f);

    /// <summary>
    /// Dreht die Figur weich auf den gegebenen Yaw; beim Klettern nicht.
    /// </summary>
    public static bool ApplyYaw(Transform root, float yaw, float[] anim,
        float deltaTime, bool snap)
    {
        // Climb flags are at indices 9, 10 and 11: the six floats plus Climb Surface, Climb Rope
        // and Hang in BoolNames order. While climbing, the current rotation is kept.
        if (root == null || IsClimbing(anim)) return false;
        var target = Quaternion.Euler(0f, yaw, 0f);
        root.rotation = snap ? target
            : Quaternion.Slerp(root.rotation, target, 1f - Mathf.Exp(-TurnRate * deltaTime));
        return true;
    }

    /// <summary>
    /// Dreht die Figur weich in die horizontale Laufrichtung; bei zu wenig
    /// Weg oder beim Klettern nicht.
    /// </summary>
    public static bool Apply(Transform root, Vector3 travel, float[] anim,
        float deltaTime, bool snap)
    {
        if (root == null || IsClimbing(anim)) return false;
        travel.y = 0f; // nur die Richtung, kein Kippen
        // Below 0.05 units per frame the facing is kept. For example, (0.03, 0, 0.03) is about
        // 0.042 long and does not turn the figure.
        if (travel.sqrMagnitude < MinTravel * MinTravel) return false;
        var target = Quaternion.LookRotation(travel);
        root.rotation = snap ? target
            : Quaternion.Slerp(root.rotation, target, 1f - Mathf.Exp(-TurnRate * deltaTime));
        return true;
    }
}
