// Stand-in for the HarmonyX calls that Lib.Harmony 2.4.3 lacks: PatchAll(Type), the six-argument Patch, UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        /// <summary>
        /// Applies one patch class: a class with [HarmonyPatch] on it goes to Lib.Harmony's class
        /// processor; otherwise each method with its own complete [HarmonyPatch] target is applied
        /// as prefix, postfix, transpiler or finalizer (by attribute, else by name).
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (HarmonyMethodExtensions.GetFromType(type).Count > 0)
            {
                harmony.CreateClassProcessor(type).Patch();
                return;
            }
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                List<HarmonyMethod> attrs = HarmonyMethodExtensions.GetFromMethod(method);
                if (attrs.Count == 0) continue;
                HarmonyMethod info = HarmonyMethod.Merge(attrs);
                if (info.declaringType == null || info.methodName == null) continue;
                MethodBase original = info.methodType switch
                {
                    MethodType.Getter => AccessTools.PropertyGetter(info.declaringType, info.methodName),
                    MethodType.Setter => AccessTools.PropertySetter(info.declaringType, info.methodName),
                    _ => AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes)
                };
                if (original == null)
                    throw new ArgumentException($"{type.FullName}.{method.Name}: no target {info.declaringType.FullName}.{info.methodName}");
                HarmonyMethod patch = new HarmonyMethod(method);
                switch (KindOf(method))
                {
                    case HarmonyPatchType.Prefix: harmony.Patch(original, prefix: patch); break;
                    case HarmonyPatchType.Postfix: harmony.Patch(original, postfix: patch); break;
                    case HarmonyPatchType.Transpiler: harmony.Patch(original, transpiler: patch); break;
                    case HarmonyPatchType.Finalizer: harmony.Patch(original, finalizer: patch); break;
                }
            }
        }

        private static HarmonyPatchType? KindOf(MethodInfo method)
        {
            if (method.IsDefined(typeof(HarmonyPrefix), false) || method.Name == "Prefix") return HarmonyPatchType.Prefix;
            if (method.IsDefined(typeof(HarmonyPostfix), false) || method.Name == "Postfix") return HarmonyPatchType.Postfix;
            if (method.IsDefined(typeof(HarmonyTranspiler), false) || method.Name == "Transpiler") return HarmonyPatchType.Transpiler;
            if (method.IsDefined(typeof(HarmonyFinalizer), false) || method.Name == "Finalizer") return HarmonyPatchType.Finalizer;
            return null;
        }

        /// <summary>HarmonyX's Patch with an IL manipulator as sixth argument; Lib.Harmony has none, so it must be null.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
                throw new NotSupportedException("IL manipulators need HarmonyX");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
