/*
 * Supplies the German help text, one chapter string per index. Section picks a chapter builder by
 * index, and any index outside 0 to 12 yields the troubleshooting chapter. Each builder joins
 * fixed German prose with pieces passed through the HelpText helpers. Several chapters also insert
 * the key bindings read from Plugin, so every string is rebuilt on each call and the class holds
 * no state. The allowed-mods and blocked-items chapters also insert lists fetched from HelpText,
 * and show a fallback paragraph when a list is null or empty.
 */
namespace RankedPeak.Localization
{
    /// <summary>Deutsche Fassung der Anleitung.</summary>
    internal static class HelpTextDe
    {
        /// <summary>
        /// Maps a chapter index to its builder, and the arms 0 to 12 set the chapter order. The
        /// discard arm catches every other value, so Section(13), Section(99) and Section(-1) all
        /// return Troubleshooting(). A new chapter therefore needs its own arm above the discard.
        /// Without one, its index quietly shows troubleshooting text instead of failing. Nothing in
        /// this class exposes how many chapters there are.
        /// </summary>
        internal static string Section(int index) => index switch
        {
            0  => Overview(),
            1  => DailyCup(),
            2  => GhostDuel(),
            3  => Speedrun(),
            4  => LiveRace(),
            5  => Timing(),
            6  => Elo(),
            7  => Ghosts(),
            8  => Leaderboards(),
            9  => Fairness(),
            10 => AllowedMods(),
            11 => BlockedItems(),
            12 => BuiltWithAi(),
            _  => Troubleshooting(),
        };

        /// <summary>
        /// Introductory chapter. It names the four modes, then lists four key rows, each read from
        /// a Plugin setting's Value when the method runs, so whatever Value holds at that moment is
        /// what appears. Each row is a muted label, three spaces, then the key through
        /// HelpText.Key. The race-menu row also gets a muted note that the key only works during a
        /// race. Umlauts are written as ae, oe and ue throughout, while bullets use the •
        /// character. The string ends with no newline after the last row.
        /// </summary>
        private static string Overview() =>
            "PEAK RANKED macht aus dem Berg eine Rennstrecke. Der Mod misst deine Zeit nach Speedrun-Regeln, sorgt dafuer, dass alle auf demselben Berg mit denselben Gegenstaenden laufen, und traegt das Ergebnis in weltweite Ranglisten ein.\n\n"
            + HelpText.Head("Die vier Modi am rechten Schildermast") + "\n"
            + "•  " + HelpText.Head("DAILY CUP") + " - der Hauptmodus. Ein Berg pro Tag, fuer alle gleich. Zaehlt fuer den Rang.\n"
            + "•  " + HelpText.Head("1V1 GHOST DUELL") + " - direktes Duell gegen den aufgezeichneten Lauf eines anderen. Zaehlt fuer den Rang.\n"
            + "•  " + HelpText.Head("SPEEDRUN") + " - freie Uebung: Seed, Karte und Strecke waehlst du selbst. Ohne Rangwertung.\n"
            + "•  " + HelpText.Head("LIVE RACE") + " - mehrere Leute laufen gleichzeitig dieselbe Strecke. Ohne Rangwertung.\n\n"
            + "Das oberste Schild zeigt deinen Rang und oeffnet die Ranglisten. Das unterste oeffnet dieses Fenster.\n\n"
            + HelpText.Head("Deine Tasten gerade jetzt") + "\n"
            + HelpText.Muted("Timer-Anzeige") + "   " + HelpText.Key(Plugin.OverlayToggleKey.Value) + "\n"
            + HelpText.Muted("Einstellungen") + "   " + HelpText.Key(Plugin.SettingsMenuKey.Value) + "\n"
            + HelpText.Muted("Renn-Fenster") + "   " + HelpText.Key(Plugin.RaceMenuKey.Value) + HelpText.Muted("  (nur waehrend eines Rennens)") + "\n"
            + HelpText.Muted("Lauf verwerfen") + "   " + HelpText.Key(Plugin.RunResetKey.Value);

