/*
 * Builds the English text for each chapter of the in-game help window, one string per chapter,
 * picked by a numeric index. Section maps the index to one private builder. Each builder joins
 * literal prose with the results of HelpText.Head, HelpText.Muted and HelpText.Key and returns the
 * whole chapter as a single string. Key bindings come from Plugin's configuration entries, and the
 * mod and item lists come from HelpText, each read at the moment a chapter is built. Nothing is
 * cached and the class keeps no state, so the builders can run in any order and as often as
 * needed.
 */
namespace RankedPeak.Localization
{
    /// <summary>
    /// Static class with no fields: every member returns a freshly built string and changes
    /// nothing. The only outside inputs are the Plugin key entries and the two HelpText list
    /// methods.
    /// </summary>
    internal static class HelpTextEn
    {
        /// <summary>
        /// Turns a chapter index into that chapter's text. Indices 0 to 12 each select one named
        /// chapter. Every other value, including negative numbers and anything from 13 upward,
        /// falls through to the troubleshooting chapter. For example, Section(12) returns
        /// BuiltWithAi(), while Section(13), Section(99) and Section(-1) all return
        /// Troubleshooting(). A caller that adds or reorders chapters must keep its own index order
        /// in step with these cases, or the wrong text will show under a heading.
        /// </summary>
        internal static string Section(int index)
        {
            // A plain switch on the int. No bounds check comes before it, so out-of-range indices
            // are not rejected here and go to the default arm below.
            switch (index)
            {
                // Index 0 is the general introduction. It is the only chapter besides Timing and
                // Troubleshooting that lists the run-reset key.
                case  0: return Overview();
                case  1: return DailyCup();
                case  2: return GhostDuel();
                case  3: return Speedrun();
                // LiveRace is the only chapter that uses ClockToggleKey. It also uses RaceMenuKey,
                // which Overview uses as well.
                case  4: return LiveRace();
                case  5: return Timing();
                case  6: return Elo();
                case  7: return Ghosts();
                case  8: return Leaderboards();
                case  9: return Fairness();
                // Chapters 10 and 11 are the only ones that call into HelpText for server-supplied
                // content. Their output can differ between two calls with the same index.
                case 10: return AllowedMods();
                case 11: return BlockedItems();
                case 12: return BuiltWithAi();
                // The default arm makes Troubleshooting both index 13 and the catch-all. Any index
                // outside 0 to 12 still gets readable text instead of an exception or an empty
                // string.
                default: return Troubleshooting();
            }
        }

        /// <summary>
        /// Introduction chapter: what the mod does, the four modes on the right signpost, and a
        /// table of the current key bindings. Because the key table reads each Plugin entry's Value
        /// at call time, rebinding a key in the settings shows up the next time this chapter is
        /// built. No reload is needed.
        /// </summary>
        private static string Overview()
        {
            // One concatenated expression. Plain "\n" breaks separate lines and "\n\n" separates
            // paragraphs. Each key row is a muted label, three spaces, then HelpText.Key applied
            // to the bound value. The race window row adds a muted note after the key, so that row
            // carries two muted parts instead of one.
            return
                "PEAK RANKED turns the mountain into a race track. The mod times your run by speedrun rules, " +
                "makes sure everyone climbs the same mountain with the same items, and puts the result on " +
                "worldwide leaderboards.\n\n" +

                HelpText.Head("The four modes on the right signpost") + "\n" +
                "•  " + HelpText.Head("DAILY CUP") + " - the main mode. One mountain a day, the same for everyone. " +
                    "Counts towards your rank.\n" +
                "•  " + HelpText.Head("1V1 GHOST DUEL") + " - a head-to-head against someone else's recorded run. " +
                    "Counts towards your rank.\n" +
                "•  " + HelpText.Head("SPEEDRUN") + " - free practice: you pick seed, map and route yourself. Unranked.\n" +
                "•  " + HelpText.Head("LIVE RACE") + " - several people run the same route at the same time. Unranked.\n\n" +

                "The topmost sign shows your rank and opens the leaderboards. The bottom one opens this window.\n\n" +

                HelpText.Head("Your keys right now") + "\n" +
                HelpText.Muted("Timer display") + "   " + HelpText.Key(Plugin.OverlayToggleKey.Value) + "\n" +
                HelpText.Muted("Settings") + "   " + HelpText.Key(Plugin.SettingsMenuKey.Value) + "\n" +
                HelpText.Muted("Race window") + "   " + HelpText.Key(Plugin.RaceMenuKey.Value) + HelpText.Muted("  (only during a race)") + "\n" +
                HelpText.Muted("Discard run") + "   " + HelpText.Key(Plugin.RunResetKey.Value);
        }

