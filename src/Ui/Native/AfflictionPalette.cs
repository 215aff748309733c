using System;
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Ui.Native;

/// <summary>
/// Farben der HUD-Leisten: Ausdauer, Zusatzausdauer und je Statusart ein Ton, dazu die
/// Reihenfolge, in der StatusBarStrip die Statuswerte von links nach rechts legt, und das
/// Lagerfeuer-Symbol des Spiels fuer die Segmentmarken.
/// </summary>
public static class AfflictionPalette
{
    public static readonly Color Stamina = new(0.56f, 0.86f, 0.32f);
    public static readonly Color Adrenaline = new(1f, 0.78f, 0.25f);

    /// <summary>Ein sichtbarer Status nimmt mindestens diesen Anteil der Leistenbreite ein.</summary>
    public const float MinAfflictionFraction = 0.05f;

    public static readonly IReadOnlyList<CharacterAfflictions.STATUSTYPE> DrawOrder = new[]
    {
        CharacterAfflictions.STATUSTYPE.Injury,
        CharacterAfflictions.STATUSTYPE.Hunger,
        CharacterAfflictions.STATUSTYPE.Cold,
        CharacterAfflictions.STATUSTYPE.Hot,
        CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Spores,
        CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Curse,
        CharacterAfflictions.STATUSTYPE.Weight,
        CharacterAfflictions.STATUSTYPE.Crab,
        CharacterAfflictions.STATUSTYPE.Thorns,
        CharacterAfflictions.STATUSTYPE.Web,
    };

    public static Color ColorOf(CharacterAfflictions.STATUSTYPE type)
    {
        switch (type)
        {
            case CharacterAfflictions.STATUSTYPE.Injury: return new Color(0.86f, 0.22f, 0.2f);
            case CharacterAfflictions.STATUSTYPE.Hunger: return new Color(0.93f, 0.6f, 0.18f);
            case CharacterAfflictions.STATUSTYPE.Cold: return new Color(0.45f, 0.78f, 1f);
            case CharacterAfflictions.STATUSTYPE.Hot: return new Color(1f, 0.42f, 0.12f);
            case CharacterAfflictions.STATUSTYPE.Poison: return new Color(0.52f, 0.8f, 0.2f);
            case CharacterAfflictions.STATUSTYPE.Spores: return new Color(0.78f, 0.5f, 0.86f);
            case CharacterAfflictions.STATUSTYPE.Drowsy: return new Color(0.96f, 0.6f, 0.8f);
            case CharacterAfflictions.STATUSTYPE.Curse: return new Color(0.42f, 0.2f, 0.56f);
            case CharacterAfflictions.STATUSTYPE.Weight: return new Color(0.6f, 0.45f, 0.3f);
            case CharacterAfflictions.STATUSTYPE.Crab: return new Color(0.95f, 0.35f, 0.35f);
            case CharacterAfflictions.STATUSTYPE.Thorns: return new Color(0.35f, 0.6f, 0.3f);
            case CharacterAfflictions.STATUSTYPE.Web: return new Color(0.85f, 0.85f, 0.85f);
            default: return new Color(0.7f, 0.7f, 0.7f);
        }
    }

    private static Sprite _campfire;
    private static float _nextCampfireLookup;

    /// <summary>
    /// Das Lagerfeuer-Sprite des Spiels (per Name gesucht), oder null, solange es nicht geladen
    /// ist. Die Suche wird hoechstens einmal pro Sekunde wiederholt.
    /// </summary>
    public static Sprite CampfireSprite
    {
        get
        {
            if (_campfire != null || Time.realtimeSinceStartup < _nextCampfireLookup) return _campfire;
            _nextCampfireLookup = Time.realtimeSinceStartup + 1f;
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name.IndexOf("campfire", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _campfire = sprite;
                    break;
                }
            }
            return _campfire;
        }
    }
}
