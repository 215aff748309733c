/*
 * Turns the local climber's death in a running live race into a timed knockout, after which the
 * climber stands up at the corpse or at a recently sampled safe spot, with a curse penalty and a
 * proportional cut of build-up statuses. TryIntercept is called from outside at the moment of
 * death: it decides whether to catch the death and stores its choices (safe spot or corpse,
 * petrify death, death number, respawn time) in fields that Respawn later reads. Update drives
 * everything else each frame: while not knocked out it samples safe positions, and while knocked
 * out it watches for disarming, for the give-up hold, or for the respawn time. A banner is shown
 * during the knockout and for three seconds after a penalised stand-up. A second static class
 * keeps named rule presets in one JSON file and rewrites the whole file through a temporary file
 * on every save or delete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Timer;
using RankedPeak.Ui.Native;
using RankedPeak.Tracking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace RankedPeak.Services;

/// <summary>
/// Comeback im LiveRace: stirbt der lokale Climber, wird der Tod abgefangen. Er liegt bewusstlos
/// und steht nach der Wartezeit an der Leiche wieder auf. Bei Hitze, Nebel, Sofort-Tod oder
/// unerreichbarer Leiche steht er am letzten sicheren Stand auf. Die Zeit läuft weiter.
/// Jedes Aufstehen kostet 0,1 Fluch (Cap 0,3). Reicht der Status-Puffer von 0,75 nicht, kommen die
/// Aufschichtungen ANTEILIG runter. Festhalten von Interagieren gibt auf. Der fünfte Tod oder drei
/// Tode kurz nach dem Aufstehen beenden den Lauf (DNF).
/// </summary>
public class ReviveController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened component wins; KnockedOut reads the knockout
    /// flag through it and reports false while no instance exists.
    /// </summary>
    public static ReviveController Instance { get; private set; }

    /// <summary>Bei diesem Tod gibt es kein Aufstehen mehr.</summary>
    public const int FatalDeath = 5;

    private void Awake() => Instance = this;

    /// <summary>
    /// Von aussen gesetzt, wenn der Tod ein Sofort-Tod ist; dann wird am sicheren Stand aufgestanden.
    /// </summary>
    internal static bool InstantDeath;

    /// <summary>Liegt der lokale Climber gerade im abgefangenen Knockout?</summary>
    public static bool KnockedOut => Instance != null && Instance._knockedOut;

    /// <summary>Liegezeit je Tod (1., 2., ab dem 3.).</summary>
    private static readonly float[] GroundSeconds = { 10f, 20f, 30f };

    /// <summary>Mindest-Liegezeit.</summary>
    private const float MinWaitSeconds = 3f;

    /// <summary>
    /// Curse added per penalised stand-up, capped by the run total: the first three stand-ups add
    /// 0.1 each (0.1, 0.2, 0.3), and a fourth adds 0.
    /// </summary>
    private const float CursePerDeath = 0.1f;
    private const float CursePenaltyCap = 0.3f;

    /// <summary>Aufschichtungen, die nach dem Aufstehen anteilig gekuerzt werden.</summary>
    private static readonly CharacterAfflictions.STATUSTYPE[] BuildUps =
    {
        CharacterAfflictions.STATUSTYPE.Injury,
        CharacterAfflictions.STATUSTYPE.Hunger,
        CharacterAfflictions.STATUSTYPE.Cold,
        CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Hot,
        CharacterAfflictions.STATUSTYPE.Spores,
    };

    /// <summary>Situative Zustände, die beim Aufstehen mit Strafe ganz verschwinden.</summary>
    private static readonly CharacterAfflictions.STATUSTYPE[] Situational =
    {
        CharacterAfflictions.STATUSTYPE.Crab,
        CharacterAfflictions.STATUSTYPE.Thorns,
        CharacterAfflictions.STATUSTYPE.Web,
        (CharacterAfflictions.STATUSTYPE)12,
        (CharacterAfflictions.STATUSTYPE)14,
    };

    /// <summary>Fluch + Gewicht + Aufschichtungen bleiben unter 0,75; Aufschichtungen hoechstens 0,4.</summary>
    private const float BuildUpCap = 0.4f;
    /// <summary>
    /// Used in ApplyPenalty as room = clamp(0.75 - curse - weight, 0, 0.4) for the summed
    /// build-ups.
    /// </summary>
    private const float TotalCap = 0.75f;

    /// <summary>
    /// Passed to SetPetrify on a penalised stand-up when the caught death was a petrify death.
    /// </summary>
    private const int PetrifyAfterPetrifyDeath = 90;
    /// <summary>
    /// A death within 20 s of the last stand-up raises the loop counter. The first death starts at
    /// 0, so the third such quick death in a row reaches the limit of 3 and is not caught.
    /// </summary>
    private const float LoopWindowSeconds = 20f;
    private const int LoopLimit = 3;
    /// <summary>
    /// A position is sampled at most once per second, and only after a second of standing; 120
    /// entries hold at most the last two minutes of samples.
    /// </summary>
    private const float SpotInterval = 1f;
    private const int SpotCapacity = 120;
    private const float GiveUpHoldSeconds = 1.5f;

    /// <summary>
    /// Appended in time order, oldest first; PickSafeSpot walks it from the end to find the newest
    /// match.
    /// </summary>
    private readonly List<Spot> _spots = new List<Spot>();
    private float _nextSpotAt;
    /// <summary>
    /// -1 while the climber is not standing still; otherwise the time standing began.
    /// </summary>
    private float _groundedSince = -1f;
    private bool _knockedOut;
    private float _respawnAt;
    private bool _useSafeSpot;
    private bool _petrifyDeath;
    private Vector3 _safeSpot;
    private int _deathNo;
    private int _loopCount;
    /// <summary>
    /// Negative infinity makes the very first death of a run never count as a quick repeat.
    /// </summary>
    private float _lastReviveAt = float.NegativeInfinity;
    /// <summary>
    /// Curse added by this controller in the current run, reset only by ResetRun; it is the value
    /// the cap is checked against.
    /// </summary>
    private float _cursePenalty;
    /// <summary>
    /// The "done" banner stays up until this time.
    /// </summary>
    private float _doneUntil;
    private float _giveUpHeld;
    /// <summary>
    /// Stays false until interact is seen released once, so a press still held from the moment of
    /// death does not count toward giving up.
    /// </summary>
    private bool _interactReleased;
    private RectTransform _banner;
    private TextMeshProUGUI _bannerLabel;
    private TextMeshProUGUI _bannerDetail;
    /// <summary>
    /// Null means nothing is hidden; otherwise it caches the hint objects found on the first hide,
    /// so later frames only re-hide them.
    /// </summary>
    private GameObject[] _hiddenHints;

    private readonly struct Spot
    {
        public readonly float Time;
        public readonly Vector3 Position;

        public Spot(float time, Vector3 position)
        {
            Time = time;
            Position = position;
        }
    }

    /// <summary>
    /// Checked both before catching a death and every frame of a knockout; losing any condition,
    /// such as the timer stopping or leaving the room, ends the knockout without penalty.
    /// </summary>
    private static bool Armed(Character c)
    {
        var timer = RaceTimer.Instance;
        return c != null && c.IsLocal && RankedRunGate.ReviveDead && timer != null
            && timer.State == TimerState.Running && timer.CurrentMode == GameMode.LiveRace
            && PhotonNetwork.InRoom;
    }

    /// <summary>Faengt den Tod des lokalen Climbers ab; true = er stirbt nicht, sondern liegt im Knockout.</summary>
    public bool TryIntercept(Character character)
    {
        // Other characters' deaths and null are left to the game.
        if (character == null || !character.IsLocal) return false;
        // Further deaths reported while already lying are swallowed, so one knockout covers them.
        if (_knockedOut) return true;
        if (!Armed(character)) return false;
        // Deaths that would trigger a checkpoint are left to the game's own handling.
        if (character.WillDoCheckpoint(out CheckpointFlag _)) return false;

        int deaths = RaceTimer.Instance.Deaths;
        // Deaths is taken as the count of earlier deaths: with Deaths = 4 this is the fifth death,
        // and it is not caught.
        if (deaths + 1 >= FatalDeath)
        {
            RankedLog.Info($"[Revive] {FatalDeath}. Tod - der Lauf endet (DNF).");
            return false;
        }
        _loopCount = Time.time - _lastReviveAt < LoopWindowSeconds ? _loopCount + 1 : 0;
        if (_loopCount >= LoopLimit)
        {
            RankedLog.Info($"[Revive] {LoopLimit}. Tod in Folge kurz nach dem Aufstehen - Notbremse, DNF.");
            return false;
        }

        var corpse = character.Center;
        var afflictions = character.refs.afflictions;
        bool petrify = character.data.shouldPetrify;
        bool hot = HotDominant(afflictions);
        bool fog = InFog(corpse);
        bool instant = InstantDeath && !petrify;
        _petrifyDeath = petrify;
        // A NaN height is treated like an unreachable corpse and also sends the climber to a safe
        // spot.
        _useSafeSpot = instant || hot || fog || float.IsNaN(corpse.y);
        if (_useSafeSpot)
        {
            // After a quick repeat death only spots at least 30 s old qualify, which reaches
            // further back than the default 3 s; with no qualifying spot the death is not caught.
            Vector3? spot = PickSafeSpot(_loopCount > 0 ? 30f : 3f);
            if (!spot.HasValue)
            {
                RankedLog.Warning("[Revive] Leiche unerreichbar und kein sicherer Stand bekannt - DNF.");
                return false;
            }
            _safeSpot = spot.Value;
        }

        _deathNo = deaths + 1;
        // Time already spent passed out counts toward the wait. Example: a second death (20 s)
        // after 6 s passed out gives 14 s; after 25 s passed out it gives max(3, -5) = 3 s. The
        // third and later deaths all use 30 s.
        float lying = character.data.passedOut ? Time.time - character.data.lastPassedOut : 0f;
        float wait = Mathf.Max(MinWaitSeconds,
            GroundSeconds[Mathf.Min(_deathNo - 1, GroundSeconds.Length - 1)] - lying);
        _respawnAt = Time.time + wait;
        _knockedOut = true;
        _giveUpHeld = 0f;
        _interactReleased = false;
        RankedLog.Info($"[Revive] Tod {_deathNo} abgefangen ({Cause(instant, petrify, hot, fog)}), "
            + $"Aufstehen in {wait:F1} s {(_useSafeSpot ? "am sicheren Stand" : "an der Leiche")}.");

        // Each action runs through Step, so a failing one is logged and the rest still run.
        Step("Versteinerung", () =>
        {
            character.data.SetPetrify(0);
            afflictions.killedByDagger = false;
        });
        if (_useSafeSpot)
        {
            Step("Sentinel", () => RunSentinel.Instance?.OnRevive("evac", _deathNo, corpse, _safeSpot));
            // For a safe-spot stand-up the climber is moved right away and lies there, one unit
            // above the sampled point.
            Step("Versetzen", () => character.WarpPlayer(_safeSpot + Vector3.up, true));
        }
        // Passing out is only requested when the game has not already set it, and the RPC goes to
        // all clients.
        if (!character.data.passedOut)
            Step("Ohnmacht", () => character.view.RPC("RPCA_PassOut", RpcTarget.All));
        return true;
    }

    /// <summary>
    /// Only feeds the log text; petrify is checked first, so a petrify death never reports as
    /// instant, heat or fog.
    /// </summary>
    private static string Cause(bool instant, bool petrify, bool hot, bool fog)
    {
        if (petrify) return "Versteinerung";
        if (instant) return "Sofort-Tod";
        if (hot) return "Hitze";
        if (fog) return "Nebel";
        return "Ohnmacht";
    }

    private void Update()
    {
        var ch = Character.localCharacter;
        if (_knockedOut)
        {
            // Respawn itself clears the flag, but the flag is also cleared here for the case where
            // no local character exists.
            if (!Armed(ch))
            {
                RankedLog.Info("[Revive] Knockout abgebrochen - Aufstehen ohne Strafe.");
                if (ch != null && ch.IsLocal) Respawn(ch, penalty: false);
                _knockedOut = false;
            }
            else if (GiveUpRequested(ch)) GiveUp(ch);
            else if (Time.time >= _respawnAt) Respawn(ch, penalty: true);
        }
        else if (Armed(ch)) SampleSafeSpot(ch);
        else if (RaceTimer.Instance == null || RaceTimer.Instance.State != TimerState.Running)
            ResetRun();
        // Runs every frame so the countdown and the hold progress stay current.
        UpdateBanner();
    }

    /// <summary>Festhalten im Knockout = aufgeben: der Tod ist gesetzt, der Climber steht aus dem Lauf; Zuschauen.</summary>
    private bool GiveUpRequested(Character c)
    {
        bool held = c.input != null && c.input.interactIsPressed;
        if (!held)
        {
            _interactReleased = true;    // der E-Druck des Todes zaehlt nicht mit
            _giveUpHeld = 0f;
            return false;
        }
        if (!_interactReleased) return false;
        // Progress accumulates per frame while held after a release, and any release sets it back
        // to zero; at 60 fps the 1.5 s take about 90 frames.
        _giveUpHeld += Time.deltaTime;
        return _giveUpHeld >= GiveUpHoldSeconds;
    }

    /// <summary>
    /// Ends the knockout first and then sends a real death through RPCA_Die to all clients, after
    /// unequipping the held slot.
    /// </summary>
    private void GiveUp(Character c)
    {
        RankedLog.Info($"[Revive] Aufgegeben im Knockout (Tod {_deathNo}) - DNF, Zuschauen.");
        _knockedOut = false;
        _giveUpHeld = 0f;
        Step("Hinweise", RestoreSpectateHints);
        Step("Sterben", () =>
        {
            c.refs.items.EquipSlot(Optionable<byte>.None);
            c.view.RPC("RPCA_Die", RpcTarget.All);
        });
    }

    private void ResetRun()
    {
        // Returns early when there is nothing to clear; the death number and the banner end time
        // are left unchanged.
        if (_spots.Count == 0 && _cursePenalty == 0f && _loopCount == 0) return;
        _spots.Clear();
        _cursePenalty = 0f;
        _loopCount = 0;
        _lastReviveAt = float.NegativeInfinity;
        _groundedSince = -1f;
    }

    /// <summary>
    /// The flag is cleared before the null check, so the knockout ends even without a character.
    /// </summary>
    private void Respawn(Character c, bool penalty)
    {
        _knockedOut = false;
        if (c == null) return;
        var d = c.data;
        var afflictions = c.refs.afflictions;
        Vector3 target = _useSafeSpot ? _safeSpot : c.Center;
        // A corpse that became fogged during the wait is swapped for a safe spot at least 3 s old;
        // if none exists the climber still stands up at the corpse.
        if (!_useSafeSpot && InFog(target))
        {
            Vector3? spot = PickSafeSpot(3f);
            if (spot.HasValue) target = spot.Value;
        }

        // Clears the death, pass-out, fall and ragdoll state and removes thorns and petrification
        // so the character counts as alive again.
        Step("Zustand", () =>
        {
            d.deathTimer = 0f;
            d.passedOut = false;
            d.fullyPassedOut = false;
            d.dead = false;
            d.fallSeconds = 0f;
            d.currentRagdollControll = 0f;
            afflictions.RemoveAllThorns();
            d.SetPetrify(0);
            afflictions.killedByDagger = false;
        });
        // Curse, build-up cut, kept petrification and zeroed extra stamina apply only to penalised
        // stand-ups, not to a disarmed knockout.
        if (penalty)
        {
            Step("Strafe", () => ApplyPenalty(afflictions));
            if (_petrifyDeath)
                Step("Versteinerung behalten", () => d.SetPetrify(PetrifyAfterPetrifyDeath));
            Step("Extra-Ausdauer", () => c.SetExtraStamina(0f));
        }
        Step("Sentinel", () => RunSentinel.Instance?.OnRevive("respawn", _deathNo, c.Center, target));
        // Item recovery is asked of the master client, passing this character's view.
        Step("Items", () => c.view.RPC("RegainItems", RpcTarget.MasterClient, c.view));
        Step("Versetzen", () => c.WarpPlayer(target + Vector3.up, true));
        // Pushes the changed character data to the other clients after the warp.
        Step("Abgleich", () => d.PushAll());
        Step("Hinweise", RestoreSpectateHints);
        if (penalty)
        {
            // Uses the timer's revive count when a timer exists, otherwise the local death number.
            int count = RaceTimer.Instance?.CountRevive() ?? _deathNo;
            Step("Melden", () => RaceService.Instance?.ReportDeath());
            // Starts the quick-repeat window and keeps the banner up for 3 s after this stand-up.
            _lastReviveAt = Time.time;
            _doneUntil = Time.time + 3f;
            RankedLog.Info($"[Revive] Aufgestanden (Tod {count}), Fluch-Strafe gesamt {_cursePenalty:F2}.");
        }
    }

    /// <summary>
    /// Adds curse up to the run cap and clears the situational states. It then scales every
    /// build-up by one common factor so their sum fits the room left beside curse and weight.
    /// Example: curse 0.3 and weight 0.1 give room = min(0.35, 0.4) = 0.35; build-ups summing to
    /// 0.7 are each halved. If curse plus weight reach 0.75, the room is 0 and every build-up is
    /// set to 0.
    /// </summary>
    private void ApplyPenalty(CharacterAfflictions afflictions)
    {
        float curse = Mathf.Max(0f, Mathf.Min(CursePerDeath, CursePenaltyCap - _cursePenalty));
        _cursePenalty += curse;
        afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse,
            afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) + curse, true);
        foreach (CharacterAfflictions.STATUSTYPE type in Situational)
            afflictions.SetStatus(type, 0f, true);

        // Curse is read after the addition and includes curse from any other source.
        float fixedLoad = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse)
            + afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);
        float room = Mathf.Clamp(TotalCap - fixedLoad, 0f, BuildUpCap);
        float total = 0f;
        foreach (CharacterAfflictions.STATUSTYPE type in BuildUps)
            total += afflictions.GetCurrentStatus(type);
        if (total > room)
        {
            // The guard covers a zero sum; in that case total cannot exceed a room of at least 0,
            // so the branch is not entered anyway.
            float factor = total > 0f ? room / total : 0f;
            foreach (CharacterAfflictions.STATUSTYPE type in BuildUps)
                afflictions.SetStatus(type, afflictions.GetCurrentStatus(type) * factor, true);
        }
    }

    /// <summary>Bleibt stehend im Fall stecken: sicherer Stand wird bis zum Aufstehen aktualisiert.</summary>
    private void SampleSafeSpot(Character c)
    {
        var d = c.data;
        // Any moment airborne, not fully conscious or warping restarts the one-second standing
        // requirement.
        if (!d.isGrounded || !d.fullyConscious || c.warping)
        {
            _groundedSince = -1f;     // ein Fall oder Sprung hebt die Wartezeit auf
            return;
        }
        if (_groundedSince < 0f) _groundedSince = Time.time;
        if (Time.time < _nextSpotAt || Time.time - _groundedSince < SpotInterval) return;
        _nextSpotAt = Time.time + SpotInterval;
        var p = c.Center;
        // The timer still advances for skipped positions, so a hot or fogged moment costs that
        // second's sample.
        if (HotDominant(c.refs.afflictions) || InFog(p)) return;
        _spots.Add(new Spot(Time.time, p));
        if (_spots.Count > SpotCapacity) _spots.RemoveAt(0);
    }

    /// <summary>Jüngster sicherer Stand, der mindestens <paramref name="minAge"/> Sekunden alt und nicht im Nebel ist.</summary>
    private Vector3? PickSafeSpot(float minAge)
    {
        for (int i = _spots.Count - 1; i >= 0; i--)
        {
            if (Time.time - _spots[i].Time >= minAge && !InFog(_spots[i].Position))
                return _spots[i].Position;
        }
        return null;
    }

    /// <summary>
    /// Heat counts as the cause only when Hot is at least 0.25 and no other build-up is higher.
    /// Example: Hot 0.3 with Cold 0.4 gives false; Hot 0.3 with all others at 0.2 or less gives
    /// true.
    /// </summary>
    private static bool HotDominant(CharacterAfflictions afflictions)
    {
        float hot = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
        if (hot < 0.25f) return false;
        foreach (CharacterAfflictions.STATUSTYPE type in BuildUps)
        {
            if (type != CharacterAfflictions.STATUSTYPE.Hot && afflictions.GetCurrentStatus(type) > hot)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Welt-Nebel plus Nebelkugeln.
    /// </summary>
    private static bool InFog(Vector3 position)
    {
        try
        {
            foreach (var fog in FindObjectsByType<Fog>(FindObjectsSortMode.None))
            {
                if (fog.isActiveAndEnabled && position.y < fog.transform.position.y) return true;
            }
            foreach (var sphere in FindObjectsByType<FogSphere>(FindObjectsSortMode.None))
            {
                if (sphere.isActiveAndEnabled && Mathf.Approximately(sphere.ENABLE, 1f)
                    && Vector3.Distance(sphere.fogPoint, position) > sphere.currentSize)
                    return true;
            }
        }
        catch (Exception ex)
        {
            RankedLog.Debug("[Revive] Nebelpruefung fehlgeschlagen: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Runs one action and logs a failure as a warning instead of throwing, so one failing step
    /// does not stop the following ones.
    /// </summary>
    private static void Step(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RankedLog.Warning("[Revive] Schritt '" + what + "' fehlgeschlagen: " + ex.Message);
        }
    }

    // ---------------- Banner ----------------

    private bool BuildBanner()
    {
        try
        {
            var canvas = NativeUiFactory.GetCanvas();
            var backdrop = new GameObject("RankedPeak_ReviveBanner", typeof(RectTransform), typeof(Image));
            backdrop.transform.SetParent(canvas.transform, false);
            backdrop.GetComponent<Image>().color = new Color(0.04f, 0.05f, 0.06f, 0.88f);
            backdrop.GetComponent<Image>().raycastTarget = false;
            _banner = (RectTransform)backdrop.transform;
            NativeUiFactory.Place(_banner, 650f, 190f, 620f, 128f);
            _bannerLabel = NativeUiFactory.CreateLabel(_banner, "Text", string.Empty, 40f, Color.white,
                false, TextAlignmentOptions.Center, true);
            _bannerLabel.raycastTarget = false;
            NativeUiFactory.Place((RectTransform)_bannerLabel.transform, 10f, 8f, 600f, 56f);
            _bannerDetail = NativeUiFactory.CreateLabel(_banner, "Detail", string.Empty, 21f,
                new Color(0.93f, 0.95f, 0.97f), false, TextAlignmentOptions.Top, true);
            _bannerDetail.raycastTarget = false;
            _bannerDetail.lineSpacing = 8f;     // Detail- und Aufgeben-Zeile trennen
            NativeUiFactory.Place((RectTransform)_bannerDetail.transform, 10f, 62f, 600f, 60f);
            return true;
        }
        catch (Exception ex)
        {
            RankedLog.Warning("[Revive] Anzeige nicht baubar: " + ex.Message);
            _banner = null;
            return false;
        }
    }

    private void UpdateBanner()
    {
        // Outside a knockout and after the done window the banner is only deactivated, not
        // destroyed, and is reused later.
        if (!_knockedOut && Time.time >= _doneUntil)
        {
            if (_banner != null && _banner.gameObject.activeSelf) _banner.gameObject.SetActive(false);
            return;
        }
        if (_banner == null && !BuildBanner()) return;
        if (!_banner.gameObject.activeSelf) _banner.gameObject.SetActive(true);
        HideSpectateHint();
        if (_knockedOut)
        {
            int remaining = Mathf.CeilToInt(Mathf.Max(0f, _respawnAt - Time.time));
            // Counts the revives still possible before the fatal fifth death: death 1 leaves 3,
            // and death 4 leaves 0, which switches to the last-chance line.
            int revivesLeft = 4 - _deathNo;
            string detail = revivesLeft > 0
                ? Loc.T("hud.revive.detail", _deathNo, revivesLeft,
                    Mathf.Min(CursePenaltyCap, _cursePenalty + CursePerDeath).ToString("0.00", CultureInfo.InvariantCulture))
                : $"<color=#{ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger)}>{Loc.T("hud.revive.last")}</color>";
            string giveUpLine = _giveUpHeld > 0f
                ? Loc.T("hud.revive.givingUp", (int)Mathf.Round(_giveUpHeld / GiveUpHoldSeconds * 100f))
                : Loc.T("hud.revive.giveUp");
            _bannerLabel.text = Loc.T("hud.revive.countdown", remaining.ToString(CultureInfo.InvariantCulture));
            _bannerDetail.text = detail + "\n" + $"<color=#B4BCC6>{giveUpLine}</color>";
        }
        else
        {
            _bannerLabel.text = Loc.T("hud.revive.done");
            _bannerDetail.text = string.Empty;
        }
    }

    /// <summary>
    /// Blendet den Zuschauer-Hinweis einschliesslich der Aktionsanzeige aus.
    /// </summary>
    private void HideSpectateHint()
    {
        if (_hiddenHints != null)
        {
            foreach (var obj in _hiddenHints)
            {
                if (obj != null && obj.activeSelf) obj.SetActive(false);
            }
            return;
        }
        var hidden = new List<GameObject>();
        try
        {
            var gui = GUIManager.instance;
            if (gui != null && gui.spectatingObject != null)
            {
                hidden.Add(gui.spectatingObject);
            }
            string ghost = LocalizedText.GetText("GHOSTMESSAGE", true);
            string ressurect = LocalizedText.GetText("RESURRECTMESSAGE", true);
            foreach (var text in FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            {
                if (text == null || string.IsNullOrEmpty(text.text)) continue;
                if (text.text == ghost || text.text == ressurect)
                    hidden.Add(text.gameObject);
            }
        }
        catch (Exception ex)
        {
            RankedLog.Debug("[Revive] Zuschauer-Hinweis nicht ausblendbar: " + ex.Message);
        }
        _hiddenHints = hidden.ToArray();
        foreach (var obj in _hiddenHints)
        {
            if (obj != null && obj.activeSelf) obj.SetActive(false);
        }
    }

    /// <summary>
    /// Reactivates the cached objects and clears the cache, so the next knockout searches again.
    /// </summary>
    private void RestoreSpectateHints()
    {
        if (_hiddenHints == null) return;
        foreach (var obj in _hiddenHints)
        {
            if (obj != null && !obj.activeSelf) obj.SetActive(true);
        }
        _hiddenHints = null;
    }
}

/// <summary>
/// Mehrere benannte Regel-Sammlungen in einer JSON-Datei im Config-Ordner; neueste zuerst.
/// </summary>
public static class RulePresetStore
{
    public const int MaxNameLength = 32;

    public sealed class Preset
    {
        public string Name;
        public DateTime SavedAt;
        public RaceRules Rules = null!;
    }

    /// <summary>
    /// The file lives in the config folder; its temporary copy and backup sit next to it with
    /// ".tmp" and ".bak" appended.
    /// </summary>
    private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath,
        "RankedPeak_RulePresets.json");

    /// <summary>
    /// Set by every Load; Write reads it to decide on a backup. Save and Delete call Load first, so
    /// it reflects the file about to be replaced.
    /// </summary>
    private static bool _lastLoadFailed;

    /// <summary>
    /// A missing file or a missing "presets" array gives an empty list. Entries without a name are
    /// skipped, an unreadable date becomes DateTime.MinValue and sorts last, and missing rules
    /// become defaults. On an exception the entries read so far are still returned, sorted newest
    /// first.
    /// </summary>
    public static List<Preset> Load()
    {
        var presets = new List<Preset>();
        _lastLoadFailed = false;
        try
        {
            if (!File.Exists(FilePath)) return presets;
            var root = JObject.Parse(File.ReadAllText(FilePath));
            if (root["presets"] is not JArray list) return presets;
            foreach (var node in list)
            {
                string? name = node["name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(name)) continue;
                string? savedIso = node["savedAt"]?.Value<string>();
                presets.Add(new Preset
                {
                    Name = name!,
                    SavedAt = DateTime.TryParse(savedIso, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var when) ? when : DateTime.MinValue,
                    Rules = RaceRules.FromJson(node["rules"]) ?? new RaceRules(),
                });
                // ReviveDead is stored beside the rules and reapplied here; a missing or
                // non-boolean value yields false.
                presets[presets.Count - 1].Rules.ReviveDead =
                    node["reviveDead"]?.Type == JTokenType.Boolean && node["reviveDead"]!.Value<bool>();
            }
        }
        catch (Exception ex)
        {
            _lastLoadFailed = true;
            RankedLog.Warning("[Presets] " + FilePath + " nicht lesbar: " + ex.Message);
        }
        presets.Sort((a, b) => b.SavedAt.CompareTo(a.SavedAt));
        return presets;
    }

    /// <summary>Legt an oder ersetzt (gleicher Name, ohne Gross-/Kleinschreibung); true = ersetzt.</summary>
    public static bool Save(string name, RaceRules rules)
    {
        var presets = Load();
        bool replaced = presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        presets.Insert(0, new Preset { Name = name, SavedAt = DateTime.UtcNow, Rules = rules.Clone() });
        Write(presets);
        RankedLog.Info($"[Presets] '{name}' gespeichert ({rules.Count} Abweichung(en){(replaced ? ", ersetzt" : "")}).");
        return replaced;
    }

    /// <summary>
    /// Here the name must match exactly, case included; nothing is written when no entry matches.
    /// </summary>
    public static void Delete(string name)
    {
        var presets = Load();
        int removed = presets.RemoveAll(p => p.Name == name);
        if (removed == 0) return;
        Write(presets);
        RankedLog.Info($"[Presets] '{name}' geloescht.");
    }

    /// <summary>
    /// Always writes the whole list. Dates are stored in UTC round-trip form, which Load reads back
    /// with RoundtripKind. The new content goes to a temporary file first and replaces the old file
    /// only after it has been fully written.
    /// </summary>
    private static void Write(List<Preset> presets)
    {
        var list = new JArray();
        foreach (var preset in presets)
        {
            list.Add(new JObject
            {
                ["name"] = preset.Name,
                ["savedAt"] = preset.SavedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                ["rules"] = preset.Rules.ToJson(),
                ["reviveDead"] = preset.Rules.ReviveDead,
            });
        }
        var root = new JObject { ["version"] = 1, ["presets"] = list };
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, root.ToString());
        // A file that could not be read completely is kept as a copy before it is replaced.
        if (_lastLoadFailed && File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
        if (File.Exists(FilePath)) File.Delete(FilePath);
        File.Move(tmp, FilePath);
    }
}
