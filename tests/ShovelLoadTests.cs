/*
 * Tests of how particle detectors, the shovel manager, the instructor's copy of the shovel and the
 * terrain helpers react as particles enter and leave a shovel. Each test builds a fresh scene
 * through ExampleScenes, moves particles with FillShovel, EmptyShovel or the native granular API,
 * and advances frames. It then checks the values the components report. Detectors report through
 * OnMassVariation events, which the tests gather into lists. The order of those lists is part of
 * each assertion.
 */
using System.Collections.Generic;
using System.Linq;
using AGXUnity.Collide;
using AGXUnity.Model;
using TellaDor.Services.Network;
using TellaDor.Services.Network.Messages;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ShovelLoadTests
{
    [Fact]
    public void DetectorsRaiseTheParticleCountWhenItChanges()
    {
        Station simulator = ExampleScenes.BuildConnectedStations().simulator;
        List<float> shovelCounts = new List<float>();
        // Subscribing before any frame runs lets the list catch every count the detector raises.
        simulator.Shovel.detector.OnMassVariation += shovelCounts.Add;
        // The unload zone created below must land in the simulator's scene, and Unity puts new
        // GameObjects in the active scene.
        SceneManager.SetActiveScene(simulator.Scene);
        UnloadZoneParticlesDetector unloadZone = new GameObject("UnloadZone").AddComponent<UnloadZoneParticlesDetector>();
        unloadZone.shovel = simulator.Shovel.deformableTerrainShovel;
        unloadZone.SetDeformableTerrain(simulator.Terrain);
        List<float> unloadCounts = new List<float>();
        unloadZone.OnMassVariation += unloadCounts.Add;
        // The expected lists start at 10, so this frame, run while the shovel is empty, must raise
        // no event.
        simulator.Frames();

        simulator.FillShovel(10);
        // Two frames follow the fill, yet the expected lists hold one 10, so a detector raises
        // only when the count changes.
        simulator.Frames(2);
        simulator.EmptyShovel(4);
        // This particle is not in the shovel, so neither list may change. After emptying 4 of 10,
        // both end at 6.
        simulator.Terrain.Native.getSoilSimulationInterface().getGranularBodySystem().createParticle(); // outside the shovel
        simulator.Frames();
        Assert.Equal(new[] { 10f, 6f }, shovelCounts);
        Assert.Equal(new[] { 10f, 6f }, unloadCounts);

        HopperParticlesDetector hopper = Object.FindObjectOfType<HopperParticlesDetector>();
        List<float> hopperCounts = new List<float>();
        hopper.OnMassVariation += hopperCounts.Add;
        agx.GranularBodySystem particles = simulator.Terrain.Native.getSoilSimulationInterface().getGranularBodySystem();
        agxCollide.Space space = AGXUnity.Simulation.Instance.Native.getSpace();
        agx.ParticlePtr[] inShovel = particles.Particles.ToArray();
        foreach (agx.ParticlePtr particle in inShovel.Take(3))
        {
            // Three contacts with the hopper's own geometry in one frame must yield 1, 2, 3: a
            // running count raised once per particle.
            space.addParticleGeometryContact(new agx.ParticleGeometryContactPtr(particle.Id, hopper.GetComponent<Shape>().NativeGeometry.Id));
        }
        // A contact with a fresh geometry that isn't the hopper's must leave this particle alone.
        // The final assert requires every particle except the first three to remain.
        space.addParticleGeometryContact(new agx.ParticleGeometryContactPtr(inShovel[3].Id, new agxCollide.Geometry().Id));
        simulator.Frames();

        Assert.Equal(new[] { 1f, 2f, 3f }, hopperCounts);
        Assert.Equal(inShovel.Skip(3), particles.Particles);
    }

    [Fact]
    public void ShovelManagerTurnsTheCountIntoTheLoadAndMarksTheDownloading()
    {
        Station simulator = ExampleScenes.BuildConnectedStations().simulator;
        ShovelManager manager = simulator.Vehicle.GetComponent<ShovelManager>();
        simulator.FillShovel(40);
        simulator.Frames(40);

        // From 40 particles: a load of 1000 is 25 per particle. A normalized value of 0.2 implies
        // a maximum of 5000, which gives 20 percent and 5000 / 25 = 200 particles.
        Assert.Equal(1000f, manager.GetCurrentLoad());
        Assert.Equal(0.2f, manager.LoadValueNormalized);
        Assert.Equal(20f, manager.GetOptimalLoadPercent());
        Assert.Equal(200, manager.GetMaxPatricles());
        Assert.False(simulator.Shovel.isDownloadingLoad);

        // The downloading flag must rise one frame after emptying, still be set 21 frames later,
        // and be clear within 31 frames.
        simulator.EmptyShovel(10);
        simulator.Frames();
        Assert.True(simulator.Shovel.isDownloadingLoad);
        simulator.Frames(20);
        Assert.True(simulator.Shovel.isDownloadingLoad);
        simulator.Frames(10);
        Assert.False(simulator.Shovel.isDownloadingLoad);

        // After ResetContent the load is 0, and emptying 30 particles must then not mark a
        // download.
        manager.ResetContent();
        Assert.Equal(0f, manager.GetCurrentLoad());
        simulator.EmptyShovel(30);
        simulator.Frames();
        Assert.False(simulator.Shovel.isDownloadingLoad);

        ShovelParticlesDetector other = simulator.Vehicle.AddComponent<ShovelParticlesDetector>();
        ShovelParameters otherShovel = new ShovelParameters { ID = 1, detector = other, shovelLoadParameters = new ShovelLoadParameters { maxLoadWeight = 2000f } };
        manager.SetDetectorAndParameters(otherShovel);
        // Detaching the first detector from the terrain leaves the new detector as the only source
        // of counts.
        simulator.Shovel.detector.SetDeformableTerrain(null);
        other.shovel = simulator.Shovel.deformableTerrainShovel;
        other.SetDeformableTerrain(simulator.Terrain);
        simulator.FillShovel(8);
        simulator.Frames(2);
        // With a maximum of 2000, 8 particles at 25 each give 200 / 2000 = 0.1. The ID now comes
        // from the new parameters.
        Assert.Equal(0.1f, manager.LoadValueNormalized);
        Assert.Equal(1, manager.GetParamID());
    }

    [Fact]
    public void TheInstructorGetsEachMassVariationAndItsCopyShowsTheLoad()
    {
        (Station simulator, Station instructor) = ExampleScenes.BuildConnectedStations();
        List<float> masses = new List<float>();
        // The handler gathers each MASS_VARIATION value the instructor receives, so the assert can
        // check what the simulator sent.
        instructor.Service<INetworkMessageService>().RegisterClientMessageHandler<FloatNetMessage>(NetMessageType.MASS_VARIATION, m => masses.Add(((FloatNetMessage)m).value));
        ShovelParameters copy = instructor.Shovel;

        simulator.FillShovel(40);
        ExampleScenes.Step(simulator, instructor, 2);
        // The message carries the particle count, 40, not the load of 1000. A normalized load of
        // 0.2 shows mound 1 on the copy.
        Assert.Equal(new[] { 40f }, masses);
        Assert.Equal(new[] { 1 }, Enumerable.Range(0, 7).Where(i => copy.sandMounds[i].activeSelf));

        // 40 − 24 = 16 particles is 0.08, which falls in mound 0's range, and the copy's emitter
        // must keep emitting meanwhile.
        simulator.EmptyShovel(24);
        ExampleScenes.Step(simulator, instructor, 2);
        int emitted = copy.emptying.EmittedParticles;
        ExampleScenes.Step(simulator, instructor, 3);
        Assert.True(copy.emptying.IsEmitting);
        Assert.True(copy.emptying.EmittedParticles >= emitted + 6);
        Assert.Equal(new[] { 0 }, Enumerable.Range(0, 7).Where(i => copy.sandMounds[i].activeSelf));

        simulator.EmptyShovel(16);
        ExampleScenes.Step(simulator, instructor, 2);
        Assert.False(copy.emptying.IsEmitting);
        // With no particles left, emission stops and every mound is hidden.
        Assert.DoesNotContain(copy.sandMounds, mound => mound.activeSelf);
    }

    [Fact]
    public void TheSandMoundIsChosenByTheLoadThresholds()
    {
        Station instructor = ExampleScenes.BuildConnectedStations().instructor;
        ShovelManager manager = instructor.OtherVehicle.GetComponent<ShovelManager>();
        // Each pair sits 0.001 either side of a threshold: 0.02, 0.1, 0.25, 0.45, 0.65, 0.85,
        // 1.05. Below 0.02 no mound is shown (−1). Each threshold moves the shown mound up by one.
        float[] loads = { 0.019f, 0.021f, 0.099f, 0.101f, 0.249f, 0.251f, 0.449f, 0.451f, 0.649f, 0.651f, 0.849f, 0.851f, 1.049f, 1.051f };
        int[] mounds = { -1, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6 };

        for (int i = 0; i < loads.Length; i++)
        {
            manager.SetLoadPercentage(loads[i], 0);
            Assert.Equal(mounds[i], System.Array.FindIndex(instructor.Shovel.sandMounds, mound => mound.activeSelf));
        }
        // The last call left mound 6 shown. A call with ID 1 must hide every mound on this shovel.
        manager.SetLoadPercentage(0.5f, 1);
        Assert.DoesNotContain(instructor.Shovel.sandMounds, mound => mound.activeSelf);
    }

    [Fact]
    public void ClearingTheTerrainsRemovesEveryParticle()
    {
        Station simulator = ExampleScenes.BuildConnectedStations().simulator;
        simulator.FillShovel(12);

        // No frame runs between the fill and the clear, so particles created in the same frame
        // must also be removed.
        simulator.TerrainService.ClearAllParticlesFromDeformableTerrain();

        Assert.Equal(0, simulator.Terrain.GetParticles().size());
    }

    [Fact]
    public void MultipleShovelLoadReadsEachTerrain()
    {
        SceneManager.SetActiveScene(SceneManager.CreateScene("shovels"));
        DeformableTerrain terrain1 = ExampleScenes.BuildTerrain(1, Vector3.zero);
        DeformableTerrain terrain2 = ExampleScenes.BuildTerrain(2, new Vector3(40, 0, 0));
        MultipleShovelLoad load = new GameObject("load").AddComponent<MultipleShovelLoad>();
        // Both the array and the two single fields are set, because the component is given its
        // terrains through each of them.
        load.terrain = new[] { terrain1, terrain2 };
        load.terrain1 = terrain1;
        load.terrain2 = terrain2;
        load.shovel = load.gameObject.AddComponent<DeformableTerrainShovel>();
        foreach ((DeformableTerrain terrain, int count) in new[] { (terrain1, 3), (terrain2, 5) })
        {
            terrain.Add(load.shovel);
            for (int i = 0; i < count; i++)
            {
                // Each particle goes into the shovel's soil aggregate on that terrain, giving 3 on
                // the first terrain and 5 on the second.
                terrain.Native.getToolCollection(load.shovel.Native).getSoilParticleAggregate().addParticle(terrain.Native.getSoilSimulationInterface().getGranularBodySystem().createParticle());
            }
        }

        string log = StartTests.CaptureLog(() => FrameRunner.Frame(SceneManager.GetActiveScene(), ExampleScenes.DeltaTime));

        // One frame must log both aggregate counts, read per terrain.
        Assert.Contains("p1  = 3 p2 5", log);
    }

    [Fact]
    public void ShovelManagerInitializerSetsUpTheTestScene()
    {
        Scene scene = SceneManager.CreateScene("agx_test_scene");
        SceneManager.SetActiveScene(scene);
        DeformableTerrain terrain = ExampleScenes.BuildTerrain(1, Vector3.zero);
        GameObject loader = ExampleScenes.BuildLoader("Loader", true);
        ShovelManagerInitializer initializer = terrain.gameObject.AddComponent<ShovelManagerInitializer>();
        initializer.shovelDescriptors = new[] { loader.GetComponent<ShovelDescriptor>(), new GameObject("empty").AddComponent<ShovelDescriptor>() };
        // This descriptor has no shovels, which must produce the "Shovel not found" line asserted
        // below.
        initializer.shovelDescriptors[1].shovels = new ShovelParameters[0];

        string log = StartTests.CaptureLog(() =>
        {
            for (int i = 0; i < 24; i++)
            {
                FrameRunner.Frame(scene, ExampleScenes.DeltaTime);
            }
            // After 24 frames the manager is not yet initialized, and 4 more frames must complete
            // the setup.
            Assert.False(loader.GetComponent<ShovelManager>().IsInitialized());
            for (int i = 0; i < 4; i++)
            {
                FrameRunner.Frame(scene, ExampleScenes.DeltaTime);
            }
        });

        Assert.Equal(0.7, terrain.GetProperties().SoilParticleSizeScaling, 5);
        Assert.NotNull(terrain.Native.getToolCollection(loader.GetComponent<ShovelDescriptor>().shovels[0].deformableTerrainShovel.Native));
        Assert.True(loader.GetComponent<ShovelManager>().IsInitialized());
        Assert.Contains("ShovelManagerInitializer: Shovel not found at shovelDescriptor.", log);
    }
}
