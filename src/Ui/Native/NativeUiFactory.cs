/*
 * Builds a mod's own screen-space overlay UI out of code-made Unity objects: one persistent
 * overlay canvas, fonts taken from the running game, a generated rounded wood sprite, and helpers
 * that create panels, labels and buttons and position them from the top-left. GetCanvas creates
 * the canvas lazily. EnsureCanvasAlive and EnsureTopMost are meant to be called repeatedly to
 * recover it and keep it above the game's own overlay canvases. GetFont and GetDetailFont cache
 * their pick and pass it through EnsureWideCharacterSupport, which attaches loaded fonts that can
 * draw missing scripts as fallbacks. CreateLabel and CreateButton pull fonts and the sprite
 * through these caches, so all widgets share one look.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    public static class NativeUiFactory
    {
        /// <summary>
        /// The single overlay canvas. Unity's overloaded == makes a destroyed canvas compare equal
        /// to null, which is how GetCanvas and EnsureCanvasAlive notice it is gone.
        /// </summary>
        private static Canvas _canvas;
        private static TMP_FontAsset _font;
        /// <summary>
        /// Set only once a font was actually chosen. If every search comes up empty, it stays false
        /// and the next GetFont call searches again.
        /// </summary>
        private static bool _fontSearched;

        // Schrift für Detail-Inhalte.
        private static TMP_FontAsset _detailFont;
        /// <summary>
        /// Set after the first detail search whatever its result, so a missing detail font is
        /// looked for only once. After that, callers get GetFont's font.
        /// </summary>
        private static bool _detailFontSearched;

        // PEAK-Palette (handgemalte Holztafel).
        public static readonly Color PanelBackground = new Color(0.06f, 0.05f, 0.04f, 0.85f);
        /// <summary>
        /// Used by SetButtonSelected as the label color of a selected button.
        /// </summary>
        public static readonly Color Accent = new Color(1f, 0.8f, 0.35f);
        // Kein weißer Text — warmer Creme-Ton, passend zu PEAK.
        public static readonly Color TextPrimary = new Color(0.98f, 0.94f, 0.82f);
        public static readonly Color TextSecondary = new Color(0.92f, 0.84f, 0.68f);
        public static readonly Color Good = new Color(0.6f, 0.95f, 0.5f);
        public static readonly Color Bad = new Color(0.95f, 0.45f, 0.35f);

        public static Canvas GetCanvas()
        {
            // A destroyed canvas counts as null here, so it is rebuilt instead of returning a dead
            // reference.
            if (_canvas != null)
            {
                return _canvas;
            }

            var go = new GameObject("RankedPeak_NativeCanvas");
            // Keeps the canvas alive across scene loads, so panels built under it are not lost
            // when the game changes scene.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Starting order 100 matches the floor that EnsureTopMost later enforces.
            _canvas.sortingOrder = 100;

            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layouts are authored against 1920x1080. With match 0.5 the scale blends width and
            // height, so at 3840x2160 everything is drawn at twice its authored size.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster on the canvas, buttons created under it would receive no clicks.
            go.AddComponent<GraphicRaycaster>();
            return _canvas;
        }

        // Canvas neu, falls Unity es zerstört hat.
        public static bool EnsureCanvasAlive()
        {
            // A destroyed canvas takes all its child panels with it, hence the false return
            // telling the caller to rebuild them.
            if (_canvas == null)
            {
                RankedLog.Warning("[NativeUI] Overlay-Canvas war zerstoert - wird neu erstellt (Panels bauen sich neu).");
                GetCanvas();
                // Frisch erstellt: false, damit der Aufrufer seine Panels neu baut.
                return false;
            }
            // Deactivation keeps the children, so switching it back on is enough and the method
            // returns true.
            if (!_canvas.gameObject.activeSelf)
            {
                // Nicht-destruktiv deaktiviert (Ladescreen/Szenenwechsel) — wieder anknipsen.
                RankedLog.Warning("[NativeUI] Overlay-Canvas war deaktiviert (Ladescreen?) - reaktiviert.");
                _canvas.gameObject.SetActive(true);
            }
            if (!_canvas.enabled)
            {
                _canvas.enabled = true;
            }
            return true;
        }

        // Das Overlay muss über allen anderen Overlay-Canvases liegen.
        public static void EnsureTopMost()
        {
            if (_canvas == null)
            {
                return;
            }

            // Starting at 0 means foreign canvases with negative orders never raise the target.
            int maxSortingOrder = 0;
            Canvas maxCanvas = null;
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (Canvas candidate in canvases)
            {
                // Only other active overlay canvases compete with this one, so camera and
                // world-space canvases and the canvas itself are skipped.
                if (candidate == _canvas || !candidate.isActiveAndEnabled || candidate.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    continue;
                }
                if (candidate.sortingOrder > maxSortingOrder)
                {
                    maxSortingOrder = candidate.sortingOrder;
                    maxCanvas = candidate;
                }
            }

            // Ten above the highest foreign order, never below 100 and never above the cap.
            // Foreign 50 gives 100, foreign 200 gives 210, and foreign 32767 gives min(32767,
            // 32777) = 32767, a tie.
            int desiredOrder = Math.Min(MaxSortingOrder, Math.Max(100, maxSortingOrder + 10));
            if (_canvas.sortingOrder != desiredOrder)
            {
                _canvas.sortingOrder = desiredOrder;
            }

            // A tie can only arise at the cap. Toggling the object off and on re-registers the
            // canvas so it is drawn after the other canvas of equal order.
            if (desiredOrder <= maxSortingOrder && _canvas.gameObject.activeSelf)
            {
                // Gleichstand: Overlay neu anmelden, damit es zuletzt gezeichnet wird.
                try
                {
                    _canvas.gameObject.SetActive(false);
                    _canvas.gameObject.SetActive(true);
                }
                catch (Exception ex)
                {
                    RankedLog.Warning("[NativeUI] Neuanmeldung des Overlays fehlgeschlagen: " + ex.Message);
                }
            }

            try
            {
                // Logs only when the chosen order or the highest foreign order changed since the
                // last report, so calling this every frame does not flood the log.
                if (desiredOrder == _lastReportedOrder && maxSortingOrder == _lastReportedMax)
                {
                    return;
                }
                _lastReportedOrder = desiredOrder;
                _lastReportedMax = maxSortingOrder;
                string maxName = maxCanvas != null ? maxCanvas.name : "keiner";
                if (desiredOrder <= maxSortingOrder)
                {
                    RankedLog.Info("[NativeUI] Order-Gleichstand bei " + desiredOrder + " mit '" + maxName + "' - Overlay neu angemeldet, damit es zuletzt gezeichnet wird.");
                }
                else
                {
                    RankedLog.Info("[NativeUI] Overlay auf Order " + desiredOrder + " (hoechster fremder: " + maxSortingOrder + " '" + maxName + "', " + canvases.Length + " Canvases).");
                }
            }
            catch (Exception)
            {
            }
        }

        public static TMP_FontAsset GetFont()
        {
            // The cached path still runs the fallback check, because a font whose fallbacks could
            // not be attached earlier is retried once other fonts have loaded.
            if (_font != null || _fontSearched)
            {
                EnsureWideCharacterSupport(_font);
                return _font;
            }

            // Priorität 1: PEAK-Display-Font aus Resources.
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that no scene object references,
                // so fonts not yet shown in the scene are found too.
                TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (fonts != null && fonts.Length > 0)
                {
                    // The full candidate list goes to the debug log before matching, which shows
                    // what names are available when no match is found.
                    var names = new System.Text.StringBuilder();
                    foreach (TMP_FontAsset f in fonts)
                    {
                        if (names.Length > 0)
                        {
                            names.Append(", ");
                        }
                        names.Append(f.name);
                    }
                    RankedLog.Debug("[NativeUI] Font-Kandidaten (Resources): " + names.ToString());
                    foreach (TMP_FontAsset f in fonts)
                    {
                        string fontName = f.name;
                        // The first case-insensitive name match wins and ends the search
                        // immediately.
                        if (fontName.IndexOf("daruma", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _font = f;
                            _fontSearched = true;
                            RankedLog.Debug("[NativeUI] PEAK-Display-Font gefunden: " + _font.name + ".");
                            EnsureWideCharacterSupport(_font);
                            return _font;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[NativeUI] Font-Namens-Suche fehlgeschlagen: " + ex.Message);
            }

            // Priorität 2: Der Font, den die Szene am stärksten benutzt. Kleine Schrift zählt weniger.
            try
            {
                // Only text objects present in loaded scenes count here, so the result depends on
                // what UI is on screen at the time of the first call.
                TextMeshProUGUI[] texts = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
                if (texts != null && texts.Length > 0)
                {
                    var counts = new Dictionary<TMP_FontAsset, float>();
                    foreach (TextMeshProUGUI label in texts)
                    {
                        if (label.font == null)
                        {
                            continue;
                        }
                        float score;
                        counts.TryGetValue(label.font, out score);
                        // TryGetValue leaves score at 0 for a new font. Each label adds 1 plus
                        // fontSize/20, so three 20pt labels give 3 × 2 = 6 while one 60pt label
                        // gives 1 + 3 = 4.
                        counts[label.font] = score + 1f + label.fontSize / 20f;
                    }
                    TMP_FontAsset best = null;
                    // Every counted font scores above 1, so any non-empty tally yields a best. On
                    // equal scores the first font enumerated is kept.
                    float bestScore = 0f;
                    foreach (KeyValuePair<TMP_FontAsset, float> kv in counts)
                    {
                        RankedLog.Debug("[NativeUI] Font-Kandidat (Szene): " + kv.Key.name + " (Score " + kv.Value.ToString("F1") + ")");
                        if (kv.Value > bestScore)
                        {
                            best = kv.Key;
                            bestScore = kv.Value;
                        }
                    }
                    if (best != null)
                    {
                        _font = best;
                        RankedLog.Debug("[NativeUI] UI-Font aus Szene uebernommen: " + _font.name + ".");
                        _fontSearched = true;
                        EnsureWideCharacterSupport(_font);
                        return _font;
                    }
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[NativeUI] Szenen-Font-Suche fehlgeschlagen: " + ex.Message);
            }

            // Last resort when neither the name match nor the scene tally produced a font.
            try
            {
                TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (fonts != null && fonts.Length > 0)
                {
                    // Icon-/Emoji-Fonts sind selten die Haupt-Schrift — bevorzuge einen normalen Font.
                    foreach (TMP_FontAsset f in fonts)
                    {
                        // _font is still null at this point, so the first name without icon, emoji
                        // or sprite is taken, or fonts[0] if every name contains one of them.
                        string n = f.name.ToLowerInvariant();
                        if (!n.Contains("icon") && !n.Contains("emoji") && !n.Contains("sprite"))
                        {
                            _font = f;
                            break;
                        }
                    }
                    if (_font == null)
                    {
                        _font = fonts[0];
                    }
                    // Only reached with at least one font, so _font is non-null whenever the flag
                    // is set here.
                    _fontSearched = true;
                    RankedLog.Debug("[NativeUI] Font aus Resources: " + _font.name + " (aus " + fonts.Length + ").");
                    EnsureWideCharacterSupport(_font);
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[NativeUI] Font-Suche fehlgeschlagen: " + ex.Message);
            }

            return _font;
        }

        public static TMP_FontAsset GetDetailFont()
        {
            // After the first search a missing detail font is not looked for again. GetFont
            // supplies the font instead.
            if (_detailFont != null || _detailFontSearched)
            {
                EnsureWideCharacterSupport(_detailFont);
                return _detailFont != null ? _detailFont : GetFont();
            }

            try
            {
                TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (fonts != null)
                {
                    foreach (TMP_FontAsset f in fonts)
                    {
                        // The first font whose name contains "pangolin", ignoring case, becomes
                        // the detail font.
                        if (f.name.IndexOf("pangolin", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _detailFont = f;
                            RankedLog.Debug("[NativeUI] Detail-Font gefunden: " + _detailFont.name + ".");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[NativeUI] Detail-Font-Suche fehlgeschlagen: " + ex.Message);
            }
            // Set even when the search threw or found nothing, unlike GetFont's flag.
            _detailFontSearched = true;
            // Auch der Detail-Font bekommt die Ersatz-Liste.
            EnsureWideCharacterSupport(_detailFont);
            return _detailFont != null ? _detailFont : GetFont();
        }

        // --- Schriftsysteme nachrüsten ---
        // Steam-Namen enthalten oft Katakana, Hangul oder Kyrillisch — fehlende Schriftsysteme
        // werden über Ersatz-Fonts (fallbackFontAssetTable) nachgerüstet.
        public static void EnsureWideCharacterSupport(TMP_FontAsset font)
        {
            // Fonts in _fallbackChecked are done. A font that still lacks scripts with no donor
            // available is deliberately left out of the set, so each later call tries again.
            if (font == null || _fallbackChecked.Contains(font))
            {
                return;
            }
            try
            {
                var missing = new List<char>();
                foreach (char probe in ScriptProbes)
                {
                    // Fallbacks are searched here, so a script the font already covers through an
                    // existing fallback does not count as missing.
                    if (!font.HasCharacter(probe, searchFallbacks: true, tryAddCharacter: false))
                    {
                        missing.Add(probe);
                    }
                }
                if (missing.Count == 0)
                {
                    _fallbackChecked.Add(font);
                    return;
                }
                // Creating the table lets donors be appended even when the asset shipped without
                // one.
                if (font.fallbackFontAssetTable == null)
                {
                    font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                }
                int added = 0;
                foreach (TMP_FontAsset donor in GetFallbackDonors())
                {
                    // Skips the font itself and donors already in its table, so repeated calls
                    // never add duplicates.
                    if (donor == null || donor == font || font.fallbackFontAssetTable.Contains(donor))
                    {
                        continue;
                    }
                    bool useful = false;
                    foreach (char c in missing)
                    {
                        // Donors are tested without their own fallbacks, so a donor counts only
                        // for glyphs it holds itself. It needs just one of the missing probes to
                        // be attached.
                        if (donor.HasCharacter(c, searchFallbacks: false, tryAddCharacter: false))
                        {
                            useful = true;
                            break;
                        }
                    }
                    if (useful)
                    {
                        font.fallbackFontAssetTable.Add(donor);
                        added++;
                    }
                }
                if (added == 0)
                {
                    RankedLog.Debug("[NativeUI] '" + font.name + "' fehlen " + missing.Count
                        + " Schriftsystem(e), aber keine geladene Font kann sie - spaeter erneut versuchen.");
                    return;
                }
                _fallbackChecked.Add(font);
                // After changing the fallback table the font's definition is re-read and
                // TextMeshPro's font-changed event is raised, so text already using this font can
                // pick up the new glyphs.
                font.ReadFontAssetDefinition();
                TMPro.TMPro_EventManager.ON_FONT_PROPERTY_CHANGED(true, font);
                RankedLog.Info("[NativeUI] '" + font.name + "': " + added + " Ersatz-Font(s) fuer fremde Schriftzeichen angehaengt "
                    + "(Steam-Namen mit Katakana, Hangul, Kyrillisch).");
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[NativeUI] Ersatz-Fonts nicht anhaengbar: " + ex.Message);
            }
        }

        private static List<TMP_FontAsset> _fallbackDonors;

        /// <summary>
        /// Returns every loaded font, other than icon, emoji or sprite fonts, that holds at least
        /// one probe glyph itself. A non-empty list is cached for the rest of the session.
        /// </summary>
        private static List<TMP_FontAsset> GetFallbackDonors()
        {
            if (_fallbackDonors != null)
            {
                return _fallbackDonors;
            }
            var result = new List<TMP_FontAsset>();
            try
            {
                // The ?? guards against a null array, so the loop sees an empty one instead.
                foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>() ?? new TMP_FontAsset[0])
                {
                    if (font == null)
                    {
                        continue;
                    }
                    string n = font.name.ToLowerInvariant();
                    if (n.Contains("icon") || n.Contains("emoji") || n.Contains("sprite"))
                    {
                        continue;
                    }
                    foreach (char probe in ScriptProbes)
                    {
                        if (font.HasCharacter(probe, searchFallbacks: false, tryAddCharacter: false))
                        {
                            result.Add(font);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[NativeUI] Suche nach Ersatz-Fonts fehlgeschlagen: " + ex.Message);
            }
            if (result.Count == 0)
            {
                return result; // nichts Brauchbares — spaeter neu suchen, nicht die Suche cachen
            }
            // Caching happens only here, so an empty result from an early call does not block
            // later searches once more fonts are loaded.
            _fallbackDonors = result;
            RankedLog.Debug("[NativeUI] Ersatz-Font-Kandidaten: " + string.Join(", ", result.ConvertAll((TMP_FontAsset f) => f.name).ToArray()));
            return _fallbackDonors;
        }

        /// <summary>
        /// The sprite carries its own wood colors, so the image is tinted white when it is present
        /// and the color argument is applied only in the other branch.
        /// </summary>
        public static RectTransform CreatePanel(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            // Passing false keeps the local position, scale and rotation as created instead of
            // adjusting them to preserve world position under the new parent.
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<UnityEngine.UI.Image>();

            // Abgerundetes Holz-Panel (wie der PEAK-Save-Dialog).
            Sprite rounded = GetRoundedPanelSprite();
            if (rounded != null)
            {
                image.sprite = rounded;
                image.type = UnityEngine.UI.Image.Type.Sliced;
                image.color = Color.white;
            }
            else
            {
                image.color = color;
            }

            return (RectTransform)go.transform;
        }

        // Holz-Panel-Sprite, einmal erzeugt und gecacht.
        public static Sprite GetRoundedPanelSprite()
        {
            if (_roundedPanelSprite != null)
            {
                return _roundedPanelSprite;
            }
            // The 96 px texture has 22 px rounded corners and a 6 px darker rim inside the rounded
            // outline.
            int size = 96;
            int radius = 22;         // Eckenradius in Pixeln (von 96)
            int border = 6;          // Dicke des dunklen Holzrands
            float ppu = 100f;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel is clamped into the inner square 22..73 and measured to that
                    // nearest point, which gives the distance from the rounded rectangle's core.
                    int cx = Mathf.Clamp(x, radius, size - 1 - radius);
                    int cy = Mathf.Clamp(y, radius, size - 1 - radius);
                    int dx = x - cx;
                    int dy = y - cy;
                    float dist = Mathf.Sqrt((float)(dx * dx + dy * dy));
                    // Corner pixels beyond the radius become transparent. At (0,0) the nearest
                    // core point is (22,22) and the distance is 31.1, so it is clear. At (3,50) it
                    // is 19, inside the 16–22 band, so it is rim. At (10,50) it is 12, so it is
                    // fill.
                    if (dist > radius)
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                    else if (dist > radius - border)
                    {
                        tex.SetPixel(x, y, WoodEdge);
                    }
                    else
                    {
                        tex.SetPixel(x, y, WoodFill);
                    }
                }
            }
            tex.Apply();
            // The 24 px slice borders on every side cover the 22 px corners. With Sliced images
            // the corners keep their size and only the middle stretches, whatever the panel's
            // size.
            _roundedPanelSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect,
                new Vector4(24f, 24f, 24f, 24f));
            return _roundedPanelSprite;
        }

        private static readonly Color WoodFill = new Color(0.50f, 0.34f, 0.18f, 0.94f);
        private static readonly Color WoodEdge = new Color(0.35f, 0.22f, 0.11f, 0.96f);
        private static Sprite _roundedPanelSprite;

        public static TextMeshProUGUI CreateLabel(Transform parent, string name, string text, float fontSize, Color color,
            bool bold = false, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft,
            bool detail = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = alignment;
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            // Detail labels get the detail font, which itself falls back to the main font. If
            // neither exists the label keeps TextMeshPro's default font and gets no outline
            // material.
            TMP_FontAsset displayFont = detail ? GetDetailFont() : GetFont();
            if (displayFont != null)
            {
                label.font = displayFont;

                // PEAK-Look: dunkle Kontur (nur am Material, schont den Text-Cache).
                Material mat = new Material(displayFont.material);
                // Every label gets its own material copy, so the outline width set here (thinner
                // for detail text) never alters the font's shared material used by the game's own
                // text.
                mat.SetFloat("_OutlineWidth", detail ? 0.1f : 0.18f);
                mat.SetColor("_OutlineColor", new Color(0.15f, 0.1f, 0.05f, 0.8f));
                mat.EnableKeyword("OUTLINE_ON");
                label.fontSharedMaterial = mat;
            }
            return label;
        }

        /// <summary>
        /// Anchor and pivot both sit at the parent's top-left, and y grows downward. Place(r, 20,
        /// 40, 300, 50) puts the rect's top-left 20 units right of and 40 units below the parent's
        /// top-left, 300 by 50 in size.
        /// </summary>
        public static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Dasselbe fuer das Transform eines UI-Objekts (es ist immer ein RectTransform).</summary>
        public static void Place(Transform transform, float x, float y, float width, float height)
            => Place((RectTransform)transform, x, y, width, height);

        /// <summary>
        /// Only the size is set, so the caller positions the button, for example with Place.
        /// </summary>
        public static Button CreateButton(Transform parent, string name, string text, float width, float height, float fontSize = 20f)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<UnityEngine.UI.Image>();
            Sprite rounded = GetRoundedPanelSprite();
            if (rounded != null)
            {
                image.sprite = rounded;
                image.type = UnityEngine.UI.Image.Type.Sliced;
            }
            var button = go.GetComponent<Button>();
            // The wood image is the button's target graphic, so the button's state colors apply to
            // it.
            button.targetGraphic = image;
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

            TextMeshProUGUI label = CreateLabel(go.transform, "Label", text, fontSize, TextPrimary, bold: true,
                alignment: TextAlignmentOptions.Center, detail: false);
            var labelRect = (RectTransform)label.transform;
            // Zero-width anchors from 0 to 1 and zero offsets stretch the label over the whole
            // button, so the centered text stays centered at any button size.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            // With the label ignoring raycasts, clicks on the text reach the button's image.
            label.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Selection is shown only by colors. False restores TextPrimary and white, the colors a
        /// new button starts with, so toggling back and forth is lossless.
        /// </summary>
        public static void SetButtonSelected(Button button, bool selected)
        {
            // Finds the first TextMeshPro label under the button, which for buttons from
            // CreateButton is their "Label" child.
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
            {
                label.color = selected ? Accent : TextPrimary;
            }
            UnityEngine.UI.Image image = button.GetComponent<UnityEngine.UI.Image>();
            if (image != null)
            {
                image.color = selected ? new Color(1.2f, 1.05f, 0.8f) : Color.white;
            }
        }

        /// <summary>
        /// The highest value a 16-bit signed short holds, which is the upper end of Unity's
        /// sortingOrder range.
        /// </summary>
        private const int MaxSortingOrder = 32767;
        /// <summary>
        /// Both start at int.MinValue so the first EnsureTopMost call always logs.
        /// </summary>
        private static int _lastReportedMax = int.MinValue;
        private static int _lastReportedOrder = int.MinValue;

        /// <summary>
        /// Fonts whose fallback check has finished, either nothing was missing or donors were
        /// attached.
        /// </summary>
        private static readonly HashSet<TMP_FontAsset> _fallbackChecked = new HashSet<TMP_FontAsset>();

        // Probezeichen je Schriftsystem: japanisch (Hiragana/Katakana/Kanji), koreanisch (Hangul),
        // kyrillisch, griechisch — gängige Steam-Namen.
        private static readonly char[] ScriptProbes = { 'あ', 'ア', 'ｾ', '가', '中', 'А', 'Α' };
    }
}
