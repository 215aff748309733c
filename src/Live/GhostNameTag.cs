/*
 * Builds a floating name tag for a co-op ghost by cloning the first vanilla PlayerName entry held
 * by GUIManager, then moves and fades that clone each frame. Create returns null when no template
 * exists or cloning throws, so callers must handle a missing tag. A new clone starts inactive at
 * alpha 0. IsLookedAt is a static view-cone test that can supply the visible flag passed to
 * Update. Hide cuts the tag off at once, while Destroy removes the clone.
 */
namespace RankedPeak.Live;

using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Das Namensschild eines Co-op-Ghosts: der echte <c>PlayerName</c>-Vanilla-Text
/// über dem Kopf, mit dem normalen Haupt-Kamera-Sichtkeil.
///
/// Das Schild stammt aus der Vanilla-Mitgliederliste: kopiert, ggf. mit
/// Mikro-Symbol. Die Sichtbarkeit steuert der Mod selbst.
/// </summary>
public class GhostNameTag
{
    private const float VisibleDistance = 8f;
    private const float NameDistance = 30f;
    private const float VisibleAngle = 45f;
    /// <summary>
    /// The view cone widens up close: at distance 4 the limit is 45 + (8 - 4) / 8 * 45 = 67.5
    /// degrees, at 8 or more it stays 45, and past 30 the test is always false.
    /// </summary>
    private const float AngleDistRatio = 45f;
    /// <summary>
    /// Alpha moves 5 units per second, so a full fade in or out takes about 0.2 seconds.
    /// </summary>
    private const float FadeRate = 5f;

    private readonly PlayerName _entry;
    /// <summary>
    /// True while the tag is visible or still fading out; once it is hidden, Update does no further
    /// fade work.
    /// </summary>
    private bool _shown;

    /// <summary>Das Mikro-Symbol des Schilds, falls im Vanilla-Schild eines steckt.</summary>
    public Image AudioImage => _entry != null ? _entry.audioImage : null;

    private GhostNameTag(PlayerName entry)
    {
        _entry = entry;
    }

    /// <summary>
    /// Kopiert das erste Schild aus <see cref="GUIManager.playerNames"/>;
    /// 'parent' ist der Elternknoten der Kopie (null = der der Vanilla-Vorlage).
    /// </summary>
    public static GhostNameTag Create(string name, bool withAudio, Transform parent = null)
    {
        try
        {
            var names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            var source = names != null && names.playerNameText != null && names.playerNameText.Length > 0
                ? names.playerNameText[0]
                : null;
            if (source == null)
            {
                return null;
            }

            // Without an explicit parent, the copy sits beside the vanilla template under the same
            // UI parent.
            var go = UnityEngine.Object.Instantiate(source.gameObject, parent ?? source.transform.parent);
            go.name = "RankedPeak_GhostName";
            var entry = go.GetComponent<PlayerName>();
            // The copy keeps no character link from the template entry.
            entry.characterInteractable = null;
            entry.text.text = name;
            if (entry.hostStar != null)
            {
                entry.hostStar.SetActive(false);
            }

            if (entry.audioImage != null)
            {
                entry.audioImage.gameObject.SetActive(withAudio);
            }

            entry.group.alpha = 0f;
            // Starting hidden and transparent makes the first visible Update fade the tag in from
            // zero.
            go.SetActive(false);
            return new GhostNameTag(entry);
        }
        catch (Exception ex)
        {
            RankedLog.Warning($"[Ghost] Namensschild nicht aus der Vanilla-Vorlage baubar: {ex.Message}");
            return null;
        }
    }

    public static bool IsLookedAt(Vector3 point)
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        if (cam == null)
        {
            return false;
        }

        float distance = Vector3.Distance(cam.position, point);
        float angle = Vector3.Angle(cam.forward, point - cam.position);
        return distance < NameDistance &&
               angle < VisibleAngle + Mathf.Max(0f, VisibleDistance - distance) / VisibleDistance * AngleDistRatio;
    }

    /// <param name="anchor">Weltpunkt, an dem das Schild schwebt.</param>
    public void Update(Vector3 anchor, bool visible)
    {
        if (_entry == null)
        {
            return;
        }

        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (cam == null)
        {
            return;
        }

        var screen = cam.WorldToScreenPoint(anchor);
        // A point behind the camera gives z <= 0 and an invalid screen position, so the tag is
        // treated as hidden.
        if (screen.z <= 0f)
        {
            visible = false;
        }

        // The position is updated even while hidden, so a tag that fades back in already sits at
        // the anchor.
        _entry.transform.position = screen;
        if (visible)
        {
            if (!_entry.gameObject.activeSelf)
            {
                _entry.gameObject.SetActive(true);
            }

            _entry.group.alpha = Mathf.MoveTowards(_entry.group.alpha, 1f, Time.deltaTime * FadeRate);
            _shown = true;
        }
        else if (_shown)
        {
            _entry.group.alpha = Mathf.MoveTowards(_entry.group.alpha, 0f, Time.deltaTime * FadeRate);
            // MoveTowards approaches 0 in steps, so the object is deactivated once alpha falls
            // below 0.01.
            if (_entry.group.alpha < 0.01f)
            {
                _entry.gameObject.SetActive(false);
                _shown = false;
            }
        }
    }

    public void SetColor(Color color)
    {
        if (_entry != null && _entry.text != null)
        {
            _entry.text.color = color;
        }
    }

    public void Hide()
    {
        if (_entry == null)
        {
            return;
        }

        // Unlike the fade in Update, this hides the tag in the same frame.
        _entry.group.alpha = 0f;
        _entry.gameObject.SetActive(false);
        _shown = false;
    }

    public void Destroy()
    {
        if (_entry != null)
        {
            UnityEngine.Object.Destroy(_entry.gameObject);
        }
    }
}
