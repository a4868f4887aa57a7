using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace ValheimWirePatches
{
    // Valheim Performance Optimizations puts its own prefix on ReflectionUpdate.Start,
    // which works against the handling here. Only that prefix is removed; the mod's
    // other patches stay.
    static class VpoCompat
    {
        public const string Guid = "dev.ontrigger.vpo";

        public static void Remove(Harmony harmony, ManualLogSource log, MethodBase original, string vpoType)
        {
            // Without the original method or any patches on it there is nothing to remove.
            Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
            if (info == null) return;

            // Prefixes are matched by their declaring type's full name, so no reference to that
            // mod's assembly is needed.
            foreach (Patch patch in info.Prefixes)
            {
                System.Type declaringType = patch.PatchMethod.DeclaringType;
                if (declaringType == null || declaringType.FullName != vpoType) continue;
                // Only this one prefix is taken off; other patches on the method, this plugin's
                // postfix among them, stay in place.
                harmony.Unpatch(original, patch.PatchMethod);
                log.LogInfo("Disabled VPO " + declaringType.Name + "." + patch.PatchMethod.Name);
            }
        }
    }
}
