namespace RankedPeak.Ui.Native;

/// <summary>
/// Gemeinsamer Zustand der Mod-Fenster und Eingaben, damit Hotkeys nicht durch ein Fenster oder
/// ein Textfeld hindurchfeuern. Opened/Closed kommen paarweise je geoeffnetem Fenster.
/// </summary>
public static class ModalGuard
{
    private static int _openCount;

    /// <summary>Mindestens ein RankedPeak-Fenster ist offen.</summary>
    public static bool AnyOpen => _openCount > 0;

    /// <summary>Das Einstellungsfenster wartet auf eine neue Taste.</summary>
    public static bool CapturingKey { get; set; }

    /// <summary>Ein Textfeld (Chat) hat die Tastatur.</summary>
    public static bool TextInputActive { get; set; }

    /// <summary>Hotkeys ruhen, solange eine Taste erfasst oder Text getippt wird.</summary>
    public static bool HotkeysSuppressed => CapturingKey || TextInputActive;

    public static void Opened() => _openCount++;

    /// <summary>Ein ueberzaehliges Closed laesst den Zaehler bei 0.</summary>
    public static void Closed()
    {
        if (_openCount > 0) _openCount--;
    }
}
