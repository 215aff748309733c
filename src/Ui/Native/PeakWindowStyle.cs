/*
 * Builds a uGUI and TextMeshPro interface in code: windows with a drop shadow, title bar and body,
 * headed boxes, pill buttons, sliders, scroll areas, dotted separators and integer input fields.
 * Each element is a new GameObject parented under the caller's transform. Each is sized either by
 * anchor math here or by passing x, y, width and height to NativeUiFactory.Place. Rounded and
 * dotted sprites are drawn into textures on first request and kept in static caches, so later
 * elements with the same parameters reuse one sprite. CreateWindow returns a WindowParts bundle
 * that ResizeWindow lays out again with the same offsets, and the Set* helpers find children by
 * the names or components the Create* methods give them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native;

public static class PeakWindowStyle
{
    /// <summary>
    /// Shared palette. Where a color is passed into RoundedSprite it is baked into the texture and
    /// becomes part of the cache key. Where it is assigned to Image.color it tints a white sprite,
    /// which lets one cached sprite serve many colors.
    /// </summary>
    public static readonly Color WindowFill = new Color(0.973f, 0.980f, 0.973f);
    public static readonly Color WindowBorder = new Color(1f, 1f, 1f);
    public static readonly Color WindowShadow = new Color(0.06f, 0.13f, 0.25f, 0.35f);
    public static readonly Color TitleBar = new Color(0.161f, 0.420f, 0.898f);
    public static readonly Color BoxFill = new Color(0.898f, 0.929f, 0.902f);
    public static readonly Color BoxBorder = new Color(1f, 1f, 1f);
    public static readonly Color Heading = new Color(0.102f, 0.200f, 0.522f);
    public static readonly Color TextPrimary = new Color(0.290f, 0.353f, 0.424f);
    public static readonly Color TextMuted = new Color(0.545f, 0.596f, 0.655f);
    public static readonly Color TextOnBar = new Color(1f, 1f, 1f);
    public static readonly Color Pill = new Color(0.161f, 0.420f, 0.898f);
    public static readonly Color PillIdle = new Color(0.612f, 0.667f, 0.722f);
    public static readonly Color PillAccent = new Color(0.545f, 0.247f, 0.902f);
    public static readonly Color Separator = new Color(0.678f, 0.722f, 0.686f);
    public static readonly Color Positive = new Color(0.106f, 0.518f, 0.286f);
    public static readonly Color Danger = new Color(0.729f, 0.196f, 0.176f);
    public static readonly Color Gold = new Color(0.706f, 0.518f, 0.078f);
    public static readonly Color Silver = new Color(0.478f, 0.522f, 0.573f);
    public static readonly Color Bronze = new Color(0.639f, 0.400f, 0.204f);

    /// <summary>
    /// Keyed by the full RoundedSprite parameter string, so each distinct combination of radius,
    /// border, colors and rounded sides is rasterised only once for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

    /// <summary>
    /// Handles to the pieces CreateWindow builds, kept so ResizeWindow can move them later.
    /// ResizeWindow skips any field left null, so a caller may fill only the parts it needs.
    /// </summary>
    public class WindowParts
    {
        public RectTransform Root;
        public RectTransform Shadow;
        public RectTransform TitleBar;
        public RectTransform Body;
        public TextMeshProUGUI Title;
        public TextMeshProUGUI Subtitle;
    }

    public static void ResizeWindow(WindowParts window, float width, float height, float titleBarHeight)
    {
        // A null bundle or a bundle without a root leaves everything untouched.
        if (window?.Root == null)
        {
            return;
        }

        window.Root.sizeDelta = new Vector2(width, height);
        if (window.Shadow != null)
        {
            // The 18-unit margin and the offsets below repeat CreateWindow's numbers. Both methods
            // must change together or a resized window will not match a freshly built one.
            // Example: 800 x 600 with a 70 title bar gives an 818 x 618 shadow.
            window.Shadow.sizeDelta = new Vector2(width + 18f, height + 18f);
        }

        if (window.TitleBar != null)
        {
            // The title bar is inset by 7 on the left, top and right, matching the 7-pixel window
            // border. At width 800 it is 786 wide.
            NativeUiFactory.Place(window.TitleBar, 7f, 7f, width - 14f, titleBarHeight);
        }

        if (window.Title != null)
        {
            // The title takes the left 30% of the width and the subtitle the middle 36%, starting
            // at 32%. At width 800 these are 240 wide at x 30 and 288 wide at x 256.
            NativeUiFactory.Place((RectTransform)window.Title.transform, 30f, 0f, width * 0.30f, titleBarHeight);
        }

        if (window.Subtitle != null)
        {
            NativeUiFactory.Place((RectTransform)window.Subtitle.transform, width * 0.32f, 0f, width * 0.36f, titleBarHeight);
        }

        if (window.Body != null)
        {
            // The body starts 7 below the title bar and its height leaves 14 for the top and
            // bottom insets. With height 600 and title bar 70 it sits at y 77 and is 516 tall.
            NativeUiFactory.Place(window.Body, 0f, titleBarHeight + 7f, width, height - titleBarHeight - 14f);
        }
    }

    public static WindowParts CreateWindow(
        Transform parent,
        string name,
        float width,
        float height,
        float titleBarHeight,
        string title,
        string subtitle)
    {
        // The shadow is created before the window so it is the earlier sibling and is drawn behind
        // it. Its white sprite is tinted by the translucent WindowShadow color.
        var shadow = CreateImage(parent, name + "_Shadow", RoundedSprite(28, 0, Color.white, Color.clear, true, true));
        shadow.color = WindowShadow;
        var shadowRect = (RectTransform)shadow.transform;
        Center(shadowRect, width + 18f, height + 18f);
        // Moving it 8 units down while both stay centred makes the shadow show mostly below the
        // window.
        shadowRect.anchoredPosition = new Vector2(0f, -8f);
        // The shadow ignores pointer raycasts so it never takes clicks meant for what lies under
        // its visible margin.
        shadow.raycastTarget = false;

        // A 28 radius with a 7-pixel border draws a white outline around the WindowFill interior.
        var window = CreateImage(parent, name, RoundedSprite(28, 7, WindowFill, WindowBorder, true, true));
        var windowRect = (RectTransform)window.transform;
        Center(windowRect, width, height);

        // Only the top corners are rounded (roundTop true, roundBottom false), so the bar's lower
        // edge meets the body squarely.
        var titleBar = CreateImage(windowRect, "TitleBar", RoundedSprite(24, 0, TitleBar, Color.clear, true, false));
        var titleRect = (RectTransform)titleBar.transform;
        NativeUiFactory.Place(titleRect, 7f, 7f, width - 14f, titleBarHeight);
        titleBar.raycastTarget = false;

        // Passing true for display selects the display font from NativeUiFactory.GetFont instead
        // of the detail font.
        var titleText = CreateText(titleRect, "Title", title, 40f, TextOnBar, TextAlignmentOptions.Left, true);
        NativeUiFactory.Place((RectTransform)titleText.transform, 30f, 0f, width * 0.30f, titleBarHeight);

        // The subtitle is white at 90% alpha, slightly softer than the title.
        var subtitleText = CreateText(titleRect, "Subtitle", subtitle, 22f, new Color(1f, 1f, 1f, 0.9f), TextAlignmentOptions.Center);
        NativeUiFactory.Place((RectTransform)subtitleText.transform, width * 0.32f, 0f, width * 0.36f, titleBarHeight);

        // The body is a bare RectTransform with no graphic; callers parent their content boxes to
        // it.
        var bodyObject = new GameObject("Body", typeof(RectTransform));
        bodyObject.transform.SetParent(windowRect, false);
        var body = (RectTransform)bodyObject.transform;
        NativeUiFactory.Place(body, 0f, titleBarHeight + 7f, width, height - titleBarHeight - 14f);

        return new WindowParts
        {
            Root = windowRect,
            Shadow = shadowRect,
            TitleBar = titleRect,
            Body = body,
            Title = titleText,
            Subtitle = subtitleText
        };
    }

    /// <summary>
    /// Draws a bordered rounded panel at the given position, with an optional heading placed 24 in
    /// from the left and 14 down from the top.
    /// </summary>
    public static RectTransform CreateBox(Transform parent, string name, string heading, float x, float y, float width, float height)
    {
        var image = CreateImage(parent, name, RoundedSprite(20, 4, BoxFill, BoxBorder, true, true));
        var box = (RectTransform)image.transform;
        NativeUiFactory.Place(box, x, y, width, height);
        // The panel is decorative and lets raycasts through to the controls placed on it.
        image.raycastTarget = false;

        // With a null or empty heading no "Heading" child is created, so SetBoxHeading on that box
        // later finds nothing and has no effect.
        if (!string.IsNullOrEmpty(heading))
        {
            var label = CreateText(box, "Heading", heading, 25f, Heading, TextAlignmentOptions.Left, false, 6f);
            NativeUiFactory.Place((RectTransform)label.transform, 24f, 14f, width - 48f, 32f);
        }

        return box;
    }

    public static void SetBoxHeading(RectTransform box, string heading)
    {
        if (box == null)
        {
            return;
        }

        // Looks up the direct child by the exact name CreateBox gives it. Boxes built elsewhere or
        // renamed children are silently ignored.
        var text = box.Find("Heading")?.GetComponent<TextMeshProUGUI>();
        if (text != null)
        {
            text.text = heading;
        }
    }

    public static void SetPillText(Button pill, string text)
    {
        if (pill == null)
        {
            return;
        }

        // Takes the first TextMeshProUGUI found in the pill or its children, inactive ones
        // included. For pills from CreatePill that is the "Label" child.
        var label = pill.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.text = text;
        }
    }

    public static Image CreateSeparator(Transform parent, string name, float x, float y, float width)
    {
        // The dotted texture is 4 opaque columns followed by 6 clear ones. Tiling repeats that
        // dash and gap along the separator's width, and the Separator color tints the white
        // dashes.
        var image = CreateImage(parent, name, DottedSprite());
        image.type = Image.Type.Tiled;
        image.color = Separator;
        image.raycastTarget = false;
        NativeUiFactory.Place((RectTransform)image.transform, x, y, width, 3f);
        return image;
    }

    public static Button CreatePill(Transform parent, string name, string text, float x, float y, float width, float height, float fontSize = 20f)
    {
        var pillObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        pillObject.transform.SetParent(parent, false);

        var background = pillObject.GetComponent<Image>();
        // The sprite is white and the color is set on the Image, so SetPillSelected can recolor
        // the pill just by changing background.color.
        background.sprite = RoundedSprite(12, 0, Color.white, Color.clear, true, true);
        background.type = Image.Type.Sliced;
        background.color = Pill;

        var button = pillObject.GetComponent<Button>();
        // The background is the button's target graphic and its only raycast target, because the
        // label below has raycasts turned off.
        button.targetGraphic = background;

        var pillRect = (RectTransform)pillObject.transform;
        NativeUiFactory.Place(pillRect, x, y, width, height);

        var label = CreateText(pillObject.transform, "Label", text, fontSize, TextOnBar, TextAlignmentOptions.Center, false, 4f);
        var labelRect = (RectTransform)label.transform;
        // The label stretches over the whole pill minus 6 on each side, so centred text follows
        // the pill when it is resized.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(6f, 0f);
        labelRect.offsetMax = new Vector2(-6f, 0f);
        label.raycastTarget = false;

        return button;
    }

    /// <summary>
    /// Creates an unplaced rounded shape tinted with the given color. Unlike most builders here it
    /// does not call Place, so the caller must position and size the returned rect.
    /// </summary>
    public static Image CreateSurface(Transform parent, string name, Color color, int radius = 12)
    {
        var image = CreateImage(parent, name, RoundedSprite(radius, 0, Color.white, Color.clear, true, true));
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Builds a 0..1 horizontal slider whose track and fill are half the control's height and whose
    /// round handle is 80% of it. With height 40 the bar is 20 tall and the handle 32 x 32. Callers
    /// map the 0..1 value to their own range.
    /// </summary>
    public static Slider CreateSlider(Transform parent, string name, float x, float y, float width, float height)
    {
        var sliderObject = new GameObject(name, typeof(RectTransform), typeof(Slider));
        sliderObject.transform.SetParent(parent, false);
        var root = (RectTransform)sliderObject.transform;
        NativeUiFactory.Place(root, x, y, width, height);

        var track = CreateImage(root, "Track", RoundedSprite(8, 2, BoxFill, BoxBorder, true, true));
        var trackRect = (RectTransform)track.transform;
        trackRect.anchorMin = new Vector2(0f, 0.5f);
        trackRect.anchorMax = new Vector2(1f, 0.5f);
        trackRect.pivot = new Vector2(0.5f, 0.5f);
        // Offsets of plus and minus a quarter of the height around the vertical centre give a bar
        // half as tall as the control.
        trackRect.offsetMin = new Vector2(0f, -height * 0.25f);
        trackRect.offsetMax = new Vector2(0f, height * 0.25f);

        var fillAreaObject = new GameObject("FillArea", typeof(RectTransform));
        fillAreaObject.transform.SetParent(root, false);
        var fillArea = (RectTransform)fillAreaObject.transform;
        fillArea.anchorMin = new Vector2(0f, 0.5f);
        fillArea.anchorMax = new Vector2(1f, 0.5f);
        fillArea.pivot = new Vector2(0.5f, 0.5f);
        fillArea.offsetMin = new Vector2(0f, -height * 0.25f);
        fillArea.offsetMax = new Vector2(0f, height * 0.25f);

        // The fill area uses the same band as the track so the blue fill lies exactly over it.
        var fill = CreateImage(fillArea, "Fill", RoundedSprite(8, 0, Color.white, Color.clear, true, true));
        fill.color = Pill;
        var fillRect = (RectTransform)fill.transform;
        fillRect.anchorMin = Vector2.zero;
        // The fill starts with zero width at the left edge. The Slider component moves its right
        // anchor with the value, so the fill grows left to right.
        fillRect.anchorMax = new Vector2(0f, 1f);
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.sizeDelta = new Vector2(0f, 0f);

        // The handle area spans the whole control. The Slider moves the handle's x anchors along
        // it.
        var handleAreaObject = new GameObject("HandleArea", typeof(RectTransform));
        handleAreaObject.transform.SetParent(root, false);
        var handleArea = (RectTransform)handleAreaObject.transform;
        handleArea.anchorMin = Vector2.zero;
        handleArea.anchorMax = Vector2.one;
        handleArea.offsetMin = Vector2.zero;
        handleArea.offsetMax = Vector2.zero;

        // A radius far larger than the handle makes its corners meet in a circle. Because the
        // sprite is cached, the large texture this radius produces is drawn only once.
        var handle = CreateImage(handleArea, "Handle", RoundedSprite(999, 3, Color.white, WindowBorder, true, true));
        handle.color = TextOnBar;
        var handleRect = (RectTransform)handle.transform;
        handleRect.anchorMin = new Vector2(0f, 0.5f);
        handleRect.anchorMax = new Vector2(0f, 0.5f);
        handleRect.pivot = new Vector2(0.5f, 0.5f);
        handleRect.sizeDelta = new Vector2(height * 0.80f, height * 0.80f);

        // Slider wiring must name the fill, handle and target graphic created above, or dragging
        // would neither move the visuals nor show hover and press tints.
        var slider = sliderObject.GetComponent<Slider>();
        slider.direction = Slider.Direction.LeftToRight;
        slider.fillRect = fillRect;
        slider.handleRect = handleRect;
        slider.targetGraphic = handle;
        slider.minValue = 0f;
        slider.maxValue = 1f;
        return slider;
    }

    /// <summary>
    /// Creates a full-screen dimming layer that stretches to all four edges of the parent.
    /// </summary>
    public static Image CreateBackdrop(Transform parent, string name)
    {
        var backdropObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        backdropObject.transform.SetParent(parent, false);
        var rect = (RectTransform)backdropObject.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var image = backdropObject.GetComponent<Image>();
        // The Image keeps its default raycast target, so the dark layer also intercepts pointer
        // events meant for UI behind it.
        image.color = new Color(0.04f, 0.08f, 0.16f, 0.55f);
        return image;
    }

    /// <summary>
    /// Creates a scroll area and fills its content with one text block, then sizes the content to
    /// the text's measured height. Text shorter than the view keeps the content at the view's
    /// height.
    /// </summary>
    public static TextMeshProUGUI CreateScrollingText(Transform parent, string name, string text, float fontSize, Color color, float x, float y, float width, float height, float lineSpacing = 0f, float paragraphSpacing = 0f)
    {
        var area = CreateScrollArea(parent, name, x, y, width, height, height);
        var body = CreateText(area.Content, "Body", text, fontSize, color, TextAlignmentOptions.TopLeft);
        body.lineSpacing = lineSpacing;
        body.paragraphSpacing = paragraphSpacing;
        var bodyRect = (RectTransform)body.transform;
        bodyRect.anchorMin = Vector2.zero;
        bodyRect.anchorMax = Vector2.one;
        bodyRect.offsetMin = Vector2.zero;
        bodyRect.offsetMax = Vector2.zero;
        // Measures with the content width the scroll area reports and an unconstrained height of
        // 0, so the result is the height the wrapped text needs. Example: width 500 measures at
        // 480 (see CreateScrollArea).
        var preferred = body.GetPreferredValues(text, area.ContentWidth, 0f).y;
        area.Content.sizeDelta = new Vector2(0f, Mathf.Max(preferred, height));
        return body;
    }

    /// <summary>
    /// Returned by CreateScrollArea so callers can fill Content and measure text against
    /// ContentWidth without looking up the hierarchy.
    /// </summary>
    public readonly struct ScrollArea
    {
        public readonly ScrollRect Scroll;
        public readonly RectTransform Content;
        public readonly float ContentWidth;

        public ScrollArea(ScrollRect scroll, RectTransform content, float contentWidth)
        {
            Scroll = scroll;
            Content = content;
            ContentWidth = contentWidth;
        }
    }

    /// <summary>
    /// Creates a clipped, vertically scrolling region. It is sized at least to the view height,
    /// starts scrolled to the top, and has an auto-hiding scrollbar on the right.
    /// </summary>
    public static ScrollArea CreateScrollArea(Transform parent, string name, float x, float y, float width, float height, float contentHeight)
    {
        var areaObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        areaObject.transform.SetParent(parent, false);
        var area = (RectTransform)areaObject.transform;
        NativeUiFactory.Place(area, x, y, width, height);
        var areaImage = areaObject.GetComponent<Image>();
        // A fully transparent Image gives the area a raycast target, so dragging and the mouse
        // wheel work over empty space as well as over content.
        areaImage.color = new Color(0f, 0f, 0f, 0f);

        var viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
        viewportObject.transform.SetParent(area, false);
        var viewport = (RectTransform)viewportObject.transform;
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.pivot = new Vector2(0f, 1f);
        viewport.offsetMin = Vector2.zero;
        // The viewport gives up 20 on the right for the 10-wide scrollbar and a gap. Its
        // RectMask2D clips content to the remaining width.
        viewport.offsetMax = new Vector2(-20f, 0f);

        var contentObject = new GameObject("Content", typeof(RectTransform));
        contentObject.transform.SetParent(viewport, false);
        var content = (RectTransform)contentObject.transform;
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        // The content is anchored and pivoted at the top, so growing its height extends it
        // downward, and a width delta of 0 keeps it exactly as wide as the viewport.
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        // Content is never shorter than the view. A smaller contentHeight is raised to height, so
        // Clamped movement has nothing to scroll.
        content.sizeDelta = new Vector2(0f, Mathf.Max(contentHeight, height));

        var scrollbar = CreateScrollbar(area, 10f);
        var scroll = areaObject.GetComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        // A normalized position of 1 is the top, so the area opens showing the start of the
        // content.
        scroll.verticalNormalizedPosition = 1f;

        // Width minus 20 equals the viewport width set above. Example: width 500 gives 480.
        // Changing the viewport inset means changing this too.
        return new ScrollArea(scroll, content, width - 10f - 10f);
    }

    /// <summary>
    /// Builds a vertical scrollbar pinned to the parent's right edge at full height. Its track and
    /// handle are pill shapes with radius half the bar width: 5 for a width of 10.
    /// </summary>
    private static Scrollbar CreateScrollbar(RectTransform parent, float barWidth)
    {
        var scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        scrollbarObject.transform.SetParent(parent, false);
        var scrollbarRect = (RectTransform)scrollbarObject.transform;
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = Vector2.one;
        scrollbarRect.pivot = new Vector2(1f, 1f);
        scrollbarRect.anchoredPosition = Vector2.zero;
        // Right-edge anchors with a top-right pivot make the width delta equal to barWidth while
        // the height follows the parent.
        scrollbarRect.sizeDelta = new Vector2(barWidth, 0f);

        var track = scrollbarObject.GetComponent<Image>();
        // The track uses the separator color at 45% alpha baked into its sprite.
        track.sprite = RoundedSprite((int)(barWidth / 2f), 0, new Color(Separator.r, Separator.g, Separator.b, 0.45f), Color.clear, true, true);
        track.type = Image.Type.Sliced;

        var slidingAreaObject = new GameObject("SlidingArea", typeof(RectTransform));
        slidingAreaObject.transform.SetParent(scrollbarRect, false);
        var slidingArea = (RectTransform)slidingAreaObject.transform;
        slidingArea.anchorMin = Vector2.zero;
        slidingArea.anchorMax = Vector2.one;
        slidingArea.offsetMin = Vector2.zero;
        slidingArea.offsetMax = Vector2.zero;

        var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handleObject.transform.SetParent(slidingArea, false);
        var handleRect = (RectTransform)handleObject.transform;
        // The handle starts stretched over the whole sliding area. The Scrollbar component then
        // sets its anchors from the current size and value.
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;

        var handle = handleObject.GetComponent<Image>();
        handle.sprite = RoundedSprite((int)(barWidth / 2f), 0, PillIdle, Color.clear, true, true);
        handle.type = Image.Type.Sliced;

        var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        // BottomToTop matches ScrollRect's vertical position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handle;
        return scrollbar;
    }

    /// <summary>
    /// Builds a single-line input that accepts only integer text, with a rounded grey-bordered
    /// background, a 16 by 6 text inset and a blue caret.
    /// </summary>
    public static TMP_InputField CreateInputField(Transform parent, string name, string value, float x, float y, float width, float height, float fontSize)
    {
        var fieldObject = new GameObject(name);
        // The object stays inactive while its components are added and wired, so the
        // TMP_InputField is first enabled with its viewport, text component and font already set.
        fieldObject.SetActive(false);
        fieldObject.transform.SetParent(parent, false);
        var rect = fieldObject.AddComponent<RectTransform>();
        NativeUiFactory.Place(rect, x, y, width, height);

        var background = fieldObject.AddComponent<Image>();
        background.sprite = RoundedSprite(12, 3, Color.white, new Color(0.78f, 0.82f, 0.79f), true, true);
        background.type = Image.Type.Sliced;

        var viewportObject = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
        viewportObject.transform.SetParent(fieldObject.transform, false);
        var textArea = (RectTransform)viewportObject.transform;
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        textArea.offsetMin = new Vector2(16f, 6f);
        textArea.offsetMax = new Vector2(-16f, -6f);

        var text = CreateText(textArea, "Text", value, fontSize, TextPrimary, TextAlignmentOptions.Left);
        // Rich text is off and wrapping disabled so the entered text is shown literally on one
        // line.
        text.richText = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        var textRect = (RectTransform)text.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        var field = fieldObject.AddComponent<TMP_InputField>();
        field.textViewport = textArea;
        field.textComponent = text;
        field.targetGraphic = background;
        field.fontAsset = text.font;
        field.pointSize = fontSize;
        field.customCaretColor = true;
        field.caretColor = Pill;
        field.selectionColor = new Color(Pill.r, Pill.g, Pill.b, 0.30f);
        field.lineType = TMP_InputField.LineType.SingleLine;
        // IntegerNumber limits typed characters to those of an integer. The value passed in is
        // assigned after activation below.
        field.contentType = TMP_InputField.ContentType.IntegerNumber;
        // With this off, pressing Escape keeps whatever the user has typed instead of restoring
        // the previous text.
        field.restoreOriginalTextOnEscape = false;
        fieldObject.SetActive(true);
        field.text = value;
        return field;
    }

    public static void SetPillSelected(Button button, bool selected, Color? selectedColor = null)
    {
        if (button == null)
        {
            return;
        }

        var background = button.GetComponent<Image>();
        if (background != null)
        {
            // The ?? binds before ?:, so a selected pill uses selectedColor when given and Pill
            // otherwise, and an unselected one always uses PillIdle. Example: selected with
            // PillAccent gives purple, and unselected with PillAccent still gives PillIdle.
            background.color = selected ? selectedColor ?? Pill : PillIdle;
        }
    }

    public static TextMeshProUGUI CreateText(
        Transform parent,
        string name,
        string text,
        float fontSize,
        Color color,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left,
        bool display = false,
        float characterSpacing = 0f)
    {
        var textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        var label = textObject.GetComponent<TextMeshProUGUI>();
        // Display text uses NativeUiFactory.GetFont and other text uses GetDetailFont. If either
        // returns null the label keeps TextMeshPro's default font.
        var font = display ? NativeUiFactory.GetFont() : NativeUiFactory.GetDetailFont();
        if (font != null)
        {
            label.font = font;
        }

        label.text = text;
        label.fontSize = fontSize;
        label.color = color;
        label.alignment = alignment;
        label.fontStyle = FontStyles.Normal;
        label.characterSpacing = characterSpacing;
        // Labels never take raycasts, so clicks pass to the button or field graphic behind them.
        label.raycastTarget = false;
        return label;
    }

    private static Image CreateImage(Transform parent, string name, Sprite sprite)
    {
        var imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        imageObject.transform.SetParent(parent, false);
        var image = imageObject.GetComponent<Image>();
        image.sprite = sprite;
        // Sliced drawing keeps each rounded corner at its pixel size while the middle stretches,
        // using the border set in RoundedSprite.
        image.type = Image.Type.Sliced;
        return image;
    }

    /// <summary>
    /// Anchors and pivots the rect at its parent's centre with no offset, so width and height are
    /// its final size.
    /// </summary>
    private static void Center(RectTransform rect, float width, float height)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Draws a rounded rectangle into a square texture and returns a 9-slice sprite. Calls with
    /// identical parameters return the cached sprite.
    /// </summary>
    private static Sprite RoundedSprite(int radius, int border, Color fill, Color borderColor, bool roundTop, bool roundBottom)
    {
        var cacheKey = $"{radius}_{border}_{fill}_{borderColor}_{roundTop}_{roundBottom}";
        // The extra null check rebuilds the sprite if the cached one was destroyed, since a
        // destroyed Unity object compares equal to null.
        if (SpriteCache.TryGetValue(cacheKey, out var cached) && cached != null)
        {
            return cached;
        }

        // Texture side is twice the radius plus 8. Radius 28 gives 64 x 64, whose straight middle
        // spans pixels 28 to 35 on each axis.
        var size = radius * 2 + 8;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Texture rows count upward, so y at or above the midpoint belongs to the top half
                // and follows roundTop.
                var cornerTop = y >= size / 2 ? roundTop : roundBottom;
                var innerX = Mathf.Clamp(x, radius, size - 1 - radius);
                // Distance is measured to the nearest point of the central rectangle. In a half
                // that is not rounded, dy is 0, so only the left and right edges are shaped and
                // corners there stay square.
                var innerY = cornerTop ? Mathf.Clamp(y, radius, size - 1 - radius) : y;
                var dx = x - innerX;
                var dy = y - innerY;
                var distance = Mathf.Sqrt(dx * dx + dy * dy);

                Color color;
                // Example with radius 28, border 7 and size 64: pixel (0, 0) is about 39.6 away
                // and becomes clear. Pixel (5, 32) is 23 away, beyond 21, so it takes the border
                // color. Pixel (10, 32) is 18 away and takes the fill.
                if (distance > radius)
                {
                    color = Color.clear;
                }
                else if (border > 0 && distance > radius - border)
                {
                    color = borderColor;
                }
                else
                {
                    color = fill;
                }

                // The last pixel inside the radius fades with its distance, softening the curve.
                // At x 0 on a straight edge the distance is exactly the radius, so that column's
                // alpha becomes 0.
                if (radius > 0 && distance > radius - 1f && distance <= radius)
                {
                    color.a *= Mathf.Clamp01(radius - distance);
                }

                texture.SetPixel(x, y, color);
            }
        }

        texture.Apply();
        // Pivot at the centre, 100 pixels per unit, and a slice border of radius plus 2 on every
        // side, so the curved corners and their fade stay unscaled when sliced.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(radius + 2, radius + 2, radius + 2, radius + 2));
        SpriteCache[cacheKey] = sprite;
        return sprite;
    }

    /// <summary>
    /// Built once on first use and shared by every separator.
    /// </summary>
    private static Sprite _dottedSprite;
    private static Sprite DottedSprite()
    {
        if (_dottedSprite != null)
        {
            return _dottedSprite;
        }

        // Repeat wrapping lets the 10 x 3 dash pattern tile seamlessly along a separator.
        var texture = new Texture2D(10, 3, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat
        };

        for (var y = 0; y < 3; y++)
        {
            for (var x = 0; x < 10; x++)
            {
                texture.SetPixel(x, y, x < 4 ? Color.white : Color.clear);
            }
        }

        texture.Apply();
        _dottedSprite = Sprite.Create(texture, new Rect(0f, 0f, 10f, 3f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        return _dottedSprite;
    }
}