        /// <summary>
        /// Daily-cup chapter, all fixed text with no key or list lookups. The daily switch at 17:00
        /// UTC, and the rule that a death or early exit counts as abandoned with no time, are prose
        /// only and come from no setting. If those rules change, this text must be edited by hand.
        /// </summary>
        private static string DailyCup() =>
            "Ein Berg pro Tag - dieselbe Karte, derselbe Seed, dieselben Gegenstaende fuer alle auf der Welt. Genau das macht die Tagesrangliste vergleichbar.\n\n"
            + HelpText.Head("So laeuft es") + "\nSchild DAILY CUP anklicken. Der Mod holt den Tages-Seed vom Server und startet direkt ins Level - den Flughafen ueberspringst du.\n\n"
            + HelpText.Head("Was zaehlt") + "\n"
            + "•  Gewertet wird die Zeit bis zum Gipfel.\n"
            + "•  Der Lauf zaehlt fuer deinen ELO-Rang.\n"
            + "•  Ein Tag laeuft bis 17:00 UTC, dann wechselt die Insel. Der Wechsel-Countdown steht oben rechts im Hauptmenue.\n"
            + "•  Deine Platzierung siehst du nach dem Lauf in der Zusammenfassung und jederzeit unter DAILY CUP in den Ranglisten.\n\n"
            + HelpText.Muted("Stirbst du oder verlaesst du das Level vorzeitig, wird der Versuch als abgebrochen gewertet - eine Zeit gibt es dafuer nicht.");

        /// <summary>
        /// Ghost-duel chapter, fixed text. The paragraphs run: intro, how it works, what counts as
        /// bullets, then a muted closing note. The headings 'So laeuft es' and 'Was zaehlt' also
        /// appear as literals in the daily-cup and speedrun chapters, so renaming them means
        /// editing each chapter.
        /// </summary>
        private static string GhostDuel() =>
            "Ein Rennen gegen einen echten Gegner, der nicht online sein muss: du laeufst gegen seinen aufgezeichneten Lauf.\n\n"
            + HelpText.Head("So laeuft es") + "\nSchild 1V1 GHOST DUELL anklicken. Der Mod sucht einen Gegner mit aehnlichem ELO, laedt dessen Aufzeichnung und startet euch beide auf demselben Seed. Waehrend des Laufs siehst du ihn als durchsichtige Figur neben dir.\n\n"
            + HelpText.Head("Was zaehlt") + "\n"
            + "•  Wer frueher oben ist, gewinnt.\n"
            + "•  ELO wird sofort nach dem Lauf verrechnet.\n"
            + "•  Findet die Suche keinen passenden Gegner, startet der Lauf trotzdem - dann eben ohne Ghost.\n\n"
            + HelpText.Muted("Der Ghost kann dich nicht beruehren und nichts aufheben. Er ist eine Anzeige, kein Mitspieler.");

        /// <summary>
        /// Speedrun chapter. It has five bullets for the practice window's choices, each built from
        /// the bullet character, a HelpText.Head label, then a dash and a description. Its
        /// statement that times are split by map, route and game version matches the split
        /// described in Leaderboards(). The two texts are independent literals, so they must be
        /// kept in step by hand.
        /// </summary>
        private static string Speedrun() =>
            "Der Uebungsmodus - und zugleich der Modus fuer alles, was du bei speedrun.com einreichen willst.\n\n"
            + HelpText.Head("So laeuft es") + "\nSchild SPEEDRUN anklicken. Es oeffnet sich ein Fenster, in dem du festlegst:\n"
            + "•  " + HelpText.Head("STATIC oder RANDOM") + " - Seed und Karte selbst waehlen, oder erst beim Start wuerfeln lassen.\n"
            + "•  " + HelpText.Head("Seed") + " - dieselbe Zahl ergibt denselben Berg mit denselben Gegenstaenden.\n"
            + "•  " + HelpText.Head("Karte") + " - eine der Inseln aus der Rotation.\n"
            + "•  " + HelpText.Head("Aufstiegsstufe") + " - der Schwierigkeitsgrad des Spiels.\n"
            + "•  " + HelpText.Head("Strecke") + " - der ganze Berg oder ein einzelner Abschnitt zum Ueben.\n\n"
            + HelpText.Head("Was zaehlt") + "\n"
            + "•  Kein ELO - dieser Modus veraendert deinen Rang nicht.\n"
            + "•  Die Zeit landet trotzdem in der Speedrun-Rangliste, getrennt nach Karte, Strecke und Spielversion.\n\n"
            + HelpText.Muted("Ein einzelner Abschnitt ist eine eigene Kategorie und wird nie mit kompletten Besteigungen in eine Liste geworfen.");

