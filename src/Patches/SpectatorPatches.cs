using HarmonyLib;
using RankedPeak.Live;

namespace RankedPeak.Patches;

/// <summary>
/// Solange der Zuschauer-Dienst die Welt haelt (vorgemerkt, aktiv oder eigener Lauf vorbei bei
/// laufendem Rennen), uebernimmt die Endsequenz des Spiels nicht: Endszene und Endkarte bleiben
/// aus, die Kamera beim Zuschauen.
/// </summary>
public static class SpectatorPatches
{
    /// <summary>
    /// Vor Character.EndGame, dem Einstieg in die Endsequenz. Die Run-Ende-Erkennung
    /// (RunLifecyclePatches, niedrigere Prioritaet) laeuft trotzdem.
    /// </summary>
    [HarmonyPatch(typeof(Character), "EndGame")]
    [HarmonyPrefix]
    public static bool EndGamePrefix()
    {
        SpectatorService svc = SpectatorService.Instance;
        if (svc == null || !svc.HoldWorld) return true;

        svc.NoteWorldHeld("EndGame");
        RankedLog.Info(svc.Holding
            ? "[Zuschauen] Endsequenz gesperrt - es wird zugeschaut."
            : "[Zuschauen] Endsequenz wartet - das Rennen laeuft noch.");
        return false;
    }
}
