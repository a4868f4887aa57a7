// Plain stand-in for the mod Valheim Performance Optimizations (GUID dev.ontrigger.vpo): a BepInEx
// plug-in whose Awake puts a prefix on ReflectionUpdate.Start. The prefix stands for the mod's own
// reflection renderer taking over from the game's: it skips the game's Start, so that updater
// never becomes ReflectionUpdate.instance.
using BepInEx;
using HarmonyLib;

namespace ValheimPerformanceOptimizations
{
    [BepInPlugin("dev.ontrigger.vpo", "Valheim Performance Optimizations", "0.0.0")]
    public class VPOPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("dev.ontrigger.vpo").Patch(AccessTools.Method(typeof(ReflectionUpdate), "Start"),
                new HarmonyMethod(typeof(Patches.VPOReflectionRenderer), "Prefix"));
        }
    }
}

namespace ValheimPerformanceOptimizations.Patches
{
    static class VPOReflectionRenderer
    {
        static bool Prefix() { return false; }
    }
}
