/*
 * Reflection probe timing around teleports and lightning flashes is kept in a small state machine
 * held in static fields. Freeze stretches the ReflectionUpdate interval and enters Teleporting
 * with a give-up timer. Arrived, reached from ResetCloth or OnSpawned, restores the interval and
 * forces an instant render with a short fade; if the terrain LODs aren't finished it waits in
 * WaitingForTerrain until RebuildAllHeightmaps finds them done or the timeout fires. Delayed steps
 * run through Invoke on the plugin instance, so each is cancelled before it is scheduled again.
 * DoFlash pushes the update timer so the next render lands after a flash.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimWirePatches
{
    // After a teleport the reflection probes keep showing the old place until their
    // next timed render. The timer is frozen while teleporting, a render is forced on
    // arrival, and another once the distant terrain has been built.
    static class ReflectionSnapshots
    {
        /// <summary>
        /// None means no teleport handling is active, Teleporting means the interval is frozen
        /// until arrival, and WaitingForTerrain means the arrival render is done and a second one
        /// is pending.
        /// </summary>
        enum Phase { None, Teleporting, WaitingForTerrain }

        /// <summary>
        /// FrozenInterval is large enough that the timer never reaches it during a teleport; the
        /// give-up and terrain waits are in seconds.
        /// </summary>
        const float FrozenInterval = 1000000f, GiveUpSeconds = 40f, TerrainWaitSeconds = 20f;
        const float InstantFade = 0.01f, FadeBackAfter = 2.9f;
        /// <summary>
        /// RecentRender is in seconds: a timer below it counts as a render that has just happened.
        /// </summary>
        const float FlashMargin = 0.3f, FlashMax = 4f, FlashDefault = 1f, RecentRender = 0.5f;
        const int LodDone = 2;

        static readonly AccessTools.FieldRef<ReflectionUpdate, float> UpdateTimer = AccessTools.FieldRefAccess<ReflectionUpdate, float>("m_updateTimer");
        static readonly List<TerrainLod> Lods = new List<TerrainLod>();
        /// <summary>
        /// Read through GetValue and Convert to an int rather than a typed ref; if the field isn't
        /// found, DistantTerrainReady treats terrain as ready.
        /// </summary>
        static readonly FieldInfo LodState = AccessTools.Field(typeof(TerrainLod), "m_heightmapState");
        static readonly AccessTools.FieldRef<TerrainLod, Vector3> LodPoint = AccessTools.FieldRefAccess<TerrainLod, Vector3>("m_lastPoint");
        static readonly AccessTools.FieldRef<TerrainLod, float> LodStep = AccessTools.FieldRefAccess<TerrainLod, float>("m_updateStepDistance");

        static Phase _phase = Phase.None;
        static ReflectionUpdate _frozen;
        /// <summary>
        /// -1 marks nothing saved; values are written back only when above zero.
        /// </summary>
        static float _savedInterval = -1f;
        static ReflectionUpdate _faded;
        static float _savedFade = -1f;
        /// <summary>
        /// The probes' original parent, found once per ReflectionUpdate instance and cleared when a
        /// new one starts.
        /// </summary>
        static Transform _follower;
        /// <summary>
        /// Lengths are cached per prefab, zero included, so each prefab's children are searched
        /// once.
        /// </summary>
        static readonly Dictionary<GameObject, float> FlashLength = new Dictionary<GameObject, float>();

        static bool On { get { return Plugin.TeleportLighting.Value; } }

        internal static void SettingChanged()
        {
            // Turning the fix off ends any freeze and fade; Unparent runs either way so the probes
            // match the new setting.
            if (!On) { GiveUp(); RestoreFade(); }
            Unparent(ReflectionUpdate.instance);
        }

        // Moves the probes off the transform that carries them while the fix is on,
        // and back onto it when the fix is off.
        static void Unparent(ReflectionUpdate r)
        {
            if (r == null || r.m_probe1 == null || r.m_probe2 == null) return;
            if (_follower == null) _follower = r.m_probe1.transform.parent;
            if (_follower == null) return;

            // With the fix on the probes go to the follower's parent so they no longer move with
            // it; SetParent keeps their world position.
            Transform parent = On ? _follower.parent : _follower;
            r.m_probe1.transform.SetParent(parent, true);
            r.m_probe2.transform.SetParent(parent, true);
        }

        static void Freeze()
        {
            ReflectionUpdate r = ReflectionUpdate.instance;
            if (!On || r == null) return;
            RestoreFade();

            // Only the first freeze for an instance saves the interval, so a second teleport while
            // frozen doesn't save FrozenInterval as the real one.
            if (_frozen != r)
            {
                Unfreeze();
                _frozen = r;
                _savedInterval = r.m_interval;
                r.m_interval = FrozenInterval;
            }
            _phase = Phase.Teleporting;

            // Cancelling first restarts the 40 second count on each teleport.
            Plugin.Instance.CancelInvoke("ReflectionGiveUp");
            Plugin.Instance.Invoke("ReflectionGiveUp", GiveUpSeconds);
        }

        static void Unfreeze()
        {
            if (_frozen != null && _savedInterval > 0f) _frozen.m_interval = _savedInterval;
            _frozen = null;
            _savedInterval = -1f;
        }

        // Renders at once on arrival, then waits for the distant terrain if it
        // isn't ready yet.
        static void Arrived()
        {
            // Both arrival hooks call this; only the first after a freeze acts.
            if (_phase != Phase.Teleporting) return;
            Plugin.Instance.CancelInvoke("ReflectionGiveUp");
            Unfreeze();
            Render(true);

            if (DistantTerrainReady()) { _phase = Phase.None; return; }

            _phase = Phase.WaitingForTerrain;
            Plugin.Instance.CancelInvoke("ReflectionTerrainTimeout");
            Plugin.Instance.Invoke("ReflectionTerrainTimeout", TerrainWaitSeconds);
        }

        /// <summary>
        /// The timeout only drops the wait; no second render is made.
        /// </summary>
        internal static void TerrainTimeout() { if (_phase == Phase.WaitingForTerrain) _phase = Phase.None; }

        internal static void GiveUp()
        {
            Plugin.Instance.CancelInvoke("ReflectionGiveUp");
            Unfreeze();
            _phase = Phase.None;
        }

        static void Render(bool instant)
        {
            ReflectionUpdate r = ReflectionUpdate.instance;
            if (r == null || ZNet.instance == null) return;
            RestoreFade();

            // A zero timer plus UpdateReflection renders now, and the reference position is moved
            // to the player first.
            UpdateTimer(r) = 0f;
            Player p = Player.m_localPlayer;
            if (p != null) ZNet.instance.SetReferencePosition(p.transform.position);

            // An instant render uses a 0.01 second fade, put back after 2.9 seconds or by the next
            // RestoreFade.
            if (instant)
            {
                _faded = r;
                _savedFade = r.m_transitionDuration;
                r.m_transitionDuration = InstantFade;
                Plugin.Instance.CancelInvoke("ReflectionFadeBack");
                Plugin.Instance.Invoke("ReflectionFadeBack", FadeBackAfter);
            }
            r.UpdateReflection();
        }

        internal static void RestoreFade()
        {
            if (_faded != null && _savedFade > 0f) _faded.m_transitionDuration = _savedFade;
            _faded = null;
            _savedFade = -1f;
        }

        static bool DistantTerrainReady()
        {
            Player p = Player.m_localPlayer;
            // A missing field or player reports ready, so the terrain wait can't hang on it.
            if (LodState == null || p == null) return true;
            Vector3 at = p.transform.position;
            foreach (TerrainLod lod in Lods)
            {
                if (lod == null || !lod.isActiveAndEnabled) continue;
                if (System.Convert.ToInt32(LodState.GetValue(lod)) != LodDone) return false;
                // A LOD is stale when the player is farther from its last build point than its
                // step, for example 30 units away with a step of 20.
                if (Utils.DistanceXZ(at, LodPoint(lod)) > LodStep(lod)) return false;
            }
            return true;
        }

        // A render caught during a lightning flash keeps the flash in the reflections
        // until the next one. This is how long the flash's lights last.
        static float FlashDuration(Thunder thunder)
        {
            float longest = 0f;
            EffectList.EffectData[] list = thunder.m_flashEffect != null ? thunder.m_flashEffect.m_effectPrefabs : null;
            if (list != null)
                foreach (EffectList.EffectData data in list)
                    if (data != null && data.m_enabled && data.m_prefab != null)
                        longest = Mathf.Max(longest, LengthOf(data.m_prefab));
            // With no light length found, 1 second is used, giving 1.3 after the margin; a longest
            // of 2.5 gives 2.8, and 5 is capped to 4.
            if (longest <= 0f) longest = FlashDefault;

            // A small margin past the longest light, capped so a long effect can't
            // hold the render off for long.
            return Mathf.Min(FlashMax, longest + FlashMargin);
        }

        static float LengthOf(GameObject prefab)
        {
            float cached;
            if (FlashLength.TryGetValue(prefab, out cached)) return cached;

            float length = 0f;
            // LightFlicker lifetimes win; TimedDestruction timeouts are used only when no flicker
            // has one.
            foreach (LightFlicker flicker in prefab.GetComponentsInChildren<LightFlicker>(true))
                if (flicker.m_ttl > 0f) length = Mathf.Max(length, flicker.m_ttl);
            if (length <= 0f)
                foreach (TimedDestruction timed in prefab.GetComponentsInChildren<TimedDestruction>(true))
                    length = Mathf.Max(length, timed.m_timeout);

            FlashLength[prefab] = length;
            return length;
        }

        [HarmonyPatch(typeof(ReflectionUpdate), "Start")]
        static class ReflectionUpdateStart
        {
            static void Postfix(ReflectionUpdate __instance)
            {
                // A new ReflectionUpdate starts with all saved state cleared, and freezing here
                // covers loading in until OnSpawned.
                _follower = null;
                _frozen = null; _savedInterval = -1f;
                _faded = null; _savedFade = -1f;
                _phase = Phase.None;
                if (!On) return;
                Unparent(__instance);
                Freeze();
            }
        }

        // Only the local player's teleports that go through the loading wait; a freeze
        // with no arrival after it would last until the give-up timeout.
        [HarmonyPatch(typeof(Player), "TeleportTo")]
        static class TeleportTo
        {
            static void Postfix(Player __instance, bool __result)
            {
                if (__result && __instance == Player.m_localPlayer && __instance.IsTeleporting()) Freeze();
            }
        }

        // The cloth is reset once the player has been placed at the destination.
        [HarmonyPatch(typeof(Character), "ResetCloth")]
        static class ResetCloth
        {
            static void Postfix(Character __instance)
            {
                // Other characters and calls while the player is still teleporting are ignored.
                if (_phase != Phase.Teleporting || __instance != Player.m_localPlayer || Player.m_localPlayer.IsTeleporting()) return;
                if (Game.instance == null || Game.instance.WaitingForRespawn()) return; // dying, not teleporting
                Arrived();
            }
        }

        // Logging in and respawning don't go through TeleportTo.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class OnSpawned
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // If the Start postfix already froze, the saved interval is kept; otherwise a
                // freeze is made so Arrived has a phase to act on.
                if (_phase == Phase.None) Freeze();
                Arrived();
            }
        }

        [HarmonyPatch(typeof(TerrainLod), "RebuildAllHeightmaps")]
        static class RebuildAllHeightmaps
        {
            static void Postfix()
            {
                // The second render happens only once every active LOD has caught up with the
                // player.
                if (_phase != Phase.WaitingForTerrain || !DistantTerrainReady()) return;
                _phase = Phase.None;
                Plugin.Instance.CancelInvoke("ReflectionTerrainTimeout");
                Render(false);
            }
        }

        [HarmonyPatch(typeof(TerrainLod), "OnEnable")]
        static class LodEnable
        {
            static void Postfix(TerrainLod __instance)
            {
                // Destroyed entries are dropped, and re-enabled LODs aren't added twice.
                Lods.RemoveAll(delegate(TerrainLod l) { return l == null; });
                if (!Lods.Contains(__instance)) Lods.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(TerrainLod), "OnDisable")]
        static class LodDisable
        {
            static void Postfix(TerrainLod __instance) { Lods.Remove(__instance); }
        }

        [HarmonyPatch(typeof(Thunder), "DoFlash")]
        static class DoFlash
        {
            static void Postfix(Thunder __instance)
            {
                ReflectionUpdate r = ReflectionUpdate.instance;
                if (!Plugin.LightningLighting.Value || r == null || _phase == Phase.Teleporting) return;
                float duration = FlashDuration(__instance);
                // Set back only if the next render would fall inside the flash or one
                // has just happened, so the next render comes after the flash.
                float drawNowTimer = r.m_interval - duration;
                float currentTimer = UpdateTimer(r);
                // Example: interval 10 and duration 1.3 give 8.7; a timer of 9 or 0.2 is set to
                // 8.7, so the render comes 1.3 seconds later, while 5 is left alone. Max keeps it
                // at zero when a flash outlasts the interval.
                if (currentTimer > drawNowTimer || currentTimer < RecentRender) UpdateTimer(r) = Mathf.Max(0f, drawNowTimer);
            }
        }
    }
}
