/*
 * Draws an in-game chat panel over the game view and turns keyboard input into outgoing chat
 * lines. Incoming lines arrive through RaceLiveConnection.ChatEntryReceived into a capped history
 * list. Each frame Update runs Tick, which rebuilds the panel if its objects were destroyed,
 * clears the history when the race invite code changes, handles the toggle and focus keys, and
 * reads typed characters while writing. It then either hides the panel or lays out the newest
 * lines from the bottom up. Writing mode sets the static TypingActive flag,
 * ModalGuard.TextInputActive and the IME state, and StopWriting undoes all three on every way out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RankedPeak.Live;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
/// Live-Chat im Spiel: zwischen den Eingaben durchsichtig, die Fokus-Taste oeffnet die Zeile, ESC verwirft sie.
/// Der Layer folgt der Zone - nichts anderes im Spiel wird ausgeblendet.
namespace RankedPeak.Ui
{
    public class LiveChatOverlay : MonoBehaviour
    {
        /// <summary>
        /// Row text width is this minus two paddings, so 460 - 2 * 10 = 440 px, used for wrapping
        /// and measuring each line.
        /// </summary>
        private const float PanelWidth = 460f;
        private const float Padding = 10f;                              // Innenabstand im Panel

        // Mindesthoehe einer Zeile.
        private const float RowHeight = 20f;

        /// <summary>
        /// Minimum height of the input line; RenderInput grows it when the typed text wraps.
        /// </summary>
        private const float InputHeight = 26f;
        private const float InputGap = 6f;                              // Abstand Zeilen → Eingabezeile
        /// <summary>
        /// Number of row and chip objects built once in BuildPanel; Render can never show more
        /// lines than this, even if short lines would fit.
        /// </summary>
        private const int Rows = 8;                                     // Zeilenplaetze im Panel
        private const float HistoryHeight = 160f;
        /// <summary>
        /// When a 65th line arrives, OnEntry removes the single oldest line, so memory and the
        /// render loop stay bounded.
        /// </summary>
        private const int HistoryCap = 64;
        /// <summary>
        /// After the linger time, a line's alpha falls linearly from 1 to 0 over these seconds.
        /// </summary>
        private const float FadeDuration = 1.4f;                        // Auslaufen nach der Anzeigezeit
        /// <summary>
        /// The caret shows for this many seconds and then hides for the same time, so one full
        /// cycle is 1.06 s.
        /// </summary>
        private const float CaretBlinkSeconds = 0.53f;                  // Cursor-Puls im Eingabefeld
        private const float HintWidth = 150f;

        /// <summary>
        /// The dark chip behind a row starts this far left of the text and is this much wider on
        /// each side.
        /// </summary>
        private const float ChipPadding = 6f;                           // Luft zwischen Text und Plakette

        // Abbruchwunsch aus dem Pause-Hook (RequestCancel)
        private static bool _cancelRequested;

        // Nach einem Abbruch wird die Pause bis zu diesem Frame verschluckt.
        private static int _swallowPauseUntilFrame;
        /// <summary>
        /// Chat history in arrival order, newest last; Render walks it from the end backwards.
        /// </summary>
        private readonly List<ChatEntry> _entries = new List<ChatEntry>();
        private readonly StringBuilder _composing = new StringBuilder();
        /// <summary>
        /// _rows and _rowChips are parallel lists: slot i in one always pairs with slot i in the
        /// other, and SetRowVisible relies on that.
        /// </summary>
        private readonly List<TextMeshProUGUI> _rows = new List<TextMeshProUGUI>();
        private readonly List<Image> _rowChips = new List<Image>();
        /// <summary>
        /// IME composition text seen in the previous read; a non-empty value means the next
        /// backspace belongs to the IME and not to _composing.
        /// </summary>
        private string _lastComposition = string.Empty;

        /// <summary>
        /// Used only while writing; in passive display the background is fully clear.
        /// </summary>
        private static readonly Color BgWriting  = new Color(0.05f, 0.06f, 0.08f, 0.92f);
        private static readonly Color InputFill  = new Color(0f, 0f, 0f, 0.55f);      // leicht abgesetzt im Fenster
        private static readonly Color TextSystem = new Color(0.72f, 0.76f, 0.82f);
        private static readonly Color NameOther  = new Color(0.55f, 0.8f, 1f);
        private static readonly Color NameMine   = new Color(1f, 0.82f, 0.38f);
        private static readonly Color TextBody   = new Color(0.96f, 0.97f, 0.98f);
        private static readonly Color RowChip    = new Color(0f, 0f, 0f, 0.55f);

        private RectTransform _panel;
        private Image _background;
        private Image _inputFill;
        private TextMeshProUGUI _inputLabel;
        private TextMeshProUGUI _hintLabel;
        /// <summary>
        /// Set at the start of BuildPanel; EnsurePanel resets it when the built panel has been
        /// destroyed, so the next Tick builds again.
        /// </summary>
        private bool _built;
        private bool _hiddenByUser;
        private bool _writing;

        // Frame, in dem der Schreibmodus eroeffnet wurde - in diesem Frame wird nichts gelesen.
        private int _writingSinceFrame;

        // Vorschau: zeigt Beispielzeilen, auch ausserhalb eines Rennens.
        public static bool PreviewMode { get; set; }

        // Wahr, solange das Panel jeden Tastendruck verschluckt - Pause lässt sich dann nicht öffnen.
        public static bool TypingActive { get; private set; }

        // Fuer den Pause-Hook: waehrend des Tippens und kurz nach einem Abbruch keine Pause.
        public static bool ShouldSwallowPause => TypingActive || Time.frameCount <= _swallowPauseUntilFrame;

        /// <summary>
        /// Feeds both the visible-transition log and SeedHintOnce, which only adds the hint on a
        /// hidden-to-visible change.
        /// </summary>
        private bool _lastVisible;                                      // im letzten Frame sichtbar
        private bool _seededHint;
        /// <summary>
        /// Last logged hide reason, so the same reason is logged only once and not every frame.
        /// </summary>
        private string _lastGateReason;
        /// <summary>
        /// Null when there is no race; the first Tick with no race matches the initial null and
        /// does nothing.
        /// </summary>
        private string _historyRaceCode;                                // Rennen, zu dem _entries gehoert
        /// <summary>
        /// Holds the IME mode from before writing began; null means nothing is captured, so
        /// RestoreIme is a no-op and EnableIme captures only once.
        /// </summary>
        private IMECompositionMode? _imeModeBefore;
        /// <summary>
        /// 8 * 20 + 6 + 10 + 26 + 10 = 212 px: eight minimum-height rows, the gap, top and bottom
        /// padding and the input line.
        /// </summary>
        private const float PanelHeight = (Rows * RowHeight) + InputGap
                                        + Padding + InputHeight + Padding;
        /// <summary>
        /// Built on first use by PreviewEntries and reused afterwards, so preview lines keep their
        /// cached layout between frames.
        /// </summary>
        private List<ChatEntry> _previewCache;
        private void Awake()
        {
            // Paired with the unsubscribe in OnDestroy; without it the static event would keep
            // this destroyed component alive and still call it.
            RaceLiveConnection.ChatEntryReceived += OnEntry;
        }

        private void OnDestroy()
        {
            RaceLiveConnection.ChatEntryReceived -= OnEntry;
            // Releases the pause lock, the hotkey lock and the IME state if the object is
            // destroyed mid-typing.
            StopWriting();
        }

        /// <summary>
        /// Meant to be called from outside, such as a pause hook; the flag is only set while typing
        /// and is acted on in the next ReadTypedCharacters.
        /// </summary>
        public static void RequestCancel()
        {
            if (TypingActive)
                _cancelRequested = true;
        }

        /// <summary>
        /// Appends every received line, including ones that arrive while the panel is hidden, then
        /// trims to HistoryCap from the oldest end.
        /// </summary>
        private void OnEntry(ChatEntry entry)
        {
            _entries.Add(entry);
            if (_entries.Count > HistoryCap)
                _entries.RemoveRange(0, _entries.Count - HistoryCap);

            RankedLog.Info("[LiveChat] Zeile empfangen (" + entry.Kind + "): "
                           + (string.IsNullOrEmpty(entry.Name) ? string.Empty : entry.Name + " ")
                           + entry.Body);
        }

        /// <summary>
        /// The try/catch keeps one failing frame from stopping the component; the next frame runs
        /// Tick again from the start.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                // Ein Fehler in einem Frame wird nur protokolliert - nur diesen Frame überspringen.
                RankedLog.Error($"[LiveChat] Frame uebersprungen: {ex}");
            }
        }

        /// <summary>
        /// Order matters: the panel must exist before anything touches it, keys are read before
        /// text so the opening press is seen first, and typed text is read before the gate so an
        /// Enter is still submitted.
        /// </summary>
        private void Tick()
        {
            EnsurePanel();
            DropHistoryOnRaceChange();
            HandleToggleKey();
            HandleFocusKey();

            if (_writing)
                ReadTypedCharacters();

            string gateReason = GateReason();
            bool visible = gateReason == null;
            LogGateChange(gateReason, visible);

            // Hiding also leaves writing mode, so the pause and hotkey locks never stay on while
            // the panel is gone.
            if (!visible)
            {
                StopWriting();
                SetPanelActive(false);
                _lastVisible = false;
                return;
            }

            SeedHintOnce();
            SetPanelActive(true);
            NativeUiFactory.EnsureCanvasAlive();
            // ChatY is negated because the panel is anchored at the top-left and y grows upward;
            // ChatY = 100 places it 100 px below the top edge.
            _panel.anchoredPosition = new Vector2(Plugin.ChatX.Value, -Plugin.ChatY.Value);
            Render();
            _lastVisible = true;
        }

        // ------------------------------------------------------------------ Sichtbarkeit

        private void EnsurePanel()
        {
            // Unity's overloaded == treats a destroyed object as null, so this catches a panel
            // whose canvas was destroyed while _built still says it exists.
            if (_built && _panel == null)
            {
                // Die Engine hat den Canvas gewechselt/vernichtet - die Referenzen sind jetzt Null.
                // Sauber neu bauen statt weiterzulaufen.
                RankedLog.Warning("[LiveChat] Panel war weg (Canvas neu) - wird neu gebaut.");
                StopWriting();
                _built = false;
                // The slot lists are emptied so BuildPanel does not mix dead objects with new
                // ones.
                _rows.Clear();
                _rowChips.Clear();
            }

            if (!_built)
                BuildPanel();
        }

        private void DropHistoryOnRaceChange()
        {
            // Neues Rennen (anderer Einladungscode): der alte Verlauf wird verworfen.
            string code = RaceService.Instance?.CurrentRace?.InviteCode;
            // Ordinary string equality, so a change from one code to another, or to or from null,
            // counts as a new race.
            if (code == _historyRaceCode) return;

            _historyRaceCode = code;
            if (_entries.Count > 0)
            {
                RankedLog.Info($"[LiveChat] Verlauf geleert ({_entries.Count} Zeile(n)) - "
                               + "neues Rennen: " + (code ?? "keines") + ".");
                _entries.Clear();
            }

            // Resetting the flag lets the idle hint be added again for the new race, since the old
            // one was just cleared.
            _seededHint = false;
            StopWriting();
        }

        private void SetPanelActive(bool active)
        {
            // Only calls SetActive on a real change, so a steady state does no per-frame
            // activation work.
            if (_panel != null && _panel.gameObject.activeSelf != active)
                _panel.gameObject.SetActive(active);
        }

        /// Warum gerade nichts gezeigt wird (null = sichtbar).
        private string GateReason()
        {
            // The checks run in a fixed order and the first match wins; preview mode skips only
            // the race and scene checks, not the setting or the user toggle.
            if (!Plugin.ChatEnabled.Value) return "in den Einstellungen abgeschaltet";
            if (_hiddenByUser) return $"per Toggle ({Plugin.ChatToggleKey.Value}) ausgeblendet";
            if (PreviewMode) return null;
            if (!ModeAllows()) return "kein Live Race aktiv (Einstellungen: 'IMMER' waehlen zum Testen)";
            if (!ZoneAllows()) return "falsche Szene (" + SceneManager.GetActiveScene().name
                                      + ") - nur Flughafen und Level_*";
            return null;
        }

        /// <summary>
        /// Returns true whenever the outside-race setting is on, whether or not a race service
        /// exists.
        /// </summary>
        private static bool ModeAllows()
        {
            if (Plugin.ChatOutsideRace.Value) return true;
            return RaceService.Instance != null && RaceService.Instance.InRace;
        }

        private static bool ZoneAllows()
        {
            // For a scene named Level_3 the prefix check passes; for one containing airport in any
            // case the second check passes; Level_ must match exactly with that case.
            string scene = SceneManager.GetActiveScene().name;
            if (string.IsNullOrEmpty(scene)) return false;               // keine Szene aktiv
            return scene.StartsWith("Level_", StringComparison.Ordinal)
                   || scene.IndexOf("Airport", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Logs only transitions: becoming visible once, and a hide reason once per distinct
        /// reason.
        /// </summary>
        private void LogGateChange(string reason, bool visible)
        {
            if (visible && !_lastVisible)
            {
                RankedLog.Info("[LiveChat] Sichtbar.");
                _lastGateReason = null;
            }
            else if (!visible && reason != _lastGateReason)
            {
                RankedLog.Info("[LiveChat] Verborgen: " + reason);
                _lastGateReason = reason;
            }
        }

        /// Die Hilfszeile nennt die belegte Fokus-Taste. Einmal beim ersten Einblenden gesetzt.
        private void SeedHintOnce()
        {
            // Runs only on the first visible frame after hidden, at most once per race, and never
            // when no focus key is set, since the hint names that key.
            if (_seededHint || _lastVisible || Plugin.ChatFocusKey.Value == KeyCode.None)
                return;
            _seededHint = true;
            _entries.Add(new ChatEntry
            {
                Kind = ChatEntryKind.Local,
                Body = Loc.T("chat.idleHint", KeyLabels.Describe(Plugin.ChatFocusKey.Value)),
                ReceivedAt = Time.realtimeSinceStartup
            });
        }

        // ------------------------------------------------------------------ Eingabe

        private void HandleToggleKey()
        {
            // Beim Tippen nicht umschalten - die Taste gehoert dann zum Text.
            if (_writing || ModalGuard.HotkeysSuppressed) return;

            // Skipped while writing or while other hotkeys are suppressed, so the key can be typed
            // as text.
            KeyCode key = Plugin.ChatToggleKey.Value;
            if (key == KeyCode.None) return;
            if (!Input.GetKeyDown(key)) return;

            _hiddenByUser = !_hiddenByUser;
            RankedLog.Info("[LiveChat] Sichtbarkeit umgeschaltet -> " + (_hiddenByUser ? "aus" : "an") + ".");
        }

        /// <summary>
        /// Returns early while writing, so a second press of the focus key is read as a typed
        /// character and does not reopen the line.
        /// </summary>
        private void HandleFocusKey()
        {
            KeyCode key = Plugin.ChatFocusKey.Value;
            if (_writing || key == KeyCode.None) return;
            if (!Input.GetKeyDown(key)) return;

            // Each refusal is logged with its reason, so a key press that seems to do nothing can
            // be traced.
            if (ModalGuard.HotkeysSuppressed)
            {
                RankedLog.Info($"[LiveChat] {key} ignoriert: eine Tastenerfassung laeuft.");
                return;
            }
            if (ModalGuard.AnyOpen)
            {
                RankedLog.Info($"[LiveChat] {key} ignoriert: ein RankedPeak-Fenster ist offen.");
                return;
            }
            string reason = GateReason();
            if (reason != null)
            {
                RankedLog.Info($"[LiveChat] {key} ignoriert: {reason}");
                return;
            }

            StartWriting();
        }

        private void StartWriting()
        {
            _writing = true;
            // Remembered so ReadTypedCharacters skips this frame, whose inputString still holds
            // the press that opened the line.
            _writingSinceFrame = Time.frameCount;
            _composing.Length = 0;
            // Clears any old cancel so a stale request cannot close the new line at once.
            _cancelRequested = false;
            _lastComposition = string.Empty;
            TypingActive = true;            // sperrt die Pause im PauseMenuPatch
            ModalGuard.TextInputActive = true;   // andere Hotkeys ruhen waehrend des Tippens
            EnableIme();
            RankedLog.Info("[LiveChat] Schreibmodus an.");
        }

        /// <summary>
        /// Legacy Input and the Input System are switched separately, each in its own try, so a
        /// failure in one does not stop the other.
        /// </summary>
        private void EnableIme()
        {
            try
            {
                // Captures the mode only if none is held, so calling this twice does not overwrite
                // the saved value with On.
                if (!_imeModeBefore.HasValue)
                    _imeModeBefore = Input.imeCompositionMode;
                Input.imeCompositionMode = IMECompositionMode.On;
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[LiveChat] IME nicht einschaltbar (Legacy): " + ex.Message);
            }

            try
            {
                Keyboard.current?.SetIMEEnabled(true);
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[LiveChat] IME nicht einschaltbar (InputSystem): " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing if no mode was captured; otherwise restores the saved legacy mode, disables
        /// Input System IME and clears the capture.
        /// </summary>
        private void RestoreIme()
        {
            if (!_imeModeBefore.HasValue) return;

            try
            {
                Input.imeCompositionMode = _imeModeBefore.Value;
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[LiveChat] IME-Modus nicht zurueckgesetzt (Legacy): " + ex.Message);
            }

            try
            {
                Keyboard.current?.SetIMEEnabled(false);
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[LiveChat] IME-Modus nicht zurueckgesetzt (InputSystem): " + ex.Message);
            }

            _imeModeBefore = null;
            _lastComposition = string.Empty;
        }

        /// <summary>
        /// Any exception from reading the composition gives an empty string, which callers treat as
        /// no composition.
        /// </summary>
        private static string CurrentComposition()
        {
            try
            {
                return Input.compositionString ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Points the IME candidate window at the bottom-left corner of the input box.
        /// </summary>
        private void PlaceImeWindow(RectTransform anchor)
        {
            try
            {
                Vector3[] corners = new Vector3[4];
                anchor.GetWorldCorners(corners);
                Canvas canvas = anchor.GetComponentInParent<Canvas>();
                // A null camera is what WorldToScreenPoint expects for an overlay canvas; other
                // canvases use their own world camera.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                // Screen points count y from the bottom, so y is flipped: with a 1080 px screen, y
                // = 100 becomes 980.
                Input.compositionCursorPos = new Vector2(screen.x, Screen.height - screen.y);
            }
            catch (Exception)
            {
            }
        }

        private void StopWriting()
        {
            // Returns early when nothing is active, so calling this every hidden frame does not
            // reset the IME each time.
            if (!_writing && !TypingActive && !ModalGuard.TextInputActive) return;
            _writing = false;
            _composing.Length = 0;
            TypingActive = false;
            ModalGuard.TextInputActive = false;
            RestoreIme();
        }

        private void ReadTypedCharacters()
        {
            // Abbruch per ESC oder ueber RequestCancel() aus dem Pause-Hook.
            if (_cancelRequested || Input.GetKeyDown(KeyCode.Escape))
            {
                RankedLog.Info("[LiveChat] Schreibmodus abgebrochen (Pause/ESC).");
                // Pause stays swallowed through two more frames, so the same ESC press does not
                // also open the pause menu after writing ends.
                _swallowPauseUntilFrame = Time.frameCount + 2;
                StopWriting();
                return;
            }

            // Den Frame, in dem der Schreibmodus eroeffnet wird, nicht lesen: inputString traegt dort noch
            // den Tastendruck, der den Modus geoeffnet hat.
            if (Time.frameCount == _writingSinceFrame) return;

            // Lief eben noch eine IME-Komposition, gehoert die Ruecktaste ihr und nicht dem Text.
            bool hadComposition = _lastComposition.Length > 0;
            // Read before the loop so the backspace check uses the previous frame's composition
            // state.
            _lastComposition = CurrentComposition();

            // inputString holds all characters typed since the last frame, so several may be
            // handled in one call.
            foreach (char c in Input.inputString)
            {
                // Enter submits at once and returns, so any characters after it in this frame's
                // input are dropped.
                if (c == '\n' || c == '\r')
                {
                    Submit();
                    return;
                }

                if (c == '\b')
                {
                    // Deletes one UTF-16 unit; if a high surrogate is left at the end, it is
                    // removed too, so an emoji stored as a pair goes in one press.
                    if (!hadComposition && _composing.Length > 0)
                    {
                        _composing.Length--;
                        if (_composing.Length > 0 && char.IsHighSurrogate(_composing[_composing.Length - 1]))
                            _composing.Length--;
                    }
                    continue;
                }

                // Steuerzeichen weg - Gegenstellen wuerden sonst Absaetze/Leerzeilen im Chat sehen.
                if (c >= 32 && c != 127 && _composing.Length < 200)
                    _composing.Append(c);
            }
        }

        /// <summary>
        /// Trims the text, then ends writing before sending, so mode state is reset even if sending
        /// fails or the text is empty.
        /// </summary>
        private void Submit()
        {
            string text = _composing.ToString().Trim();
            StopWriting();

            // A line that was empty or only spaces sends nothing and adds no local notice.
            if (text.Length == 0) return;

            RaceLiveConnection conn = RaceLiveConnection.Instance;
            // When not connected, the text is not queued; a local notice line is added to the
            // history instead.
            if (conn != null && conn.IsConnected)
            {
                RankedLog.Info("[LiveChat] Sende: " + text);
                conn.SendChat(text);
            }
            else
            {
                RankedLog.Warning("[LiveChat] Nicht verbunden - Zeile nicht gesendet.");
                _entries.Add(new ChatEntry
                {
                    Kind = ChatEntryKind.Local,
                    Body = Loc.T("chat.notConnected"),
                    ReceivedAt = Time.realtimeSinceStartup
                });
            }
        }

        // ------------------------------------------------------------------ Anzeige

        private void Render()
        {
            // Uses unscaled real time, so fading keeps running while game time is paused or
            // slowed.
            float now = Time.realtimeSinceStartup;
            List<ChatEntry> source = PreviewMode ? PreviewEntries() : _entries;

            // Linger time is at least 1 s, so a setting of 0 or less still shows a line for one
            // second before the fade.
            float linger = Mathf.Max(1f, Plugin.ChatFadeSeconds.Value);
            float textWidth = PanelWidth - (2f * Padding);

            // Dunkler Block nur waehrend des Schreibens - im passiven Zeigen bleibt das
            // Fenster durchsichtig und ueber der Spielwelt.
            _background.color = _writing ? BgWriting : Color.clear;

            float top = Padding;
            // 212 - 10 - 26 - 6 = 170: rows fill upward from here toward top = 10, giving 160 px,
            // or eight rows at minimum height.
            float y = PanelHeight - Padding - InputHeight - InputGap;    // Zeilen von unten nach oben
            int used = 0;

            // Walks from newest to oldest until every slot is used, placing each line above the
            // previous one.
            for (int i = source.Count - 1; i >= 0 && used < _rows.Count; i--)
            {
                ChatEntry entry = source[i];
                // A line's clock starts when it is first drawn, not when it arrived, so lines
                // received while hidden still show in full.
                if (!entry.Seen)                                        // erste Anzeige → Zeit starten
                {
                    entry.Seen = true;
                    entry.ReceivedAt = now;
                }

                float alpha = 1f;
                if (!_writing && !PreviewMode)
                {
                    float age = now - entry.ReceivedAt;
                    // With linger 8 and age 8.7, alpha = 1 - 0.7 / 1.4 = 0.5; faded lines are
                    // skipped without using a slot.
                    alpha = age <= linger ? 1f : Mathf.Clamp01(1f - ((age - linger) / FadeDuration));
                    if (alpha <= 0.01f) continue;
                }

                string bodyText = Measure(entry, textWidth);
                float rowTop = y - entry.LayoutHeight;
                // A line that does not fit stops the loop, so older lines never appear above a
                // gap.
                if (rowTop < top) break;                                // voll
                y = rowTop;

                TextMeshProUGUI row = _rows[used];
                NativeUiFactory.Place(row.rectTransform, Padding, rowTop, textWidth, entry.LayoutHeight);
                row.text = bodyText;
                row.alpha = alpha;
                row.gameObject.SetActive(true);

                Image chip = _rowChips[used];
                // While writing, the dark background replaces the per-row chips.
                if (_writing)
                {
                    chip.gameObject.SetActive(false);
                }
                else
                {
                    // Chip width follows the measured text width, not the full row, so a short
                    // line gets a short chip.
                    float w = entry.LayoutWidth + (ChipPadding * 2f);
                    NativeUiFactory.Place(chip.rectTransform, Padding - ChipPadding, rowTop, w, entry.LayoutHeight);
                    // Chip alpha is scaled by the line's alpha, so chip and text fade together.
                    chip.color = new Color(RowChip.r, RowChip.g, RowChip.b, RowChip.a * alpha);
                    chip.gameObject.SetActive(true);
                }

                used++;
            }

            // Slots not used this frame are hidden, so old text does not stay on screen.
            for (int i = used; i < _rows.Count; i++)
                SetRowVisible(i, false);

            RenderInput(now, textWidth);
        }

        /// <summary>
        /// Shows or hides the input parts and sets the panel height; the panel size is written
        /// every frame, even when not writing.
        /// </summary>
        private void RenderInput(float now, float inner)
        {
            _inputFill.gameObject.SetActive(_writing);
            _inputLabel.gameObject.SetActive(_writing);
            _hintLabel.gameObject.SetActive(_writing);

            // Die Oberkante der Eingabezeile ist fest - waechst die Zeile, wird das Panel hoeher.
            float inputTop = PanelHeight - Padding - InputHeight;
            float inputHeight = InputHeight;

            if (_writing)
            {
                // Repeat over 1.06 s shows the caret in the first half: at now = 10.0 the phase is
                // 0.46, so the caret shows.
                float caretAlpha = Mathf.Repeat(now, CaretBlinkSeconds * 2f) < CaretBlinkSeconds ? 1f : 0f;
                string composition = CurrentComposition();

                // Both typed and composed text are inside noparse, so angle brackets the user
                // types show as plain text.
                string underlined = composition.Length > 0
                    ? "<u><noparse>" + composition + "</noparse></u>"
                    : string.Empty;
                string preview = $"> <noparse>{_composing}</noparse>{underlined}";
                string shown = preview + (caretAlpha > 0f ? "|" : " ");

                float labelWidth = inner - HintWidth - 16f;
                // Measured with a caret always added, so the height does not change as the caret
                // blinks.
                float preferredHeight = _inputLabel.GetPreferredValues(preview + "|", labelWidth, 0f).y;
                // Label width is 440 - 150 - 16 = 274; if the text needs 40 px, the input becomes
                // 48 px and the panel 176 + 48 + 10 = 234 px tall.
                inputHeight = Mathf.Max(InputHeight, preferredHeight + 8f);

                NativeUiFactory.Place(_inputFill.rectTransform, Padding, inputTop, inner, inputHeight);
                NativeUiFactory.Place(_inputLabel.rectTransform, 18f, inputTop + 4f, labelWidth, inputHeight - 8f);
                NativeUiFactory.Place(_hintLabel.rectTransform, PanelWidth - HintWidth - Padding - 8f,
                    inputTop + 4f, HintWidth, 18f);
                _inputLabel.text = shown;
                _hintLabel.text = Loc.T("chat.hint");
                PlaceImeWindow(_inputFill.rectTransform);
            }

            _panel.sizeDelta = new Vector2(PanelWidth, inputTop + inputHeight + Padding);
        }

        /// Misst die Zeile einmal je Text und Breite und merkt sich Breite und Hoehe.
        private string Measure(ChatEntry entry, float messageWidth)
        {
            // The cache is keyed on the formatted text and the width; a change in either, such as
            // a new language string, forces a new measurement.
            string text = Format(entry);
            if (entry.LayoutText == text && Mathf.Approximately(entry.LayoutForWidth, messageWidth))
                return text;

            // Row 0 serves as the measuring probe, so BuildPanel must have created at least one
            // row first.
            TextMeshProUGUI probe = _rows[0];
            Vector2 size = probe.GetPreferredValues(text, messageWidth, 0f);

            entry.LayoutText = text;
            entry.LayoutForWidth = messageWidth;
            // Width is capped at the wrap width; height is at least RowHeight, so an empty line
            // still takes 20 px.
            entry.LayoutWidth = Mathf.Min(size.x, messageWidth);
            entry.LayoutHeight = Mathf.Max(size.y, RowHeight);
            return text;
        }

        private void SetRowVisible(int index, bool visible)
        {
            _rows[index].gameObject.SetActive(visible);
            _rowChips[index].gameObject.SetActive(visible);
        }

        private string Format(ChatEntry entry)
        {
            // Non-player lines are not escaped, so markup inside their Body is applied.
            if (entry.Kind != ChatEntryKind.Player)
            {
                string sys = ColorUtility.ToHtmlStringRGB(TextSystem);
                return $"<color=#{sys}>{entry.Body}</color>";
            }

            // Player lines show the name in gold when Mine is set and in blue otherwise, each part
            // escaped through PlainText.
            string named = ColorUtility.ToHtmlStringRGB(entry.Mine ? NameMine : NameOther);
            string body = ColorUtility.ToHtmlStringRGB(TextBody);
            return $"<color=#{named}>{PlainText(entry.Name)}</color>  <color=#{body}>{PlainText(entry.Body)}</color>";
        }

        /// Spielertext wird als reiner Text gezeigt: Tags darin bleiben sichtbar und wirken nicht.
        private static string PlainText(string value)
        {
            // A zero-width space is put between < and /, so a closing noparse tag inside player
            // text cannot end the escape; a</noparse><b> shows literally.
            string text = (value ?? string.Empty).Replace("</", "<\u200B/");
            return "<noparse>" + text + "</noparse>";
        }

        /// Beispielzeilen fuer die Vorschau: eine Systemzeile, zwei fremde und eine eigene Nachricht.
        private List<ChatEntry> PreviewEntries()
        {
            if (_previewCache != null) return _previewCache;
            // Every entry is marked Seen, so Render never resets their timers; preview mode also
            // skips fading.
            _previewCache = new List<ChatEntry>
            {
                new ChatEntry { Kind = ChatEntryKind.System, Body = Loc.T("chat.sys.join", "Racer 2"), Seen = true },
                new ChatEntry { Kind = ChatEntryKind.Player, Name = "Racer 2", Body = "gl hf", Seen = true },
                new ChatEntry { Kind = ChatEntryKind.Player, Name = "Racer 3", Body = "one sec, loading", Seen = true },
                new ChatEntry { Kind = ChatEntryKind.Player, Name = Loc.T("common.you"), Body = "ready", Mine = true, Seen = true }
            };
            return _previewCache;
        }

        private void BuildPanel()
        {
            // Set first so a failure partway through does not cause a rebuild on every frame.
            _built = true;

            Image backing = PeakWindowStyle.CreateSurface(NativeUiFactory.GetCanvas().transform,
                "RankedPeak_LiveChat", Color.clear, 12);
            _background = backing;

            _panel = (RectTransform)backing.transform;
            // Anchored and pivoted at the top-left corner, so anchoredPosition moves the top-left
            // corner and height changes grow downward.
            _panel.anchorMin = new Vector2(0f, 1f);
            _panel.anchorMax = new Vector2(0f, 1f);
            _panel.pivot = new Vector2(0f, 1f);                          // oben links verankert, waechst nach unten
            _panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);

            float textWidth = PanelWidth - (2f * Padding);

            _rows.Clear();
            _rowChips.Clear();
            // Builds the fixed number of slots; the positions given here are only a start, since
            // Render places each used slot every frame.
            for (int i = 0; i < Rows; i++)
            {
                Image chip = PeakWindowStyle.CreateSurface(_panel, $"Row{i}_Chip", RowChip, 5);
                NativeUiFactory.Place(chip.rectTransform, Padding - ChipPadding,
                    Padding + (i * RowHeight), textWidth, RowHeight);
                chip.gameObject.SetActive(false);
                _rowChips.Add(chip);

                TextMeshProUGUI row = PeakWindowStyle.CreateText(
                    _panel, $"Row{i}",
                    string.Empty, 15f, TextBody,
                    TextAlignmentOptions.TopLeft, false, 0f);
                // Rows wrap and may overflow their rect, so Measure's preferred height decides how
                // much space a line really takes.
                row.textWrappingMode = TextWrappingModes.Normal;
                row.overflowMode = TextOverflowModes.Overflow;

                NativeUiFactory.Place(row.rectTransform, Padding,
                    Padding + (i * RowHeight), textWidth, RowHeight);
                row.gameObject.SetActive(false);
                _rows.Add(row);
            }

            // Eingabezeile unter den Zeilen, nur im Schreibmodus sichtbar

            float footerTop = PanelHeight - Padding - InputHeight;

            _inputFill = PeakWindowStyle.CreateSurface(_panel, "InputFill", InputFill, 6);
            NativeUiFactory.Place(_inputFill.rectTransform, Padding, footerTop, textWidth, InputHeight);
            _inputFill.gameObject.SetActive(false);

            _inputLabel = PeakWindowStyle.CreateText(
                _panel, "Input", string.Empty, 15f, TextBody, TextAlignmentOptions.TopLeft, false, 0f);
            _inputLabel.textWrappingMode = TextWrappingModes.Normal;
            _inputLabel.overflowMode = TextOverflowModes.Overflow;
            NativeUiFactory.Place(_inputLabel.rectTransform, 18f, footerTop,
                textWidth - HintWidth - 16f, InputHeight);
            _inputLabel.gameObject.SetActive(false);

            _hintLabel = PeakWindowStyle.CreateText(
                _panel, "Hint", string.Empty, 12f, TextSystem, TextAlignmentOptions.TopRight, false, 0f);
            _hintLabel.textWrappingMode = TextWrappingModes.NoWrap;
            NativeUiFactory.Place(_hintLabel.rectTransform,
                PanelWidth - HintWidth - Padding - 8f, footerTop, HintWidth, InputHeight);
            _hintLabel.gameObject.SetActive(false);

            // The panel starts inactive; Tick turns it on only when GateReason allows.
            _panel.gameObject.SetActive(false);

            RankedLog.Info($"[LiveChat] Panel gebaut. Fokus={Plugin.ChatFocusKey.Value}, "
                           + $"Toggle={Plugin.ChatToggleKey.Value}, Pos=({Plugin.ChatX.Value:0},{Plugin.ChatY.Value:0}), "
                           + $"Enabled={Plugin.ChatEnabled.Value}, OutsideRace={Plugin.ChatOutsideRace.Value}.");
        }
    }
}
