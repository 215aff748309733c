/*
 * Hooks RunSettings.LoadFromDisk with a postfix that has RunConfigService reapply a pending race
 * configuration after settings load from disk; a failure is logged as a warning.
 */
using HarmonyLib;
using RankedPeak.Services;

namespace RankedPeak.Patches
{
    /// <summary>
    /// Nach RunSettings.LoadFromDisk wird eine noch ausstehende Race-Konfiguration nachgezogen.
    /// </summary>
    [HarmonyPatch(typeof(RunSettings), "LoadFromDisk")]
    public static class RunSettingsPatch
    {
        [HarmonyPostfix]
        public static void LoadFromDiskPostfix()
        {
            try
            {
                RunConfigService.ReapplyPendingCustomRun();
            }
            catch (System.Exception ex)
            {
                RankedLog.Warning("[RunSettingsPatch] Nachziehen der Race-Konfiguration fehlgeschlagen: " + ex.Message);
            }
        }
    }
}
