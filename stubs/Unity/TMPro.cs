// Stand-in for TMPro (TextMeshPro): text components keep text, colour and settings; sizes computed from text length and font size; TMP_InputField events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_Character { public uint unicode; }
    public class TMP_SpriteCharacter { public string name; }
    public static class TMPro_EventManager { public static void ON_FONT_PROPERTY_CHANGED(bool isChanged, UnityEngine.Object obj) { } }
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable = new();
        public List<TMP_Character> characterTable = new();
        // Own glyphs from characterTable; with searchFallbacks also the fallbacks' (each font once).
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => Has(character, searchFallbacks, new HashSet<TMP_FontAsset>());
        bool Has(char c, bool fallbacks, HashSet<TMP_FontAsset> seen)
            => seen.Add(this) && (characterTable.Exists(x => x.unicode == c) || fallbacks && fallbackFontAssetTable.Exists(f => f != null && f.Has(c, true, seen)));
        /// <summary>
        /// Empty here, so nothing is rebuilt from the asset's tables. In TextMeshPro this method
        /// rebuilds the font asset's lookup data.
        /// </summary>
        public void ReadFontAssetDefinition() { }
    }
    public class TMP_SpriteAsset : ScriptableObject { public List<TMP_SpriteCharacter> spriteCharacterTable = new(); }

    public abstract class TMP_Text : Graphic
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin, fontSizeMax = 72f, lineSpacing, paragraphSpacing, characterSpacing;
        public bool enableAutoSizing, richText = true;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public Vector4 margin;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        // Width from the glyph count at ~0.55 em; wrapped lines when a width is given and wrapping is on.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = TextMetrics.Width(text, fontSize) + margin.x + margin.z;
            int lines = TextMetrics.Lines(text);
            if (textWrappingMode != TextWrappingModes.NoWrap && width > 0 && !float.IsInfinity(width) && w > width) { lines += (int)(w / width); w = width; }
            return new Vector2(w, lines * fontSize * (1.2f + lineSpacing / 100f) + margin.y + margin.w);
        }
        /// <summary>
        /// Empty here. TextMeshPro regenerates the mesh and text info at once; here no layout data
        /// is updated.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new();
        public OnChangeEvent onValueChanged = new();
        public TMP_Text textComponent;
        public RectTransform textViewport;
        public int characterLimit;
        public ContentType contentType;
        public LineType lineType;
        public bool restoreOriginalTextOnEscape = true, customCaretColor;
        public Color caretColor = new(0.196f, 0.196f, 0.196f), selectionColor = new(0.66f, 0.8f, 1f, 0.75f);
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public bool isFocused { get; private set; }
        [SerializeField] string m_Text = "";
        public string text { get => m_Text; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        // As the engine does, the content type's character validation and the limit apply to set text too.
        void Set(string v, bool notify)
        {
            var chars = (v ?? "").Where((c, i) => contentType switch
            {
                ContentType.IntegerNumber or ContentType.Pin => char.IsDigit(c) || c == '-' && i == 0,
                ContentType.DecimalNumber => char.IsDigit(c) || c == '.' || c == '-' && i == 0,
                ContentType.Alphanumeric => char.IsLetterOrDigit(c),
                _ => true
            });
            v = new string(chars.ToArray());
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == m_Text) return;
            m_Text = v;
            if (textComponent != null) textComponent.text = v;
            if (notify) onValueChanged.Invoke(v);
        }
        /// <summary>
        /// TextMeshPro defers activation to the field's next update. Here isFocused turns true at
        /// once, so a later DeactivateInputField raises onEndEdit.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) { if (isFocused) { isFocused = false; onEndEdit.Invoke(m_Text); } }
    }
}