        /// <summary>
        /// Live-race chapter, the longest expression-bodied builder. It reads two bindings when
        /// called: RaceMenuKey in the during-the-race paragraph and ClockToggleKey in the
        /// after-the-finish paragraph. The revive bullet carries concrete numbers: 10, 20 then 30
        /// seconds down, +0.10 curse per death, and the fifth death ends the run. These are plain
        /// text taken from no setting, so a change to those rules needs a matching edit here. Each
        /// of the three host options starts with a HelpText.Head label.
        /// </summary>
        private static string LiveRace() =>
            "Mehrere Leute, dieselbe Strecke, gleichzeitig gestartet.\n\n"
            + HelpText.Head("So laeuft es") + "\n"
            + "•  Schild LIVE RACE anklicken, Strecke einstellen und " + HelpText.Head("ERSTELLEN") + " druecken.\n"
            + "•  Du bekommst einen Code. Wer mitlaufen will, gibt ihn im selben Fenster ein.\n"
            + "•  Sind alle da, startet der Countdown - entweder automatisch oder auf dein Kommando als Ersteller.\n\n"
            + HelpText.Head("Fairer Start") + "\nBis zum Ende des Countdowns ist die Steuerung fuer alle gesperrt. Ohne diese Sperre entschiede die Ladezeit das Rennen: wer frueher fertig geladen hat, brachte sich schon in Position.\n\n"
            + HelpText.Head("Waehrend des Rennens") + "\nOben rechts steht der Zwischenstand aller Teilnehmer. Mit " + HelpText.Key(Plugin.RaceMenuKey.Value) + " holst du das Renn-Fenster zurueck - Code, Teilnehmerliste und der Weg hinaus.\n"
            + HelpText.Muted("Die Taste wirkt nur, solange ein Rennen laeuft. In einem Daily Cup oder Speedrun gaebe es in diesem Fenster nichts zu tun.") + "\n\n"
            + HelpText.Head("Optionen des Hosts") + "\n"
            + "•  " + HelpText.Head("AUTO-ENDE") + ": eine Wartezeit, die laeuft, sobald der Erste oben ist. Ist sie um, endet das Rennen fuer alle, die noch am Berg sind - sie zaehlen als DNF.\n"
            + "•  " + HelpText.Head("ITEMS & HAZARDS") + ": Items und Hazards fuer das ganze Rennen ein- oder ausschalten, wie in der Custom Expedition des Spiels. Jede Aenderung macht das Rennen privat: seine Zeiten landen in keiner Bestenliste. Vom Server gesperrte Items bleiben gesperrt.\n"
            + "•  " + HelpText.Head("TOTE WIEDERBELEBEN") + " (unter ITEMS & HAZARDS, oben): ein Tod beendet den Lauf nicht. Du liegst 10, 20, dann 30 Sekunden am Boden und stehst an deinem Koerper wieder auf - nach einem Sturz ins Nichts oder in Lava am letzten sicheren Stand - mit deinen Items, +0.10 Fluch je Tod und gedeckelten Statuswerten. Der fuenfte Tod beendet den Lauf. Das Rennen bleibt oeffentlich, aber ein Lauf mit Tod wird nicht gelistet. Waehrend du am Boden liegst, sehen es die anderen; Interaktion halten gibt auf - DNF, und du schaust zu. Die Checkpoint-Flagge wirkt wie im Spiel, ein Skelett (Knochenfoliant) steht als Skelett wieder auf.\n\n"
            + HelpText.Head("Nach dem Ziel") + "\nWer nicht ankommt, wird hinter den Zielankuenften nach dem erreichten Stand platziert. Beim Zusehen schaltet " + HelpText.Key(Plugin.ClockToggleKey.Value) + " die grosse Uhr zwischen deiner eingefrorenen Zeit und der laufenden Zeit des Beobachteten um; jeder Geist traegt seinen Namen.\n\n"
            + HelpText.Muted("Kein ELO - Live Races sind zum Spass und zum Ueben da.");

