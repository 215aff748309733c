using System;
using System.Collections.Generic;
using RankedPeak.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native;

/// <summary>
/// One biome-segment strip: a mark per segment, optionally on a thin
/// line with a finish flag at its end. No ambient motion: the marks
/// moving would look like progress.
///
/// Pooled marks only grow, are laid out symmetrically around the row
/// center, and the labels (biome letters, rows only) sit directly
/// beneath their own node: <see cref="PositionOf"/> is the single
/// spacing formula they share.
/// </summary>
public class SegmentTrack
{
    public enum Style { Row, Ticks }

    public const int MaxSegments = 8;

    private readonly List<Image> _marks = new();
    private readonly List<TextMeshProUGUI> _labels = new();
    private readonly Color _open;
    private readonly Color _labelColor;
    private readonly RectTransform _root;

    public RectTransform Root => _root;

    private readonly Style _style;
    private readonly float _width;
    private readonly float _markSize;
    private readonly RectTransform _line;

    private SegmentTrack(
        RectTransform root, Style style, float width, float markSize, RectTransform line,
        Color open, Color labelColor)
    {
        _root = root;
        _style = style;
        _width = width;
        _markSize = markSize;
        _line = line;
        _open = open;
        _labelColor = labelColor;
    }

    private static readonly Color DarkLine = new(1f, 1f, 1f, 0.18f);
    private static readonly Color DarkOpen = new(1f, 1f, 1f, 0.25f);
    private static readonly Color DarkLabel = new(0.62f, 0.66f, 0.72f);

    public static SegmentTrack Create(
        Transform parent, string name, float x, float y, float width, float height,
        Style style,
        Color? openColor = null, Color? lineColor = null, Color? labelColor = null)
    {
        Color open = openColor ?? DarkOpen;
        var holder = new GameObject(name, typeof(RectTransform));
        holder.transform.SetParent(parent, false);
        var rect = (RectTransform)holder.transform;
        NativeUiFactory.Place(rect, x, y, width, height);

        // Rows put their marks on a thin line; ticks fill the strip's height.
        RectTransform line = null;
        // Row marks are at most 16 units and leave 12 units of the height for the labels beneath.
        // For example, height 24 gives 12 and height 40 gives 16. Ticks take the full height.
        float markSize = style == Style.Row ? Mathf.Min(16f, height - 12f) : height;
        if (style == Style.Row)
        {
            line = (RectTransform)PeakWindowStyle.CreateSurface(
                rect, "Line", lineColor ?? DarkLine, 0).transform;
        }

        return new SegmentTrack(rect, style, width, markSize, line, open, labelColor ?? DarkLabel);
    }

