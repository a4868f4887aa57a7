using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimWirePatches
{
    // Methods of InventoryGui that call SetActiveGroup with its sound flag set play
    // the click on top of their own. That constant is replaced by a call, so the
    // extra click can be turned off in the config.
    [HarmonyPatch]
    static class DoubleClickSound
    {
        // Methods whose SetActiveGroup call plays the only sound: gamepad input,
        // moving an item between the two panels, and a few others. Silencing them
        // would lose that sound.
        static readonly HashSet<string> KeepSound = new HashSet<string>
        {
            "UpdateGamepad", "MoveToLowerInventoryGrid", "MoveToUpperInventoryGrid", "OnSelectedRecipe", "SetActiveGroup"
        };

        /// <summary>
        /// True for any call to InventoryGui.SetActiveGroup, matched by declaring type and name so
        /// calls with the same name on other types are left alone.
        /// </summary>
        static bool IsSetActiveGroup(object operand)
        {
            return operand is MethodInfo m && m.DeclaringType == typeof(InventoryGui) && m.Name == "SetActiveGroup";
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(InventoryGui)))
            {
                // Listed methods keep their sound; abstract and open generic methods have no body
                // to patch.
                if (KeepSound.Contains(m.Name) || m.IsAbstract || m.ContainsGenericParameters) continue;

                List<CodeInstruction> code;
                // Methods whose body can't be read are skipped rather than failing the whole patch
                // class.
                try { code = PatchProcessor.GetOriginalInstructions(m); }
                catch { continue; }

                for (int i = 1; i < code.Count; i++)
                {
                    // The constant loaded just before the call is its last argument, the sound
                    // flag; a load of 1 means it plays the click.
                    if (IsSetActiveGroup(code[i].operand) && code[i - 1].LoadsConstant(1))
                    {
                        yield return m;
                        break;
                    }
                }
            }
        }

        // False while the fix is on, so only the caller's own sound plays.
        static bool GroupSound() { return !Plugin.DoubleClickSound.Value; }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Every matching call in the method is rewritten, not just the first, so a method with
            // several such calls loses every extra click.
            for (int i = 1; i < code.Count; i++)
            {
                if (IsSetActiveGroup(code[i].operand) && code[i - 1].LoadsConstant(1))
                {
                    // Labels move onto the new call so branches that jumped to the old constant
                    // still land on the flag argument.
                    code[i - 1] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DoubleClickSound), "GroupSound"))
                        .MoveLabelsFrom(code[i - 1]);
                }
            }
            return code;
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(VpoCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "wire.valheimwirepatches";
        public const string Name = "Valheim Wire Patches";
        public const string Version = "0.1.4";

        internal static Plugin Instance;
        internal static ConfigEntry<bool> DoubleClickSound;
        internal static ConfigEntry<bool> TeleportLighting, LightningLighting;

        Harmony _harmony;

        void Awake()
        {
            Instance = this;

            DoubleClickSound = Config.Bind("Fixes", "Double click sound", false,
                "Inventory tabs and buttons (Craft, Upgrade, Skills, Trophies, Achievements...) play the click sound twice. Only one plays.");
            TeleportLighting = Config.Bind("Fixes", "Lighting after teleporting", true,
                "After a portal, a dungeon entrance or loading in, the lighting breaks for a few seconds and comes back in a wave spreading out from you. It stays right.");
            LightningLighting = Config.Bind("Fixes", "Lighting stuck on lightning flashes", true,
                "The lighting can get stuck with a lightning flash in it for a few seconds. It waits until the flash is over.");
            // Settings that no longer exist are dropped from existing config files.
            Config.Remove(Config.Bind("Performance", "Shadow maps sized to the light", true, "Removed.").Definition);
            // Binding first adds the entry, so Remove can then drop both it and any stale value
            // read from the file.
            Config.Remove(Config.Bind("Fixes", "Shadows for building lights", false, "Removed.").Definition);

            // Switching the lighting fix at runtime must undo a freeze or fade in progress and
            // move the probes at once.
            TeleportLighting.SettingChanged += (_, __) => ReflectionSnapshots.SettingChanged();

            _harmony = new Harmony(Guid);
            foreach (System.Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Each patch class is applied on its own, so one that fails to match the game
                // leaves the other fixes working.
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (System.Exception exception) { Logger.LogError("Couldn't patch " + t.Name + ": " + exception.Message); }
            }

            // Runs after this plugin's own patches, so the ReflectionUpdate.Start postfix here is
            // in place when the other prefix is taken off.
            VpoCompat.Remove(_harmony, Logger, AccessTools.Method(typeof(ReflectionUpdate), "Start"),
                "ValheimPerformanceOptimizations.Patches.VPOReflectionRenderer");
        }

        // Instance methods on the plugin so ReflectionSnapshots can use Invoke. Invoke looks
        // methods up by name, so these names must match the strings passed to Invoke and
        // CancelInvoke.
        internal void ReflectionGiveUp() { ReflectionSnapshots.GiveUp(); }
        internal void ReflectionTerrainTimeout() { ReflectionSnapshots.TerrainTimeout(); }
        internal void ReflectionFadeBack() { ReflectionSnapshots.RestoreFade(); }

        /// <summary>
        /// Removes only the patches made under this plugin's Guid.
        /// </summary>
        void OnDestroy() { _harmony?.UnpatchAll(Guid); }
    }
}
