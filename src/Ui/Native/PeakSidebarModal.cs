/*
 * Builds and runs a full-screen modal on the shared UI canvas, with a title bar, a left column of
 * category pills and a right content box that a subclass fills for each category. OpenPanel builds
 * the window on first use, and OnOpen then shows the remembered category. SwitchCategory clears
 * the previous content and its Refreshers, calls BuildContent, then runs the new refreshers. A
 * language change destroys the built root and, if the window was open, reopens it at the same
 * category so all texts are rebuilt. A flag keeps the ModalGuard Opened and Closed calls paired,
 * and Update closes the window on Escape or when its root has vanished.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Localization;
using RankedPeak.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    // Basis fuer PEAK-natives Fenster (Admin, Spieler, Models, ELO): breite Kopfleiste mit
    // Schliessen-Knopf rechts, Bereichsbox mit druckbaren Hauptmenue-Pillen (bei Bedarf scrollbar),
    // helde Inhaltsbox mit Ueberschrift. Fenster-Rahmen, Boxen und Pillen
    // kommen aus der gemeinsamen PeakWindowStyle-Sprache – jede Unterklasse baut nur ihre Inhalte.
    public abstract class PeakSidebarModal : MenuWindow
    {
        protected const float TitleBarHeight = 82f;
        protected const float WindowPadding = 26f;
        protected const float BoxPadding = 24f;
        protected const float SidebarWidth = 330f;
        protected const float ColumnGap = 18f;
        const float CategoryHeight = 46f;
        const float CategoryGap = 8f;

        /// <summary>
        /// Window root stretched over the whole canvas; null means not built yet or destroyed, and
        /// panel then falls back to the placeholder.
        /// </summary>
        RectTransform _root;
        PeakWindowStyle.WindowParts _window;
        readonly List<Button> _categoryButtons = new List<Button>();
        RectTransform _contentHost;
        TextMeshProUGUI _contentHeading;
        // Aktualisierer des gerade offenen Bereichs – wird beim Neuaufbau geleert.
        protected readonly List<Action> Refreshers = new List<Action>();
        /// <summary>
        /// Remembered across close, rebuild and language change so reopening shows the last
        /// section; starts at 0.
        /// </summary>
        int _currentCategory;
        /// <summary>
        /// Can be true while _root is null after the root was destroyed from outside, which
        /// OpenPanel checks for.
        /// </summary>
        bool _built;
        /// <summary>
        /// Keeps ModalGuard.Opened and ModalGuard.Closed balanced even if OnOpen or OnClose run
        /// more than once.
        /// </summary>
        bool _registeredOpen;

        // PEAK re-parents panel onto the hovered pooled button and calls SetActive(false) on it during
        // SetSelected. If panel is null it null-refs. Real root must never be parented to button pool.
        GameObject _panelPlaceholder;

        protected abstract float WindowWidth { get; }
        protected abstract float WindowHeight { get; }
        protected abstract string WindowTitle { get; }
        protected abstract string WindowSubtitle { get; }
        protected abstract string[] Categories { get; }

        // Wird beim Wechsel in einen Bereich aufgerufen.
        protected abstract void BuildContent(int categoryIndex, RectTransform host, float width, float height);

        public override bool openOnStart => false;

        public override bool selectOnOpen => false;

        /// <summary>
        /// Returns the inactive placeholder until the root exists, so the base class never receives
        /// null here.
        /// </summary>
        public override GameObject panel => _root != null ? _root.gameObject : _panelPlaceholder;

        /// <summary>
        /// For a WindowWidth of 1200: 1200 - 52 - 330 - 18 = 800, and ContentInnerWidth is 800 - 48
        /// = 752.
        /// </summary>
        protected float ContentWidth => WindowWidth - WindowPadding * 2f - SidebarWidth - ColumnGap;
        protected float ContentInnerWidth => ContentWidth - BoxPadding * 2f;

        protected void RefreshControls()
        {
            foreach (Action refresh in Refreshers)
                refresh();
        }

        public override void Start()
        {
            // Inactive child that stands in for panel before BuildWindow has run.
            _panelPlaceholder = new GameObject("PanelPlaceholder");
            _panelPlaceholder.transform.SetParent(transform, false);
            _panelPlaceholder.SetActive(false);
        }

        protected virtual void OnEnable()
        {
            Loc.LanguageChanged += OnLanguageChanged;
        }

        protected virtual void OnDisable()
        {
            Loc.LanguageChanged -= OnLanguageChanged;
        }

        void OnLanguageChanged()
        {
            if (!_built)
                return;

            // Captured before Close, because Close can change isOpen and OnClose releases the
            // ModalGuard registration.
            bool wasOpen = isOpen;
            int reopenAt = _currentCategory;
            if (wasOpen)
                Close();

            if (_root != null)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame;
                // this hides the old texts at once.
                _root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_root.gameObject);
                _root = null;
            }

            _built = false;
            _categoryButtons.Clear();
            // The refreshers point at controls on the destroyed root, so they must not run again.
            Refreshers.Clear();

            // Reopening goes through OpenPanel, which rebuilds every text in the new language.
            if (wasOpen)
                OpenPanel(reopenAt);
        }

        public void OpenPanel(int categoryIndex = -1)
        {
            // Waehrend die Renn-Welt laedt, wird kein Modal geoeffnet.
            if (RaceService.Instance != null && RaceService.Instance.LevelLoadPending)
            {
                RankedLog.Info($"[{GetType().Name}] Nicht geoeffnet - die Renn-Welt laedt gerade.");
                return;
            }

            if (_built && _root == null)
            {
                // a scene change can take the parented panel with it - rebuild
                _built = false;
                _categoryButtons.Clear();
            }
            if (!_built)
                BuildWindow();

            // The default of -1, or any out-of-range index, keeps the remembered category.
            if (categoryIndex >= 0 && categoryIndex < Categories.Length)
                _currentCategory = categoryIndex;

            Open();
        }

        public override void OnOpen()
        {
            if (!_registeredOpen)
            {
                _registeredOpen = true;
                ModalGuard.Opened();
            }

            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();
            // The content is rebuilt on every open, so it is never stale from an earlier session.
            SwitchCategory(_currentCategory);
        }

        public override void OnClose()
        {
            if (_registeredOpen)
            {
                _registeredOpen = false;
                ModalGuard.Closed();
            }
        }

        public void ClosePanel()
        {
            Close();
        }

        public void TogglePanel()
        {
            if (isOpen)
                Close();
            else
                OpenPanel();
        }

        public override void Update()
        {
            if (!isOpen)
                return;

            if (_root == null)
            {
                // das Fenster ist verschwunden – MenuWindow offen zu lassen saugt jede Eingabe ab
                RankedLog.Warning($"[{GetType().Name}] Fenster offen, aber ohne Anzeige - wird geschlossen.");
                Close();
                return;
            }

            // Escape is checked only after the root check, so a missing window is always closed
            // first.
            if (Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        // Zusaetzliche Aktionen in der Kopfleiste links vom Schliessen-Knopf (Meine Modelle).
        protected virtual void BuildTitleBarActions(RectTransform titleBar, float rightEdge)
        {
        }

        void BuildWindow()
        {
            _built = true;

            Canvas canvas = NativeUiFactory.GetCanvas();
            GameObject rootObj = new GameObject($"{GetType().Name}Root", typeof(RectTransform));
            rootObj.transform.SetParent(canvas.transform, false);
            _root = (RectTransform)rootObj.transform;
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            PeakWindowStyle.CreateBackdrop(_root, "Backdrop");

            // breite Kopfleiste mit Titel und Schliessen-Knopf, darunter der Inhalt
            _window = PeakWindowStyle.CreateWindow(_root, "Window", WindowWidth, WindowHeight,
                TitleBarHeight, WindowTitle, WindowSubtitle);

            // Close pill x is WindowWidth - 86, e.g. 1114 for a width of 1200; title-bar actions
            // get a right edge 12 units further left.
            Button closeButton = PeakWindowStyle.CreatePill(_window.TitleBar, "BtnClose", "X",
                WindowWidth - 14f - 72f, 20f, 48f, 42f, BoxPadding);
            TintOnBar(closeButton);
            closeButton.onClick.AddListener(Close);
            BuildTitleBarActions(_window.TitleBar, WindowWidth - 14f - 72f - 12f);

            RectTransform columns = _window.Body;
            // Height below the title bar, minus margins of 14 and 8 and ColumnGap; for a
            // WindowHeight of 700 this is 700 - 82 - 14 - 8 - 18 = 578.
            float columnsHeight = WindowHeight - TitleBarHeight - 14f - 8f - ColumnGap;

            // Linke Spalte: druckbare Kategorie-Pillen (Hauptmenue-Stil, dunkle Schrift).
            RectTransform sidebarBox = PeakWindowStyle.CreateBox(columns, "Sidebar", Loc.T("common.sections"),
                WindowPadding, 8f, SidebarWidth, columnsHeight);
            // Leaves 56 for the box header at the top and BoxPadding at the bottom; for 578 this
            // gives 498.
            float pillAreaHeight = columnsHeight - 56f - BoxPadding;
            // Five categories need 5 * 54 - 8 = 262 and fit; ten need 532, which exceeds 498 and
            // switches to a scroll area.
            float sidebarContentHeight = Categories.Length * (CategoryHeight + CategoryGap) - CategoryGap;
            RectTransform pillParent = sidebarBox;
            float pillX = BoxPadding, pillY = 56f, pillWidth = SidebarWidth - BoxPadding * 2f;
            if (sidebarContentHeight > pillAreaHeight)
            {
                PeakWindowStyle.ScrollArea sidebarScroll = PeakWindowStyle.CreateScrollArea(sidebarBox,
                    "CategoryScroll", BoxPadding, 56f, pillWidth, pillAreaHeight, sidebarContentHeight);
                // Inside the scroll area the pills start at 0,0 of the scroll content and take its
                // width rather than the box's padded width.
                pillParent = sidebarScroll.Content;
                pillWidth = sidebarScroll.ContentWidth;
                pillX = 0f;
                pillY = 0f;
            }
            for (int i = 0; i < Categories.Length; i++)
            {
                // Copied per iteration so each listener switches to its own category instead of
                // the loop's final value.
                int index = i;
                Button button = PeakWindowStyle.CreatePill(pillParent, $"Category{i}", Categories[i],
                    pillX, pillY, pillWidth, CategoryHeight, 19f);
                button.onClick.AddListener(() => SwitchCategory(index));
                // Stored in category order so SwitchCategory can mark the pill matching its index
                // as selected.
                _categoryButtons.Add(button);
                pillY += CategoryHeight + CategoryGap;
            }

            // Rechte Spalte: helde Inhaltsbox mit Ueberschrift; der Inhalt wird je Bereich
            // in einen eigenen Container gebaut.
            RectTransform contentBox = PeakWindowStyle.CreateBox(columns, "Content", string.Empty,
                WindowPadding + SidebarWidth + ColumnGap, 8f, ContentWidth, columnsHeight);
            _contentHeading = PeakWindowStyle.CreateText(contentBox, "ContentHeading", string.Empty, 25f,
                PeakWindowStyle.Heading, TextAlignmentOptions.Left, false, 6f);
            NativeUiFactory.Place(_contentHeading.transform as RectTransform,
                BoxPadding, 14f, ContentInnerWidth, 32f);
            PeakWindowStyle.CreateSeparator(contentBox, "ContentSeparator", BoxPadding, 52f, ContentInnerWidth);

            // The host sits below the heading and separator at 68, and only its children are
            // replaced when the category changes.
            GameObject hostObj = new GameObject("ContentHost", typeof(RectTransform));
            hostObj.transform.SetParent(contentBox, false);
            _contentHost = (RectTransform)hostObj.transform;
            NativeUiFactory.Place(_contentHost,
                BoxPadding, 68f, ContentInnerWidth, columnsHeight - 68f - BoxPadding);
        }

        // Schwebe-Hervorhebung der dunklen Schaltflaechen ist wegen der weissen PEAK-Schrift unsichtbar -
        // auf der dunklen Leiste deshalb nur ein weisser Tonwert statt der heldgruenen der Hauptmenue-Pillen.
        protected static void TintOnBar(Button button)
        {
            // Only the button's Image tint changes; a button without an Image is left as is.
            Image image = button.GetComponent<Image>();
            if (image != null)
                image.color = new Color(1f, 1f, 1f, 0.22f);
        }

        protected void SwitchCategory(int index)
        {
            // Invalid indices are ignored, so the current content, heading and selection stay
            // unchanged.
            if (index < 0 || index >= Categories.Length)
                return;

            _currentCategory = index;
            for (int i = 0; i < _categoryButtons.Count; i++)
                PeakWindowStyle.SetPillSelected(_categoryButtons[i], i == index);

            _contentHeading.text = Categories[index];

            // Cleared before the old controls are destroyed, so no refresher acts on a control
            // that is going away.
            Refreshers.Clear();
            for (int i = _contentHost.childCount - 1; i >= 0; i--)
            {
                GameObject child = _contentHost.GetChild(i).gameObject;
                // Deactivated before the deferred Destroy so the old content disappears before the
                // new content is built in the same frame.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }

            // A failing subclass leaves the pills and heading usable; only refreshers added before
            // the exception still run.
            try
            {
                // The height passed on is the host's sizeDelta height, i.e. the area below the
                // separator.
                BuildContent(index, _contentHost, ContentInnerWidth, _contentHost.sizeDelta.y);
            }
            catch (Exception e)
            {
                RankedLog.Error($"[{GetType().Name}] Bereich '{Categories[index]}' konnte nicht gebaut werden: {e}");
            }

            // Runs each refresher registered by BuildContent once, so the new controls show
            // current values right away.
            RefreshControls();
        }
    }
}
