using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native;

/// <summary>
/// Eine schmale Leiste wie StatusBarStrip, aber mit nur einem Wert: eine Fuellung von links und
/// eine Kappe von rechts (der Teil, den ein Status sperrt). Genutzt fuer die Zusatzausdauer.
/// </summary>
public class HudBar
{
    private static readonly Color Track = new(1f, 1f, 1f, 0.14f);
    private static readonly Color CapColor = new(0.42f, 0.2f, 0.56f, 0.9f);

    private readonly RectTransform _track;
    private readonly RectTransform _fill;
    private readonly Image _fillImage;
    private readonly RectTransform _cap;
    private readonly float _width;

    private HudBar(RectTransform track, RectTransform fill, Image fillImage, RectTransform cap, float width)
    {
        _track = track;
        _fill = fill;
        _fillImage = fillImage;
        _cap = cap;
        _width = width;
    }

    public static HudBar Create(Transform parent, string name, float x, float y, float width, float height)
    {
        int radius = Mathf.Max(2, Mathf.RoundToInt(height / 2f));
        Image trackImage = PeakWindowStyle.CreateSurface(parent, name, Track, radius);
        var track = (RectTransform)trackImage.transform;
        NativeUiFactory.Place(track, x, y, width, height);

        Image fill = CreatePart(track, name + "_Fill", radius, 0f);
        Image cap = CreatePart(track, name + "_Cap", radius, 1f);
        cap.color = CapColor;
        return new HudBar(track, (RectTransform)fill.transform, fill, (RectTransform)cap.transform, width);
    }

    /// <summary>Ein Teil ueber die volle Hoehe, am linken (0) oder rechten (1) Rand verankert.</summary>
    private static Image CreatePart(RectTransform parent, string name, int radius, float side)
    {
        Image image = PeakWindowStyle.CreateSurface(parent, name, Color.white, radius);
        var rect = (RectTransform)image.transform;
        rect.anchorMin = new Vector2(side, 0f);
        rect.anchorMax = new Vector2(side, 1f);
        rect.pivot = new Vector2(side, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        image.gameObject.SetActive(false);
        return image;
    }

    /// <summary>Fuellt den Anteil value (0..1) in der Farbe color.</summary>
    public void Set(float value, Color color)
    {
        float width = Mathf.Clamp01(value) * _width;
        _fill.sizeDelta = new Vector2(width, 0f);
        // Wie bei StatusBarStrip: unter einer halben Einheit kein Strich.
        _fill.gameObject.SetActive(width > 0.5f);
        _fillImage.color = color;
    }

    /// <summary>Gesperrter Anteil (0..1) vom rechten Rand her.</summary>
    public void SetCap(float cap)
    {
        float width = Mathf.Clamp01(cap) * _width;
        _cap.sizeDelta = new Vector2(width, 0f);
        _cap.gameObject.SetActive(width > 0.5f);
    }

    public void SetActive(bool active)
    {
        if (_track.gameObject.activeSelf != active)
        {
            _track.gameObject.SetActive(active);
        }
    }
}
