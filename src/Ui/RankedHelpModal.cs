using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>Native Peak help window (center overlay, disables controls, closes with X/Escape).</summary>
    public class RankedHelpModal : PeakSidebarModal
    {
        private static RankedHelpModal _instance;

        /// <summary>The 15 help sections (Übersicht, Daily Cup, Ghost-Duell, Speedrun, Live-Zielfoto,
        /// Zeitmessung, Elo, Ghosts, LiveScores, Fairness, Allowlist, Ausgeschlossene Gegenstände,
        /// Built with AI, Fehlerbehebung, Credits).</summary>
        private static readonly string[] CategoryKeys =
        {
            "help.cat.overview", "help.cat.dailyCup", "help.cat.ghostDuel", "help.cat.speedrun",
            "help.cat.liveRace", "help.cat.timing", "help.cat.elo", "help.cat.ghosts",
            "help.cat.leaderboards", "help.cat.fairness", "help.cat.allowlist", "help.cat.blockedItems",
            "help.cat.builtWithAi", "help.cat.trouble", "help.cat.credits"
        };

        // Wide window for the longest help pages, but not near-fullscreen on 1080p+ displays.
        protected override float WindowWidth => 1420f;
        protected override float WindowHeight => 900f;
        protected override string WindowTitle => Localization.Loc.T("help.title");
        protected override string WindowSubtitle => Localization.Loc.T("help.subtitle");

        protected override string[] Categories
        {
            get
            {
                // Translated on every read, so a language switch shows up the next time the window
                // is built.
                string[] keys = new string[CategoryKeys.Length];
                for (int i = 0; i < CategoryKeys.Length; i++)
                    keys[i] = Localization.Loc.T(CategoryKeys[i]);
                return keys;
            }
        }

        /// <summary>True while the help window is open (controls must not leak past it).</summary>
        public static bool IsAnyOpen => _instance != null && _instance.isOpen;

        private void Awake()
        {
            // The most recent instance to wake becomes the one the static helpers address.
            _instance = this;
        }

        /// <summary>Opens the help window (optionally starting at a given category section).</summary>
        public static void OpenWindow(int section = -1)
        {
            // Does nothing until an instance exists. The section value goes to OpenPanel
            // unchanged.
            _instance?.OpenPanel(section);
        }

        /// <summary>Closes the help window if it is open.</summary>
        public static void CloseWindow()
        {
            if (_instance != null && _instance.isOpen)
                _instance.ClosePanel();
        }

        protected override void BuildContent(int categoryIndex, RectTransform host, float width, float height)
        {
            // categoryIndex follows the order of CategoryKeys.
            PeakWindowStyle.CreateScrollingText(host, "Body", Localization.HelpText.Section(categoryIndex), 20f,
                PeakWindowStyle.TextPrimary, 0f, 0f, width, height, 8f, 10f);
        }
    }
}