        /// <summary>
        /// Daily Cup chapter: explains the shared daily seed, that the run skips the airport and
        /// goes straight into the level, the daily change time, and that a death or early exit
        /// leaves no time. Every part is literal or goes through HelpText.Head and Muted, so the
        /// output does not depend on any setting.
        /// </summary>
        private static string DailyCup()
        {
            // The day-change time here is fixed text. If the server changes its reset time, this
            // string must be edited by hand to stay in line with the countdown described.
            return
                "One mountain a day - the same map, the same seed, the same items for everyone in the world. " +
                "That is exactly what makes the daily leaderboard comparable.\n\n" +

                HelpText.Head("How it goes") + "\n" +
                "Click the DAILY CUP sign. The mod fetches the daily seed from the server and drops you straight " +
                "into the level - you skip the airport.\n\n" +

                HelpText.Head("What counts") + "\n" +
                "•  Your time to the summit is what gets scored.\n" +
                "•  The run counts towards your ELO rank.\n" +
                "•  A day runs until 17:00 UTC, then the island changes. The countdown to the " +
                    "change is in the top right of the main menu.\n" +
                "•  You see your placing after the run in the summary, and any time under DAILY CUP in the " +
                    "leaderboards.\n\n" +
                HelpText.Muted("If you die or leave the level early, the attempt counts as aborted - there is no time for that.");
        }

        /// <summary>
        /// Ghost Duel chapter: opponent matching by similar ELO, the recorded opponent shown beside
        /// the player, who wins, and the fallback of running without a ghost when no opponent is
        /// found. No key bindings or server lists are read, so the result is the same on every
        /// call.
        /// </summary>
        private static string GhostDuel()
        {
            // The closing muted line states that the ghost is display only. It sits after a blank
            // line so it reads as a footnote to the rule list above it.
            return
                "A race against a real opponent who does not have to be online: you run against their recorded " +
                "attempt.\n\n" +

                HelpText.Head("How it goes") + "\n" +
                "Click the 1V1 GHOST DUEL sign. The mod looks for an opponent with similar ELO, loads their " +
                "recording and starts you both on the same seed. During the run you see them as a transparent " +
                "figure beside you.\n\n" +

                HelpText.Head("What counts") + "\n" +
                "•  Whoever is up first wins.\n" +
                "•  ELO is settled immediately after the run.\n" +
                "•  If the search finds no suitable opponent, the run starts anyway - just without a ghost.\n\n" +
                HelpText.Muted("The ghost cannot touch you and cannot pick anything up. It is a display, not a player.");
        }

        /// <summary>
        /// Speedrun chapter: the settings window (static or random, seed, map, ascent level, route)
        /// and how such runs are listed. The option names are passed through HelpText.Head so they
        /// stand out the same way the signs and buttons do in other chapters.
        /// </summary>
        private static string Speedrun()
        {
            // The first sentence of the body is a standalone paragraph ended by "\n\n". The option
            // list follows the "How it goes" heading, and the scoring rules follow "What counts".
            // The muted footnote repeats the rule that a single segment is its own category, which
            // Leaderboards also explains.
            return
                "The practice mode - and at the same time the mode for anything you want to submit to speedrun.com.\n\n" +

                HelpText.Head("How it goes") + "\n" +
                "Click the SPEEDRUN sign. A window opens in which you set:\n" +
                "•  " + HelpText.Head("STATIC or RANDOM") + " - pick seed and map yourself, or have them rolled at the start.\n" +
                "•  " + HelpText.Head("Seed") + " - the same number gives the same mountain with the same items.\n" +
                "•  " + HelpText.Head("Map") + " - one of the islands from the rotation.\n" +
                "•  " + HelpText.Head("Ascent level") + " - the game's difficulty.\n" +
                "•  " + HelpText.Head("Route") + " - the whole mountain or a single segment to practise.\n\n" +

                HelpText.Head("What counts") + "\n" +
                "•  No ELO - this mode does not change your rank.\n" +
                "•  The time still goes onto the speedrun leaderboard, split by map, route and game version.\n\n" +
                HelpText.Muted("A single segment is a category of its own and is never thrown into one list with complete ascents.");
        }

