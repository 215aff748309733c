// Stand-in for TMPro (TextMeshPro): text components keep text, colour and settings; sizes computed from text length and font size; TMP_InputField events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public struct FaceInfo { public float pointSize, lineHeight, ascentLine, descentLine; }
    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset
    {
        public Material material;
        public FaceInfo faceInfo;
        public List<TMP_FontAsset> fallbackFontAssetTable = new();
        public Font sourceFontFile;
        public static TMP_FontAsset CreateFontAsset(Font font) => new() { sourceFontFile = font, name = font?.name, material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
    }
    public class TMP_SpriteAsset : TMP_Asset { }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font;
        public Material fontSharedMaterial, fontMaterial;
        public TMP_SpriteAsset spriteAsset;
        public float fontSize = 36f, fontSizeMin, fontSizeMax = 72f, lineSpacing, characterSpacing, wordSpacing, outlineWidth;
        public bool enableAutoSizing, richText = true, isRightToLeftText, enableKerning = true, extraPadding, parseCtrlCharacters = true;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public Vector4 margin;
        public Color32 faceColor = Color.white, outlineColor = Color.black;
        public int maxVisibleCharacters = 99999;
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        // Width from the glyph count at ~0.55 em; wrapped lines when a width is given and wrapping is on.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = TextMetrics.Width(text, fontSize) + margin.x + margin.z;
            int lines = TextMetrics.Lines(text);
            if (enableWordWrapping && width > 0 && !float.IsInfinity(width) && w > width) { lines += (int)(w / width); w = width; }
            return new Vector2(w, lines * fontSize * (1.2f + lineSpacing / 100f) + margin.y + margin.w);
        }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text
    {
        public MeshRenderer renderer => GetComponent<MeshRenderer>();
        public int sortingOrder;
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new(), onSubmit = new();
        public OnChangeEvent onValueChanged = new();
        public SelectionEvent onSelect = new(), onDeselect = new();
        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public int characterLimit;
        public ContentType contentType;
        public LineType lineType;
        public bool readOnly, restoreOriginalTextOnEscape = true, resetOnDeActivation = true, onFocusSelectAll = true, richText = true, customCaretColor;
        public Color caretColor = new(0.196f, 0.196f, 0.196f), selectionColor = new(0.66f, 0.8f, 1f, 0.75f);
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public int caretPosition, stringPosition, selectionAnchorPosition, selectionFocusPosition;
        public bool isFocused { get; private set; }
        string t = "";
        public string text { get => t; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        void Set(string v, bool notify)
        {
            v ??= "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == t) return;
            t = v;
            if (textComponent != null) textComponent.text = v;
            if (notify) onValueChanged.Invoke(v);
        }
        public override void Select() { base.Select(); ActivateInputField(); }
        public void ActivateInputField() { if (!isFocused) { isFocused = true; onSelect.Invoke(t); } }
        public void DeactivateInputField(bool clearSelection = false) { if (isFocused) { isFocused = false; onEndEdit.Invoke(t); onDeselect.Invoke(t); } }
        public void MoveTextEnd(bool shift) => caretPosition = stringPosition = t.Length;
        // Typed input while focused, from Input.inputString (backspace as '\b', enter submits).
        void Update()
        {
            if (!isFocused || readOnly) return;
            foreach (var c in Input.inputString)
            {
                if (c == '\b') { if (t.Length > 0) text = t.Substring(0, t.Length - 1); }
                else if (c == '\n' || c == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) text = t + "\n";
                    else { onSubmit.Invoke(t); DeactivateInputField(); return; }
                }
                else text = t + c;
            }
        }
    }
}
