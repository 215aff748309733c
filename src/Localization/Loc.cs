/*
 * Translates mod text into the game's current language using five string tables that are built
 * once when the type is first used. The language is read from the game's LocalizedText lazily on
 * first access and then re-read whenever the game raises its language-changed event or Refresh is
 * called. T looks a key up in the current language's table, falls back to English, and finally
 * returns the key itself. LanguageChanged fires only when the mapped mod language actually
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RankedPeak.Localization;

/// <summary>Mod-eigene Uebersetzung, die der Spielsprache folgt. Spieltexte und Modtexte
/// liegen in getrennten Tabellen.</summary>
public static class Loc
{
    /// <summary>
    /// These tables are built once in the static initializer. English also serves as the fallback
    /// table for T.
    /// </summary>
    private static readonly Dictionary<string, string> English = StringsEn.Build();
    private static readonly Dictionary<string, string> German = StringsDe.Build();
    private static readonly Dictionary<string, string> Korean = StringsKo.Build();
    private static readonly Dictionary<string, string> ChineseSimplified = StringsZh.Build();
    private static readonly Dictionary<string, string> ChineseTraditional = StringsZhHant.Build();

    /// <summary>
    /// Stays English until EnsureHooked first reads the game language.
    /// </summary>
    private static ModLanguage _current = ModLanguage.English;
    /// <summary>
    /// Set before subscribing, so a failed subscription is never retried.
    /// </summary>
    private static bool _hooked;

    /// <summary>
    /// Raised after _current has already changed. Exceptions from handlers are caught and logged,
    /// so a failing handler cannot break the language switch.
    /// </summary>
    public static event Action? LanguageChanged;

    public static ModLanguage Current
    {
        get
        {
            // Every lookup passes through this getter, so the first call to anything here syncs
            // with the game's language.
            EnsureHooked();
            return _current;
        }
    }

    /// <summary>Setzt die Argumente in den uebersetzten Text ein; passen die Platzhalter nicht,
    /// kommt der Text unveraendert zurueck.</summary>
    public static string T(string key, params object[] args)
    {
        // The format uses the invariant culture, so numbers format the same in every language. A
        // mismatched pattern, such as "{1}" with only one argument, is logged and returned
        // unformatted.
        string pattern = T(key);
        try
        {
            return string.Format(CultureInfo.InvariantCulture, pattern, args);
        }
        catch (FormatException)
        {
            RankedLog.Warning($"[Loc] Platzhalter passen nicht zu '{key}': {pattern}");
            return pattern;
        }
    }

    /// <summary>
    /// The date format is itself a translation entry, so each language can supply its own order.
    /// </summary>
    public static string DateFormat => T("common.date.format");

    /// <summary>Wählt nach Sprache: Deutsch bekommt den deutschen Text, alle anderen Sprachen
    /// den englischen.</summary>
    public static string Pick(string english, string german)
        => Current == ModLanguage.German ? german : english;

    private static void EnsureHooked()
    {
        if (_hooked)
            return;
        // Set first, so the EnsureHooked call inside OnGameLanguageChanged cannot run the hook
        // twice.
        _hooked = true;

        ReadGameLanguage();
        try
        {
            LocalizedText.OnLangugageChanged += OnGameLanguageChanged;
        }
        catch (Exception ex)
        {
            RankedLog.Warning($"[Loc] Sprachwechsel-Ereignis nicht erreichbar: {ex.Message}");
        }
    }

    internal static void Initialize()
    {
        EnsureHooked();
        RankedLog.Info($"[Loc] Sprache: {_current} (Spiel: {SafeGameLanguage()})");
    }

    internal static void Refresh() => OnGameLanguageChanged();

    private static void OnGameLanguageChanged()
    {
        EnsureHooked();
        // The event is skipped when the mapping does not change. For example, switching the game
        // between two languages that both map to English raises nothing.
        ModLanguage previous = _current;
        ReadGameLanguage();
        if (previous == _current)
            return;

        RankedLog.Info($"[Loc] Sprache gewechselt: {previous} -> {_current}");
        try { LanguageChanged?.Invoke(); }
        catch (Exception ex) { RankedLog.Error($"[Loc] Fehler beim Sprachwechsel: {ex}"); }
    }

    private static void ReadGameLanguage()
    {
        // Any game language not listed here maps to English.
        _current = SafeGameLanguage() switch
        {
            LocalizedText.Language.German => ModLanguage.German,
            LocalizedText.Language.Korean => ModLanguage.Korean,
            LocalizedText.Language.SimplifiedChinese => ModLanguage.ChineseSimplified,
            LocalizedText.Language.TraditionalChinese => ModLanguage.ChineseTraditional,
            _ => ModLanguage.English,
        };
    }

    private static Dictionary<string, string> TableFor(ModLanguage language) => language switch
    {
        ModLanguage.German => German,
        ModLanguage.Korean => Korean,
        ModLanguage.ChineseSimplified => ChineseSimplified,
        ModLanguage.ChineseTraditional => ChineseTraditional,
        _ => English,
    };

    private static LocalizedText.Language SafeGameLanguage()
    {
        // If reading the game's current language throws for any reason, the result is English.
        try { return LocalizedText.CURRENT_LANGUAGE; }
        catch { return LocalizedText.Language.English; }
    }

    /// <summary>Aktuelle Sprache, sonst Englisch. Fehlt ein Schlüssel ganz, kommt der
    /// Schlüssel zurück — der sieht in der UI komisch aus statt zu werfen.</summary>
    public static string T(string key)
    {
        // A null key returns an empty string without logging a warning.
        if (key is null)
            return string.Empty;

        // If the current table lacks the key, the English entry is used. For example, a key
        // missing only from the Korean table still shows English text.
        if (TableFor(Current).TryGetValue(key, out string? text))
            return text;
        if (English.TryGetValue(key, out string? fallback))
            return fallback;

        RankedLog.Warning($"[Loc] Unbekannter Schluessel '{key}'");
        return key;
    }

    /// <summary>
    /// Returns true if any of the five tables has the key, even when the current language's table
    /// does not.
    /// </summary>
    public static bool Has(string key)
        => key is not null && (English.ContainsKey(key) || German.ContainsKey(key)
                               || Korean.ContainsKey(key)
                               || ChineseSimplified.ContainsKey(key)
                               || ChineseTraditional.ContainsKey(key));
}
