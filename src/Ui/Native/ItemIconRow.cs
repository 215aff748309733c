using System.Collections.Generic;
using RankedPeak.Tracking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native;

/// <summary>
/// Eine Reihe Inventar-Faecher: je Fach ein Rahmen mit dem Kuerzel des Items (Anfangsbuchstaben
/// seines Anzeigenamens). Die ersten leadSlots Faecher (die Hand) und der Rucksack ab packStart
/// stehen mit etwas Abstand vom Rest. 65535 ist ein leeres Fach.
/// </summary>
public class ItemIconRow
{
    private static readonly Color EmptyFrame = new(1f, 1f, 1f, 0.08f);
    private static readonly Color FilledFrame = new(1f, 1f, 1f, 0.2f);
    private static readonly Color HandFrame = new(0.45f, 0.72f, 1f, 0.45f);
    private static readonly Color PackFrame = new(0.93f, 0.6f, 0.18f, 0.45f);
    private static readonly Color LabelColor = new(0.94f, 0.95f, 0.97f);

    private readonly List<Image> _frames = new();
    private readonly List<TextMeshProUGUI> _labels = new();
    // Zuletzt gezeigter Inhalt je Fach (Item-ID, Rucksack als -1 - Typ), damit gleiche Werte
    // nicht jedes Bild neu gesucht werden.
    private readonly List<int> _shown = new();

    private ItemIconRow()
    {
    }

    public static ItemIconRow Create(Transform parent, string name, float x, float y, float iconSize, float gap,
        int slots, int leadSlots, int packStart = -1)
    {
        var holder = new GameObject(name, typeof(RectTransform));
        holder.transform.SetParent(parent, false);
        var rect = (RectTransform)holder.transform;

        var row = new ItemIconRow();
        float groupGap = gap * 2f;
        float left = 0f;
        for (int i = 0; i < slots; i++)
        {
            if (i > 0 && (i == leadSlots || i == packStart)) left += groupGap;
            Image frame = PeakWindowStyle.CreateSurface(rect, $"Slot{i}", EmptyFrame, Mathf.Max(2, Mathf.RoundToInt(iconSize / 5f)));
            NativeUiFactory.Place((RectTransform)frame.transform, left, 0f, iconSize, iconSize);
            TextMeshProUGUI label = PeakWindowStyle.CreateText(frame.transform, "Label", string.Empty,
                Mathf.Max(8f, iconSize * 0.42f), LabelColor, TextAlignmentOptions.Center);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            frame.gameObject.SetActive(false);
            row._frames.Add(frame);
            row._labels.Add(label);
            row._shown.Add(int.MinValue);
            left += iconSize + gap;
        }

        NativeUiFactory.Place(rect, x, y, Mathf.Max(0f, left - gap), iconSize);
        return row;
    }

    /// <summary>Zeigt die ersten count Faecher, versteckt den Rest.</summary>
    public void ShowSlots(int count)
    {
        for (int i = 0; i < _frames.Count; i++)
        {
            bool active = i < count;
            if (_frames[i].gameObject.activeSelf != active) _frames[i].gameObject.SetActive(active);
        }
    }

    /// <param name="hand">Das Fach ist die Hand und bekommt den hervorgehobenen Rahmen.</param>
    public void Set(int slot, ushort itemId, bool hand)
    {
        if (slot < 0 || slot >= _frames.Count) return;
        bool empty = itemId == GhostItemTrack.NoItem;
        _frames[slot].color = hand ? HandFrame : empty ? EmptyFrame : FilledFrame;
        if (_shown[slot] == itemId) return;
        _shown[slot] = itemId;
        _labels[slot].text = empty ? string.Empty : Abbreviate(DisplayName(GhostItemTrack.ResolvePrefab(itemId)));
    }

    public void SetBackpack(int slot, byte backpackType)
    {
        if (slot < 0 || slot >= _frames.Count) return;
        _frames[slot].color = PackFrame;
        if (_shown[slot] == -1 - backpackType) return;
        _shown[slot] = -1 - backpackType;
        string name = DisplayName(GhostItemTrack.ResolveBackpackPrefab(backpackType));
        _labels[slot].text = Abbreviate(string.IsNullOrEmpty(name) ? ((BackpackSlot.BackpackType)backpackType).ToString() : name);
    }

    private static string DisplayName(Item item)
    {
        if (item == null) return string.Empty;
        string name = item.UIData?.itemName;
        return string.IsNullOrEmpty(name) ? item.name : name;
    }

    /// <summary>Zwei Zeichen: die Anfangsbuchstaben zweier Woerter, sonst die ersten zwei.
    /// "Rope Spool" wird "RS", "Rope" wird "RO".</summary>
    private static string Abbreviate(string name)
    {
        if (string.IsNullOrEmpty(name)) return "?";
        string[] words = name.Split(new[] { ' ', '_', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2) return (words[0].Substring(0, 1) + words[1].Substring(0, 1)).ToUpperInvariant();
        string word = words.Length == 1 ? words[0] : name;
        return word.Substring(0, Mathf.Min(2, word.Length)).ToUpperInvariant();
    }
}
