/*
 * Displays one centred notice window at a time over a full-canvas backdrop, built from a title and
 * a message. Show closes any notice still open, creates a fresh GameObject carrying this
 * component, builds its UI and records it in the static _open. Close clears that record and
 * destroys both the separate root and the component's own object. If building throws, the notice
 * goes to the log instead.
 */
using System;
using RankedPeak.Localization;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Styled notice window in the RankedPeak look: centered, closed with its button, Escape or Enter.
    /// One at a time: a notice that arrives while another is open replaces it.
    /// </summary>
    public class RankedNoticeModal : MonoBehaviour
    {
        /// <summary>
        /// Layout constants in canvas units; Build derives the button row and the message height
        /// from them.
        /// </summary>
        private const float Width = 980f;
        private const float Height = 640f;
        private const float TitleBarHeight = 76f;
        private const float TextTop = 36f;
        private const float TextSideMargin = 56f;
        private const float ButtonWidth = 220f;
        private const float ButtonHeight = 54f;
        private const float ButtonBottomMargin = 34f;

        /// <summary>
        /// The notice currently shown, or null when none is open.
        /// </summary>
        private static RankedNoticeModal _open;
        private GameObject _root;

        /// <summary>True while such a notice window is open.</summary>
        public static bool IsOpen => _open != null;

        /// <summary>Shows a notice window; falls back to the log if the UI is missing.</summary>
        public static void Show(string title, string message)
        {
            try
            {
                // The previous notice is closed before the new one is built, so at most one is
                // recorded.
                if (_open != null)
                    _open.Close();
                RankedNoticeModal modal = new GameObject("RankedPeak_Notice").AddComponent<RankedNoticeModal>();
                modal.Build(title, message);
                _open = modal;
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[Notice] Hinweisfenster nicht baubar: " + ex.Message);
                RankedLog.Info("[Notice] " + title + ": " + message);
            }
        }

        private void Build(string title, string message)
        {
            Canvas canvas = NativeUiFactory.GetCanvas();
            transform.SetParent(canvas.transform, false);
            // The root is a sibling of this object under the canvas, not a child, which is why
            // Close destroys it separately; it stretches over the whole canvas and is moved last
            // so it draws above earlier siblings.
            _root = new GameObject("Notice_Root", typeof(RectTransform));
            _root.transform.SetParent(canvas.transform, false);
            RectTransform rootRect = _root.transform as RectTransform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            _root.transform.SetAsLastSibling();

            PeakWindowStyle.CreateBackdrop(_root.transform, "Backdrop");
            PeakWindowStyle.WindowParts window = PeakWindowStyle.CreateWindow(_root.transform, "Notice", Width, Height,
                TitleBarHeight, title, string.Empty);
            if (window.Title != null)
            {
                // The title is re-placed as a single line with ellipsis, so a long title stays
                // inside the 76-unit bar.
                NativeUiFactory.Place(window.Title.transform as RectTransform, 30f, 0f, Width - 60f, TitleBarHeight);
                window.Title.textWrappingMode = TextWrappingModes.NoWrap;
                window.Title.overflowMode = TextOverflowModes.Ellipsis;
            }

            // With these constants the button top is 640 - 76 - 14 - 34 - 54 = 462, leaving the
            // message 462 - 36 - 24 = 402 units of height; the button is centred at x (980 - 220)
            // / 2 = 380.
            float buttonTop = Height - TitleBarHeight - 14f - ButtonBottomMargin - ButtonHeight;
            TextMeshProUGUI body = PeakWindowStyle.CreateScrollingText(window.Body, "Message", message,
                22f, PeakWindowStyle.TextPrimary, TextSideMargin, TextTop,
                Width - TextSideMargin * 2f, buttonTop - TextTop - 24f, 0f, 0f);
            if (body != null)
                body.alignment = TextAlignmentOptions.TopLeft;

            Button ok = PeakWindowStyle.CreatePill(window.Body, "Ok", Loc.T("common.understood"),
                (Width - ButtonWidth) / 2f, buttonTop, ButtonWidth, ButtonHeight, 20f);
            ok.onClick.AddListener(Close);
        }

        private void Update()
        {
            // Escape or Enter closes the notice in any frame while it is alive.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return))
                Close();
        }

        private void Close()
        {
            // Only the current notice clears _open, so closing an older one never drops the
            // reference to a newer notice.
            if (_open == this)
                _open = null;
            if (_root != null)
                Destroy(_root);
            Destroy(gameObject);
        }
    }
}
