// Two foreign BepInEx plug-ins, each patching the day clock: one the ranked server allowlists, one it does not.
using BepInEx;
using HarmonyLib;

namespace ForeignPlugin
{
    [BepInPlugin(Guid, "Foreign Mod", "1.0.0")]
    public class ForeignMod : BaseUnityPlugin
    {
        public const string Guid = "com.example.foreign";
        private void Awake() => Patches.Apply(Guid, nameof(Patches.ForeignPostfix));
    }

    [BepInPlugin(Guid, "Allowed Mod", "1.0.0")]
    public class AllowedMod : BaseUnityPlugin
    {
        public const string Guid = "com.example.allowed";
        private void Awake() => Patches.Apply(Guid, nameof(Patches.AllowedPostfix));
    }

    public static class Patches
    {
        /// <summary>
        /// Each counter goes up once for every DayNightManager.Update call that runs the matching
        /// postfix, so a caller can see which plug-in's patch is live.
        /// </summary>
        public static int ForeignCalls, AllowedCalls;

        /// <summary>
        /// The Harmony instance takes the plug-in's GUID as its id, so each patch is owned by that
        /// id; the postfix is looked up by name on Patches, so the name passed in must be
        /// ForeignPostfix or AllowedPostfix.
        /// </summary>
        public static void Apply(string owner, string postfix)
            => new Harmony(owner).Patch(AccessTools.Method(typeof(DayNightManager), "Update"), postfix: new HarmonyMethod(typeof(Patches), postfix));

        public static void ForeignPostfix() => ForeignCalls++;
        public static void AllowedPostfix() => AllowedCalls++;
    }
}