        /// <summary>
        /// Live Race chapter: creating and joining by code, the locked start, the race window key,
        /// the host options, and how runners who did not finish are placed. It reads RaceMenuKey
        /// and ClockToggleKey at call time, so both key names match the current bindings.
        /// </summary>
        private static string LiveRace()
        {
            // The longest single return here. Several rule paragraphs each begin with a
            // HelpText.Head heading. The revive option's rules include fixed numbers (10, 20, then
            // 30 seconds, +0.10 curse, the fifth death ending the run). They are plain text, so
            // any change to those rules in game code needs a matching edit here.
            return
                "Several people, the same route, started at the same time.\n\n" +

                HelpText.Head("How it goes") + "\n" +
                "•  Click the LIVE RACE sign, set up the route and press " + HelpText.Head("CREATE") + ".\n" +
                "•  You get a code. Anyone who wants to join enters it in the same window.\n" +
                "•  Once everyone is there the countdown starts - either automatically or on your command as the " +
                    "creator.\n\n" +

                HelpText.Head("A fair start") + "\n" +
                "Until the countdown ends the controls are locked for everyone. Without that lock, loading time " +
                "would decide the race: whoever finished loading earlier would already be getting into position.\n\n" +

                HelpText.Head("During the race") + "\n" +
                "The standings of all participants are in the top right. With " + HelpText.Key(Plugin.RaceMenuKey.Value) +
                " you bring the race window back - code, participant list and the way out.\n" +
                HelpText.Muted("The key only works while a race is running. In a Daily Cup or a Speedrun there " +
                "would be nothing to do in that window.") + "\n\n" +

                HelpText.Head("Host options") + "\n" +
                "•  " + HelpText.Head("AUTO-END") + ": a wait time that starts when the first scout reaches the top. When " +
                    "it runs out, the race ends for everyone still on the mountain - they count as DNF.\n" +
                "•  " + HelpText.Head("ITEMS & HAZARDS") + ": switch items and hazards on or off for the whole race, like the " +
                    "game's custom expedition. Anything changed makes the race private: its times reach no leaderboard. " +
                    "Items blocked by the server stay blocked.\n" +
                "•  " + HelpText.Head("REVIVE DEAD PLAYERS") + " (under ITEMS & HAZARDS, at the top): dying does not end the run. " +
                    "You lie on the ground for 10, 20, then 30 seconds and get up at your body - after a fall into the void or " +
                    "into lava at your last safe spot - with your items, +0.10 curse per death and capped statuses. The fifth " +
                    "death ends the run. The race stays public, but a run with a death is not listed. While you are down the " +
                    "others see it, and holding interact gives up: DNF, and you spectate. Checkpoint flags work as in the " +
                    "game; a skeleton gets up as a skeleton.\n\n" +

                HelpText.Head("After the finish") + "\n" +
                "Those who did not finish are placed behind the finishers by how far they got. While watching someone, " +
                HelpText.Key(Plugin.ClockToggleKey.Value) + " switches the big clock between your own frozen time and their " +
                "live time; every ghost carries its name.\n\n" +

                HelpText.Muted("No ELO - live races are there for fun and for practice.");
        }

