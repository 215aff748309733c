/*
 * Observes, without blocking, what the local climber does during a run and forwards it to
 * RunSentinel.Instance. Apply hooks six fixed game methods once, using postfixes.
 * ApplyConsoleGuards scans the loaded assemblies for console commands and gives each one the same
 * prefix. Every hook forwards only while RunSentinel.Watching is true, and most also require the
 * character to be local. Missing and Guarded are static state shared by both setup paths; Missing
 * is what MissingAnchors exposes, and a hook that could not be attached shows up there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RankedPeak.Tracking;
using UnityEngine;

namespace RankedPeak.Patches;

/// <summary>
/// Die Hooks des <see cref="RunSentinel"/>: Warps, Item-Spawns, erzwungene Siege, Impulse und
/// Konsolenbefehle werden beobachtet, nie blockiert. Jeder Hook wird von Hand angelegt; findet er
/// sein Ziel nicht, landet sein Name in <see cref="MissingAnchors"/> und der Bericht nennt ihn.
/// </summary>
public static class SentinelPatches
{
    /// <summary>
    /// Holds "Type.Method" anchors whose target was not found or could not be patched. It also
    /// holds "ConsoleCommand" while no command is guarded. The Contains checks keep each name in
    /// the list at most once, and MissingAnchors hands out this same list, not a copy.
    /// </summary>
    private static readonly List<string> Missing = new List<string>();
    /// <summary>
    /// Console-command methods that already carry the prefix. Its size is the count reported by
    /// GuardedCommandCount.
    /// </summary>
    private static readonly HashSet<MethodBase> Guarded = new HashSet<MethodBase>();
    /// <summary>
    /// Set only after at least one command received the prefix; from then on every scene change
    /// returns at once.
    /// </summary>
    private static bool _consoleGuardsApplied;

    /// <summary>Hooks ohne Ziel ("Typ.Methode").</summary>
    public static IReadOnlyList<string> MissingAnchors => Missing;

    /// <summary>Wie viele Konsolenbefehle beobachtet werden.</summary>
    public static int GuardedCommandCount => Guarded.Count;

    /// <summary>
    /// Each Hook call catches its own failures, so one missing target does not stop the remaining
    /// hooks from being attached.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        Hook(harmony, typeof(Character), "WarpPlayer", nameof(WarpPostfix));
        Hook(harmony, typeof(Character), "WarpPlayerRPC", nameof(WarpRpcPostfix));
        Hook(harmony, typeof(CharacterItems), "SpawnItemInHand", nameof(ItemSpawnPostfix));
        Hook(harmony, typeof(CharacterItems), "RPC_SpawnItemInHand", nameof(ItemSpawnRpcPostfix));
        Hook(harmony, typeof(Character), "RPCEndGame_ForceWin", nameof(ForceWinPostfix));
        Hook(harmony, typeof(Character), "AddForce", nameof(ImpulsePostfix));
        // Counts everything in Missing at this moment, so a "ConsoleCommand" entry left by an
        // earlier console scan is included in the number.
        RankedLog.Info($"[Sentinel] Hooks angelegt, {Missing.Count} ohne Ziel.");
    }

    /// <summary>
    /// Beobachtet jeden Konsolenbefehl (Methoden mit einem ConsoleCommand-Attribut). Wird bei jedem
    /// Szenenwechsel gerufen und legt die Hooks einmal an; findet es noch keinen Befehl, versucht
    /// es der naechste Szenenwechsel erneut.
    /// </summary>
    public static void ApplyConsoleGuards(Harmony harmony)
    {
        // A null Harmony instance returns before anything is scanned or recorded, so Missing is
        // not touched.
        if (_consoleGuardsApplied || harmony == null) return;
        try
        {
            // A single observer is shared by every command; ConsolePrefix tells the commands apart
            // through __originalMethod.
            HarmonyMethod observer = new HarmonyMethod(typeof(SentinelPatches), nameof(ConsolePrefix));
            foreach (MethodInfo command in FindConsoleCommands())
            {
                // Keeps a method from receiving the prefix twice.
                if (Guarded.Contains(command)) continue;
                try
                {
                    harmony.Patch(command, prefix: observer);
                    Guarded.Add(command);
                }
                catch (Exception ex)
                {
                    // A failure for a single command is logged only at debug level and is not
                    // added to Missing; the loop carries on with the next command.
                    RankedLog.Debug($"[Sentinel] Konsolenbefehl {command.DeclaringType?.Name}.{command.Name} nicht bewacht: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures in the scan itself. Commands patched before the failure stay in
            // Guarded, and the check below still runs.
            RankedLog.Warning($"[Sentinel] Konsolen-Schutz fehlgeschlagen: {ex.Message}");
        }

        const string anchor = "ConsoleCommand";
        // Example: a scene where no command is found leaves Guarded empty, adds "ConsoleCommand"
        // to Missing and leaves the flag false, so the next scene change scans again. Once one
        // command is patched, the entry is removed and scanning stops for good.
        if (Guarded.Count == 0)
        {
            if (!Missing.Contains(anchor)) Missing.Add(anchor);
            return;
        }
        Missing.Remove(anchor);
        _consoleGuardsApplied = true;
        RankedLog.Info($"[Sentinel] {Guarded.Count} Konsolenbefehle bewacht.");
    }

    /// <summary>
    /// Yields lazily, assembly by assembly. A method matches by the attribute's type name alone, so
    /// a ConsoleCommandAttribute from any namespace counts. CustomAttributes reads attribute data
    /// without constructing the attributes.
    /// </summary>
    private static IEnumerable<MethodInfo> FindConsoleCommands()
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                                 | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Eigene Befehle gibt es nicht; Systembibliotheken tragen keine.
            if (assembly == typeof(SentinelPatches).Assembly || assembly.IsDynamic) continue;
            string name = assembly.GetName().Name ?? string.Empty;
            // This is an ordinal prefix test, so "System.Core" and "Microsoft.CSharp" are skipped,
            // and so is any assembly whose name merely begins with those letters.
            if (name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)) continue;
            // AccessTools.GetTypesFromAssembly still returns the loadable types when some types of
            // the assembly fail to load.
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                MethodInfo[] methods;
                // A type whose members cannot be resolved throws here; that type is skipped and
                // the scan goes on.
                try { methods = type.GetMethods(all); }
                catch (Exception) { continue; }
                foreach (MethodInfo method in methods)
                {
                    // Abstract methods have no body to patch, and open generic methods would need
                    // type arguments before they could be patched.
                    if (method.IsAbstract || method.ContainsGenericParameters) continue;
                    foreach (CustomAttributeData attr in method.CustomAttributes)
                    {
                        if (attr.AttributeType.Name == "ConsoleCommandAttribute")
                        {
                            yield return method;
                            // The break yields a method once, even if it carries several matching
                            // attributes.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The anchor is built before the lookup, so both failure paths record the same name.
    /// DeclaredMethod looks only at methods declared on the type itself. With no parameter types
    /// given, an overloaded name throws an ambiguity exception, which the catch records as not
    /// patchable.
    /// </summary>
    private static void Hook(Harmony harmony, Type type, string method, string patch)
    {
        string anchor = type.Name + "." + method;
        try
        {
            MethodInfo target = AccessTools.DeclaredMethod(type, method);
            if (target == null)
            {
                if (!Missing.Contains(anchor)) Missing.Add(anchor);
                RankedLog.Warning($"[Sentinel] {anchor} nicht gefunden - Hook fehlt.");
                return;
            }
            // Harmony binds postfix parameters by name, so position, itemName and move in the
            // postfixes below must match the target's parameter names.
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(SentinelPatches), patch));
        }
        catch (Exception ex)
        {
            if (!Missing.Contains(anchor)) Missing.Add(anchor);
            RankedLog.Warning($"[Sentinel] {anchor} nicht patchbar: {ex.Message}");
        }
    }

    /// <summary>
    /// A null character counts as not local, so events from a missing or remote character are never
    /// forwarded.
    /// </summary>
    private static bool IsLocal(Character character) => character != null && character.IsLocal;

    public static void WarpPostfix(Character __instance, Vector3 position)
    {
        // false marks a direct warp; WarpRpcPostfix reports the same event with true for the RPC
        // path.
        if (RunSentinel.Watching && IsLocal(__instance)) RunSentinel.Instance.OnWarp(position, false);
    }

    public static void WarpRpcPostfix(Character __instance, Vector3 position)
    {
        if (RunSentinel.Watching && IsLocal(__instance)) RunSentinel.Instance.OnWarp(position, true);
    }

    public static void ItemSpawnPostfix(CharacterItems __instance, string itemName)
    {
        // Takes the owner from __instance.character; when that is null, IsLocal rejects it.
        if (RunSentinel.Watching && IsLocal(__instance.character)) RunSentinel.Instance.OnItemSpawn(itemName, false);
    }

    public static void ItemSpawnRpcPostfix(CharacterItems __instance, string itemName)
    {
        if (RunSentinel.Watching && IsLocal(__instance.character)) RunSentinel.Instance.OnItemSpawn(itemName, true);
    }

    public static void ForceWinPostfix()
    {
        // Unlike the other hooks there is no locality check, so every forced win is reported while
        // watching.
        if (RunSentinel.Watching) RunSentinel.Instance.OnForceWin();
    }

    /// <summary>Kanonenstart und andere Impulse; der Waechter wertet erst ab Staerke 60.</summary>
    public static void ImpulsePostfix(Character __instance, Vector3 move)
    {
        // Only the length of the vector is passed on. Example: a move of (30, 40, 0) reports 50.
        if (RunSentinel.Watching && IsLocal(__instance)) RunSentinel.Instance.OnImpulse(move.magnitude);
    }

    public static void ConsolePrefix(MethodBase __originalMethod)
    {
        // The prefix returns void, so the command always runs afterwards. When there is no
        // declaring type, "?" is passed instead.
        if (RunSentinel.Watching)
            RunSentinel.Instance.OnConsoleCommand(__originalMethod.DeclaringType?.Name ?? "?", __originalMethod.Name);
    }
}
