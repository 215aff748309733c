using UnityEngine;

namespace RankedPeak.Ui.Native;

/// <summary>Lesbare Tastennamen fuer Hinweise und Einstellungen.</summary>
public static class KeyLabels
{
    /// <summary>Null fuer KeyCode.None (nicht belegt); Ziffern ohne "Alpha", sonst der Name.</summary>
    public static string Describe(KeyCode key)
    {
        if (key == KeyCode.None) return null;
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)(key - KeyCode.Alpha0)).ToString();
        if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return "Num " + (int)(key - KeyCode.Keypad0);
        return key.ToString();
    }
}