        /// <summary>
        /// Timing chapter. It reads OverlayToggleKey and RunResetKey when called. The splits
        /// paragraph writes rich-text color tags inline instead of calling a HelpText helper. So
        /// its green and red are fixed hex values, independent of the formatting HelpText.Head and
        /// HelpText.Muted apply. The settings paths such as 'Einstellungen - RUN &amp; WERTUNG' and
        /// the labels 'Vergleich (gewaehlt)' and 'Vergleich (PB)' are literal strings; nothing here
        /// looks them up.
        /// </summary>
        private static string Timing() =>
            HelpText.Head("Wann die Uhr startet") + "\nBei deiner ersten Eingabe - also sobald du die Figur wirklich steuern kannst. Das ist die Regel, nach der auch speedrun.com misst. Der spielinterne Start liegt rund vier Sekunden frueher, mitten in der Einflug-Sequenz; wuerde man dort messen, waeren alle Zeiten geschenkt zu lang.\n"
            + HelpText.Muted("Keine Einstellung - die Regel gilt fuer alle gleich, weil eine Rangliste nur vergleichen kann, was gleich gemessen wurde.") + "\n\n"
            + HelpText.Head("Wann sie stoppt") + "\nAm Gipfel. Stirbst du, endet der Lauf als Tod; verlaesst du das Level, gilt er als abgebrochen. In beiden Faellen gibt es keine gewertete Zeit.\n\n"
            + HelpText.Head("Wo sie steht") + "\nDie Anzeige erscheint mit dem Lauf und verschwindet mit ihm - im Hauptmenue und im Flughafen zeigte sie nur den Stand des letzten Versuchs. Mit " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " laesst sie sich jederzeit vorab hervorholen oder waehrend des Laufs ausblenden.\n\n"
            + HelpText.Head("Ein Lauf ausserhalb von PEAK RANKED") + "\nStartest du das Spiel wie gewohnt - PLAY OFFLINE, HOST GAME oder ueber die Lobby eines Freundes -, haelt sich der Mod heraus: kein Timer, keine Ergebniskarte, nichts aufgezeichnet. Vanilla bleibt Vanilla.\n"
            + "Wer die Uhr dort trotzdem will, schaltet sie unter " + HelpText.Head("Einstellungen - RUN & WERTUNG") + " in der Zeile " + HelpText.Head("Laeufe ausserhalb von PEAK RANKED") + " ein. So eine Zeit bleibt auf deinem Rechner - in eine Rangliste kann sie nicht, weil Seed, Karte und Aufstiegsstufe nicht von uns gesetzt wurden und wir sie nicht bezeugen koennen.\n\n"
            + HelpText.Head("Splits") + "\nJedes erreichte Lagerfeuer setzt eine Zwischenzeit. Das Timer-Panel zeigt sie im Vergleich zum Vergleichslauf - <color=#1B8449>gruen</color> heisst schneller, <color=#BA322D>rot</color> heisst langsamer.\n\n"
            + HelpText.Head("Was der Vergleich ist") + "\nVerglichen wird immer mit einem eigenen Lauf auf " + HelpText.Head("derselben Karte und derselben Strecke") + ". Eine Zeit von einem anderen Berg taugt nicht als Ziel: PEAK setzt jeden Berg aus anderen Biomen zusammen.\n"
            + "Gibt es dort noch keinen abgeschlossenen Lauf, steht statt einer Zeit ein Strich - lieber nichts als eine Zahl, die nichts bedeutet.\n\n"
            + "Vorgabe ist deine Bestzeit dieser Kategorie. Du kannst stattdessen einen bestimmten Lauf festnageln: in den Ranglisten unter " + HelpText.Head("MEINE LAEUFE") + " eine Zeile anklicken. Das Timer-Panel schreibt dann " + HelpText.Head("Vergleich (gewaehlt)") + " statt " + HelpText.Head("Vergleich (PB)") + ", damit die Zeile nicht mit deiner Bestzeit zu verwechseln ist.\n"
            + HelpText.Muted("Umschalten unter Einstellungen - RUN & WERTUNG, Zeile Vergleichslauf.") + "\n\n"
            + HelpText.Head("Lauf verwerfen") + "\nDie Taste " + HelpText.Key(Plugin.RunResetKey.Value) + " stellt die Uhr auf 0 und wartet auf einen neuen Startversuch. Sie laedt die Karte " + HelpText.Head("nicht") + " neu - der Berg bleibt genau so, wie du ihn hinterlassen hast.";

        /// <summary>
        /// Rank chapter. The six tiers and their bounds are fixed text: SCOUT up to 799, then bands
        /// of 400 (HIKER 800 to 1.199 through SHERPA 2.000 to 2.399), and PEAK LEGEND from 2.400.
        /// The period is the German thousands separator. No threshold is read from code, so moving
        /// a boundary means editing these lines. The three placement runs and the three sub-tiers
        /// per rank are likewise prose only.
        /// </summary>
        private static string Elo() =>
            "ELO ist eine einzige Zahl fuer deine Staerke. Sie steigt, wenn du dich gegen starke Gegner durchsetzt, und faellt, wenn du gegen schwaechere verlierst.\n\n"
            + HelpText.Head("Die sechs Bergsteiger-Raenge") + "\n"
            + "•  SCOUT   " + HelpText.Muted("bis 799") + "\n"
            + "•  HIKER   " + HelpText.Muted("800 - 1.199") + "\n"
            + "•  CLIMBER   " + HelpText.Muted("1.200 - 1.599") + "\n"
            + "•  ALPINIST   " + HelpText.Muted("1.600 - 1.999") + "\n"
            + "•  SHERPA   " + HelpText.Muted("2.000 - 2.399") + "\n"
            + "•  PEAK LEGEND   " + HelpText.Muted("ab 2.400") + "\n"
            + "Jeder Rang hat drei Unterstufen (I, II, III).\n\n"
            + HelpText.Head("Einstufung") + "\nDie ersten drei gewerteten Laeufe sind Platzierungsspiele. Bis sie durch sind, steht auf dem Rang-Schild PLATZIERUNG statt eines Rangs.\n\n"
            + HelpText.Head("Was den Rang bewegt") + "\n"
            + "•  " + HelpText.Head("Daily Cup") + " - viel ELO, einmal pro Tag.\n"
            + "•  " + HelpText.Head("Ghost Duell") + " - wenig ELO pro Duell, dafuer jederzeit.\n"
            + "•  " + HelpText.Head("Speedrun und Live Race") + " - gar keins.";