        /// <summary>
        /// Timing chapter: when the clock starts and stops, when the display shows, timing outside
        /// ranked runs, splits at campfires, how the comparison run is chosen, and what the reset
        /// key does. It reads OverlayToggleKey and RunResetKey at call time.
        /// </summary>
        private static string Timing()
        {
            // The split colours are written as literal rich-text colour tags inside the string,
            // not through a HelpText helper. The surrounding UI must render markup of that form
            // for the words to show in colour rather than as raw tags. The settings paths named
            // here, such as "Settings - RUN & SCORING", are plain text and must match the real
            // settings page labels.
            return
                HelpText.Head("When the clock starts") + "\n" +
                "On your first input - that is, as soon as you can really control the character. That is the rule " +
                "speedrun.com times by as well. The game's own start is about four seconds earlier, in the middle of " +
                "the fly-in sequence; measured from there, every time would be needlessly long.\n" +
                HelpText.Muted("Not a setting - the same rule applies to everyone, because a leaderboard can only " +
                "compare runs measured the same way.") + "\n\n" +

                HelpText.Head("When it stops") + "\n" +
                "At the summit. If you die, the run ends as a death; if you leave the level, it counts as aborted. In " +
                "both cases there is no scored time.\n\n" +

                HelpText.Head("Where it sits") + "\n" +
                "The display appears with the run and goes away with it - in the main menu and at the airport it would " +
                "only show the state of your last attempt. With " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " you can " +
                "bring it up early at any time, or hide it during a run.\n\n" +

                HelpText.Head("A run outside PEAK RANKED") + "\n" +
                "If you start the game the usual way - PLAY OFFLINE, HOST GAME, joining a friend's lobby - the mod stays " +
                "out of it: no timer, no result card, nothing recorded. Vanilla stays vanilla.\n" +
                "If you want the clock there anyway, switch it on under " + HelpText.Head("Settings - RUN & SCORING") +
                ", row " + HelpText.Head("Runs outside PEAK RANKED") + ". Such a time stays on your machine - it cannot go on " +
                "a leaderboard, because seed, map and ascent were not set by us and we cannot vouch for them.\n\n" +

                HelpText.Head("Splits") + "\n" +
                "Every campfire you reach sets a split. The timer panel shows them against the comparison run - " +
                "<color=#1B8449>green</color> means faster, <color=#BA322D>red</color> means slower.\n\n" +

                HelpText.Head("What the comparison is") + "\n" +
                "The comparison is always one of your own runs on " + HelpText.Head("the same map and the same route") + ". " +
                "A time from a different mountain is no target: PEAK builds every mountain from a different set of biomes.\n" +
                "With no finished run there yet, a dash appears instead of a time - better nothing than a number that " +
                "means nothing.\n\n" +

                "The default is your best time in that category. You can pin a specific run instead: open the " +
                "leaderboards, go to " + HelpText.Head("MY RUNS") + " and click a row. The timer panel then reads " +
                HelpText.Head("Compare (chosen)") + " instead of " + HelpText.Head("Compare (PB)") +
                ", so it cannot be mistaken for your best time.\n" +
                HelpText.Muted("Switch it under Settings - RUN & SCORING, row Comparison run.") + "\n\n" +

                HelpText.Head("Discarding a run") + "\n" +
                "The " + HelpText.Key(Plugin.RunResetKey.Value) + " key sets the clock back to 0 and waits for a new attempt. " +
                "It does " + HelpText.Head("not") + " reload the map - the mountain stays exactly as you left it.";
        }

