using System;
using HarmonyLib;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Ui;

namespace RankedPeak.Patches;

/// <summary>
/// Eingabesperre fürs Rennen und fürs Tippen im LiveChat: nach der regulären
/// <see cref="CharacterInput.Sample"/> werden die Eingaben zurückgesetzt, solange
/// <see cref="RaceInputLock"/> sperrt oder der Chat tippt. Sonst: exakt no-op.
/// </summary>
[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
public static class RaceInputLockPatch
{
    /// <summary>
    /// Runs after Sample has read the devices, so the values are cleared every time input is
    /// sampled.
    /// </summary>
    [HarmonyPostfix]
    public static void SamplePostfix(CharacterInput __instance)
    {
        if (__instance == null)
        {
            return;
        }

        bool typing = LiveChatOverlay.TypingActive;
        // With neither the race lock nor chat typing, the input is left exactly as Sample produced
        // it.
        if (!RaceInputLock.IsLocked && !typing)
        {
            return;
        }

        try
        {
            __instance.ResetInput(); // setzt die Tasten-Zustände zurück
            __instance.scrollInput = 0f; // wird von ResetInput nicht erfasst
            // Diese Felder setzt ResetInput ebenfalls nicht zurück.
            __instance.sprintToggleIsPressed = false;
            __instance.selectSlotForwardWasPressed = false;
            __instance.selectSlotBackwardWasPressed = false;
            __instance.unselectSlotWasPressed = false;
            __instance.selectBackpackWasPressed = false;
            __instance.scrollForwardWasPressed = false;
            __instance.scrollBackwardWasPressed = false;
            __instance.scrollForwardIsPressed = false;
            __instance.scrollBackwardIsPressed = false;

            // Als Zuschauer bleibt auch die Pausetaste gesperrt.
            if (SpectatorService.Instance != null && SpectatorService.Instance.Active)
            {
                // Outside spectator mode, the pause key still works while the race lock is on.
                __instance.pauseWasPressed = false;
            }

            // The race lock alone keeps ping available. Only chat typing clears it.
            if (!typing)
            {
                return;
            }

            // Mit offenem Chat ist auch der Ping gesperrt.
            __instance.pingWasPressed = false;
        }
        catch (Exception ex)
        {
            RankedLog.Error($"[RaceInputLock] Sperre fehlgeschlagen: {ex.Message}");
            // On failure the race lock is lifted. Later samples then reset input only while the
            // chat is typing.
            RaceInputLock.ForceUnlock("Sperre nicht anwendbar");
        }
    }
}

/// <summary>
/// Solange der LiveChat tippt, melden HotbarKeyWasPressed/IsPressed keine Slot-Tasten.
/// </summary>
[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.HotbarKeyWasPressed))]
public static class HotbarKeyWasPressedWhileTypingPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        if (!LiveChatOverlay.TypingActive)
        {
            return true;
        }

        // Skips the original method and reports no hotbar key pressed.
        __result = false;
        return false;
    }
}

/// <summary>
/// Same as above for the held state of the hotbar keys.
/// </summary>
[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.HotbarKeyIsPressed))]
public static class HotbarKeyIsPressedWhileTypingPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        if (!LiveChatOverlay.TypingActive)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

/// <summary>
/// Soll der LiveChat die Pausetaste schlucken, wird der Druck vor GUIManager.UpdatePaused
/// zurückgesetzt und stattdessen das Abbrechen des Chats angefordert.
/// </summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdatePaused))]
public static class PauseWhileTypingPatch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        if (!LiveChatOverlay.ShouldSwallowPause)
        {
            return;
        }

        try
        {
            // Without a local character, as in menus, nothing is swallowed.
            CharacterInput input = Character.localCharacter?.input;
            if (input == null || !input.pauseWasPressed)
            {
                return;
            }

            // The press is cleared before UpdatePaused reads it, so the pause menu stays closed
            // and the chat is cancelled instead.
            input.pauseWasPressed = false;
            LiveChatOverlay.RequestCancel();
        }
        catch (Exception ex)
        {
            RankedLog.Warning($"[LiveChat] Pause-Druck nicht abfangbar: {ex.Message}");
        }
    }
}