        /// <summary>
        /// Ghost chapter, fixed text with no bindings read. The controls it names are spelled out
        /// literally: P, F, WASD, arrow keys, space and Ctrl, right mouse. Unlike the bindings in
        /// Overview(), LiveRace(), Timing() and Troubleshooting(), this text follows no setting
        /// value. The replay default of the last 10 unfinished runs and the 1.3 cut-off for older
        /// ghosts are also literal numbers.
        /// </summary>
        private static string Ghosts() =>
            "Ein Ghost ist die Aufzeichnung eines gelaufenen Wegs: dieselbe Strecke, dieselbe Route, synchron zu deiner Zeit abgespielt.\n\n"
            + HelpText.Head("Dein eigener Bestzeit-Ghost") + "\nLaeuft automatisch mit, sobald du dieselbe Karte im selben Modus noch einmal spielst. Er kommt aus deinen lokalen Aufzeichnungen, nicht vom Server.\n\n"
            + HelpText.Head("Gegen einen fremden Ghost trainieren") + "\nIn den Ranglisten eine Zeile anklicken und "
            + HelpText.Head("GEGEN DIESEN GHOST TRAINIEREN") + " druecken. Der Mod uebernimmt Seed und Karte des Laufs und startet dich dagegen.\n"
            + HelpText.Muted("Blasse Zeilen lassen sich nicht anklicken: der Lauf stammt aus einem anderen Kartensatz, sein Weg fuehrte in dieser Spielversion durch Fels.") + "\n\n"
            + HelpText.Head("Was der Ghost zeigt (Ghosts V2)") + "\nDer Ghost traegt das Outfit und die Abzeichen des Spielers und bewegt sich mit seinem echten Koerper - Haende am Fels, Stuerze, Emotes. Sein Item haelt er mit beiden Haenden dort, wo der Spieler es hielt, und was er gesetzt hat - Seile, Ketten, Anker, Haken, Bohnenranken, Ballons - erscheint als eingefaerbtes Hologramm mit seinem Namen. Laeufe von vor 1.3 spielen wie bisher.\n\n"
            + HelpText.Head("REPLAY") + "\nIn der Rangliste oder unter MEINE LAEUFE eine Zeile waehlen und "
            + HelpText.Head("REPLAY") + " druecken. Du landest auf diesem Berg, ohne eigenen Lauf: unten eine Zeitleiste (P Abspielen/Pause, Pfeiltasten zum Springen und fuer das Tempo, F folgt dem Ghost), eine freie Kamera (WASD, Leertaste/Strg, rechte Maus zum Umsehen), oben links seine Uhr, oben rechts sein Inventar. Auch nicht beendete Laeufe (gestorben, verlassen) bleiben, markiert mit DNF - standardmaessig die letzten 10, siehe Einstellungen - REPLAY & TRAINING.\n\n"
            + HelpText.Head("Pausieren und Zurueckspulen im Training") + "\nIm Ghost-Training friert "
            + HelpText.Head("P") + " dich, deine Uhr und die Welt ein; den Ghost spulst du auf der Zeitleiste. Der untere, lila Regler bist du: zurueckziehen, und "
            + HelpText.Head("AB ... NEU") + " setzt dich dorthin - mit Ausdauer, Statuswerten und deinem ganzen Inventar, wie es war. Das geht bis zum letzten Lagerfeuer. Getrennte Regler versetzen den Ghost neben dich; "
            + HelpText.Head("LIVE") + " setzt ihn zurueck auf deine Uhr.\n\n"
            + HelpText.Head("Gleicher Seed, gleiches Wetter") + "\nRegen, Schneesturm, Wind, Tornados und die Tageszeit folgen dem Seed und deiner Laufzeit. Alle mit demselben Seed bekommen denselben Sturm in derselben Sekunde.\n\n"
            + HelpText.Muted("Sichtbarkeit und Deckkraft stellst du unter Einstellungen - GHOST & REPLAY ein. Dort steht auch, wie viele Mitstreiter im Live Race gleichzeitig als Figur erscheinen - ob es ueberhaupt welche gibt, entscheidet allerdings der Host des Rennens.");