    /// <summary>
    /// Lays out <paramref name="count"/> placements symmetric about the row
    /// across the inset [markSize/2, width - markSize/2] span; labels (rows
    /// only) sit directly beneath their own nodes.
    /// finishAtLastMark: no separate finish flag is shown and the last
    /// mark takes the end of the row.
    /// </summary>
    public void SetRoute(int count, string biomeLabel, bool finishAtLastMark = false)
    {
        // Counts outside 0..MaxSegments are clamped. Pooled marks are created up to the clamped
        // count and never removed.
        _count = Mathf.Clamp(count, 0, MaxSegments);
        _finishAtLastMark = finishAtLastMark;
        EnsureMarks(_count);

        bool multi = _count > 1;
        if (_line != null)
        {
            _line.gameObject.SetActive(multi);
            if (multi)
            {
                // The line runs between the outermost possible node centers, 2 units thick and
                // centered on the marks. For example, markSize 16 puts it at y 7.
                NativeUiFactory.Place(_line, _markSize / 2f, (_markSize - 2f) / 2f, _width - _markSize, 2f);
            }
        }

        EnsureFinish();
        bool showFinish = _finish != null && multi && !_finishAtLastMark;
        _finish.gameObject.SetActive(showFinish);
        if (showFinish)
        {
            // The flag takes the final column that PositionOf reserves in this mode, centered on
            // width - markSize/2.
            NativeUiFactory.Place(
                (RectTransform)_finish.transform, _width - _markSize, 0f, _markSize, _markSize);
        }

        // Walks the whole pool, not just the count, so marks and labels left over from a longer
        // route are hidden.
        for (int i = 0; i < _marks.Count; i++)
        {
            bool active = i < _count;
            _marks[i].gameObject.SetActive(active);
            if (_labels.Count > i)
            {
                _labels[i].gameObject.SetActive(active && _style == Style.Row);
            }

            if (!active)
            {
                continue;
            }

            NativeUiFactory.Place(
                (RectTransform)_marks[i].transform, PositionOf(i) - _markSize / 2f, 0f, _markSize, _markSize);
            if (_style == Style.Row && _labels.Count > i)
            {
                // Character i of the biome label. A null or shorter label leaves the remaining
                // labels blank.
                _labels[i].text = i < (biomeLabel?.Length ?? 0) ? biomeLabel[i].ToString() : string.Empty;
                NativeUiFactory.Place(
                    (RectTransform)_labels[i].transform, PositionOf(i) - 10f, _markSize + 1f, 20f, 12f);
            }
        }
    }

    /// <summary>reached = how many of this attempt's segments were entered;
    /// finished = the finish flag is shown at full color.</summary>
    public void SetReached(int reached, Color color, bool finished = false)
    {
        AdoptSprite();
        if (_finish != null)
        {
            _finish.color = finished ? Color.white : _open;
        }

        // Reached values past the count change nothing. Zero or less leaves every mark open.
        for (int i = 0; i < _count && i < _marks.Count; i++)
        {
            bool on = i < reached;
            // The campfire sprite keeps its own colors when reached.
            bool sprite = _marks[i].sprite != null;
            _marks[i].color = on ? (sprite ? Color.white : color) : _open;
            if (_labels.Count > i)
            {
                _labels[i].color = on ? color : _labelColor;
            }
        }
    }

    /// <summary>
    /// Switches the marks to the game's campfire icon once it resolves;
    /// until then the lookup is retried on every call.
    /// </summary>
    private void AdoptSprite()
    {
        if (_adoptedSprite)
        {
            return;
        }

        Sprite sprite = AfflictionPalette.CampfireSprite;
        if (sprite == null)
        {
            return; // strip colors still mean reached/open until it resolves
        }

        foreach (Image mark in _marks)
        {
            mark.sprite = sprite;
            mark.type = Image.Type.Simple;
            mark.preserveAspect = true;
        }

        _adoptedSprite = true;
    }

    private bool _adoptedSprite;
    private int _count;
    private bool _finishAtLastMark;

    /// <summary>The finish marker: a checkered flag on a white pole.</summary>
    private Image _finish;
    private static Sprite _flagSprite;

    /// <summary>
    /// The single spacing formula: nodes sit within
    /// [markSize/2, width - markSize/2] with equal pitch — node i at
    /// column (i + 1) of (n + 1), or of n when the last mark is the finish.
    /// </summary>
    private float PositionOf(int index)
    {
        // Example: width 200, markSize 16, three marks gives margin 8 and span 184. With a flag,
        // columns is 4, the nodes sit at 54, 100 and 146, and the flag sits at 192. With
        // finishAtLastMark, columns is 3 and the nodes sit at about 69.3, 130.7 and 192. Only
        // called for index < count, so columns is never zero.
        float margin = _markSize / 2f;
        float span = _width - margin * 2f;
        int columns = _finishAtLastMark ? _count : _count + 1;
        return margin + span * (index + 1) / columns;
    }