        /// <summary>
        /// ELO chapter: what the number means, the six rank bands with their limits, three
        /// sub-levels each, three placement runs, and which modes change ELO. The band limits are
        /// fixed text. For example, 1,200 to 1,599 is labelled CLIMBER, so a rating of 1,600 falls
        /// in ALPINIST by this table.
        /// </summary>
        private static string Elo()
        {
            // The bands join without gaps: each lower bound is one more than the previous upper
            // bound (799 then 800, 1,199 then 1,200, and so on up to "from 2,400"). If the
            // thresholds in the rating code ever change, all six lines here need updating
            // together.
            return
                "ELO is a single number for how strong you are. It rises when you beat strong opponents and falls " +
                "when you lose to weaker ones.\n\n" +

                HelpText.Head("The six climber ranks") + "\n" +
                "•  SCOUT   " + HelpText.Muted("up to 799") + "\n" +
                "•  HIKER   " + HelpText.Muted("800 - 1,199") + "\n" +
                "•  CLIMBER   " + HelpText.Muted("1,200 - 1,599") + "\n" +
                "•  ALPINIST   " + HelpText.Muted("1,600 - 1,999") + "\n" +
                "•  SHERPA   " + HelpText.Muted("2,000 - 2,399") + "\n" +
                "•  PEAK LEGEND   " + HelpText.Muted("from 2,400") + "\n" +
                "Every rank has three sub-levels (I, II, III).\n\n" +

                HelpText.Head("Placement") + "\n" +
                "The first three scored runs are placement runs. Until they are done, the rank sign reads PLACEMENT " +
                "instead of a rank.\n\n" +

                HelpText.Head("What moves your rank") + "\n" +
                "•  " + HelpText.Head("Daily Cup") + " - a lot of ELO, once a day.\n" +
                "•  " + HelpText.Head("Ghost Duel") + " - little ELO per duel, but available any time.\n" +
                "•  " + HelpText.Head("Speedrun and Live Race") + " - none at all.";
        }

        /// <summary>
        /// Ghosts chapter: the player's own best-time ghost, training against others, what the
        /// newer ghost recordings show, replay controls, pausing and rewinding in training, and
        /// seed-bound weather. No configuration is read, so the text is the same on every call.
        /// </summary>
        private static string Ghosts()
        {
            // Control keys such as P, F, WASD, Space/Ctrl and the arrow keys are written as
            // literal text here. They are not read from Plugin like the keys in other chapters, so
            // rebinding these controls elsewhere would not be reflected in this text.
            return
                "A ghost is the recording of a climb: the same route, the same line, played back in sync with " +
                "your own time.\n\n" +

                HelpText.Head("Your own best-time ghost") + "\n" +
                "Runs along automatically as soon as you play the same map in the same mode again. It comes from " +
                "your local recordings, not from the server.\n\n" +

                HelpText.Head("Training against someone else's ghost") + "\n" +
                "Click a row in the leaderboards and press " + HelpText.Head("TRAIN AGAINST THIS GHOST") + ". The mod takes " +
                "over the seed and map of that run and starts you against it.\n" +
                HelpText.Muted("Faded rows cannot be clicked: the run comes from a different map set, its line would " +
                "lead through rock in this game version.") + "\n\n" +

                HelpText.Head("What the ghost shows (Ghosts V2)") + "\n" +
                "The ghost wears the player's own outfit and badges and moves with their real body - hands on the " +
                "rock, falls, emotes. It holds its item in both hands where they held it, and what they placed - ropes, " +
                "chains, anchors, pitons, bean vines, balloons - appears as a tinted hologram with their name. Runs from " +
                "before 1.3 play the old way.\n\n" +

                HelpText.Head("REPLAY") + "\n" +
                "Select a row in the leaderboard or in MY RUNS and press " + HelpText.Head("REPLAY") + ". You land on that " +
                "mountain with no run of your own: a timeline at the bottom (P play/pause, arrow keys to jump and change " +
                "speed, F follows the ghost), a free camera (WASD, Space/Ctrl, right mouse to look), their timer top left " +
                "and their inventory top right. Runs you did not finish (died, left) are kept too, marked DNF - the last " +
                "10 by default, see Settings - REPLAY & TRAINING.\n\n" +

                HelpText.Head("Pausing and rewinding in training") + "\n" +
                "In ghost training, " + HelpText.Head("P") + " freezes you, your clock and the world; the ghost can be " +
                "scrubbed on the timeline. The lower, purple slider is you: drag it back and " + HelpText.Head("RESTART AT ...") +
                " puts you there with your stamina, status effects and your whole inventory as it was - back to your last " +
                "campfire. Unlink the sliders to shift the ghost next to you; " + HelpText.Head("LIVE") + " puts it back on " +
                "your clock.\n\n" +

                HelpText.Head("Same seed, same weather") + "\n" +
                "Rain, blizzards, wind, tornadoes and the time of day follow the seed and your run time. Everyone on the " +
                "same seed gets the same storm at the same second.\n\n" +

                HelpText.Muted("Visibility and opacity live under Settings - GHOST & REPLAY. The same page sets how many " +
                "live rivals show up as figures at once - though the host of a race decides whether there are figures at all.");
        }