        /// <summary>
        /// Leaderboard chapter. It lists the three views, then the three category splits (map,
        /// route, game version) as bullets. It closes with a muted note that sections are filtered
        /// by biome name, not by number. All fixed text.
        /// </summary>
        private static string Leaderboards() =>
            "Die Ranglisten oeffnest du ueber das oberste Schild am rechten Mast. Drei Ansichten stehen dort zur Wahl.\n\n"
            + "•  " + HelpText.Head("ELO-RANGLISTE") + " - wer ist der staerkste Bergsteiger.\n"
            + "•  " + HelpText.Head("DAILY CUP") + " - die Zeiten des heutigen Bergs, wahlweise auch aller Zeiten.\n"
            + "•  " + HelpText.Head("SPEEDRUN") + " - alle schnellen Laeufe, die speedrun.com-Sicht.\n\n"
            + HelpText.Head("Warum getrennte Kategorien") + "\nEine Zeit sagt nur etwas aus, wenn die Strecke dieselbe war. Deshalb trennt die Speedrun-Ansicht nach:\n"
            + "•  " + HelpText.Head("Karte") + " - jede Insel ist ein anderer Berg.\n"
            + "•  " + HelpText.Head("Strecke") + " - ganzer Berg oder einzelner Abschnitt. Ein Abschnitt dauert einen Bruchteil davon; gemischt waere die Liste keine Rangfolge mehr.\n"
            + "•  " + HelpText.Head("Spielversion") + " - ein Update kann den Berg veraendern. Ab Werk siehst du nur deine eigene Version; auf Wunsch alle gemischt.\n\n"
            + HelpText.Muted("Bei den Abschnitten wird nach dem Namen des Bioms gefiltert, nicht nach seiner Nummer: Abschnitt 2 ist auf der einen Insel TROPICS und auf der naechsten ROOTS.");

        /// <summary>
        /// Fairness chapter, covering what is recorded, what is not, the mod allowlist, the item
        /// blocklist and how flagged runs are handled. It refers to the chapters at indices 10 and
        /// 11 by their headings as literal text; nothing ties those words to the Section arms, so
        /// they must be kept matching by hand. The two numbered contact lines at the end appear
        /// again, character for character, in BlockedItems(), so changing one means changing both.
        /// </summary>
        private static string Fairness() =>
            "Eine Rangliste ist genau so viel wert wie das Vertrauen, das ihr entgegengebracht wird. Deshalb hier in klaren Worten, was der Mod waehrend eines gewerteten Laufs tut - und was ausdruecklich nicht.\n\n"
            + HelpText.Head("Was aufgezeichnet wird") + "\nWaehrend eines gewerteten Laufs zeichnet der Mod zweimal pro Sekunde deinen Weg den Berg hinauf auf, dazu was du getragen hast und wie sich Ausdauer und Statuswerte entwickelt haben. Das ist dieselbe Aufzeichnung, aus der auch dein Ghost besteht. Daneben haelt er Signale aus dem Spielzustand fest: ob sich Werte so veraendert haben, wie das Spiel selbst es gar nicht kann.\n\n"
            + HelpText.Head("Was nicht") + "\n"
            + "•  Nichts ausserhalb des Spielprozesses. Keine Dateien, keine Bildschirmfotos, keine Liste deiner Programme, keine Tastendruecke.\n"
            + "•  Nichts in einem Vanilla-Lauf. Wer ueber den linken Mast startet, wird nur gestoppt.\n\n"
            + HelpText.Head("Welche Mods laufen duerfen") + "\nIn einem gewerteten Lauf - alles, was ueber die Schilder " + HelpText.Head("rechts") + " startet - bleiben nur Mods von der Freigabeliste aktiv. Jeder andere Mod wird fuer die Dauer des Laufs abgeschaltet und kommt zurueck, sobald du wieder im Hauptmenue bist. So ist jeder Eintrag einer Rangliste unter denselben Bedingungen entstanden, und niemand muss hinterher beweisen, dass seine Mods harmlos waren. Das Kapitel " + HelpText.Head("ERLAUBTE MODS") + " zeigt, was gerade darauf steht.\n\n"
            + "Ausserhalb gewerteter Laeufe wird nichts angefasst: wer ueber den linken Mast startet, spielt genau mit dem, was er installiert hat.\n\n"
            + HelpText.Head("Welche Items spawnen duerfen") + "\nEine Handvoll Items umgeht einen Abschnitt, statt ihn zu klettern. Die fallen in jedem Lauf ueber die rechten Schilder aus der Beute - nicht aus deinem Spiel entfernt, nur nicht ausgewuerfelt. Welche das sind und warum, steht im Kapitel " + HelpText.Head("GESPERRTE ITEMS") + "; die Liste kommt vom Server und kann sich ohne neue Fassung des Mods aendern.\n\n"
            + HelpText.Head("Dein Mod fehlt auf der Liste?") + " Sag Bescheid - die Liste wird von Hand gepflegt, und Kosmetik- und Komfort-Mods gehoeren darauf.\n"
            + HelpText.Muted("1. Discord beitreten:  discord.gg/examplecode") + "\n"
            + HelpText.Muted("2. Im PEAK-RANKED-Thread schreiben (er oeffnet erst, wenn du auf dem Server bist):") + "\n"
            + HelpText.Muted("   discord.com/channels/000000000000000000/000000000000000000") + "\n\n"
            + HelpText.Head("Was mit einem auffaelligen Lauf passiert") + "\nEr wird nie abgelehnt - er wird zurueckgestellt und von einem Menschen angesehen. Ein faelschlich abgelehnter ehrlicher Lauf ist schlimmer als ein Cheater, der ein Review spaeter auffliegt. Wo eine Schwelle gerechnet und nicht absolut ist, steht auf der Ergebniskarte " + HelpText.Muted("in Pruefung") + " - damit du weisst, dass dein Lauf geprueft und nicht verloren ist.";

