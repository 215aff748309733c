/*
 * Keeps one static lock flag for the race; Lock and Unlock log only on an actual state change, and
 * ForceUnlock logs its reason as a warning before unlocking, but only when locked.
 */
namespace RankedPeak.Services
{
    /// <summary>
    /// Preventive gameplay lock while a race is running.
    /// </summary>
    public static class RaceInputLock
    {
        public static bool IsLocked { get; private set; }

        public static void Lock()
        {
            if (IsLocked) return;
            IsLocked = true;
            RankedLog.Info("[RaceInputLock] Steuerung und Kamera gesperrt (Menü bleibt frei).");
        }

        public static void Unlock()
        {
            if (!IsLocked) return;
            IsLocked = false;
            RankedLog.Info("[RaceInputLock] Steuerung freigegeben - die Zeit läuft.");
        }

        public static void ForceUnlock(string reason)
        {
            if (!IsLocked) return;
            RankedLog.Warning("[RaceInputLock] Zwangsfreigabe: " + reason);
            // Goes through Unlock so the flag and the release log are handled in one place.
            Unlock();
        }
    }
}