        /// <summary>
        /// Leaderboards chapter: the three views and why the speedrun view is split by map, route
        /// and game version. The footnote explains that segments are matched by biome name rather
        /// than position, because the same segment number can mean different biomes on different
        /// islands.
        /// </summary>
        private static string Leaderboards()
        {
            // Purely literal apart from the HelpText.Head and Muted calls. It repeats the category
            // rule from Speedrun, so edits to one wording may also need the other.
            return
                "You open the leaderboards from the topmost sign on the right post. Three views are available there.\n\n" +

                "•  " + HelpText.Head("ELO RANKING") + " - who is the strongest climber.\n" +
                "•  " + HelpText.Head("DAILY CUP") + " - the times on today's mountain, optionally all-time as well.\n" +
                "•  " + HelpText.Head("SPEEDRUN") + " - every fast run, the speedrun.com view.\n\n" +

                HelpText.Head("Why separate categories") + "\n" +
                "A time only means something if the route was the same. That is why the speedrun view separates by:\n" +
                "•  " + HelpText.Head("Map") + " - every island is a different mountain.\n" +
                "•  " + HelpText.Head("Route") + " - whole mountain or single segment. A segment takes a fraction of the " +
                    "time; mixed together the list would no longer be a ranking.\n" +
                "•  " + HelpText.Head("Game version") + " - an update can change the mountain. By default you only see " +
                    "your own version; all of them mixed on request.\n\n" +

                HelpText.Muted("Segments are filtered by the name of the biome, not by its number: segment 2 is TROPICS " +
                "on one island and ROOTS on the next.");
        }

        /// <summary>
        /// Fair-play chapter: what is and is not recorded during a ranked run, the mod allowlist
        /// for scored runs, blocked loot, how to ask for a list change, and how flagged runs are
        /// handled. It cross-references the ALLOWED MODS and BLOCKED ITEMS chapter headings by
        /// name, so renaming those chapters means editing these strings too.
        /// </summary>
        private static string Fairness()
        {
            // The two contact steps are muted lines. The second is split across two strings with a
            // leading indent, so the link text sits under its step. The final paragraph names the
            // "under review" label that the result card uses. That wording is a plain literal here
            // and has to match the card's text to make sense to the reader.
            return
                "A leaderboard is worth exactly as much as the trust people put in it. So here is, in plain words, " +
                "what the mod does during a ranked run - and what it does not.\n\n" +

                HelpText.Head("What is recorded") + "\n" +
                "During a ranked run the mod records your path up the mountain twice a second, what you carried, and " +
                "how your stamina and status bars developed. That is the same recording your ghost is made of. " +
                "Alongside it, it notes game state signals for the fairness check: whether values changed in ways the " +
                "game itself cannot produce.\n\n" +

                HelpText.Head("What is not") + "\n" +
                "•  Nothing outside the game process. No files, no screenshots, no list of your programs, no keystrokes.\n" +
                "•  Nothing in a vanilla run. Start over the left signpost and the mod only times you.\n\n" +

                HelpText.Head("Which mods may run") + "\n" +
                "In a scored run - anything started from the signs on the " + HelpText.Head("right") + " - only mods on the " +
                "allowlist stay active. Every other mod is switched off for the duration of the run and comes back the " +
                "moment you return to the main menu. That way everyone on a leaderboard climbed under the same conditions, " +
                "and nobody has to prove afterwards that their mods were harmless. The chapter " +
                HelpText.Head("ALLOWED MODS") + " lists what is on it right now.\n\n" +

                "Outside scored runs nothing is touched: start over the left signpost and your setup runs exactly as you " +
                "installed it.\n\n" +

                HelpText.Head("Which items may spawn") + "\n" +
                "A handful of items skip past a section instead of climbing it. Those are taken out of the loot for " +
                "every run started from the right-hand signs - not removed from your game, just not rolled. Which ones, " +
                "and why, is in the chapter " + HelpText.Head("BLOCKED ITEMS") + "; the list comes from the " +
                "server and can change without a new version of the mod.\n\n" +

                HelpText.Head("Your mod is missing from the list?") + " Say so - the list is curated by hand and cosmetic " +
                "and quality-of-life mods belong on it.\n" +
                HelpText.Muted("1. Join the Discord:  invite.community.example/ranked") + "\n" +
                HelpText.Muted("2. Post in the PEAK RANKED thread (it only opens once you are on the server):") + "\n" +
                HelpText.Muted("   thread.community.example/ranked") + "\n\n" +

                HelpText.Head("What happens to a conspicuous run") + "\n" +
                "It is never rejected - it is set aside and looked at by a human. A wrongly rejected honest run is worse " +
                "than a cheater who is caught one review later. Where a threshold is calibrated rather than absolute, " +
                "the result card says " + HelpText.Muted("under review") + " so you know your run is being checked, not lost.";
        }

