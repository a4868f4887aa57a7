/*
 * Tests of the plug-in's start and end. Session writes the given settings file, builds a World
 * (with the VPO plug-in loaded first when asked) and loads it, and the using blocks dispose the
 * world so the loader's GameObject is destroyed. One test checks what the written file keeps or
 * loses and that the plug-in's patches last only until destruction. One counts tab clicks under
 * the double click setting. One checks, through captured console output, that only VPO's prefix
 * comes off ReflectionUpdate.Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimWirePatches;
using Xunit;

// Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Session
{
    /// <summary>
    /// A relative path, the same one BaseUnityPlugin builds from the GUID, so a file written here
    /// is the one the plug-in reads.
    /// </summary>
    public const string ConfigPath = "BepInEx/config/" + Plugin.Guid + ".cfg";

    // BepInEx's loader starts the plug-in on this settings file; then the world loads and the
    // player spawns.
    public static World Start(string config = "", bool withVpo = false, bool load = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // An empty string still overwrites the file, so values saved by an earlier test don't
        // carry over.
        File.WriteAllText(ConfigPath, config);
        var world = new World(withVpo);
        if (load) world.Load();
        return world;
    }
}

public class PluginTests
{
    [Fact]
    public void StartKeepsStoredSettingsDropsRemovedOnesAndPatchesUntilDestroyed()
    {
        // The file sets one known key to false and holds two Shadow keys, one in a section of its
        // own. With load: false, only the plug-ins' Awake has run.
        using (Session.Start("[Fixes]\nLighting after teleporting = false\nShadows for building lights = true\n\n[Performance]\nShadow maps sized to the light = false\n", load: false))
        {
            string file = File.ReadAllText(Session.ConfigPath);
            Assert.Contains("Double click sound = false", file);
            Assert.Contains("Lighting after teleporting = false", file);
            Assert.False(Plugin.TeleportLighting.Value);
            Assert.Contains("Lighting stuck on lightning flashes = true", file);
            // ConfigFile.Save writes unbound stored values back unchanged, so the Shadow keys are
            // gone only if they were taken out through Remove.
            Assert.DoesNotContain("Shadow", file);
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TeleportTo")).Owners);
        }
        // Checked after the using block: destroying the loader's GameObject must leave no patch
        // under the plug-in's GUID.
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    }

    [Fact]
    public void TabsPlayOneClickWithTheFixWhileKeepSoundMethodsKeepTheirs()
    {
        using (World world = Session.Start())
        {
            InventoryGui gui = world.Inventory;
            int Clicks(Action press) { int before = gui.m_clicks; press(); return gui.m_clicks - before; }
            // With the fix on, a tab gives one click where OnTabCraftPressed plus SetActiveGroup
            // would give two. MoveToUpperInventoryGrid gives its single click either way.
            Plugin.DoubleClickSound.Value = true;
            Assert.Equal(1, Clicks(gui.OnTabCraftPressed));
            Assert.Equal(1, Clicks(gui.MoveToUpperInventoryGrid));
            Plugin.DoubleClickSound.Value = false;
            Assert.Equal(2, Clicks(gui.OnTabCraftPressed));
        }
    }

    static void OtherPrefix() { }

    [Fact]
    public void OnlyTheVpoPrefixIsTakenOffReflectionUpdateStart()
    {
        MethodInfo start = AccessTools.Method(typeof(ReflectionUpdate), "Start");
        var other = new Harmony("tests.other");
        // Another owner's prefix on the same method must survive the removal of VPO's.
        other.Patch(start, new HarmonyMethod(typeof(PluginTests), nameof(OtherPrefix)));
        TextWriter stdout = Console.Out;
        var log = new StringWriter();
        // ManualLogSource writes to Console, so swapping Console.Out captures the plug-in's log
        // lines.
        Console.SetOut(log);
        try
        {
            using (World world = Session.Start(withVpo: true))
            {
                Patches info = Harmony.GetPatchInfo(start);
                Assert.Equal(new[] { "tests.other" }, info.Prefixes.Select(p => p.owner));
                Assert.Equal(new[] { Plugin.Guid }, info.Postfixes.Select(p => p.owner));
                // With VPO's prefix gone, Start runs again and sets instance to the world's
                // updater.
                Assert.Same(world.Reflection, ReflectionUpdate.instance);
            }
            Assert.Contains("Disabled VPO VPOReflectionRenderer.Prefix", log.ToString());
            log.GetStringBuilder().Clear();
            // Without VPO loaded, nothing about VPO may be logged.
            using (Session.Start(load: false)) { }
            Assert.DoesNotContain("VPO", log.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            // Patches are process-wide, so the extra owner's prefix is taken off whatever the
            // test's outcome.
            other.UnpatchAll("tests.other");
        }
    }
}
