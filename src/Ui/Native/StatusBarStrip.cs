using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native;

/// <summary>
/// A mirror of the game's HUD bar: a translucent track, a stamina fill
/// growing from the left, a dimmed fill up to the room the statuses leave,
/// and one segment per affliction kind laid end to end against the right
/// edge. Each shown status takes at least the palette's minimum fraction
/// of the width; statuses at or below 1% are hidden. A status sum above
/// 100% gives the track a red outline, otherwise a light shield gives it
/// a gold one.
/// </summary>
public class StatusBarStrip
{
    /// <summary>Status readout floor.</summary>
    private const float VisibleThreshold = 0.01f;

    private static readonly Color Track = new(1f, 1f, 1f, 0.14f);
    private static readonly Color Overflow = new(1f, 0.35f, 0.3f, 0.95f);
    // Gold outline for the light shield.
    private static readonly Color Shield = new(1f, 0.85f, 0.35f, 0.9f);

    private readonly RectTransform _track;
    private readonly Image _trackImage;
    private readonly Outline _trackOutline;
    private readonly RectTransform _staminaFill;
    private readonly Image _staminaImage;
    private readonly RectTransform _maxFill;
    private readonly Image _maxImage;
    private readonly float _width;
    private readonly List<RectTransform> _segments = new();
    private readonly List<Image> _segmentImages = new();

    public RectTransform Root => _track;

    private StatusBarStrip(
        RectTransform track,
        Image trackImage,
        Outline trackOutline,
        RectTransform staminaFill,
        Image staminaImage,
        RectTransform maxFill,
        Image maxImage,
        float width)
    {
        _track = track;
        _trackImage = trackImage;
        _trackOutline = trackOutline;
        _staminaFill = staminaFill;
        _staminaImage = staminaImage;
        _maxFill = maxFill;
        _maxImage = maxImage;
        _width = width;
    }

    public static StatusBarStrip Create(
        Transform parent, string name, float x, float y, float width, float height)
    {
        // Half the height rounded, at least 2. For example, height 10 gives radius 5 and height 3
        // gives 2.
        int radius = Mathf.Max(2, Mathf.RoundToInt(height / 2f));
        Image trackImage = PeakWindowStyle.CreateSurface(parent, name, Track, radius);
        var trackRect = (RectTransform)trackImage.transform;
        NativeUiFactory.Place(trackRect, x, y, width, height);

        // Outline for overflow (red) or light shield (gold).
        var outline = trackImage.gameObject.AddComponent<Outline>();
        outline.effectDistance = new Vector2(1.5f, -1.5f);
        outline.enabled = false;

        // Created before the segments so statuses are drawn on top; the
        // dimmed max fill sits behind the stamina fill.
        Image maxImage = CreateFill(trackRect, name + "_Max", radius);
        Image staminaImage = CreateFill(trackRect, name + "_Stamina", radius);

        return new StatusBarStrip(
            trackRect, trackImage, outline,
            (RectTransform)staminaImage.transform, staminaImage,
            (RectTransform)maxImage.transform, maxImage,
            width);
    }

    private static Image CreateFill(RectTransform parent, string name, int radius)
    {
        Image image = PeakWindowStyle.CreateSurface(parent, name, Color.white, radius);
        var rect = (RectTransform)image.transform;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.offsetMin = new Vector2(0f, 0f);
        rect.offsetMax = new Vector2(0f, 0f);
        rect.sizeDelta = new Vector2(0f, 0f);
        return image;
    }

