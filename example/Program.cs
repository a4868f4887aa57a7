using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimWirePatches;

// The start: one short game session, as BepInEx's loader and the game run it, printing what the
// plug-in does to it.
var world = new World(withVpo: true);
Console.WriteLine("Settings file: " + world.Plugin.Config.ConfigFilePath);
Console.WriteLine("  Double click sound = " + Plugin.DoubleClickSound.Value);
Console.WriteLine("  Lighting after teleporting = " + Plugin.TeleportLighting.Value);
Console.WriteLine("  Lighting stuck on lightning flashes = " + Plugin.LightningLighting.Value);

int printed = 0;
void Run(float seconds)
{
    world.Run(seconds);
    foreach (var render in world.Reflection.m_renders.Skip(printed))
        Console.WriteLine($"  {render.time:F2} s: reflections rendered at {render.at}, fade {render.fade}");
    printed = world.Reflection.m_renders.Count;
}
void Say(string text) { Console.WriteLine($"{Time.time:F2} s: {text}"); }

Say("loading in and spawning at the origin");
world.Load();
Run(4f);
Say("probes hang under " + world.Reflection.m_probe1.transform.parent.name);

foreach (var (tab, press) in new (string, Action)[] { ("Craft", world.Inventory.OnTabCraftPressed), ("Upgrade", world.Inventory.OnTabUpgradePressed) })
{
    int clicks = world.Inventory.m_clicks;
    press();
    Say($"{tab} tab pressed: {world.Inventory.m_clicks - clicks} click(s)");
}

Say("teleporting far away to (1000, 0, 1000): " + world.Player.TeleportTo(new Vector3(1000f, 0f, 1000f), new Quaternion(), true));
Run(2f);
Say("interval while loading: " + world.Reflection.m_interval);
Run(5f);
Say("fade length: " + world.Reflection.m_transitionDuration);

// The flash comes half a second before the next timed render is due.
float due = world.Reflection.m_renders.Last().time + world.Reflection.m_interval;
if (due - 0.5f < Time.time) due += world.Reflection.m_interval;
Run(due - 0.5f - Time.time);
world.Thunder.m_flashEffect.m_effectPrefabs = new[] { world.FlashPrefab(true, 1.5f, 0f) };
world.Thunder.DoFlash();
Say($"lightning flash with a 1.5 s light; the next timed render was due at {due:F2} s");
Run(3f);

// The teleport lighting setting is switched while the game runs, and back to the file's value.
foreach (bool on in new[] { !Plugin.TeleportLighting.Value, Plugin.TeleportLighting.Value })
{
    Plugin.TeleportLighting.Value = on;
    Say($"teleport lighting {(on ? "on" : "off")}: probes hang under {world.Reflection.m_probe1.transform.parent.name}");
}

world.Dispose();
Say("quit: the plug-in's patches left in place: " + Harmony.HasAnyPatches(Plugin.Guid));
