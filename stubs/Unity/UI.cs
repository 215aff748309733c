// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: graphics and layout keep their values; Button, Slider, Scrollbar, ScrollRect call their listeners.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public float scaleFactor = 1f;
        public Camera worldCamera;
    }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
    public sealed class CanvasRenderer : Component { }
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4]; rect.GetWorldCorners(c);
            Vector2 a = WorldToScreenPoint(cam, c[0]), b = WorldToScreenPoint(cam, c[2]);
            // Unity projects the point onto the rect's plane, so rotated rects are handled. Here
            // only the screen box between corner 0 and corner 2 is tested, and it is taken as
            // already ordered min to max.
            return screenPoint.x >= a.x && screenPoint.x <= b.x && screenPoint.y >= a.y && screenPoint.y <= b.y;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual Material materialForRendering => material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float fillAmount = 1f, pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect, fillCenter = true;
    }
    public class Text : Graphic { public string text = ""; }
    public class Shadow : UIBehaviour { public Color effectColor = new(0, 0, 0, 0.5f); public Vector2 effectDistance = new(1, -1); }
    public class Outline : Shadow { }
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour { public bool showMaskGraphic = true; }
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        /// <summary>
        /// Empty here, so no selection state changes. In Unity, Select makes this the EventSystem's
        /// selected object.
        /// </summary>
        public virtual void Select() { }
    }
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new();
        public RectTransform fillRect, handleRect;
        public Direction direction;
        float min, max = 1f, v;
        public float minValue { get => min; set { min = value; Set(v, true); } }
        public float maxValue { get => max; set { max = value; Set(v, true); } }
        public float value { get => v; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float n = Mathf.Clamp(input, min, max);
            if (v == n) return; v = n; if (notify) onValueChanged.Invoke(n);
        }
    }
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged = new();
        public RectTransform handleRect;
        public Direction direction;
        float v, s = 0.2f;
        public float size { get => s; set => s = Mathf.Clamp01(value); }
        public float value { get => v; set { float n = Mathf.Clamp01(value); if (n == v) return; v = n; onValueChanged.Invoke(n); } }
    }
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public ScrollRectEvent onValueChanged = new();
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        Scrollbar bar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        // The vertical scrollbar and the position follow each other, as in the engine.
        public Scrollbar verticalScrollbar
        {
            get => bar;
            set { bar?.onValueChanged.RemoveListener(Follow); bar = value; bar?.onValueChanged.AddListener(Follow); }
        }
        void Follow(float y) => verticalNormalizedPosition = y;
        float pos = 1f;
        public float verticalNormalizedPosition
        {
            get => pos;
            // Unity works this value out from the content and viewport bounds and moves the
            // content when it is set. Here it is a stored number that the content never follows;
            // only the bar and the listeners see it.
            set { float n = Mathf.Clamp01(value); if (pos == n) return; pos = n; if (bar != null) bar.value = n; onValueChanged.Invoke(new Vector2(0, n)); }
        }
    }

    /// <summary>
    /// These groups only hold settings and never size or place children. In Unity, layout groups
    /// drive the child RectTransforms during layout rebuilds.
    /// </summary>
    public class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }
    [RequireComponent(typeof(RectTransform))]
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    [RequireComponent(typeof(RectTransform))]
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }
    /// <summary>
    /// Holds settings only. Unity's CanvasScaler writes the canvas scaleFactor each update, but
    /// here Canvas.scaleFactor stays whatever it was set to.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public ScreenMatchMode screenMatchMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
    }
    public class GraphicRaycaster : UIBehaviour { }
}