    /// <summary>Paints from a sampled snapshot — statuses are indexed by
    /// CharacterAfflictions.STATUSTYPE; only the palette's draw order is
    /// shown.</summary>
    public void Set(float stamina, IList<float> statuses, byte flags = 0)
    {
        float staminaWidth = Mathf.Clamp01(stamina) * _width;
        _staminaFill.sizeDelta = new Vector2(staminaWidth, 0f);
        // Fills narrower than half a unit are hidden rather than drawn as a sliver.
        _staminaFill.gameObject.SetActive(staminaWidth > 0.5f);
        _staminaImage.color = StaminaColor(flags);
        IReadOnlyList<CharacterAfflictions.STATUSTYPE> order = AfflictionPalette.DrawOrder;
        float minimum = AfflictionPalette.MinAfflictionFraction;
        EnsureSegments(order.Count);
        float visibleWidth = 0f;
        float sum = 0f;
        for (int i = 0; i < order.Count; i++)
        {
            float value = ValueOf(statuses, order[i]);
            // Statuses at or below 1% add to neither the sum nor the width.
            if (value <= VisibleThreshold)
            {
                continue;
            }

            // The sum uses raw values and the width uses floored ones, so the outline and the max
            // fill ignore the minimum fraction.
            sum += value;
            // Example: width 200, minimum 0.05, statuses 0.02 and 0.3 give 10 + 60 = 70 units, so
            // the segments start at x = 130.
            visibleWidth += Mathf.Max(value, minimum) * _width;
        }

        // The max fill spans the room the statuses leave (1 - sum), drawn
        // dimmed in the stamina color; it shows only where it extends
        // beyond the current stamina.
        float maxWidth = Mathf.Clamp01(1f - sum) * _width;
        _maxFill.sizeDelta = new Vector2(maxWidth, 0f);
        // Shown only when it reaches more than half a unit past the stamina fill.
        _maxFill.gameObject.SetActive(maxWidth > staminaWidth + 0.5f);
        Color maxColor = StaminaColor(flags);
        maxColor.a = 0.35f;
        _maxImage.color = maxColor;

        // When the floored widths exceed the bar, segments start at 0 and the last ones are cut at
        // the right edge or hidden.
        float x = Mathf.Max(0f, _width - visibleWidth);
        for (int i = 0; i < _segments.Count; i++)
        {
            // The pool only grows, so segments past the current draw order are hidden.
            if (i >= order.Count)
            {
                _segments[i].gameObject.SetActive(false);
                continue;
            }

            CharacterAfflictions.STATUSTYPE type = order[i];
            float value = ValueOf(statuses, type);
            if (value <= VisibleThreshold || x >= _width)
            {
                _segments[i].gameObject.SetActive(false);
                continue;
            }

            float units = Mathf.Max(value, minimum) * _width;
            float end = Mathf.Min(_width, x + units);
            _segments[i].gameObject.SetActive(true);
            _segments[i].anchoredPosition = new Vector2(x, 0f);
            _segments[i].sizeDelta = new Vector2(end - x, 0f);
            _segmentImages[i].color = AfflictionPalette.ColorOf(type);
            x = end;
        }

        ApplyOutline(sum, flags);
    }

    private static float ValueOf(IList<float> statuses, CharacterAfflictions.STATUSTYPE type)
    {
        int index = (int)type;
        // An index beyond the snapshot reads as 0, so that status stays hidden.
        return statuses != null && index < statuses.Count ? statuses[index] : 0f;
    }

    private void ApplyOutline(float sum, byte flags)
    {
        // The half-percent slack keeps a sum of 100% plus float error from reading as overflow.
        // Overflow takes precedence over the shield.
        if (sum > 1.005f)
        {
            _trackOutline.enabled = true;
            _trackOutline.effectColor = Overflow;
            return;
        }

        // Flag bit 2: light shield active.
        if ((flags & 2) != 0)
        {
            _trackOutline.enabled = true;
            _trackOutline.effectColor = Shield;
            return;
        }

        _trackOutline.enabled = false;
    }

    /// <summary>Flag bit 1 marks depleted stamina: the fill then cycles
    /// through hues, or turns soft white with photosensitivity on.</summary>
    private static Color StaminaColor(byte flags)
    {
        if ((flags & 1) == 0)
        {
            return AfflictionPalette.Stamina;
        }

        if (GUIManager.instance != null && GUIManager.instance.photosensitivity)
        {
            return new Color(0.95f, 0.95f, 0.95f);
        }

        // Unscaled time keeps the cycle running while the time scale is 0. One full hue cycle
        // takes about 2.9 s.
        return Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.35f, 1f), 0.7f, 1f);
    }

    private void EnsureSegments(int count)
    {
        while (_segments.Count < count)
        {
            int index = _segments.Count;
            Image image = PeakWindowStyle.CreateSurface(
                _track, $"Status{index}", Color.white, 0);
            var rect = (RectTransform)image.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            // Horizontal offsets are kept; zero vertical offsets stretch the segment over the full
            // height.
            rect.offsetMin = new Vector2(rect.offsetMin.x, 0f);
            rect.offsetMax = new Vector2(rect.offsetMax.x, 0f);
            rect.gameObject.SetActive(false);
            _segments.Add(rect);
            _segmentImages.Add(image);
        }
    }

    public void SetActive(bool active)
    {
        if (_track.gameObject.activeSelf != active)
        {
            _track.gameObject.SetActive(active);
        }
    }
}
