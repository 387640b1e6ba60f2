using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ControlsTests
{
    [Fact]
    public void CurveControlFollowsItsCurveClampedAndLerpsTheRawValue()
    {
        CurveControl control = new CurveControl();
        control.Reset();
        control.min = 10f;
        control.max = 20f;

        // With the default curve an input of 0.25 stays 0.25, and the raw value is min + 0.25 *
        // (max - min) = 10 + 2.5 = 12.5.
        control.Update(0.25f);
        Assert.Equal(0.25f, control.NormalizedValue, 5);
        Assert.Equal(12.5f, control.RawValue, 5);

        control.Update(3f);
        Assert.Equal(1f, control.NormalizedValue, 5);

        // This curve runs from -1 at 0 to 2 at 1. At 0.1 it gives -0.7, clamped to 0; at 0.9 it
        // gives 1.7, clamped to 1.
        control.normalizedCurve = AnimationCurve.Linear(0f, -1f, 1f, 2f);
        control.Update(0.1f);
        Assert.Equal(0f, control.NormalizedValue, 5);
        Assert.Equal(10f, control.RawValue, 5);
        control.Update(0.9f);
        Assert.Equal(1f, control.NormalizedValue, 5);
    }

    [Fact]
    public void InputControlMovesByInputTimesRateClampedAndReportsTheDelta()
    {
        InputControl control = new InputControl();
        control.Reset();
        control.min = 0f;
        control.max = 100f;
        control.start = 0.5f;
        control.rate = 0.5f;
        control.Init();
        Assert.Equal(0.5f, control.NormalizedValue, 5);

        // Each update adds input * rate * dt = 1 * 0.5 * 0.2 = 0.1, so two updates move 0.5 to
        // 0.7. The asserted Delta is the last raw step over its dt: 10 / 0.2 = 50.
        control.Update(1f, 0.2f);
        control.Update(1f, 0.2f);
        Assert.Equal(0.7f, control.NormalizedValue, 5);
        Assert.Equal(70f, control.RawValue, 3);
        Assert.Equal(50f, control.Delta, 2);

        control.Update(10f, 1f);
        Assert.Equal(1f, control.NormalizedValue, 5);
        // The clamped move from 1 to 0 is a raw change of -100 over dt 1, hence a Delta of -100.
        control.Update(-10f, 1f);
        Assert.Equal(0f, control.NormalizedValue, 5);
        Assert.Equal(-100f, control.Delta, 3);
    }

    [Fact]
    public void SettingEnabledChainsRaisesOnChains()
    {
        Chains chains = new GameObject("chains").AddComponent<Chains>();
        List<bool> raised = new List<bool>();
        chains.OnChains += raised.Add;

        chains.EnabledChains = true;
        chains.EnabledChains = false;

        Assert.Equal(new[] { true, false }, raised);
        Assert.False(chains.EnabledChains);
    }

    [Fact]
    public void ModifiedVerticesComeBackAsTheSameSetAfterCompression()
    {
        List<TerrainVertex> vertices = Enumerable.Range(0, 500)
            .Select(i => new TerrainVertex(i % 37, i / 37, i * 0.001f)).ToList();

        byte[] compressed = DeformableTerrainManager.CompressModifiedVertices(vertices);
        List<TerrainVertex> back = DeformableTerrainManager.DecompressModifiedVertices(compressed);

        // The compressed form must stay under 12 bytes per vertex.
        Assert.True(compressed.Length < vertices.Count * 12);
        // Both sides are sorted first, so compression does not have to keep the vertex order.
        Assert.Equal(vertices.OrderBy(v => v.x).ThenBy(v => v.y), back.OrderBy(v => v.x).ThenBy(v => v.y));
    }
}
