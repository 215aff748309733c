/*
 * Quarantines other mods during a race and restores them afterwards. Engage reads Harmony's global
 * patch registry, records and removes each patch whose owner is not allowlisted, and disables the
 * running instances of non-allowlisted BepInEx plugins. EngageSweep then collects their
 * assemblies, detaches their sceneLoaded handlers and switches off their scene behaviours; a
 * hidden persistent sweeper repeats the sweep every two seconds and after each scene load. Release
 * replays the captured patches under this class's own Harmony id, re-enables the plugins and
 * undoes the sweep. The static lists carry the state from Engage to Release, and IsEngaged makes
 * each call a no-op until the other has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace RankedPeak.Services
{
    /// <summary>
    /// Isolates other mods while a race is running. Their Harmony patches are removed and their
    /// plugins disabled. Scene scripts from their assemblies are switched off as well.
    /// Plugins on the allowlist are left alone. <see cref="Release"/> restores everything that
    /// was captured.
    /// </summary>
    public static class ModQuarantine
    {
        /// <summary>
        /// Harmony id under which Release re-applies captured patches; CaptureAndRemove skips
        /// patches owned by this id unless _foreignOwners knows their real owner.
        /// </summary>
        private static readonly string QuarantineId = "com.rankedpeak.mod.quarantine";
        /// <summary>
        /// Single Harmony instance used both to unpatch foreign patches by their patch method and
        /// to re-apply them later.
        /// </summary>
        private static readonly Harmony _harmony = new Harmony(QuarantineId);

        /// <summary>
        /// One entry per foreign patch, filled by CaptureAndRemove, replayed and then cleared by
        /// Release.
        /// </summary>
        private static readonly List<CapturedPatch> _captured = new List<CapturedPatch>();
        /// <summary>
        /// Only instances Engage itself switched off; plugins that were already disabled are not
        /// listed here, so Release leaves them off.
        /// </summary>
        private static readonly List<BepInEx.BaseUnityPlugin> _disabledPlugins = new List<BepInEx.BaseUnityPlugin>();

        // Assemblies of quarantined plugins and the scene objects, behaviours and handlers taken from them.
        private static readonly HashSet<System.Reflection.Assembly> _foreignAssemblies = new HashSet<System.Reflection.Assembly>();
        /// <summary>
        /// Behaviours disabled one by one because their game object also holds non-foreign
        /// components.
        /// </summary>
        private static readonly List<MonoBehaviour> _disabledBehaviours = new List<MonoBehaviour>();
        /// <summary>
        /// Game objects deactivated as a whole; only objects that were active themselves are
        /// recorded, so Release reactivates nothing it did not turn off.
        /// </summary>
        private static readonly List<GameObject> _deactivatedObjects = new List<GameObject>();
        /// <summary>
        /// Delegates removed from SceneManager.sceneLoaded, added back in ReleaseSweep.
        /// </summary>
        private static readonly List<UnityEngine.Events.UnityAction<Scene, LoadSceneMode>> _unhookedSceneHandlers = new List<UnityEngine.Events.UnityAction<Scene, LoadSceneMode>>();

        // Interval at which the sweeper re-runs.
        private const float SweepIntervalSeconds = 2f;
        /// <summary>
        /// Null while no sweep runs; created once in EngageSweep and destroyed in ReleaseSweep.
        /// </summary>
        private static QuarantineSweeper _sweeper;

        /// <summary>
        /// Set before any other work in Engage, so a failure midway still leaves Release able to
        /// undo whatever was captured.
        /// </summary>
        public static bool IsEngaged { get; private set; }

        /// <summary>Original patch owner per patch method, kept across re-application on release.</summary>
        private static readonly Dictionary<System.Reflection.MethodInfo, string> _foreignOwners = new Dictionary<System.Reflection.MethodInfo, string>();

        /// <summary>
        /// Snapshot of one removed patch holding the target, the patch kind and the ordering data
        /// (priority, before/after ids, debug flag) that HarmonyMethod needs to re-apply it with
        /// the same ordering.
        /// </summary>
        private class CapturedPatch
        {
            public System.Reflection.MethodBase Method;
            public HarmonyPatchType Kind;
            public System.Reflection.MethodInfo PatchMethod;
            public int Priority;
            public string[] Before;
            public string[] After;
            public bool Debug;
        }

        /// <summary>
        /// Called when a race goes live on this client.
        /// Idempotent: repeated calls are ignored until the next <see cref="Release"/>.
        /// Removes foreign Harmony patches. Disables plugins that are not allowlisted.
        /// Then starts the scene sweep.
        /// </summary>
        public static void Engage()
        {
            // A second Engage without an intervening Release returns here, so nothing is captured
            // twice.
            if (IsEngaged) return;
            IsEngaged = true;

            int patchesRemoved = 0;
            int pluginsDisabled = 0;
            int pluginsAllowed = 0;
            // Distinct owner ids of removed patches, for the log only; null owners appear as "?".
            var owners = new HashSet<string>(StringComparer.Ordinal);

            List<System.Reflection.MethodBase> patched;
            try
            {
                // Copied into a list so the loop walks a fixed set of methods while
                // CaptureAndRemove unpatches them.
                patched = Harmony.GetAllPatchedMethods().ToList();
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[ModQuarantine] Patch-Registry nicht lesbar: {ex}");
                // An unreadable registry leaves no patches to remove, but plugin disabling and the
                // sweep still run.
                patched = new List<System.Reflection.MethodBase>();
            }
            foreach (var method in patched)
            {
                try
                {
                    // A null info means the method currently has no patch data, so there is
                    // nothing to capture.
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    // Each of the four patch kinds is captured separately because Release must
                    // re-apply it through the matching parameter of Patch; the counts add only
                    // patches actually unpatched.
                    patchesRemoved += CaptureAndRemove(method, info.Prefixes,   HarmonyPatchType.Prefix,    owners);
                    patchesRemoved += CaptureAndRemove(method, info.Postfixes,  HarmonyPatchType.Postfix,   owners);
                    patchesRemoved += CaptureAndRemove(method, info.Transpilers, HarmonyPatchType.Transpiler, owners);
                    patchesRemoved += CaptureAndRemove(method, info.Finalizers, HarmonyPatchType.Finalizer, owners);
                }
                catch (Exception ex)
                {
                    // One unreadable method must not stop the quarantine of the others.
                    RankedLog.Warning($"[ModQuarantine] Patches auf '{method?.DeclaringType?.Name}.{method?.Name}' nicht erfassbar: {ex.Message}");
                }
            }

            // Allowlisted plugins keep running.
            var disabled      = new List<string>();
            // Allowlisted plugins that keep running.
            var kept          = new List<string>();
            // Plugins skipped because they have no instance or were already disabled.
            var missing       = new List<string>();
            // Plugins whose disabling threw, with the exception type and message.
            var failed        = new List<string>();
            List<KeyValuePair<string, BepInEx.PluginInfo>> plugins;
            try
            {
                // Snapshot reused by EngageSweep, so both passes see the same plugin set.
                plugins = Chainloader.PluginInfos.ToList();
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[ModQuarantine] Plugin-Liste nicht lesbar: {ex}");
                plugins = new List<KeyValuePair<string, BepInEx.PluginInfo>>();
            }
            foreach (var pair in plugins)
            {
                string guid = null;
                try
                {
                    var meta = pair.Value?.Metadata;
                    // Entries without metadata and this mod's own plugin are skipped.
                    if (meta == null || meta.GUID == Plugin.PluginGuid) continue;
                    guid = meta.GUID;

                    // Allowlisted plugins stay running; EngageSweep later also protects assemblies
                    // in their directories.
                    if (ModAllowlistService.IsAllowed(guid))
                    {
                        kept.Add(guid);
                        pluginsAllowed++;
                        continue;
                    }

                    var inst = pair.Value.Instance;
                    // Without an instance there is nothing to disable.
                    if (inst == null) { missing.Add(guid + " (ohne Instanz)"); continue; }
                    // Already-disabled plugins are not recorded, so Release does not turn them on.
                    if (!inst.enabled) { missing.Add(guid + " (war bereits aus)"); continue; }

                    // Disabling a MonoBehaviour does not stop its running coroutines, so they are
                    // stopped first.
                    inst.StopAllCoroutines();
                    inst.enabled = false;
                    _disabledPlugins.Add(inst);
                    disabled.Add(guid);
                    pluginsDisabled++;
                }
                catch (Exception ex)
                {
                    // guid is still null when the exception came before it was read, hence the "?"
                    // placeholder.
                    failed.Add((guid ?? "?") + $" ({ex.GetType().Name}: {ex.Message})");
                }
            }

            RankedLog.Info($"[ModQuarantine] Scharf: {patchesRemoved} fremde(r) Harmony-Patch(es) geloest, " +
                           $"{pluginsDisabled} Plugin(s) deaktiviert, {pluginsAllowed} per Whitelist erlaubt.");
            if (owners.Count > 0)
            {
                // Sorted ordinally so the log lines come out in a stable order regardless of the
                // registry's enumeration order.
                var ownerList = owners.ToList();
                ownerList.Sort(StringComparer.Ordinal);
                RankedLog.Info("[ModQuarantine]   Patches geloest von: " + string.Join(", ", ownerList.ToArray()));
            }
            if (disabled.Count > 0)
            {
                disabled.Sort(StringComparer.Ordinal);
                RankedLog.Info("[ModQuarantine]   Deaktiviert: " + string.Join(", ", disabled.ToArray()));
            }
            if (kept.Count > 0)
            {
                kept.Sort(StringComparer.Ordinal);
                RankedLog.Info("[ModQuarantine]   Per Whitelist aktiv geblieben: " + string.Join(", ", kept.ToArray()));
            }
            if (missing.Count > 0)
            {
                missing.Sort(StringComparer.Ordinal);
                RankedLog.Warning("[ModQuarantine]   Uebersprungen, laeuft weiter: " + string.Join(", ", missing.ToArray()));
            }
            if (failed.Count > 0)
            {
                failed.Sort(StringComparer.Ordinal);
                RankedLog.Error("[ModQuarantine]   NICHT abschaltbar: " + string.Join(", ", failed.ToArray()));
            }

            // Disable the behaviours the quarantined assemblies placed in the scene.
            // Then start the sweeper that repeats this periodically.
            try { EngageSweep(plugins); }
            catch (Exception ex) { RankedLog.Error($"[ModQuarantine] Sweep nicht startbar: {ex}"); }
        }

        /// <summary>
        /// End of run: only what Engage() captured or removed is reinstated.
        /// </summary>
        public static void Release()
        {
            // Only runs after Engage; the flag is cleared first, so repeated calls do nothing.
            if (!IsEngaged) return;
            IsEngaged = false;

            int patchesBack = 0;
            foreach (var c in _captured)
            {
                try
                {
                    // The HarmonyMethod gets the captured priority and before/after ids so the
                    // patch regains its original order among other patches on the same method.
                    var mh = new HarmonyMethod(c.PatchMethod)
                    {
                        priority = c.Priority,
                        before   = c.Before,
                        after    = c.After,
                        debug    = c.Debug
                    };
                    // Re-applied patches are owned by QuarantineId from now on; _foreignOwners
                    // keeps the real owner for the next Engage.
                    switch (c.Kind)
                    {
                        case HarmonyPatchType.Prefix:     _harmony.Patch(c.Method, mh, null, null, null, null); break;
                        case HarmonyPatchType.Postfix:    _harmony.Patch(c.Method, null, mh, null, null, null); break;
                        case HarmonyPatchType.Transpiler: _harmony.Patch(c.Method, null, null, mh, null, null); break;
                        case HarmonyPatchType.Finalizer:  _harmony.Patch(c.Method, null, null, null, mh, null); break;
                    }
                    // Counts only patches whose Patch call did not throw.
                    patchesBack++;
                }
                catch (Exception ex)
                {
                    RankedLog.Warning($"[ModQuarantine] Patch {Describe(c.PatchMethod)} nicht wieder anwendbar: {ex.Message}");
                }
            }
            // Cleared including the failed entries, so a later Release does not try them again.
            _captured.Clear();

            int pluginsBack = 0;
            foreach (var inst in _disabledPlugins)
            {
                try
                {
                    // Unity's null check also catches plugin objects destroyed since Engage.
                    if (inst != null)
                    {
                        inst.enabled = true;
                        pluginsBack++;
                    }
                }
                catch (Exception ex)
                {
                    RankedLog.Warning($"[ModQuarantine] Plugin nicht reaktivierbar: {ex.Message}");
                }
            }
            // Cleared so the next Engage starts from an empty record.
            _disabledPlugins.Clear();

            int sceneRestored = 0;
            // Scene restoration runs after patches and plugins, and its failure is only logged so
            // the summary line still appears.
            try { sceneRestored = ReleaseSweep(); }
            catch (Exception ex) { RankedLog.Warning($"[ModQuarantine] Sweep nicht vollstaendig rueckgaengig: {ex.Message}"); }

            RankedLog.Info($"[ModQuarantine] Gelockert: {patchesBack} Patch(es) wieder angewendet, " +
                           $"{pluginsBack} Plugin(s) wieder aktiv, {sceneRestored} Objekt(e)/Skript(e)/Handler wiederhergestellt.");
        }

        /// <summary>
        /// Collects the assemblies of plugins that are not allowlisted.
        /// Also adds assemblies loaded from the plugin folder that belong to no allowlisted
        /// plugin directory and to no loaded plugin instance.
        /// Then unhooks their scene handlers, sweeps the scene and starts the sweeper.
        /// </summary>
        private static void EngageSweep(List<KeyValuePair<string, BepInEx.PluginInfo>> plugins)
        {
            // Cleared so assemblies from an earlier race do not carry over.
            _foreignAssemblies.Clear();
            // This mod's own assembly is never treated as foreign.
            var mine = typeof(ModQuarantine).Assembly;

            // Directories of allowlisted plugins; assemblies below them are left alone.
            var allowedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty when the plugin path cannot be resolved; the loaded-assembly pass below then
            // adds nothing.
            string root = SafeFullPath(BepInEx.Paths.PluginPath);

            foreach (var pair in plugins)
            {
                try
                {
                    var meta = pair.Value?.Metadata;
                    if (meta == null || meta.GUID == Plugin.PluginGuid) continue;
                    // Uses the instance's type assembly when there is one, otherwise the loaded
                    // assembly whose file matches the plugin's location.
                    var asm = pair.Value.Instance != null
                        ? pair.Value.Instance.GetType().Assembly
                        : AssemblyAtLocation(pair.Value.Location);

                    if (ModAllowlistService.IsAllowed(meta.GUID))
                    {
                        // The plugin root itself is never added, otherwise every DLL lying
                        // directly in it would be protected. Example: root/Foo/Foo.dll adds
                        // root/Foo; root/Bar.dll gives root and adds nothing.
                        string dir = SafeFullPath(System.IO.Path.GetDirectoryName(pair.Value.Location ?? string.Empty));
                        if (!string.IsNullOrEmpty(dir) && !string.Equals(dir, root, StringComparison.OrdinalIgnoreCase))
                            allowedDirs.Add(dir);
                        continue;
                    }
                    // Non-allowlisted plugin assemblies become foreign even if their instance is
                    // missing, as long as the file matches a loaded assembly.
                    if (asm != null && asm != mine) _foreignAssemblies.Add(asm);
                }
                catch (Exception) { /* never break the lockdown over another plugin */ }
            }

            // Assemblies loaded from the plugin folder without a plugin instance and not allowlisted.
            var loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                var asm = loaded[i];
                try
                {
                    // Dynamic assemblies are skipped because they have no file location.
                    if (asm == mine || asm.IsDynamic || _foreignAssemblies.Contains(asm)) continue;
                    string loc = SafeFullPath(asm.Location);
                    // Only assemblies whose full path lies under the plugin root can be caught by
                    // this pass.
                    if (string.IsNullOrEmpty(loc) || root.Length == 0 ||
                        !loc.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    string dir = SafeFullPath(System.IO.Path.GetDirectoryName(loc));
                    // A prefix match, so subfolders of an allowlisted plugin's directory are
                    // protected too.
                    if (allowedDirs.Any(d => dir.StartsWith(d, StringComparison.OrdinalIgnoreCase))) continue;
                    // Assemblies that carry any plugin instance are left here; non-allowlisted
                    // ones were already added above, so this spares allowlisted plugins lying
                    // directly in the root.
                    if (plugins.Any(p => p.Value?.Instance != null && p.Value.Instance.GetType().Assembly == asm)) continue;
                    _foreignAssemblies.Add(asm);
                }
                catch (Exception) { }
            }

            // Handlers are detached before the first sweep so a scene load cannot re-trigger
            // foreign setup code.
            int handlersUnhooked = UnhookSceneHandlers();
            int objectsCut = Sweep();

            // Created only once; HideAndDontSave and DontDestroyOnLoad keep it out of the
            // hierarchy and alive across scene changes.
            if (_sweeper == null)
            {
                var go = new GameObject("RankedPeak.QuarantineSweeper") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                _sweeper = go.AddComponent<QuarantineSweeper>();
            }

            RankedLog.Info($"[ModQuarantine]   Sweep: {_foreignAssemblies.Count} fremde Assembly(s), " +
                           $"{handlersUnhooked} Szenen-Handler ausgehaengt, {objectsCut} Objekt(e)/Skript(e) stillgelegt.");
        }

        /// <summary>
        /// Finds every scene MonoBehaviour owned by a quarantined assembly and switches it off.
        /// A game object that holds only foreign or engine components is deactivated.
        /// On a shared object only the behaviour is disabled, after its coroutines are stopped.
        /// BepInEx plugin instances are never touched here.
        /// </summary>
        public static int Sweep()
        {
            // Public because the sweeper calls it on every interval; returns 0 when not engaged or
            // when no assembly is foreign.
            if (!IsEngaged || _foreignAssemblies.Count == 0) return 0;

            int changed = 0;
            MonoBehaviour[] all;
            // Inactive objects are included, so foreign behaviours on objects that are currently
            // off are still found.
            try { all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None); }
            catch (Exception ex) { RankedLog.Warning($"[ModQuarantine] Sweep: Szene nicht lesbar: {ex.Message}"); return 0; }

            foreach (var mb in all)
            {
                try
                {
                    // Plugin instances are handled by Engage, and the sweeper must not disable
                    // itself.
                    if (mb == null || mb is BepInEx.BaseUnityPlugin || mb is QuarantineSweeper) continue;
                    if (!_foreignAssemblies.Contains(mb.GetType().Assembly)) continue;

                    var go = mb.gameObject;
                    // A wholly foreign object is deactivated whole; a shared one only loses the
                    // foreign behaviour, leaving the other components running.
                    if (IsWhollyForeign(go))
                    {
                        // Items already off are skipped, so repeated sweeps record an item again
                        // only if something turned it back on.
                        if (go.activeSelf) { go.SetActive(false); _deactivatedObjects.Add(go); changed++; }
                    }
                    else if (mb.enabled)
                    {
                        // Coroutines are stopped before disabling because disabling alone leaves
                        // them running.
                        mb.StopAllCoroutines();
                        mb.enabled = false;
                        _disabledBehaviours.Add(mb);
                        changed++;
                    }
                }
                catch (Exception) { /* never break a race with a stale reference */ }
            }
            // Keep coroutines of disabled plugins stopped.
            foreach (var plugin in _disabledPlugins)
            {
                // Coroutines started by disabled plugins since the last pass are stopped again on
                // every sweep.
                try { if (plugin != null) plugin.StopAllCoroutines(); }
                catch (Exception) { }
            }
            return changed;
        }

        private static bool IsWhollyForeign(GameObject go)
        {
            // True only when every component other than the transform comes from a foreign
            // assembly. Example: Transform plus one foreign script gives true; adding a Rigidbody
            // gives false.
            var comps = go.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                var c = comps[i];
                // Missing scripts show up as null components and are ignored.
                if (c == null) continue; // missing script reference
                // Every object has a transform, so it does not count.
                if (c is Transform) continue;
                var asm = c.GetType().Assembly;
                if (_foreignAssemblies.Contains(asm)) continue;
                // Any other component, engine or otherwise, makes the object shared.
                return false;
            }
            return true;
        }

        private static int UnhookSceneHandlers()
        {
            int removed = 0;

            try
            {
                // The event's backing delegate is read by reflection because subscribers cannot be
                // listed through the public event; if the field is not found, nothing is unhooked.
                var field = typeof(SceneManager).GetField("sceneLoaded", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var action = field?.GetValue(null) as UnityEngine.Events.UnityAction<Scene, LoadSceneMode>;
                if (action == null) return 0;

                foreach (var d in action.GetInvocationList())
                {
                    var ua = d as UnityEngine.Events.UnityAction<Scene, LoadSceneMode>;
                    if (ua == null) continue;
                    // Instance handlers are attributed by their target's type, static ones by
                    // their declaring type.
                    var target = ua.Target?.GetType() ?? ua.Method.DeclaringType;
                    if (target == null || !_foreignAssemblies.Contains(target.Assembly)) continue;

                    // Removed through the public event, and each removed delegate is kept for
                    // Release.
                    UnityEngine.SceneManagement.SceneManager.sceneLoaded -= ua;
                    _unhookedSceneHandlers.Add(ua);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[ModQuarantine] Szenen-Handler nicht lesbar: {ex.Message}");
            }
            return removed;
        }

        private static int ReleaseSweep()
        {
            int restored = 0;
            // The sweeper is destroyed first so it cannot disable things that are about to be
            // restored; nulling the reference lets the next EngageSweep create a new one.
            if (_sweeper != null)
            {
                try { UnityEngine.Object.Destroy(_sweeper.gameObject); } catch (Exception) { }
                _sweeper = null;
            }
            // Re-added handlers are appended, so their position among other sceneLoaded
            // subscribers may change.
            foreach (var hook in _unhookedSceneHandlers)
            {
                try { UnityEngine.SceneManagement.SceneManager.sceneLoaded += hook; restored++; }
                catch (Exception) { }
            }
            _unhookedSceneHandlers.Clear();
            foreach (var mb in _disabledBehaviours)
            {
                // Behaviours and objects destroyed since they were disabled fail Unity's null
                // check and are skipped.
                try { if (mb != null) { mb.enabled = true; restored++; } }
                catch (Exception) { }
            }
            _disabledBehaviours.Clear();
            foreach (var go in _deactivatedObjects)
            {
                try { if (go != null) { go.SetActive(true); restored++; } }
                catch (Exception) { }
            }
            _deactivatedObjects.Clear();
            // Clearing the set keeps any stray Sweep call a no-op until the next Engage.
            _foreignAssemblies.Clear();
            return restored;
        }

        // Exact match on normalized full paths.
        private static System.Reflection.Assembly AssemblyAtLocation(string location)
        {
            // An empty path means the location is unknown, so no assembly is matched.
            string wanted = SafeFullPath(location);
            if (string.IsNullOrEmpty(wanted)) return null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Compared as normalized full paths, ignoring case.
                try { if (!asm.IsDynamic && string.Equals(SafeFullPath(asm.Location), wanted, StringComparison.OrdinalIgnoreCase)) return asm; }
                catch (Exception) { }
            }
            return null;
        }

        private static string SafeFullPath(string path)
        {
            // Returns an empty string instead of throwing for null, empty or invalid paths;
            // callers read empty as unknown.
            try { return string.IsNullOrEmpty(path) ? string.Empty : System.IO.Path.GetFullPath(path); }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Handles one patch kind on one method, recording each foreign patch before unpatching it
        /// and returning how many were actually removed.
        /// </summary>
        private static int CaptureAndRemove(System.Reflection.MethodBase method,
                                            IEnumerable<Patch> patches,
                                            HarmonyPatchType kind,
                                            HashSet<string> ownersSeen)
        {
            int removed = 0;
            foreach (var p in patches)
            {
                if (p.PatchMethod == null) continue;

                string owner = p.owner;
                // Patches under our own ids are only captured when they were re-applied foreign patches.
                if (owner == Plugin.PluginGuid || owner == QuarantineId)
                {
                    // A patch owned by our own ids counts as foreign only if an earlier Release
                    // re-applied it; it is then judged by its remembered original owner.
                    if (!_foreignOwners.TryGetValue(p.PatchMethod, out var known)) continue;
                    owner = known;
                }
                // Allowlisted owners keep their patches.
                if (ModAllowlistService.IsAllowed(owner)) continue; // allowlisted plugin stays intact
                ownersSeen.Add(owner ?? "?");

                _captured.Add(new CapturedPatch
                {
                    Method      = method,
                    Kind        = kind,
                    PatchMethod = p.PatchMethod,
                    Priority    = p.priority,
                    Before      = p.before,
                    After       = p.after,
                    Debug       = p.debug
                });
                // Remembered per patch method so the owner survives re-application under
                // QuarantineId.
                _foreignOwners[p.PatchMethod] = owner;
                try
                {
                    // An Unpatch failure is only logged, so the remaining patches are still
                    // processed.
                    _harmony.Unpatch(method, p.PatchMethod);
                    removed++;
                }
                catch (Exception ex)
                {
                    RankedLog.Warning($"[ModQuarantine] Patch {Describe(p.PatchMethod)} auf '{method.Name}' nicht loesbar: {ex.Message}");
                }
            }
            return removed;
        }

        /// <summary>
        /// Declaring type's full name plus the method name, for log messages.
        /// </summary>
        private static string Describe(System.Reflection.MethodInfo method)
            => method.DeclaringType?.FullName + "." + method.Name;
        /// <summary>Runs the sweep at a fixed interval during a race and right after each scene load.</summary>
        private sealed class QuarantineSweeper : MonoBehaviour
        {
            /// <summary>
            /// unscaledTime at which the next sweep is due; it starts at 0, so the first Update
            /// sweeps at once.
            /// </summary>
            private float _next;

            private void OnEnable()
            {
                // Subscribing in OnEnable and unsubscribing in OnDisable means a destroyed sweeper
                // leaves no handler behind.
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
            private void OnDisable()
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
            private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                // Sweep again on the next frame of a new scene.
                _next = 0f;
            }
            private void Update()
            {
                // Unscaled time keeps sweeps going while timeScale is 0. Example: a sweep at 10.0
                // sets the next one for 12.0.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + SweepIntervalSeconds;
                int changed = ModQuarantine.Sweep();
                if (changed > 0) RankedLog.Info($"[ModQuarantine] Nachgefasst: {changed} Objekt(e)/Skript(e) stillgelegt.");
            }
        }
    }
}