        /// <summary>
        /// Allowed-mods chapter. It combines fixed explanation with the live list text from
        /// HelpText.AllowedModsList(). When that text is null or empty, a muted notice about the
        /// failed load is shown in its place, so the chapter is never left with a blank gap.
        /// </summary>
        private static string AllowedMods()
        {
            // The list is fetched once into a local before the string is built, so the
            // null-or-empty test and the inserted text come from the same call and cannot
            // disagree.
            string block = HelpText.AllowedModsList();
            // The conditional is wrapped in parentheses because + binds tighter than ?:. Without
            // them, the prose before it would be joined to the bool result and used as the
            // condition, which does not compile since a string is not a bool. With them, the
            // chosen branch is inserted and followed by "\n\n" and the footnote.
            return
                "In a scored run - anything started from the signs on the " + HelpText.Head("right") + " - only the mods " +
                "on this list stay active. Everything else is switched off until you are back in the main menu. The " +
                "reasoning is under " + HelpText.Head("FAIR PLAY") + ".\n\n" +

                HelpText.Head("On the list right now") + "\n" +
                "The list is curated by hand on the server and refreshes while you sit in the main menu, at most every " +
                "30 minutes.\n\n" +

                (string.IsNullOrEmpty(block)
                    ? HelpText.Muted("The list could not be loaded. With no connection the quarantine lets nothing through " +
                      "except PEAK RANKED itself - start over the left signpost if you need your other mods.")
                    : block) + "\n\n" +

                HelpText.Muted("A name in front means you have that mod installed; the grey text is its identifier. Some " +
                "entries are Harmony IDs and match no plugin name. Missing a mod? " +
                "FAIR PLAY says how to get it added.");
        }

        /// <summary>
        /// Blocked-items chapter. It has the same shape as AllowedModsList's chapter: fixed prose,
        /// then the live text from HelpText.BlockedItemsList(), or a muted fallback when that text
        /// is null or empty. Here the fallback means nothing is blocked, not that loading failed,
        /// so an empty result reads as "every item spawns as usual".
        /// </summary>
        private static string BlockedItems()
        {
            // Read once, like the mod list, so the emptiness test and the inserted block come from
            // one call.
            string block = HelpText.BlockedItemsList();
            // Some sentences are split across literals at odd points, such as before ", so that"
            // and before " minutes". That affects only the source layout, not the result. The
            // closing contact steps are the same muted lines as in Fairness and must be kept in
            // step with them.
            return
                "A few items break the mountain rather than climb it - they carry you past a section the route is " +
                "supposed to make you earn. Those are taken out of the loot for runs started from PEAK RANKED" +
                ", so that a fast time says something about the climb and not about what happened to be lying in a " +
                "suitcase.\n\n" +

                HelpText.Head("Where this applies") + "\n" +
                "In every run started from the signs on the " + HelpText.Head("right") + " - DAILY CUP, " +
                "GHOST DUEL, SPEEDRUN and " +
                "LIVE RACE alike. Start over the " + HelpText.Head("left") + " signpost and " +
                "nothing is touched: your game spawns exactly what it always did.\n\n" +

                HelpText.Head("How it works") + "\n" +
                "A blocked item is removed from the loot tables before the mountain is filled. It is not deleted " +
                "afterwards and nothing vanishes out of your hands mid-run - the spot simply holds something else. Items " +
                "that the level places at a fixed spot rather than rolling from a loot table are not affected.\n\n" +

                HelpText.Head("Blocked right now") + "\n" +
                "The list lives on the server and refreshes while you sit in the main menu, at most every 30" +
                " minutes - so an item can be blocked, or released again, without you installing anything.\n\n" +

                (string.IsNullOrEmpty(block)
                    ? HelpText.Muted("Nothing is blocked at the moment - every item spawns as usual. If the server cannot be " +
                      "reached, the last list that arrived stays in force; your run still counts and records which list it " +
                      "ran under.")
                    : block) + "\n\n" +

                HelpText.Muted("The grey text is the item's internal name - that is what the block is keyed on. Quote it if " +
                "you want to discuss an entry.") + "\n\n" +

                HelpText.Head("Think an item is blocked wrongly?") + " Say so - the list is curated by hand, and it is meant " +
                "to be short.\n" +
                HelpText.Muted("1. Join the Discord:  invite.community.example/ranked") + "\n" +
                HelpText.Muted("2. Post in the PEAK RANKED thread (it only opens once you are on the server):") + "\n" +
                HelpText.Muted("   thread.community.example/ranked");
        }

