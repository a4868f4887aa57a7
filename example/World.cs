using System;
using UnityEngine;
using ValheimPerformanceOptimizations;
using ValheimWirePatches;
using Object = UnityEngine.Object;

// The host's part: BepInEx's loader puts the plug-ins on one GameObject, and the game makes a
// world and runs its frames.
public sealed class World : IDisposable
{
    public const float Frame = 0.05f;
    public readonly GameObject Loader = new GameObject("BepInEx_Manager"), Root = new GameObject("World");
    public readonly Plugin Plugin;
    public ReflectionUpdate Reflection;
    public Player Player;
    public TerrainLod Lod;
    public Thunder Thunder;
    public InventoryGui Inventory;

    // The soft dependency, when it is there, loads before the plug-in.
    public World(bool withVpo)
    {
        if (withVpo) Loader.AddComponent<VPOPlugin>();
        Plugin = Loader.AddComponent<Plugin>();
    }

    // Loading in: a world whose two reflection probes hang under a carrier, then the player
    // spawns at the origin.
    public void Load()
    {
        Root.AddComponent<Game>();
        Root.AddComponent<ZNet>();
        Lod = Root.AddComponent<TerrainLod>();
        Thunder = Root.AddComponent<Thunder>();
        Inventory = Root.AddComponent<InventoryGui>();
        GameObject carrier = Child("Carrier", Root);
        Reflection = Root.AddComponent<ReflectionUpdate>();
        Reflection.m_probe1 = Child("Probe 1", carrier).AddComponent<ReflectionProbe>();
        Reflection.m_probe2 = Child("Probe 2", carrier).AddComponent<ReflectionProbe>();
        Run(Frame);
        Player = Child("Player", Root).AddComponent<Player>();
        Player.OnSpawned();
        Run(1f);
    }

    public GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, true);
        return child;
    }

    // A flash effect prefab whose timed parts hang as children of its GameObject.
    public EffectList.EffectData FlashPrefab(bool enabled, float ttl, float timeout)
    {
        GameObject part = Child("Light", Child("Flash", Root));
        if (ttl > 0f) part.AddComponent<LightFlicker>().m_ttl = ttl;
        if (timeout > 0f) part.AddComponent<TimedDestruction>().m_timeout = timeout;
        return new EffectList.EffectData { m_prefab = part.transform.parent.gameObject, m_enabled = enabled };
    }

    public void Run(float seconds)
    {
        for (float end = Time.time + seconds - Frame / 2; Time.time < end;) Time.Step(Frame);
    }

    // Quitting the game destroys the loader's GameObject and the world.
    public void Dispose()
    {
        Object.Destroy(Loader);
        Object.Destroy(Root);
    }
}
