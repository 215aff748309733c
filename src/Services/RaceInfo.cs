/*
 * Holds one race as parsed from the server: the race settings, its status and a list of
 * participants, each with standing data and optional live telemetry such as bars, hand item and
 * inventory. Participant flags are derived on every read from the Role and State strings and the
 * Flags bits. The death tags build rich-text snippets around the localized death count.
 * CompareByStanding orders rows as finished, then every other state, then DNF. The race derives
 * runners and spectators by filtering Participants on the spectator role each time they are read.
 */
using Newtonsoft.Json;
using RankedPeak.Localization;
using RankedPeak.Models;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RankedPeak.Services
{
    public class RaceParticipant
    {
        public string SteamId { get; set; } = string.Empty;

        public string PlayerName { get; set; } = string.Empty;

        public string State { get; set; } = "joined";

        public string Role { get; set; } = "player";

        /// <summary>
        /// Only the exact, case-sensitive role "spectator" counts as a spectator. Every other role
        /// is a runner for Runners, RunnerCount and SpectatorCount.
        /// </summary>
        public bool IsSpectator => Role == "spectator";

        public int? Rank { get; set; }

        public long? TotalMs { get; set; }

        public int Deaths { get; set; }

        /// <summary>
        /// A participant is down only while its state is "running". A finished or DNF row never
        /// shows as down, even if its last Flags still carry the bit.
        /// </summary>
        public bool Down => State == "running" && (Flags & Tracking.GhostStateTrack.FlagDown) != 0;

        /// <summary>
        /// Returns an empty string when Deaths is zero or less, so callers can append it to a name
        /// unconditionally.
        /// </summary>
        public string DeathTagShort
        {
            get
            {
                if (Deaths > 0)
                {
                    return " <size=75%><color=#" + ColorUtility.ToHtmlStringRGB(Ui.Native.PeakWindowStyle.Danger) + ">" + Loc.T("state.deathsShort", Deaths) + "</color></size>";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same rule as DeathTagShort, with the long text key and a 70% size instead of 75%.
        /// </summary>
        public string DeathTag
        {
            get
            {
                if (Deaths > 0)
                {
                    return " <size=70%><color=#" + ColorUtility.ToHtmlStringRGB(Ui.Native.PeakWindowStyle.Danger) + ">" + Loc.T("state.deaths", Deaths) + "</color></size>";
                }
                return string.Empty;
            }
        }

        public float Progress { get; set; }

        public long? LiveTimeMs { get; set; }

        public float? Health { get; set; }

        public float? Stamina { get; set; }

        public float? ExtraStamina { get; set; }

        public int? HandItem { get; set; }

        public int? TopStatus { get; set; }

        public float[]? Status { get; set; }

        public byte Flags { get; set; }

        public int[]? Belt { get; set; }

        public int? BackpackType { get; set; }

        public int? BackpackSlots { get; set; }

        public int[]? Pack { get; set; }

        /// <summary>
        /// Weights are finished 0, DNF 2 and any other state 1, so the weight comparison alone
        /// places a finished row above a running one whatever their progress.
        /// </summary>
        public static int CompareByStanding(RaceParticipant a, RaceParticipant b)
        {
            int Weight(RaceParticipant p) => p.State == "finished" ? 0 : p.State == "dnf" ? 2 : 1;

            int result = Weight(a).CompareTo(Weight(b));
            if (result != 0)
            {
                return result;
            }
            // Finished rows sort by rank ascending. A finished row with no rank becomes
            // int.MaxValue and goes after every ranked one.
            if (Weight(a) == 0)
            {
                return (a.Rank ?? int.MaxValue).CompareTo(b.Rank ?? int.MaxValue);
            }
            // DNF rows use rank only when both have one; otherwise they fall through to progress.
            if (Weight(a) == 2 && a.Rank is not null && b.Rank is not null)
            {
                return a.Rank.Value.CompareTo(b.Rank.Value);
            }
            // Progress is compared in reverse, giving descending order: runners at 0.7 and 0.4
            // sort as 0.7 first.
            return b.Progress.CompareTo(a.Progress);
        }
    }

    public class RaceInfo
    {
        public int Seed { get; set; }

        public int LevelIndex { get; set; }

        public int Ascent { get; set; }

        public int Route { get; set; }

        public string InviteCode { get; set; } = string.Empty;

        public string HostSteamId { get; set; } = string.Empty;

        public int MaxPlayers { get; set; }

        public string Mode { get; set; } = "CustomRace";

        public bool AutoStart { get; set; }

        public bool GhostsVisible { get; set; }

        public bool SpectatorsAllowed { get; set; } = true;

        public string Status { get; set; } = "lobby";

        /// <summary>
        /// The list is get-only, so it is filled by adding to it after construction.
        /// </summary>
        public List<RaceParticipant> Participants { get; } = new List<RaceParticipant>();

        /// <summary>
        /// Lazy iterator that re-filters Participants on every enumeration, so it always reflects
        /// the current list.
        /// </summary>
        public IEnumerable<RaceParticipant> Runners
        {
            get
            {
                foreach (RaceParticipant participant in Participants)
                {
                    if (!participant.IsSpectator)
                    {
                        yield return participant;
                    }
                }
            }
        }

        public int RunnerCount
        {
            get
            {
                int count = 0;
                foreach (RaceParticipant participant in Participants)
                {
                    if (!participant.IsSpectator)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public int SpectatorCount
        {
            get
            {
                int count = 0;
                foreach (RaceParticipant participant in Participants)
                {
                    if (participant.IsSpectator)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public bool SecretSeed { get; set; }

        public long? StartAt { get; set; }

        public int AutoEndMs { get; set; }

        public long? EndAt { get; set; }

        public RaceRules? CustomRules { get; set; }

        /// <summary>
        /// False for both null and empty rules, so callers need no separate null check.
        /// </summary>
        public bool HasCustomRules => CustomRules != null && !CustomRules.IsEmpty;

        public bool VoiceChat { get; set; }

        public bool ReviveDead { get; set; }

        public string? VoiceRegion { get; set; }
    }
}
