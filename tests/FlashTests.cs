using System.Linq;
using UnityEngine;
using ValheimWirePatches;
using Xunit;

public class FlashTests
{
    // The flash comes when the reflection timer reads timerAtFlash; beside the given prefab a
    // disabled one with a 3.5 s light is always there, to be ignored.
    [Theory]
    [InlineData(9.5f, 1.5f, 0f, true, 1.8f)] // inside the flash: after the longest light and 0.3 s
    [InlineData(0.2f, 1.5f, 0f, true, 1.8f)] // just after a render
    [InlineData(9.5f, 0f, 2f, true, 2.3f)] // no light: the longest timed destruction
    [InlineData(9.5f, 1.5f, 2f, true, 1.8f)] // a light goes before a longer timed destruction
    [InlineData(9.5f, 0f, 0f, true, 1.3f)] // neither: 1 s
    [InlineData(9.5f, 10f, 0f, true, 4f)] // capped at 4 s
    [InlineData(5f, 1.5f, 0f, true, 5f)] // far from the next render: left alone
    [InlineData(9.5f, 1.5f, 0f, false, 0.5f)] // setting off
    public void NextRenderComesAfterTheFlash(float timerAtFlash, float ttl, float timeout, bool on, float expected)
    {
        using (World world = Session.Start())
        {
            ReflectionUpdate r = world.Reflection;
            r.m_interval = 10f;
            Plugin.LightningLighting.Value = on;
            world.Thunder.m_flashEffect.m_effectPrefabs = new[] { world.FlashPrefab(true, ttl, timeout), world.FlashPrefab(false, 3.5f, 0f) };
            float flash = r.m_renders.Last().time + timerAtFlash;
            if (flash < Time.time) flash += r.m_interval;
            world.Run(flash - Time.time);
            int renders = r.m_renders.Count;
            flash = Time.time;
            world.Thunder.DoFlash();
            world.Run(r.m_interval);
            Assert.InRange(r.m_renders[renders].time - flash, expected - World.Frame - 0.01f, expected + World.Frame + 0.01f);
        }
    }
}