        /// <summary>
        /// Chapter stating how the code was produced and where the mod's ideas come from. It is
        /// fixed prose with HelpText.Head headings and one muted closing line, and does not depend
        /// on any setting.
        /// </summary>
        private static string BuiltWithAi()
        {
            // No inputs are read, so every call returns identical text.
            return
                "This is said openly because it is a fair question, and because nothing about it is hidden.\n\n" +

                HelpText.Head("Who wrote the code") + "\n" +
                "The code in this mod was written by an AI. Every change was read, tested in the game and kept or " +
                "thrown out by a human - but the typing was the AI's.\n\n" +

                HelpText.Head("Where the mod comes from") + "\n" +
                "The modes, the rules, the fixes and the categories are not the AI's ideas. They come from the " +
                "developer and from the community: what people ask for in the Discord, the bugs they report, the routes " +
                "and leaderboard splits they argue about. The AI turns that into working code - it does not decide what " +
                "the mod should be.\n\n" +

                HelpText.Muted("If this bothers you: nothing here is hidden, and nobody made you install the mod.");
        }

        /// <summary>
        /// Troubleshooting chapter: pending uploads, a missing ghost, different items between
        /// players, a hidden timer display, and where to find diagnostics and the log. Section
        /// returns it for index 13 and for every index outside 0 to 12, so it doubles as the
        /// fallback chapter.
        /// </summary>
        private static string Troubleshooting()
        {
            // Only OverlayToggleKey is read here, so the hidden-display advice names the current
            // binding. The settings page names it points to (DIAGNOSTICS, TIMER & HUD) are plain
            // text and must match the real settings labels.
            return
                HelpText.Head("My time is not on the leaderboard") + "\n" +
                "Runs are buffered and handed in later when the server is unreachable. Under Settings - DIAGNOSTICS" +
                " you can see how many are still pending; you can also trigger the sending from there.\n\n" +

                HelpText.Head("The ghost is missing") + "\n" +
                "It needs a finished run of your own on the same map in the same mode. After a " +
                "death or an abort there is nothing to record.\n\n" +

                HelpText.Head("A fellow player finds different items") + "\n" +
                "Then you are on different game versions, or one of you started over the left signpost - there the mod " +
                "does not touch how items are spread.\n\n" +

                HelpText.Head("The display is gone") + "\n" +
                "In the main menu and at the airport the timer is off - it appears with the run. Otherwise press " +
                HelpText.Key(Plugin.OverlayToggleKey.Value) + " to switch it back on. If it has slipped off screen, " +
                "Settings - TIMER & HUD, TOP LEFT CORNER helps.\n\n" +

                HelpText.Head("Something is really broken") + "\n" +
                "Under Settings - DIAGNOSTICS you find version, server and map set together, and the " +
                "button next to it opens the folder with the log.";
        }
    }
}
