// Plain stand-in for the game's classes that the plug-in patches or reads: only what its jobs
// meet in the game, with state that the host reads back (clicks, reflection renders).
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_waitingForRespawn;

    void Awake() { instance = this; }

    public bool WaitingForRespawn() { return m_waitingForRespawn; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    Vector3 m_referencePosition;

    void Awake() { instance = this; }

    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// Empty in this stub. In the game it resets the character's cloth simulation.
    /// </summary>
    public void ResetCloth() { }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public const float m_teleportLoadTime = 4f;
    bool m_teleporting;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;

    // A distant teleport waits for the destination to load; a near one places the player at once.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        if (!distantTeleport) { transform.position = pos; return true; }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    public bool IsTeleporting() { return m_teleporting; }

    public void OnSpawned() { m_localPlayer = this; }

    void Update()
    {
        if (!m_teleporting || (m_teleportTimer += Time.deltaTime) < m_teleportLoadTime) return;
        transform.position = m_teleportTargetPos;
        m_teleporting = false;
        ResetCloth();
    }
}

public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;
    public ReflectionProbe m_probe1, m_probe2;
    public float m_interval = 3f, m_transitionDuration = 2f;
    float m_updateTimer;
    // Each render: when, where and with what fade.
    public readonly List<(float time, Vector3 at, float fade)> m_renders = new List<(float, Vector3, float)>();

    void Start() { instance = this; }

    void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < m_interval) return;
        UpdateReflection();
        m_updateTimer = 0f;
    }

    public void UpdateReflection() { m_renders.Add((Time.time, ZNet.instance.GetReferencePosition(), m_transitionDuration)); }
}

// The distant terrain: it notices the player has moved past its step distance and rebuilds
// around the player a frame later.
public class TerrainLod : MonoBehaviour
{
    enum HeightmapState { NeedsRebuild, ReadyToRebuild, Done }

    HeightmapState m_heightmapState;
    Vector3 m_lastPoint;
    public float m_updateStepDistance = 256f;

    void OnEnable() { }
    void OnDisable() { }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_heightmapState == HeightmapState.ReadyToRebuild) RebuildAllHeightmaps();
        else if (m_heightmapState == HeightmapState.NeedsRebuild || Utils.DistanceXZ(player.transform.position, m_lastPoint) > m_updateStepDistance)
            m_heightmapState = HeightmapState.ReadyToRebuild;
    }

    void RebuildAllHeightmaps()
    {
        m_lastPoint = Player.m_localPlayer.transform.position;
        m_heightmapState = HeightmapState.Done;
    }
}

public class InventoryGui : MonoBehaviour
{
    public int m_clicks;

    /// <summary>
    /// Only counts a click when playSound is set. The game also switches the crafting panel's
    /// active tab group.
    /// </summary>
    public void SetActiveGroup(int index, bool playSound) { if (playSound) m_clicks++; }

    public void OnTabCraftPressed() { m_clicks++; SetActiveGroup(0, true); }
    public void OnTabUpgradePressed() { m_clicks++; SetActiveGroup(1, true); }
    public void OnOpenTrophies() { m_clicks++; SetActiveGroup(2, true); }
    public void MoveToUpperInventoryGrid() { SetActiveGroup(0, true); }
}

public class Thunder : MonoBehaviour
{
    public EffectList m_flashEffect = new EffectList();

    /// <summary>
    /// Empty in this stub, so a flash spawns nothing. In the game it creates m_flashEffect's
    /// prefabs.
    /// </summary>
    public void DoFlash() { }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class LightFlicker : MonoBehaviour
{
    public float m_ttl;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return (float)System.Math.Sqrt(x * x + z * z);
    }
}
