/*
 * Tests of the teleport lighting fix, read off ReflectionUpdate's render list (time, reference
 * position, fade) and its m_interval and m_transitionDuration. A distant teleport must render
 * nothing while loading, then render on arrival with a 0.01 fade and again with the normal fade,
 * and put the settings back. Teleports that skip the wait or fail must change nothing, two time
 * limits end a wait, and switching the setting off must undo a fade or freeze and move the probes
 * back under their first parent.
 */
using System.Linq;
using UnityEngine;
using ValheimWirePatches;
using Xunit;

public class ReflectionTests
{
    /// <summary>
    /// Far lies DistanceXZ = sqrt(1000² + 1000²) ≈ 1414 from the origin, past TerrainLod's 256
    /// step, so the terrain rebuilds there. Hop lies 100 away, under it.
    /// </summary>
    static readonly Vector3 Far = new Vector3(1000f, 0f, 1000f), Hop = new Vector3(100f, 0f, 0f);
    static readonly Quaternion Rotation = new Quaternion();

    [Fact]
    public void DistantTeleportFreezesThenRendersOnArrivalAndAgainOnBuiltTerrain()
    {
        using (World world = Session.Start())
        {
            ReflectionUpdate r = world.Reflection;
            float interval = r.m_interval, fade = r.m_transitionDuration;
            int renders = r.m_renders.Count;
            Assert.True(world.Player.TeleportTo(Far, Rotation, true));
            // One frame short of the 4 s load: 79 frames give the player's timer 3.95 s, so no
            // arrival and no render yet.
            world.Run(Player.m_teleportLoadTime - World.Frame);
            Assert.Equal(renders, r.m_renders.Count);

            // Half a second covers arrival and the terrain rebuild that TerrainLod does a frame
            // after noticing the move, giving the two renders.
            world.Run(0.5f);
            Assert.Equal(interval, r.m_interval);
            Assert.Equal(new[] { (Far, 0.01f), (Far, fade) }, r.m_renders.Skip(renders).Select(x => (x.at, x.fade)));

            // A short hop lands on built terrain: one render, whose short fade lasts 2.9 s.
            world.Player.TeleportTo(new Vector3(1100f, 0f, 1000f), Rotation, true);
            // The hop is 100 units from Far, under the 256 step, so no rebuild follows. The run
            // ends 2.7 s after arrival, inside the short fade.
            world.Run(Player.m_teleportLoadTime + 2.7f);
            // The two renders of the far teleport plus the one on arrival from the hop.
            Assert.Equal(renders + 3, r.m_renders.Count);
            Assert.Equal(0.01f, r.m_transitionDuration);
            world.Run(0.3f);
            Assert.Equal(fade, r.m_transitionDuration);
        }
    }

    [Fact]
    public void TeleportsThatSkipTheWaitOrFailStartNoFreeze()
    {
        using (World world = Session.Start())
        {
            float interval = world.Reflection.m_interval;
            world.Player.TeleportTo(Far, Rotation, false);
            // A teleport without the wait places the player at once, so no freeze starts.
            Assert.Equal(interval, world.Reflection.m_interval);

            Plugin.TeleportLighting.Value = false;
            // This teleport starts while the setting is off. Player.TeleportTo then refuses the
            // next one while it is still teleporting, so neither starts a freeze.
            world.Player.TeleportTo(Hop, Rotation, true);
            Plugin.TeleportLighting.Value = true;
            Assert.False(world.Player.TeleportTo(Far, Rotation, true));
            Assert.Equal(interval, world.Reflection.m_interval);
        }
    }

    [Fact]
    public void ResetClothWhileWaitingForRespawnIsNoArrivalAndTheFreezeEndsAfter40Seconds()
    {
        using (World world = Session.Start())
        {
            ReflectionUpdate r = world.Reflection;
            float interval = r.m_interval;
            // While waiting for respawn, the ResetCloth call at the 4 s arrival must not count as
            // arriving, so only the 40 s limit ends the freeze.
            Game.instance.m_waitingForRespawn = true;
            world.Player.TeleportTo(Far, Rotation, true);
            int renders = r.m_renders.Count;
            world.Run(39.5f);
            Assert.Equal(renders, r.m_renders.Count);
            world.Run(1f);
            Assert.Equal(interval, r.m_interval);
        }
    }

    [Fact]
    public void WaitForTheTerrainEndsAfter20Seconds()
    {
        using (World world = Session.Start())
        {
            ReflectionUpdate r = world.Reflection;
            // A 100 s interval keeps timed renders out of the count.
            r.m_interval = 100f;
            // Terrain that never counts as built around the player.
            world.Lod.m_updateStepDistance = -1f;
            world.Player.TeleportTo(Far, Rotation, true);
            // The 4 s load plus 20.5 s, just past the 20 s limit on waiting for the terrain.
            world.Run(Player.m_teleportLoadTime + 20.5f);
            int renders = r.m_renders.Count;

            world.Lod.m_updateStepDistance = 256f;
            // A 500 unit placement with the normal step makes the terrain rebuild. No render may
            // follow, so the wait ended at 20 s and left nothing pending.
            world.Player.TeleportTo(new Vector3(1500f, 0f, 1000f), Rotation, false);
            world.Run(1f);
            Assert.Equal(renders, r.m_renders.Count);
        }
    }

    [Fact]
    public void SwitchingTheFixOffUndoesAFadeOrFreezeAndPutsTheProbesBack()
    {
        using (World world = Session.Start())
        {
            ReflectionUpdate r = world.Reflection;
            float interval = r.m_interval, fade = r.m_transitionDuration;
            world.Player.TeleportTo(Hop, Rotation, true);
            // Half a second after arrival the short fade is still running when the setting is
            // switched off.
            world.Run(Player.m_teleportLoadTime + 0.5f);
            Plugin.TeleportLighting.Value = false;
            Assert.Equal(fade, r.m_transitionDuration);
            Assert.Equal("Carrier", r.m_probe1.transform.parent.name);
            Assert.Same(r.m_probe1.transform.parent, r.m_probe2.transform.parent);

            Plugin.TeleportLighting.Value = true;
            // Switching the setting on moves the probes under the world's root, out from under
            // Carrier.
            Assert.Same(world.Root.transform, r.m_probe1.transform.parent);
            world.Player.TeleportTo(Far, Rotation, true);
            // Switching off in the middle of a freeze must give back the interval it had.
            Plugin.TeleportLighting.Value = false;
            Assert.Equal(interval, r.m_interval);
        }
    }
}
