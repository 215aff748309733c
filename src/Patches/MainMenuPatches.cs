/*
 * Harmony patches that extend the game's main menu. A prefix on MainMenuPageHandler.Start adds a
 * RankedPeakMenuPage object. A postfix on MainMenuMainPage.Start clones the left signpost into a
 * mirrored right-hand mast and turns its buttons into ranked mode signs, each wired to a launch or
 * dialog action. PlaceSign gives each sign a full-width slot, LayoutSignLabels picks one font size
 * for all mode signs, and FitSignToLabel then narrows each panel to its label. Three
 * MonoBehaviours keep the result current: one relabels the mode signs when the language changes,
 * one redraws the identity sign from rating events, and one tracks the left mast's vertical
 * animation every frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RankedPeak.Ui;
using RankedPeak.Ui.Menu;
using RankedPeak.Utils;
using RankedPeak.Services;
using RankedPeak.Models;
using RankedPeak.Localization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RankedPeak.Patches
{
    /// <summary>
    /// Holds two Harmony patch classes and the runtime components they attach; it has no state of
    /// its own.
    /// </summary>
    public static class MainMenuPatches
    {
        /// <summary>
        /// Injects the RankedPeakMenuPage into Peak's MainMenuPageHandler so we can transition to it.
        /// </summary>
        [HarmonyPatch(typeof(MainMenuPageHandler), "Start")]
        public static class PageInjectionPatch
        {
            /// <summary>
            /// Adds the <see cref="RankedPeak.Ui.Menu.RankedPeakMenuPage"/> GameObject to the main menu hierarchy on start.
            /// </summary>
            /// <param name="__instance">The instance of MainMenuPageHandler.</param>
            public static void Prefix(MainMenuPageHandler __instance)
            {
                // Any exception is caught and logged, so the handler's own Start still runs after
                // a failed injection.
                try
                {
                    // Find whether it already exists
                    if (__instance.GetComponentInChildren<RankedPeakMenuPage>(true) != null)
                        return;
                    // The search includes inactive children, so a main page that is currently
                    // hidden is still found.
                    var mainPage = __instance.GetComponentInChildren<MainMenuMainPage>(true);

                    // The new page becomes a sibling of the vanilla main page when one exists;
                    // otherwise it hangs directly under the handler.
                    var parent = mainPage != null ? mainPage.transform.parent : __instance.transform;

                    // Create the page
                    var pageObj = new GameObject("RankedPeakMenuPage", typeof(RectTransform), typeof(RankedPeakMenuPage));
                    // Passing false keeps the new object's local layout values instead of
                    // recomputing them to preserve its world position.
                    pageObj.transform.SetParent(parent, false);

                    RankedLog.Info("[Menu] RankedPeak-Page ins Hauptmenue injiziert.");
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Menu] Page-Injektion fehlgeschlagen: {ex}");
                }
            }
        }

        // ------------------------------------------------------------------
        // SIGNPOST REDESIGN
        // ------------------------------------------------------------------

        /// <summary>
        /// Post-START patch injecting the vertical route signposts into the main menu (shape and colors are copied from Vanilla).
        /// </summary>
        [HarmonyPatch(typeof(MainMenuMainPage), "Start")]
        public static class SignpostPatch
        {
            /// <summary>
            /// Local x of each sign's fixed edge; a sign's centre is SignEdgeX + tailOffset + width
            /// / 2, so changing the width moves only the opposite edge.
            /// </summary>
            private const float SignEdgeX = -110f;
            private const float MinSignWidth = 190f;
            /// <summary>
            /// Per-slot shifts of that fixed edge for the lower signs: 50, 75 and 100 units for
            /// speedrun, live race and settings.
            /// </summary>
            private const float SpeedrunTailOffset = 50f;
            private const float LiveRaceTailOffset = 75f;
            private const float SettingsTailOffset = 100f;
            /// <summary>
            /// Upper bound for every panel width and the width PlaceSign starts from;
            /// MaxTextWidthFor derives the text budget from it.
            /// </summary>
            private const float MaxSignWidth = 440f;
            private const float SignHeight = 52f;
            private const float SignGapY = 10f;
            private const float GroupGapY = 18f;
            /// <summary>
            /// Sign indices from this value on get the extra GroupGapY in SignY, splitting the
            /// first two signs from the rest.
            /// </summary>
            private const int RankedSignCount = 2;
            private const float UtilityGapY = 16f;
            /// <summary>
            /// Sign indices from this value on also get UtilityGapY, so index 4 sits below both
            /// gaps.
            /// </summary>
            private const int PlaySignCount = 4;
            private const float HeaderY = 190f;
            private const float HeaderHeight = 66f;
            /// <summary>
            /// Centre of the first icon, measured from the panel's head edge; IconColumnStart
            /// subtracts half an icon from it.
            /// </summary>
            private const float IconInset = 40f;
            private const float IconSize = 26f;
            private const float IconPitch = 18f;
            private const float HeaderIconSize = 32f;
            /// <summary>
            /// Default head padding, used by the identity sign and by FitSignToLabel when no
            /// padding is passed.
            /// </summary>
            private const float TextHeadPadding = 70f;
            private const float TextIconGap = 17f;
            private const float TextTailPadding = 22f;
            private const float SignFontSize = 24f;
            /// <summary>
            /// Internal so HeaderRatingSignUpdater can refit the identity sign at the same size
            /// used when it was built.
            /// </summary>
            internal const float HeaderFontSize = 28f;
            /// <summary>
            /// Text width left inside the widest panel. Example: head padding 70 gives 440 - 70 -
            /// 22 = 348.
            /// </summary>
            private static float MaxTextWidthFor(float headPadding)
            {
                return MaxSignWidth - headPadding - TextTailPadding;
            }

            /// <summary>
            /// Offset of the icon block's near side from the head edge: 40 - 13 = 27 for 26-unit
            /// icons, and 40 - 16 = 24 for the 32-unit header icon.
            /// </summary>
            private static float IconColumnStart(float iconSize)
            {
                return IconInset - iconSize / 2f;
            }

            /// <summary>
            /// Icons overlap, because each next icon starts IconPitch (18) further on while being
            /// IconSize wide. Two 26-unit icons span 26 + 18 = 44. Counts of 0 or 1 both give a
            /// single icon's width.
            /// </summary>
            private static float IconBlockWidth(int count, float iconSize)
            {
                return iconSize + Mathf.Max(0, count - 1) * IconPitch;
            }

            /// <summary>
            /// Head padding that clears the icon block. One 26-unit icon gives 27 + 26 + 17 = 70,
            /// equal to TextHeadPadding; two icons give 27 + 44 + 17 = 88.
            /// </summary>
            private static float HeadPaddingFor(int iconCount, float iconSize)
            {
                return IconColumnStart(iconSize) + IconBlockWidth(iconCount, iconSize) + TextIconGap;
            }

            /// <summary>
            /// Converted to a hex RGB string in WithEloMark for the rich-text colour tag.
            /// </summary>
            private static readonly Color EloMarkColor = new Color(0.647f, 0.31f, 0.063f);

            /// <summary>One right-hand sign: the button plus the label rule its size is derived from.</summary>
            internal readonly struct SignEntry
            {
                public readonly Button Button;
                /// <summary>
                /// The padding this sign was configured with, kept so relayout measures against the
                /// same text budget.
                /// </summary>
                public readonly float HeadPadding;
                /// <summary>
                /// Edge shift for this slot, passed back to FitSignToLabel so the sign stays in its
                /// lane after a resize.
                /// </summary>
                public readonly float TailOffset;
                /// <summary>
                /// Localization key, looked up again on every BuildText call instead of storing the
                /// resolved text.
                /// </summary>
                public readonly string LocKey;
                public readonly bool EloMark;

                /// <summary>
                /// tailOffset comes last and defaults to 0, so the upper signs can omit it.
                /// </summary>
                public SignEntry(Button button, float headPadding, string locKey, bool eloMark = false, float tailOffset = 0f)
                {
                    Button = button;
                    HeadPadding = headPadding;
                    LocKey = locKey;
                    EloMark = eloMark;
                    TailOffset = tailOffset;
                }

                /// <summary>
                /// Resolves the key in the current language at call time; only entries with EloMark
                /// get the coloured ELO prefix.
                /// </summary>
                public string BuildText()
                {
                    return EloMark ? WithEloMark(Loc.T(LocKey)) : Loc.T(LocKey);
                }
            }

            /// <summary>
            /// Re-labels the signs when the mod language changes: their text is
            /// localized once at build time, so without this they stay in the
            /// old language.
            /// </summary>
            public class SignLanguageRefresher : MonoBehaviour
            {
                /// <summary>
                /// The component's own list; Track replaces its contents, so tracking twice never
                /// duplicates entries.
                /// </summary>
                private readonly List<SignEntry> _signs = new List<SignEntry>();
                /// <summary>
                /// The language the labels were last written in, compared on re-enable to catch
                /// changes made while disabled.
                /// </summary>
                private ModLanguage _labelledIn;

                /// <summary>
                /// AddRange copies the struct entries, so later edits to the caller's list do not
                /// reach this component.
                /// </summary>
                internal void Track(List<SignEntry> signs)
                {
                    _signs.Clear();
                    _signs.AddRange(signs);
                    // Recorded only after the caller has labelled the signs, so the current
                    // language counts as already applied.
                    _labelledIn = Loc.Current;
                }

                /// <summary>
                /// When the build calls AddComponent, OnEnable fires before Track and the list is
                /// still empty, so the count check skips the relabel. Only a later re-enable after
                /// a language switch triggers Apply here.
                /// </summary>
                private void OnEnable()
                {
                    Loc.LanguageChanged += Apply;
                    if (_signs.Count > 0 && _labelledIn != Loc.Current)
                    {
                        Apply();
                    }
                }

                /// <summary>
                /// Unsubscribing balances the OnEnable subscription, so re-enabling does not stack
                /// handlers and a disabled mast is not relabelled.
                /// </summary>
                private void OnDisable()
                {
                    Loc.LanguageChanged -= Apply;
                }

                /// <summary>
                /// Updates the stored language first, rewrites every label, and then reruns the
                /// shared layout, because new text changes both the uniform font size and the panel
                /// widths.
                /// </summary>
                private void Apply()
                {
                    _labelledIn = Loc.Current;
                    foreach (var sign in _signs)
                    {
                        // Unity's null check also catches buttons whose objects were destroyed
                        // since Track.
                        if (sign.Button == null || string.IsNullOrEmpty(sign.LocKey)) continue;
                        var tmp = sign.Button.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (tmp != null) tmp.text = sign.BuildText();
                    }
                    LayoutSignLabels(_signs);
                    RankedLog.Info("[Menu] Schildermast in neuer Sprache beschriftet.");
                }
            }

            /// <summary>
            /// Bereitet das persönliche Ranked-Schild vor, baut bei Bedarf den gespiegelten rechten Schildermast und hängt stets das Season-Emblem und die Debug-Übersicht an.
            /// </summary>
            /// <param name="__instance">Die MainMenuMainPage-Instanz.</param>
            public static void Postfix(MainMenuMainPage __instance)
            {
                // Runs outside the try blocks, so the main page is remembered even when building
                // the mast fails.
                RankedGameLauncher.RememberMainPage(__instance);

                try
                {
                    // The settings reset and gate disarm share the mast's try block, so an
                    // exception from either one skips BuildRightSignpost.
                    RaceService.ResetGameSettings();
                    RankedRunGate.Disarm();
                    BuildRightSignpost(__instance);
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Menu] Erstellung des rechten Schildermastes fehlgeschlagen: {ex}");
                }

                try
                {
                    // Logo banner and update bubble each have their own try block, so one failing
                    // does not stop the other.
                    RankedLogoBanner.Attach(__instance.transform);
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Menu] RANKED-Schriftzug fehlgeschlagen: {ex}");
                }

                try
                {
                    UpdateNoticeBubble.Attach(__instance.transform);
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Menu] Update-Sprechblase fehlgeschlagen: {ex}");
                }

                // SeasonSign.Attach and the hierarchy dump run outside any try block here, so
                // their exceptions leave the postfix.
                SeasonSign.Attach();

                MenuHierarchyDump.Dump(__instance);
            }

            /// <summary>
            /// Clones the vanilla signpost, mirrors it to the right, turns its buttons into the
            /// identity sign and five mode signs, hides the leftover clones, lays out the labels,
            /// and links controller navigation. It returns early when no source buttons exist or a
            /// previous clone is found.
            /// </summary>
            private static void BuildRightSignpost(MainMenuMainPage page)
            {
                var play = page.m_playButton;
                var settings = page.m_settingsButton;
                // The build continues when at least one of the two vanilla buttons is present;
                // that button locates the container.
                if (play == null && settings == null)
                {
                    RankedLog.Warning("[Menu] Keine Vanilla-Buttons auf MainPage gefunden.");
                    return;
                }

                // The play button's parent is preferred; the settings button is used only when
                // play is missing.
                var buttonContainer = play != null ? play.transform.parent : settings.transform.parent;
                if (buttonContainer == null)
                {
                    RankedLog.Warning("[Menu] Button-Container nicht gefunden.");
                    return;
                }

                // The buttons' container may sit inside a common parent holding
                // the whole mast; clone that parent so the mirrored mast is complete.
                var sourceMast = buttonContainer.parent != null && buttonContainer.parent != page.transform
                    ? buttonContainer.parent
                    : buttonContainer;
                var mastParent = sourceMast.parent != null ? sourceMast.parent : page.transform;
                // Makes repeated Start calls harmless: the clone's name is looked up under the
                // same parent, and finding it ends the build.
                if (mastParent.Find("RankedSignpostContainer") != null)
                {
                    RankedLog.Info("[Menu] Rechter Ranked-Schildermast existiert bereits.");
                    return;
                }

                RankedLog.Info($"[Menu] Klone gesamten Schildermast: '{sourceMast.name}'...");

                // --- CLONE THE ENTIRE SIGNPOST ---
                var rightMastObj = UnityEngine.Object.Instantiate(sourceMast.gameObject, mastParent);
                // This name is what the existence check above searches for.
                rightMastObj.name = "RankedSignpostContainer";
                // Placing the clone right after its source means it draws after the source in the
                // UI sibling order.
                rightMastObj.transform.SetSiblingIndex(sourceMast.GetSiblingIndex() + 1);

                // Remove Vanilla script to avoid event conflicts
                var clonedMainPage = rightMastObj.GetComponent<MainMenuMainPage>();
                // Destroy takes effect at the end of the frame, so the component is still attached
                // during the rest of this build.
                if (clonedMainPage != null) UnityEngine.Object.Destroy(clonedMainPage);

                // Mirror the clone onto the right side of the screen.
                const float MirrorShift = 340f;
                // Used negated on x below, which mirrors the whole clone horizontally while
                // enlarging it by 1.35.
                const float MirrorScale = 1.35f;
                const float MastHeight = 700f;
                const float PostHeight = 810f;
                const float PostAnchorY = -90f;
                // The full layout path runs only when both the source and the clone are
                // RectTransforms; otherwise the plain-transform fallback below is used.
                if (sourceMast is RectTransform leftMastRt && rightMastObj.transform is RectTransform rightMastRt)
                {
                    rightMastRt.anchorMin = leftMastRt.anchorMin;
                    rightMastRt.anchorMax = leftMastRt.anchorMax;
                    rightMastRt.pivot = leftMastRt.pivot;
                    // Keeps the source's width and sets a fixed height for the taller right mast.
                    rightMastRt.sizeDelta =
                        new Vector2(leftMastRt.sizeDelta.x, MastHeight);
                    // The right mast sits lower than its Vanilla twin.
                    const float LowerLift = -84f;
                    // x is set absolutely to MirrorShift, while y follows the source. Example: a
                    // source at y 0 puts the clone at y -84.
                    rightMastRt.anchoredPosition = new Vector2(
                        MirrorShift,
                        leftMastRt.anchoredPosition.y + LowerLift);
                    // With a negative x scale, the clone's local +x points left on screen;
                    // ConfigureSign flips icons and labels back for this reason.
                    rightMastRt.localScale = new Vector3(
                        -MirrorScale, MirrorScale, leftMastRt.localScale.z);

                    // Lengthen the two post panels so they reach along the
                    // taller mast. Missing panels: log and keep the mast.
                    foreach (var postName in new[] { "Panel (3)", "Panel (2)" })
                    {
                        // Transform.Find with a plain name searches only direct children of the
                        // clone root.
                        var post = rightMastObj.transform.Find(postName) as RectTransform;
                        if (post == null)
                        {
                            RankedLog.Warning($"[Menu] Pfosten-Panel '{postName}' nicht gefunden - " +
                                              "der rechte Mast bleibt in Vanilla-Laenge.");
                            continue;
                        }
                        // Only height and y change; each panel keeps its width and x.
                        post.sizeDelta = new Vector2(post.sizeDelta.x, PostHeight);
                        post.anchoredPosition = new Vector2(
                            post.anchoredPosition.x, PostAnchorY);
                    }

                    // The menu animates the left mast, so this follower reapplies the right mast's
                    // x and its y offset from the left mast every frame.
                    var animFollower = rightMastObj.AddComponent<SignpostAnimationFollower>();
                    animFollower.TargetLeftMast = leftMastRt;
                    animFollower.RightMast = rightMastRt;
                    animFollower.TargetX = MirrorShift;
                    animFollower.YOffset = LowerLift;
                    RankedLog.Debug($"[Menu] Rechter Mast positioniert & Animations-Follower aktiv: pos={rightMastRt.anchoredPosition}, scale={rightMastRt.localScale}");
                }
                else
                {
                    // Fallback for non-RectTransform masts: a fixed local position and the same
                    // mirrored scale, with no animation follower.
                    rightMastObj.transform.localPosition =
                        new Vector3(
                            MirrorShift,
                            210f,
                            sourceMast.localPosition.z);
                    rightMastObj.transform.localScale = new Vector3(
                        -MirrorScale,
                        MirrorScale,
                        sourceMast.localScale.z);
                }

                // Remove Vanilla texts from cloned signs so Vanilla menu text stops syncing to them
                foreach (var vt in rightMastObj.GetComponentsInChildren<LocalizedText>(true))
                {
                    // Destroy is deferred, so these components are removed at the end of the
                    // frame, not immediately.
                    UnityEngine.Object.Destroy(vt);
                }

                // Find buttons inside the clone by searching deeper into hierarchy
                var cloneButtonContainer = rightMastObj.transform.Find("Buttons") ?? rightMastObj.transform;

                // Each slot takes the first button name found; different names are tried for the
                // same role.
                Button friendsBtn =
                    cloneButtonContainer.Find("Button_PlayWithFriends")?.GetComponent<Button>() ??
                    cloneButtonContainer.Find("Button_Host")?.GetComponent<Button>();

                Button soloBtn =
                    cloneButtonContainer.Find("Button_PlaySolo")?.GetComponent<Button>() ??
                    cloneButtonContainer.Find("Button_Offline")?.GetComponent<Button>();

                Button settingsBtn = cloneButtonContainer.Find("Button_Settings")?.GetComponent<Button>();
                Button creditsBtn = cloneButtonContainer.Find("Button_Credits")?.GetComponent<Button>();
                Button discordBtn = cloneButtonContainer.Find("Button_Discord")?.GetComponent<Button>();
                Button quitBtn = cloneButtonContainer.Find("Button_Quit")?.GetComponent<Button>();
                Button continueBtn = cloneButtonContainer.Find("Button_Continue")?.GetComponent<Button>();

                // Discord is also absent from rightClickableButtons, so the cleanup loop later
                // deactivates it as well.
                if (discordBtn != null) discordBtn.gameObject.SetActive(false);

                // Resolve the button feeding the persistent identity sign.
                Button headerSlot = null;
                // The identity sign reuses the cloned continue button and forces it active.
                // Without one, a copy of the friends button is made. If neither exists, no
                // identity sign is built.
                if (continueBtn != null)
                {
                    headerSlot = continueBtn;
                    
                    headerSlot.gameObject.SetActive(true);
                }
                else if (friendsBtn != null)
                {
                    // The copy is taken before the friends button is reconfigured, so it starts
                    // from the cloned vanilla state; SetAsFirstSibling puts it first among the
                    // buttons.
                    var cloneBtnObj = UnityEngine.Object.Instantiate(friendsBtn.gameObject, cloneButtonContainer);
                    cloneBtnObj.transform.SetAsFirstSibling();
                    headerSlot = cloneBtnObj.GetComponent<Button>();
                }

                // The identity sign sits at the top of the mast.
                if (headerSlot != null)
                {
                    PlaceSign(headerSlot, HeaderY, HeaderHeight);
                }

                // Board shape donors come from the original left container, not the clone, so each
                // sign takes a vanilla play board or utility board.
                var vanillaPlayRef =
                    buttonContainer.Find("Button_PlaySolo") ??
                    buttonContainer.Find("Button_Offline") ??
                    buttonContainer.Find("Button_PlayWithFriends");
                var vanillaUtilRef =
                    buttonContainer.Find("Button_Settings") ??
                    buttonContainer.Find("Button_Credits");
                // A missing donor only logs a warning; CopyBoardShape returns early on a null
                // source, leaving the cloned shape in place.
                if (vanillaPlayRef == null || vanillaUtilRef == null)
                {
                    RankedLog.Warning("[Menu] Vanilla-Brettformen nicht vollstaendig gefunden - " +
                                      "die Schilder behalten die Form ihres geklonten Buttons.");
                }

                // Donor sprite for the icon (built once below).
                var personIcon = FindPersonIcon(buttonContainer);
                // Sprite and tint come from the vanilla person glyph; when none is found, each
                // sign falls back to its own procedural icon.
                Sprite iconSprite = personIcon != null ? personIcon.sprite : null;
                Color? iconTint = personIcon != null ? (Color?)personIcon.color : null;
                if (iconSprite == null)
                {
                    RankedLog.Warning("[Menu] Vanilla-Maennchen-Sprite nicht gefunden - benutze prozedurale Symbole.");
                }

                // Buttons are added top to bottom, and this order drives the navigation wrap; the
                // list also decides which clones stay visible. signEntries leaves out the identity
                // sign, which HeaderRatingSignUpdater manages.
                var rightClickableButtons = new List<Button>();
                var signEntries = new List<SignEntry>();

                // Identity sign: current rating, opens the ranked page.
                if (headerSlot != null)
                {
                    // Null when the service is missing or has no rating yet; the sign then shows
                    // the crown and the plain ranked text.
                    var rating = RatingService.Instance?.CurrentRating;
                    var headerText = BuildHeaderSignText(rating);
                    var headerIcon = rating != null
                        ? RankedMenuIcons.GetTierIcon(rating.Tier)
                        : RankedMenuIcons.GetCrownIcon();
                    // A null tint makes ConfigureSign colour the icon like the label.
                    Color? headerTint = rating != null
                        ? (Color?)RankedMenuIcons.GetTierColorOnLight(rating.Tier)
                        : null;
                    // isHeader true selects the 32-unit icon and HeaderFontSize, with the default
                    // 70-unit head padding.
                    ConfigureSign(headerSlot, "Header", headerText, headerIcon, 1, TextHeadPadding,
                        () =>
                        {
                            // The handler is looked up at click time, not captured during the
                            // build.
                            var handler = page.GetComponentInParent<MainMenuPageHandler>();
                            if (handler != null)
                            {
                                handler.TransistionToPage<RankedPeakMenuPage>(new Zorro.UI.SetActivePageTransistion());
                            }
                        }, true, headerTint);
                    // The identity sign takes the utility board shape, unlike the mode signs below
                    // it.
                    CopyBoardShape(vanillaUtilRef, headerSlot.transform);
                    // Fitted individually with no tail offset; LayoutSignLabels does not include
                    // this sign.
                    FitSignToLabel(headerSlot, HeaderFontSize, TextHeadPadding, 0f);
                    (headerSlot.gameObject.GetComponent<HeaderRatingSignUpdater>()
                        ?? headerSlot.gameObject.AddComponent<HeaderRatingSignUpdater>()).Button = headerSlot;
                    rightClickableButtons.Add(headerSlot);
                }

                // The cloned solo button becomes the daily cup sign in the first lane.
                Button signDailyCup = soloBtn;
                if (signDailyCup != null)
                {
                    // SignY(0) = 121, the top mode lane.
                    PlaceSign(signDailyCup, SignY(0), SignHeight);
                    var dailyCupPad = HeadPaddingFor(iconCount: 1, iconSize: IconSize);
                    ConfigureSign(signDailyCup, "DailyCup", WithEloMark(Loc.T("sign.mode.staticDaily")),
                        iconSprite ?? RankedMenuIcons.GetTargetIcon(), 1, dailyCupPad,
                        () =>
                        {
                            // Ghost, seed and config overrides are cleared before the gate check,
                            // so a daily run never carries a previous custom setup.
                            RankedPeak.Tracking.GhostPlaybackService.Instance?.ClearExternalGhost();
                            RankedPeak.Seeds.SeedService.Instance?.ClearOverrideSeed();
                            RunConfigService.ResetToRankedDefaults();
                            // When the gate refuses, the modal shows its recorded reason and
                            // nothing launches.
                            if (!RankedRunGate.Select(GameMode.StaticDaily,
                                    MapCatalog.CurrentLevelIndex, randomSeed: false))
                            {
                                RankedNoticeModal.Show(Loc.T("gate.mapAltered.title"), RankedRunGate.LastRefusal);
                                return;
                            }
                            RankedLog.Info("[Menu] DAILY CUP gewaehlt -> starte direkt ins Level...");
                            RankedGameLauncher.LaunchDirectToIsland();
                        }, false, iconTint);
                    CopyBoardShape(vanillaPlayRef, signDailyCup.transform);
                    rightClickableButtons.Add(signDailyCup);
                    // EloMark true makes relabelling rebuild the ELO prefix; tail 0 keeps the edge
                    // at SignEdgeX.
                    signEntries.Add(new SignEntry(signDailyCup, dailyCupPad, "sign.mode.staticDaily", true, 0f));
                }

                if (friendsBtn != null)
                {
                    PlaceSign(
                        friendsBtn,
                        SignY(1),
                        SignHeight);
                    var duelPad = HeadPaddingFor(iconCount: 1, iconSize: IconSize);
                    ConfigureSign(
                        friendsBtn,
                        "GhostDuell",
                        WithEloMark(Loc.T("sign.mode.rankedDuel")),
                        iconSprite ?? RankedMenuIcons.GetDuelSwordsIcon(),
                        1,
                        duelPad,
                        () =>
                        {
                            RunConfigService.ResetToRankedDefaults();
                            // Authenticity of the current slot is checked first. On failure,
                            // Select's return value is ignored and the call precedes reading
                            // LastRefusal for the modal.
                            if (!MapCatalog.IsSlotAuthentic(MapCatalog.CurrentLevelIndex))
                            {
                                RankedRunGate.Select(GameMode.RankedDuel,
                                    MapCatalog.CurrentLevelIndex, randomSeed: false);
                                RankedNoticeModal.Show(Loc.T("gate.mapAltered.title"), RankedRunGate.LastRefusal);
                                return;
                            }
                            RankedLog.Info("[Menu] GHOST DUELL gewaehlt -> starte Matchmaking...");
                            // Matchmaking reports through callbacks. A match launches the level
                            // straight away; an error goes through the gate and launches only if
                            // the gate accepts. With no DuelService instance, the click does
                            // nothing further.
                            DuelService.Instance?.StartDuelMatchmaking(
                                (match) => {
                                    RankedLog.Info($"[Menu] Gegner gefunden: {match.GhostPlayerName} ({match.GhostElo} ELO) -> Starte direkt ins Level!");
                                    RankedGameLauncher.LaunchDirectToIsland();
                                },
                                (err) => {
                                    RankedLog.Warning($"[Menu] Duell-Fehler: {err}");
                                    if (!RankedRunGate.Select(GameMode.RankedDuel,
                                            MapCatalog.CurrentLevelIndex, randomSeed: false))
                                    {
                                        RankedNoticeModal.Show(Loc.T("gate.mapAltered.title"), RankedRunGate.LastRefusal);
                                        return;
                                    }
                                    RankedGameLauncher.LaunchDirectToIsland();
                                }
                            );
                        }, false, iconTint);
                    CopyBoardShape(vanillaPlayRef, friendsBtn.transform);
                    rightClickableButtons.Add(friendsBtn);
                    signEntries.Add(new SignEntry(friendsBtn, duelPad, "sign.mode.rankedDuel", true, 0f));
                }

                if (settingsBtn != null)
                {
                    // SignY(2) = 121 - 124 - 18 = -21, with the edge shifted 50 units.
                    PlaceSign(
                        settingsBtn,
                        SignY(2),
                        SignHeight,
                        SpeedrunTailOffset);
                    var speedrunPad = HeadPaddingFor(iconCount: 1, iconSize: IconSize);
                    ConfigureSign(
                        settingsBtn,
                        "Speedrun",
                        Loc.T("sign.mode.speedrun"),
                        iconSprite ?? RankedMenuIcons.GetStopwatchIcon(),
                        1,
                        speedrunPad,
                        () =>
                        {
                            RankedLog.Info("[Menu] SPEEDRUN gewaehlt -> oeffne Setup-Dialog...");
                            CustomRunModal.OpenSpeedrun();
                        }, false, iconTint);
                    CopyBoardShape(vanillaPlayRef, settingsBtn.transform);
                    rightClickableButtons.Add(settingsBtn);
                    signEntries.Add(new SignEntry(settingsBtn, speedrunPad, "sign.mode.speedrun", false, SpeedrunTailOffset));
                }

                if (creditsBtn != null)
                {
                    // SignY(3) = 121 - 186 - 18 = -83, with the edge shifted 75 units.
                    PlaceSign(
                        creditsBtn,
                        SignY(3),
                        SignHeight,
                        LiveRaceTailOffset);
                    // Two person glyphs when the vanilla sprite exists, or one compass icon
                    // otherwise; the padding follows, 88 versus 70.
                    var liveRaceIconCount = iconSprite != null ? 2 : 1;
                    var liveRacePad = HeadPaddingFor(
                        iconCount: liveRaceIconCount,
                        iconSize: IconSize);
                    ConfigureSign(
                        creditsBtn,
                        "LiveRace",
                        Loc.T("sign.mode.liveRace"),
                        iconSprite ?? RankedMenuIcons.GetCompassIcon(),
                        liveRaceIconCount,
                        liveRacePad,
                        () =>
                        {
                            RankedLog.Info("[Menu] LIVE RACE gewaehlt -> oeffne Setup-Dialog...");
                            CustomRunModal.OpenRace();
                        }, false, iconTint);
                    CopyBoardShape(vanillaPlayRef, creditsBtn.transform);
                    rightClickableButtons.Add(creditsBtn);
                    signEntries.Add(new SignEntry(creditsBtn, liveRacePad, "sign.mode.liveRace", false, LiveRaceTailOffset));
                }

                // The settings sign reuses the cloned QUIT slot.
                if (quitBtn != null)
                {
                    // SignY(4) = 121 - 248 - 18 - 16 = -161, the only lane below both gaps.
                    PlaceSign(
                        quitBtn,
                        SignY(4),
                        SignHeight,
                        SettingsTailOffset);
                    // The gear icon is always procedural, and its tint is null, so it takes the
                    // label colour.
                    var settingsPad = HeadPaddingFor(1, IconSize);
                    ConfigureSign(
                        quitBtn,
                        "Settings",
                        Loc.T("sign.settings"),
                        RankedMenuIcons.GetGearIcon(),
                        1,
                        settingsPad,
                        () =>
                        {
                            RankedLog.Info("[Menu] EINSTELLUNGEN gewaehlt -> oeffne Fenster...");
                            RankedSettingsModal.OpenWindow();
                        }, false, null);
                    CopyBoardShape(vanillaUtilRef, quitBtn.transform);
                    rightClickableButtons.Add(quitBtn);
                    signEntries.Add(new SignEntry(quitBtn, settingsPad, "sign.settings", false, SettingsTailOffset));
                }
                else
                {
                    RankedLog.Warning("[Menu] Kein geklonter Button fuer das Schild EINSTELLUNGEN - " +
                                      $"das Fenster bleibt ueber {Plugin.SettingsMenuKey.Value} erreichbar.");
                }

                // Hide any cloned Vanilla buttons that were not given a sign, so they don't overlap the right column
                foreach (var v in cloneButtonContainer.GetComponentsInChildren<Button>(true))
                {
                    // Includes inactive buttons and buttons nested anywhere in the container; only
                    // the configured signs, the identity sign among them, stay active.
                    if (v == null) continue;
                    if (!rightClickableButtons.Contains(v))
                    {
                        v.gameObject.SetActive(false);
                        RankedLog.Debug($"[Menu] Ungenutztes Vanilla-Schild im Klon abgeschaltet: '{v.name}'.");
                    }
                }

                // All right-hand sign texts share one font size, set here.
                LayoutSignLabels(signEntries);

                // Re-label the signs when the mod language changes.
                (rightMastObj.GetComponent<SignLanguageRefresher>()
                    ?? rightMastObj.AddComponent<SignLanguageRefresher>()).Track(signEntries);

                // Runs last, once every sign has been added in top-to-bottom order.
                SetupNavigation(page, rightClickableButtons);

                RankedLog.Info("[Menu] Rechter gespiegelter Ranked-Schildermast erfolgreich erstellt.");
            }

            // Lane y of sign `index`, counted down the mast, with extra gaps
            // after the ranked group and after the play group.
            private static float SignY(int index)
            {
                // A fixed 62-unit step per index, minus the gaps for the later groups. Index 1
                // gives 59, index 2 gives -21, index 4 gives -161.
                var y = 121f - index * 62f;
                if (index >= RankedSignCount) y -= GroupGapY;
                if (index >= PlaySignCount) y -= UtilityGapY;
                return y;
            }

            /// <summary>Prefixes a sign label with the coloured ELO wordmark.</summary>
            private static string WithEloMark(string label)
            {
                // RGB only, with no alpha. The wordmark is letter-spaced and followed by two
                // spaces before the label.
                string hex = ColorUtility.ToHtmlStringRGB(EloMarkColor);
                return $"<color=#{hex}><cspace=0.12em>ELO</cspace></color>  {label}";
            }

            // Copies the Vanilla board sprites onto a cloned sign.
            private static void CopyBoardShape(Transform source, Transform target)
            {
                // With a missing donor or target, the sign keeps the sprites it was cloned with.
                if (source == null || target == null) return;

                // Layers are looked up under Hinge when present, so both vanilla layouts work.
                var sourceHinge = source.Find("Hinge") ?? source;
                var targetHinge = target.Find("Hinge") ?? target;
                foreach (var layerName in new[] { "Shadow", "PanelDrop", "Panel" })
                {
                    var sourceImage = sourceHinge.Find(layerName)?.GetComponent<Image>();
                    var targetImage = targetHinge.Find(layerName)?.GetComponent<Image>();
                    // Only layers present on both sides with a donor sprite are copied; the rest
                    // stay untouched.
                    if (sourceImage == null || targetImage == null || sourceImage.sprite == null) continue;

                    // Copies the sprite and its slicing settings but not colour or size, so the
                    // target keeps its own dimensions.
                    targetImage.sprite = sourceImage.sprite;
                    targetImage.type = sourceImage.type;
                    targetImage.fillCenter = sourceImage.fillCenter;
                    targetImage.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
                }
            }

            // Vanilla's person glyph on the Play With Friends (or Play Solo)
            // button: the first icon image that carries a sprite.
            private static Image FindPersonIcon(Transform leftButtonContainer)
            {
                // A path in Find walks down the named hierarchy; the friends button is preferred
                // over the solo button.
                var icons = leftButtonContainer.Find("Button_PlayWithFriends/Hinge/Icons")
                            ?? leftButtonContainer.Find("Button_PlaySolo/Hinge/Icons");
                if (icons == null) return null;

                foreach (var image in icons.GetComponentsInChildren<Image>(true))
                {
                    // Returns the first image with a sprite in hierarchy order, skipping empty
                    // placeholder images.
                    if (image.sprite != null) return image;
                }
                return null;
            }

            /// <summary>
            /// Anchors the sign to the container's top-left corner with a centred pivot and unit
            /// scale. Its x is -110 + tailOffset + 220; speedrun, for example, gets 160.
            /// </summary>
            private static void PlaceSign(Button button, float y, float height, float tailOffset = 0f)
            {
                var rt = (RectTransform)button.transform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.localScale = Vector3.one;
                // Signs start at full width; FitSignToLabel narrows them to their label.
                rt.sizeDelta = new Vector2(MaxSignWidth, height);
                rt.anchoredPosition = new Vector2(SignEdgeX + tailOffset + MaxSignWidth / 2f, y);
            }

            /// <summary>
            /// Sizes a sign to its label: a label too long for the slot is
            /// shrunk to fit, and the sign grows leftwards up to the maximum
            /// panel width.
            /// </summary>
            /// <param name="button">The sign to resize.</param>
            /// <param name="fontSize">The label font size, applied first so the measured width is the final one.</param>
            /// <param name="headPadding">Gap between the panel's right edge and the text.</param>
            /// <param name="tailOffset">Slot-specific sign extension added to the panel width.</param>
            internal static void FitSignToLabel(Button button, float fontSize, float headPadding = TextHeadPadding, float tailOffset = 0f)
            {
                // Missing button or label leaves the size unchanged; a label is looked up among
                // inactive children too.
                if (button == null) return;
                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label == null) return;

                label.fontSize = fontSize;
                // ForceMeshUpdate regenerates the text so preferredWidth reflects the new size and
                // content.
                label.ForceMeshUpdate();
                var preferred = label.preferredWidth;
                // A zero width, for example from empty text, leaves the sign at the width it
                // already has.
                if (preferred <= 0f)
                {
                    RankedLog.Warning(
                        $"[Menu] Schildbreite fuer '{button.gameObject.name}' nicht messbar - " +
                        "Standardbreite bleibt.");
                    return;
                }

                // Labels too long for the slot are shrunk to the space the
                // maximum panel width leaves after head padding and tail inset.
                var maxTextWidth = MaxTextWidthFor(headPadding);
                if (preferred > maxTextWidth)
                {
                    // The size is scaled by the overflow ratio and then measured again, so the
                    // panel width uses the actual result. Example: preferred 400 against 348
                    // scales by 0.87.
                    label.fontSize = fontSize * (maxTextWidth / preferred);
                    label.ForceMeshUpdate();
                    preferred = label.preferredWidth;
                }

                // Panel width is padding plus text plus tail, clamped. 70 + 150 + 22 = 242 stays
                // as is, while a short label giving 172 is raised to 190.
                var width = Mathf.Clamp(headPadding + preferred + TextTailPadding, MinSignWidth, MaxSignWidth);
                var rt = (RectTransform)button.transform;
                rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
                // Recentring at width / 2 past the edge keeps the slot's fixed edge in place.
                rt.anchoredPosition = new Vector2(SignEdgeX + tailOffset + width / 2f, rt.anchoredPosition.y);
            }

            /// <summary>Identity sign text: tier name in tier colour plus ELO, or the placement state.</summary>
            internal static string BuildHeaderSignText(PlayerRating rating)
            {
                // A null rating gives the plain localized text with no colour tag.
                if (rating == null) return Loc.T("sign.ranked");
                // A rating counts as rated only when Ranked is set and the tier is not UNRANKED,
                // compared case-insensitively.
                bool rated = rating.Ranked &&
                             !string.Equals(rating.Tier, "UNRANKED", StringComparison.OrdinalIgnoreCase);
                var tier = rated ? rating.FormattedTierName : Loc.T("sign.ranked");
                // N0 formats the ELO with group separators for the current culture; an unrated
                // player sees the placement text built from PlacementGames.
                var status = rated ? $"{rating.Elo:N0} ELO" : Loc.T("sign.placement", rating.PlacementGames);
                // The colour comes from the tier even when unrated, so placement text is also
                // tinted.
                string tierHex = ColorUtility.ToHtmlStringRGB(RankedMenuIcons.GetTierColorOnLight(rating.Tier));
                return $"<color=#{tierHex}><cspace=0.05em>{tier}</cspace></color>  <size=80%>• {status}</size>";
            }

            /// <summary>
            /// Renames the button, replaces its click handler, rebuilds its icon row and restyles
            /// every label for the mirrored mast. Sizes set here are only a starting point;
            /// FitSignToLabel or LayoutSignLabels finalise them.
            /// </summary>
            private static void ConfigureSign(Button button, string name, string text, Sprite iconSprite,
                int iconCount, float headPadding, Action onClick, bool isHeader = false, Color? iconTint = null)
            {
                button.gameObject.name = "RankedSign_" + name;
                button.gameObject.SetActive(true);

                // Removes earlier script-added listeners, such as the vanilla button's action,
                // before attaching the sign's own action.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => onClick?.Invoke());

                var hinge = button.transform.Find("Hinge") ?? button.transform;
                // The hinge is stretched to fill the button, so the board follows later sizeDelta
                // changes.
                if (hinge != button.transform && hinge is RectTransform hingeRect)
                {
                    hingeRect.anchorMin = Vector2.zero;
                    hingeRect.anchorMax = Vector2.one;
                    hingeRect.offsetMin = Vector2.zero;
                    hingeRect.offsetMax = Vector2.zero;
                }

                // Cloned layers may be inactive, so all three are switched on.
                var shadow = hinge.Find("Shadow");
                if (shadow != null) shadow.gameObject.SetActive(true);
                var panelDrop = hinge.Find("PanelDrop");
                if (panelDrop != null) panelDrop.gameObject.SetActive(true);
                var panel = hinge.Find("Panel");
                if (panel != null) panel.gameObject.SetActive(true);

                var iconSize = isHeader ? HeaderIconSize : IconSize;
                var labelSource = button.GetComponentInChildren<TextMeshProUGUI>(true);
                // Without a label, icons default to white.
                var baseColor = labelSource != null ? labelSource.color : Color.white;
                var iconsContainer = hinge.Find("Icons");
                if (iconsContainer != null)
                {
                    // The icons are placed by hand, so the Vanilla layout group is disabled.
                    var icLayout = iconsContainer.GetComponent<HorizontalLayoutGroup>();
                    // The icons are placed by hand below, so the vanilla layout group would
                    // otherwise reposition them.
                    if (icLayout != null) icLayout.enabled = false;

                    // A null sprite gives zero icons and hides the container; otherwise at least
                    // one icon is drawn.
                    var clonedCount = iconSprite != null ? Mathf.Max(1, iconCount) : 0;
                    var iconsRt = (RectTransform)iconsContainer;
                    iconsRt.anchorMin = new Vector2(1f, 0.5f);
                    iconsRt.anchorMax = new Vector2(1f, 0.5f);
                    iconsRt.pivot = new Vector2(1f, 0.5f);
                    // Anchored at the container's right edge and offset by the column start, so
                    // with 26-unit icons the block begins 27 units in.
                    iconsRt.anchoredPosition = new Vector2(-IconColumnStart(iconSize), 0f);
                    iconsRt.sizeDelta = new Vector2(IconBlockWidth(clonedCount, iconSize), iconSize);
                    iconsRt.localScale = Vector3.one;

                    // Destroy any Vanilla icons inside the container first
                    for (int i = iconsContainer.childCount - 1; i >= 0; i--)
                    {
                        // Destruction is deferred, so the old children remain until the end of the
                        // frame; the new icons have distinct names.
                        UnityEngine.Object.Destroy(iconsContainer.GetChild(i).gameObject);
                    }

                    if (clonedCount > 0)
                    {
                        iconsContainer.gameObject.SetActive(true);

                        for (int i = 0; i < clonedCount; i++)
                        {
                            var icoObj = new GameObject($"RankedIcon{i}",
                                typeof(RectTransform), typeof(Image));
                            icoObj.transform.SetParent(iconsContainer, false);
                            var icoImg = icoObj.GetComponent<Image>();
                            icoImg.sprite = iconSprite;
                            icoImg.color = iconTint ?? baseColor;
                            var icoRt = (RectTransform)icoObj.transform;
                            icoRt.anchorMin = new Vector2(1f, 0.5f);
                            icoRt.anchorMax = new Vector2(1f, 0.5f);
                            icoRt.pivot = new Vector2(0.5f, 0.5f);
                            // Each next icon moves 18 units further. Icon 0 is centred at -13 and
                            // icon 1 at -31, overlapping by 8 units.
                            icoRt.anchoredPosition = new Vector2(-(iconSize / 2f + i * IconPitch), 0f);
                            icoRt.sizeDelta = new Vector2(iconSize, iconSize);
                            
                            // The mast is mirrored, so each icon is flipped back.
                            icoRt.localScale = new Vector3(-1f, 1f, 1f);
                        }
                    }
                    else
                    {
                        iconsContainer.gameObject.SetActive(false);
                    }
                }

                // Every TextMeshPro label under the button gets the same text and style, not only
                // the first one.
                foreach (var label in button.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    label.text = text;
                    label.alignment = TextAlignmentOptions.Left;
                    label.fontStyle = FontStyles.Normal;
                    label.margin = Vector4.zero;
                    label.overflowMode = TextOverflowModes.Ellipsis;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.enableAutoSizing = false;
                    // Starting size only; the shared layout overwrites it for mode signs, as does
                    // the fit for the identity sign.
                    label.fontSize = isHeader ? HeaderFontSize : SignFontSize;

                    var labelRect = (RectTransform)label.transform;
                    labelRect.anchorMin = Vector2.zero;
                    labelRect.anchorMax = Vector2.one;
                    labelRect.pivot = new Vector2(0.5f, 0.5f);
                    // The text area spans from the tail padding to the head padding. Its -1 x
                    // scale undoes the mast mirror so the text reads normally.
                    labelRect.offsetMin = new Vector2(TextTailPadding, 0f);
                    labelRect.offsetMax = new Vector2(-headPadding, 0f);
                    labelRect.localScale = new Vector3(-1f, 1f, 1f);
                }
            }

            /// <summary>
            /// Gives every right-hand sign the SAME text size: the smallest
            /// size any single label needs for its longest line, never above
            /// the standard.
            /// </summary>
            private static void LayoutSignLabels(List<SignEntry> signs)
            {
                // Two passes: first, each label is measured at the standard size and the smallest
                // required scale is kept; second, that single size is fitted onto every sign.
                var fontSize = SignFontSize;
                foreach (var sign in signs)
                {
                    var label = sign.Button.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label == null) continue;
                    // Resetting to the standard size makes the measurement independent of any size
                    // left over from an earlier layout.
                    label.fontSize = SignFontSize;
                    label.ForceMeshUpdate();
                    float preferred = label.preferredWidth;
                    float maxTextWidth = MaxTextWidthFor(sign.HeadPadding);
                    if (preferred > maxTextWidth)
                    {
                        // Example: a 400-unit label against a 348 budget needs 24 × 0.87 ≈ 20.9,
                        // and no sign ends up larger than the smallest such value.
                        fontSize = Mathf.Min(fontSize, SignFontSize * (maxTextWidth / preferred));
                    }
                }

                foreach (var sign in signs)
                {
                    // Each sign keeps its own padding and tail offset while sharing the font size.
                    FitSignToLabel(sign.Button, fontSize, sign.HeadPadding, sign.TailOffset);
                }

                RankedLog.Debug(
                    $"[Menu] Einheitliche Schild-Schriftgroesse: {fontSize:0.#}");
            }

            /// <summary>
            /// Links controller navigation: the right column wraps up and down,
            /// and the Vanilla buttons and the right signs point at each other sideways.
            /// </summary>
            private static void SetupNavigation(MainMenuMainPage page, List<Button> rightButtons)
            {
                // Left column order: play, continue (only while active), settings, quit; missing
                // buttons are skipped.
                var leftButtons = new List<Button>();
                if (page.m_playButton != null) leftButtons.Add(page.m_playButton);
                if (page.m_continueButton != null && page.m_continueButton.gameObject.activeSelf)
                    leftButtons.Add(page.m_continueButton);
                if (page.m_settingsButton != null) leftButtons.Add(page.m_settingsButton);
                if (page.m_quitButton != null) leftButtons.Add(page.m_quitButton);

                // With either side empty, no navigation is changed.
                if (leftButtons.Count == 0 || rightButtons.Count == 0) return;

                for (int i = 0; i < rightButtons.Count; i++)
                {
                    var nav = rightButtons[i].navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    // Up from the first sign wraps to the last, and down from the last wraps to
                    // the first.
                    nav.selectOnUp = rightButtons[(i - 1 + rightButtons.Count) % rightButtons.Count];
                    nav.selectOnDown = rightButtons[(i + 1) % rightButtons.Count];
                    rightButtons[i].navigation = nav;
                }

                for (int i = 0; i < leftButtons.Count; i++)
                {
                    var left = leftButtons[i];
                    // Left buttons are spread proportionally over the right column. With 3 left
                    // and 6 right, indices 0, 1 and 2 map to 0, 2 and 4.
                    int target = Mathf.Clamp(i * rightButtons.Count / leftButtons.Count, 0, rightButtons.Count - 1);
                    var nav = left.navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    nav.selectOnRight = rightButtons[target];
                    left.navigation = nav;
                }

                // Mode was already set to Explicit in the first loop; this pass adds only the left
                // link.
                for (int i = 0; i < rightButtons.Count; i++)
                {
                    var right = rightButtons[i];
                    // The reverse mapping: with 6 right and 3 left, right indices 0–1 map to 0,
                    // 2–3 to 1, and 4–5 to 2.
                    int target = Mathf.Clamp(i * leftButtons.Count / rightButtons.Count, 0, leftButtons.Count - 1);
                    var nav = right.navigation;
                    nav.selectOnLeft = leftButtons[target];
                    rightButtons[i].navigation = nav;
                }
            }
        }

        /// <summary>Keeps the mirrored mast level with the Vanilla mast while the menu animates it.</summary>
        public class SignpostAnimationFollower : MonoBehaviour
        {
            /// <summary>
            /// Filled in by the build after AddComponent; until then, LateUpdate does nothing.
            /// </summary>
            public RectTransform TargetLeftMast;
            public RectTransform RightMast;
            /// <summary>
            /// Defaults equal the build's MirrorShift and LowerLift, which the build also assigns
            /// explicitly.
            /// </summary>
            public float TargetX = 340f;
            public float YOffset = -84f;

            /// <summary>
            /// LateUpdate runs after every Update in the frame, so a left-mast position changed
            /// during Update is already visible here.
            /// </summary>
            private void LateUpdate()
            {
                if (TargetLeftMast == null || RightMast == null) return;
                
                // Since the Vanilla MainMenuMainPage moves the containers along Y,
                // our clone can simply mirror the exact Y position to stay in sync.
                var y = TargetLeftMast.anchoredPosition.y + YOffset;
                var pos = RightMast.anchoredPosition;
                // The position is written only when it differs by more than 0.01, which avoids
                // marking the layout dirty every frame.
                if (Mathf.Abs(pos.y - y) > 0.01f || Mathf.Abs(pos.x - TargetX) > 0.01f)
                {
                    RightMast.anchoredPosition = new Vector2(TargetX, y);
                }
            }
        }

        // ------------------------------------------------------------------
        // IDENTITY SIGN STATE UPDATERS
        // ------------------------------------------------------------------

        /// <summary>Mirrors the current player rating onto the persistent identity sign.</summary>
        public class HeaderRatingSignUpdater : MonoBehaviour
        {
            /// <summary>
            /// Assigned by the build right after AddComponent.
            /// </summary>
            public Button Button;

            /// <summary>
            /// OnEnable fires during AddComponent before Button is set, so the first rating call
            /// returns early. A later rating event or language change then fills the sign in.
            /// </summary>
            private void OnEnable()
            {
                RatingService.RatingUpdated += OnRatingUpdated;
                Loc.LanguageChanged += OnLanguageChanged;
                // Accept an existing rating, then request a refresh.
                if (RatingService.Instance != null && RatingService.Instance.CurrentRating != null)
                {
                    OnRatingUpdated(RatingService.Instance.CurrentRating);
                }
                // A refresh is requested on every enable; its result arrives through
                // RatingUpdated.
                RatingService.Instance?.RefreshRating(null);
            }

            /// <summary>
            /// Unsubscribing balances the subscriptions, so a disabled sign receives no updates and
            /// re-enabling adds no duplicates.
            /// </summary>
            private void OnDisable()
            {
                RatingService.RatingUpdated -= OnRatingUpdated;
                Loc.LanguageChanged -= OnLanguageChanged;
            }

            // Die Kopfzeile ist in keinem SignEntry; sie wird mit der aktuellen Wertung neu beschriftet.
            private void OnLanguageChanged() => OnRatingUpdated(RatingService.Instance?.CurrentRating);

            /// <summary>
            /// A null rating leaves the sign as it is, so a missing rating never blanks existing
            /// text.
            /// </summary>
            private void OnRatingUpdated(PlayerRating rating)
            {
                if (Button == null || rating == null) return;

                var tierColor = RankedMenuIcons.GetTierColorOnLight(rating.Tier);
                // The icon is found by the name ConfigureSign gave the first generated icon, under
                // Hinge when present.
                var iconImg = (Button.transform.Find("Hinge") ?? Button.transform)
                                   .Find("Icons/RankedIcon0")?.GetComponent<Image>();
                if (iconImg != null)
                {
                    iconImg.sprite = RankedMenuIcons.GetTierIcon(rating.Tier);
                    iconImg.color = tierColor;
                }

                // The same text builder as at build time, so live updates match the initial label.
                var text = SignpostPatch.BuildHeaderSignText(rating);

                foreach (var tmp in Button.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    tmp.text = text;
                }

                // Default padding 70 and tail 0 match the identity sign's original fit.
                SignpostPatch.FitSignToLabel(Button, SignpostPatch.HeaderFontSize);
            }
        }
    }
}