        /// <summary>
        /// Allowed-mods chapter. Unlike the expression-bodied chapters, it fetches a list first and
        /// then builds the fixed text around it.
        /// </summary>
        private static string AllowedMods()
        {
            // Fetched once per call and used once below. Whatever HelpText.AllowedModsList returns
            // goes in as is when it is neither null nor empty.
            var list = HelpText.AllowedModsList();
            // The middle paragraph is chosen by string.IsNullOrEmpty. A null list and an empty
            // string both produce the muted 'could not be loaded' notice, so an empty list reads
            // the same as a failed load. A non-empty list replaces that notice entirely. For
            // example, a two-line list yields the intro, the update note, the two lines, a blank
            // line, then the muted footer. The conditional needs its parentheses: + binds tighter
            // than ?:, so without them the text to its left would become the condition, a string
            // rather than a bool, and would not compile.
            return "In einem gewerteten Lauf - alles, was ueber die Schilder " + HelpText.Head("rechts") + " startet - bleiben nur die Mods auf dieser Liste aktiv. Alles andere wird abgeschaltet, bis du wieder im Hauptmenue bist. Die Hintergruende stehen unter " + HelpText.Head("FAIRES SPIEL") + ".\n\n"
                + HelpText.Head("Gerade auf der Liste") + "\nDie Liste wird auf dem Server von Hand gepflegt und aktualisiert sich, waehrend du im Hauptmenue bist, hoechstens alle 30 Minuten.\n\n"
                + (string.IsNullOrEmpty(list) ? HelpText.Muted("Die Liste liess sich nicht laden. Ohne Verbindung laesst die Quarantaene ausser PEAK RANKED selbst nichts durch - starte ueber den linken Mast, wenn du deine anderen Mods brauchst.") : list) + "\n\n"
                + HelpText.Muted("Ein Name davor heisst, dass du diesen Mod installiert hast; der graue Text ist seine Kennung. Einige Eintraege sind Harmony-IDs und passen zu keinem Plugin-Namen. Dein Mod fehlt? Unter FAIRES SPIEL steht, wie er dazukommt.");
        }