    /// <summary>A non-interactive Image child showing the sprite with its
    /// aspect preserved.</summary>
    private static Image CreateSprite(Transform parent, string name, Sprite sprite)
    {
        var marker = new GameObject(name, typeof(RectTransform), typeof(Image));
        marker.transform.SetParent(parent, false);
        var image = marker.GetComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private void EnsureFinish()
    {
        if (_finish != null)
        {
            return;
        }

        _finish = CreateSprite(_root, "Finish", CheckeredFlagSprite());
        _finish.color = _open; // open flag until finished
    }

    /// <summary>A 32x32 point-filtered flag sprite: a white vertical pole
    /// on the left and a white/dark checkered flag body in its upper half,
    /// transparent elsewhere.</summary>
    private static Sprite CheckeredFlagSprite()
    {
        if (_flagSprite != null)
        {
            return _flagSprite;
        }

        // Layout in texture pixels, with row 0 at the bottom. The pole covers x 4-6, y 1-29; the
        // body covers x 7-29, y 15-29. Cells of 11.5 by 7.5 give a 2x2 checker: columns x 7-18 and
        // 19-29, rows y 15-22 and 23-29.
        const int size = 32;
        var black = new Color(0.13f, 0.14f, 0.17f, 1f);
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Point,
        };

        // Pixels are built in managed memory and uploaded once.
        const float cellWidth = 11.5f, cellHeight = 7.5f;
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                var color = Color.clear;
                if (x >= 4 && x < 7 && y >= 1 && y < 30)
                {
                    color = Color.white;
                }
                else if (x >= 7 && x < 30 && y >= 15 && y < 30)
                {
                    int col = (int)((x - 7) / cellWidth);
                    int row = (int)((y - 15) / cellHeight);
                    color = (col + row) % 2 == 0 ? Color.white : black;
                }
                pixels[y * size + x] = color;
            }
        }

        texture.SetPixels(pixels);

        texture.Apply();
        _flagSprite = Sprite.Create(
            texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        return _flagSprite;
    }

    private void EnsureMarks(int count)
    {
        while (_marks.Count < count)
        {
            int index = _marks.Count;
            Sprite sprite = AfflictionPalette.CampfireSprite;
            // Without the campfire sprite, row marks fall back to round surfaces (radius half the
            // mark size) and tick marks to square ones.
            Image mark = sprite != null
                ? CreateSprite(_root, $"Mark{index}", sprite)
                : PeakWindowStyle.CreateSurface(
                    _root, $"Mark{index}", _open,
                    _style == Style.Row ? Mathf.RoundToInt(_markSize / 2f) : 0);
            mark.gameObject.SetActive(false);
            _marks.Add(mark);
            // A mark built without the sprite needs another adoption pass.
            if (sprite == null)
            {
                // Clearing the flag makes the next AdoptSprite convert this fallback mark as well.
                _adoptedSprite = false;
            }

            // Ticks get no labels, so _labels can be shorter than _marks; every label access
            // checks its count.
            if (_style == Style.Ticks)
            {
                continue;
            }

            var label = PeakWindowStyle.CreateText(
                _root, $"Mark{index}_Label", string.Empty, 9f, _labelColor,
                TextAlignmentOptions.Center);
            label.gameObject.SetActive(false);
            _labels.Add(label);
        }
    }

    public void SetActive(bool active)
    {
        if (_root.gameObject.activeSelf != active)
        {
            _root.gameObject.SetActive(active);
        }
    }

    /// <summary>Segment count from the level's biome id (MapCatalog): one
    /// segment per character, capped at MaxSegments. Any route index above
    /// zero is a single segment.</summary>
    public static int SegmentCountFor(int levelIndex, int routeIndex)
    {
        // Example: a five-character biome id gives 5 segments, a ten-character one gives 8, and a
        // null or empty id gives 0.
        if (routeIndex > 0)
        {
            return 1;
        }

        string biome = MapCatalog.GetBiomeId(levelIndex);
        return string.IsNullOrEmpty(biome) ? 0 : Mathf.Clamp(biome.Length, 0, MaxSegments);
    }
}