        /// <summary>
        /// Blocked-items chapter, built like AllowedMods(): fetch the list, then wrap it in fixed
        /// text.
        /// </summary>
        private static string BlockedItems()
        {
            // Read once per call and inserted as is when it has content.
            var list = HelpText.BlockedItemsList();
            // Uses the same IsNullOrEmpty choice as AllowedMods(), but here the fallback means the
            // opposite. Null or empty is shown as 'nothing is currently blocked', not as a load
            // failure. So a list that failed to load and one that is truly empty look alike in
            // this chapter. The 30-minute refresh interval stated in the text is a literal, as it
            // is in AllowedMods().
            return "Ein paar Items klettern den Berg nicht, sie umgehen ihn - sie tragen dich ueber einen Abschnitt hinweg, den die Strecke dich kosten soll. Die fallen in Laeufen ueber PEAK RANKED aus der Beute, damit eine schnelle Zeit etwas ueber den Aufstieg aussagt und nicht darueber, was zufaellig in einem Koffer lag.\n\n"
                + HelpText.Head("Wo das gilt") + "\nIn jedem Lauf ueber die Schilder " + HelpText.Head("rechts") + " - DAILY CUP, GHOST DUELL, SPEEDRUN und LIVE RACE gleichermassen. Wer ueber den " + HelpText.Head("linken") + " Mast startet, merkt nichts davon: dort spawnt alles wie immer.\n\n"
                + HelpText.Head("Wie es funktioniert") + "\nEin gesperrtes Item wird aus den Beute-Toepfen genommen, bevor der Berg gefuellt wird. Es wird nicht nachtraeglich geloescht, und dir verschwindet mitten im Lauf nichts aus der Hand - an der Stelle liegt einfach etwas anderes. Items, die das Level an einen festen Ort setzt statt sie auszuwuerfeln, sind nicht betroffen.\n\n"
                + HelpText.Head("Zurzeit gesperrt") + "\nDie Liste steht auf dem Server und wird im Hauptmenue nachgeladen, hoechstens alle 30 Minuten - ein Item kann also gesperrt oder wieder freigegeben werden, ohne dass du etwas installierst.\n\n"
                + (string.IsNullOrEmpty(list) ? HelpText.Muted("Zurzeit ist nichts gesperrt - jedes Item spawnt wie gewohnt. Ist der Server nicht erreichbar, gilt die zuletzt geladene Liste weiter; dein Lauf zaehlt trotzdem und haelt fest, unter welcher Liste er entstanden ist.") : list) + "\n\n"
                + HelpText.Muted("Der graue Text ist der interne Name des Items - darauf laeuft die Sperre. Nenn ihn, wenn du ueber einen Eintrag sprechen willst.") + "\n\n"
                + HelpText.Head("Ein Item ist deiner Meinung nach zu Unrecht gesperrt?") + " Sag Bescheid - die Liste wird von Hand gepflegt und soll kurz bleiben.\n"
                + HelpText.Muted("1. Discord beitreten:  discord.gg/examplecode") + "\n"
                + HelpText.Muted("2. Im PEAK-RANKED-Thread schreiben (er oeffnet erst, wenn du auf dem Server bist):") + "\n"
                + HelpText.Muted("   discord.com/channels/000000000000000000/000000000000000000");
        }

        /// <summary>
        /// Chapter on how the mod's code was produced: three paragraphs, fixed text, no lookups.
        /// </summary>
        private static string BuiltWithAi() =>
            "Das steht hier offen, weil die Frage berechtigt ist und weil daran nichts versteckt wird.\n\n"
            + HelpText.Head("Wer den Code geschrieben hat") + "\nDer Code in diesem Mod wurde von einer KI geschrieben. Jede Aenderung wurde gelesen, im Spiel getestet und von einem Menschen behalten oder verworfen - getippt hat die KI.\n\n"
            + HelpText.Head("Woher der Mod kommt") + "\nDie Modi, die Regeln, die Fehlerbehebungen und die Kategorien sind nicht die Ideen der KI. Sie kommen vom Entwickler und aus der Community: was im Discord gewuenscht wird, welche Fehler gemeldet werden, ueber welche Strecken und Ranglisten-Aufteilungen gestritten wird. Die KI macht daraus lauffaehigen Code - sie entscheidet nicht, was der Mod sein soll.\n\n"
            + HelpText.Muted("Falls dich das stoert: hier ist nichts versteckt, und niemand hat dich gezwungen, den Mod zu installieren.");

        /// <summary>
        /// Troubleshooting chapter, which is also what Section returns for any index it has no arm
        /// for. It reads OverlayToggleKey when called. The settings pages it names, DIAGNOSE and
        /// TIMER &amp; HUD with ECKE LINKS OBEN, are literal text, so they must be kept in step by
        /// hand.
        /// </summary>
        private static string Troubleshooting() =>
            HelpText.Head("Meine Zeit steht nicht in der Rangliste") + "\nLaeufe werden zwischengespeichert und spaeter nachgereicht, wenn der Server gerade nicht erreichbar ist. Unter Einstellungen - DIAGNOSE steht, wie viele noch offen sind; dort laesst sich das Senden auch anstossen.\n\n"
            + HelpText.Head("Der Ghost fehlt") + "\nEr braucht einen abgeschlossenen eigenen Lauf auf derselben Karte im selben Modus. Nach einem Tod oder Abbruch gibt es nichts aufzuzeichnen.\n\n"
            + HelpText.Head("Ein Mitspieler findet andere Gegenstaende") + "\nDann spielt ihr verschiedene Spielversionen, oder einer von euch ist ueber den linken Mast gestartet - dort greift der Mod nicht in die Item-Verteilung ein.\n\n"
            + HelpText.Head("Die Anzeige ist weg") + "\nIm Hauptmenue und im Flughafen ist der Timer aus - er erscheint mit dem Lauf. Sonst schaltest du ihn mit " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " wieder ein. Ist er aus dem Bild gerutscht, hilft Einstellungen - TIMER & HUD, ECKE LINKS OBEN.\n\n"
            + HelpText.Head("Etwas ist wirklich kaputt") + "\nUnter Einstellungen - DIAGNOSE stehen Version, Server und Kartensatz beisammen, und der Knopf daneben oeffnet den Ordner mit dem Log.";
    }
}
