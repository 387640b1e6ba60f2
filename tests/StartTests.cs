/*
 * Start-up tests for the simulator, instructor and replay stations, plus the CaptureLog helper
 * used across both test classes. They cover terrain service setup, vehicle registration in the
 * collision service, and height changes following from simulator to instructor. They also check
 * the size limit on sent height batches, freeing a server slot when an instructor leaves, a
 * duplicated terrain service, and finalizing the service. Stations come from ExampleScenes, and
 * Step advances a connected pair together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGXUnity.Model;
using TellaDor.Services.Algoryx;
using TellaDor.Services.Network;
using TellaDor.Services.Network.Messages;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class StartTests
{
    /// <summary>What the action logs, to the console's output and error.</summary>
    public static string CaptureLog(Action action)
    {
        StringWriter log = new StringWriter();
        TextWriter output = Console.Out;
        TextWriter error = Console.Error;
        Console.SetOut(log);
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
        return log.ToString();
    }

    /// <summary>
    /// A vehicle counts as registered when any key in the collision service's DynamicBodies belongs
    /// to its GameObject.
    /// </summary>
    private static bool Registered(Station station, GameObject vehicle) =>
        ((AlgoryxCollisionsService)station.Service<IAlgoryxCollisionsService>()).DynamicBodies.Keys.Any(rb => rb.gameObject == vehicle);

    [Fact]
    public void TheOperatorStationSetsUpTerrainsShovelsAndVehicleManagers()
    {
        Station simulator = ExampleScenes.BuildConnectedStations().simulator;
        DeformableTerrain terrain = simulator.Terrain;
        ShovelParameters shovel = simulator.Vehicle.GetComponent<ShovelDescriptor>().shovels[0];

        Assert.True(simulator.TerrainService.IsServiceReady);
        // Each check covers one part of setup: terrain properties and material, the shovel's tool
        // collection, and the vehicle managers' initialization. It also checks that the cargo
        // manager and the terrain manager point back at this same service and terrain.
        Assert.Equal(0.7, terrain.GetProperties().SoilParticleSizeScaling, 5);
        Assert.True(terrain.GetProperties().CreateParticles);
        Assert.Equal("SandTrench", terrain.TerrainMaterial.name);
        Assert.Equal(1.05, terrain.Native.Compaction);
        Assert.Equal(0.2617993950843811, terrain.Native.getTerrainMaterial().getBulkProperties().DeltaReposeAngle);
        Assert.NotNull(terrain.Native.getToolCollection(shovel.deformableTerrainShovel.Native));
        Assert.False(shovel.SandAmountGO.activeSelf);
        Assert.True(simulator.Vehicle.GetComponent<ShovelManager>().IsInitialized());
        Assert.True(simulator.Vehicle.GetComponent<BucketManager>().IsInitialized);
        Assert.Same(terrain, simulator.Vehicle.GetComponent<BladeMassDetector>().Terrains.Single());
        Assert.Same(terrain, shovel.detector.terrain);
        Assert.True(simulator.Vehicle.GetComponent<ParticlesFXManager>().IsInitialized);
        Assert.Same(simulator.TerrainService, simulator.TerrainService.GetComponent<SceneryCargoManager>().TerrainsService);
        Assert.Same(terrain, simulator.TerrainService.TerrainManager.DeformableTerrains[1]);
    }

    [Fact]
    public void TheInstructorIsFoundByNetIdAndTakesTheHeightsChangedBeforeItConnected()
    {
        ExampleScenes.RegisterPrefabs();
        Station simulator = ExampleScenes.BuildSimulator();
        simulator.Frames(2);
        // The dig happens before the instructor exists, so the instructor must pick up a height
        // changed before it connected.
        simulator.Dig(5, 5, 4, 0.2);
        simulator.Frames();
        Station instructor = ExampleScenes.BuildInstructor();
        ExampleScenes.Step(simulator, instructor, 4);

        Assert.True(Registered(simulator, simulator.OtherVehicle));
        Assert.True(simulator.OtherVehicle.GetComponent<BucketManager>().IsInitialized);
        // The dig must have moved cell (27, 27) off 0.2 + 0.001·27, and the instructor must show
        // the same height.
        Assert.NotEqual(0.2f + 0.001f * 27, simulator.Height(27, 27));
        Assert.Equal(simulator.Height(27, 27), instructor.Height(27, 27));
    }

    [Fact]
    public void DiggingIsFollowedAtTheSameCellsAndAnOversizedBatchIsNotSent()
    {
        (Station simulator, Station instructor) = ExampleScenes.BuildConnectedStations();
        simulator.Dig(10, 12, 4, 0.3);
        simulator.Frames();
        instructor.Frames();

        for (int x = 0; x < ExampleScenes.Resolution; x++)
        {
            for (int y = 0; y < ExampleScenes.Resolution; y++)
            {
                // Every cell must match to six decimals, not only the dug ones.
                Assert.Equal(simulator.Height(x, y), instructor.Height(x, y), 6);
            }
        }
        Assert.NotEqual(0.2f + 0.001f * 22, instructor.Height(22, 20));

        // A fixed seed makes the random heights repeatable.
        System.Random random = new System.Random(3);
        // Lowering the batch limit to 2000 bytes, then changing every cell, makes the next batch
        // too large to send.
        ExampleScenes.SetSerialized(simulator.TerrainService, "verticesMaxByteSize", 2000);
        simulator.Frames(10);
        string errors = CaptureLog(() =>
        {
            for (int x = 0; x < ExampleScenes.Resolution; x++)
            {
                for (int y = 0; y < ExampleScenes.Resolution; y++)
                {
                    simulator.Terrain.Native.setHeight(new agx.Vec2i(x, y), random.NextDouble() * 3);
                }
            }
            simulator.Frames();
            instructor.Frames(2);
        });
        Assert.Contains("Not sending to avoid net error", errors);
        // Nothing was sent, so the instructor keeps its old height at (0, 0).
        Assert.NotEqual(simulator.Height(0, 0), instructor.Height(0, 0));
    }

    [Fact]
    public void TwoTerrainsDugInOneStepAreEachFollowedAfterTheSendInterval()
    {
        ExampleScenes.RegisterPrefabs();
        Station simulator = ExampleScenes.BuildSimulator();
        // These stations wrap only a second terrain at x = 40, so Step on the main pair must also
        // carry this terrain's changes.
        Station simulator2 = new Station { Terrain = ExampleScenes.BuildTerrain(2, new Vector3(40, 0, 0)) };
        simulator.Frames();
        Station instructor = ExampleScenes.BuildInstructor();
        Station instructor2 = new Station { Terrain = ExampleScenes.BuildTerrain(2, new Vector3(40, 0, 0)) };
        ExampleScenes.Step(simulator, instructor, 4);

        simulator.Dig(5, 5, 3, 0.2);
        simulator2.Dig(20, 20, 3, 0.2);
        // Eight steps give the send interval time to pass after both digs.
        ExampleScenes.Step(simulator, instructor, 8);

        // The two instructor terrains differ at (27, 27), so each terrain's changes reach only its
        // own copy.
        Assert.NotEqual(instructor.Height(27, 27), instructor2.Height(27, 27));
        Assert.Equal(simulator.Height(27, 27), instructor.Height(27, 27), 6);
        Assert.Equal(simulator2.Height(12, 12), instructor2.Height(12, 12), 6);
        Assert.Equal(simulator2.Height(27, 27), instructor2.Height(27, 27), 6);
    }

    [Fact]
    public void AnInstructorThatLeavesFreesItsSlotAndTheNextOneGetsTheLoad()
    {
        (Station simulator, Station first) = ExampleScenes.BuildConnectedStations();
        FrameRunner.Close(first.Scene);
        // The leaving instructor's slot stays in the array as a null entry.
        Assert.Equal(new NetworkConnection[] { null }, ExampleScenes.GetSerialized<NetworkServerSimple>(simulator.Service<INetworkMessageService>(), "server").connections);

        Station second = ExampleScenes.BuildInstructor();
        ExampleScenes.Step(simulator, second, 4);
        simulator.FillShovel(40);
        ExampleScenes.Step(simulator, second, 2);

        // A fill of 40 (0.2 of the load) must reach the new instructor as mound 1.
        Assert.Equal(1, Array.FindIndex(second.Shovel.sandMounds, mound => mound.activeSelf));
    }

    [Fact]
    public void ReplayAddsTheReplayVehicleShovelsToTheTerrains()
    {
        Station replay = ExampleScenes.BuildReplay();
        replay.Frames(2);

        ShovelParameters shovel = replay.OtherVehicle.GetComponent<ShovelDescriptor>().shovels[0];
        // Two frames must be enough for the replay vehicle's shovel to get a tool collection on
        // the terrain.
        Assert.NotNull(replay.Terrain.Native.getToolCollection(shovel.deformableTerrainShovel.Native));
    }

    [Fact]
    public void ASecondTerrainServiceInTheSceneFails()
    {
        Station simulator = ExampleScenes.BuildSimulator();
        // The second service shares the first one's GameObject. It must log the duplicate-instance
        // error and not become ready.
        var second = simulator.TerrainService.gameObject.AddComponent<TellaDor.Services.DeformableTerrains.DeformableTerrainAGXService>();

        string errors = CaptureLog(() => simulator.Frames(2));

        Assert.True(simulator.TerrainService.IsServiceReady);
        Assert.False(second.IsServiceReady);
        Assert.Contains("Initialization_Error 1: Service DeformableTerrainAGXService has been instanced twice", errors);
    }

    [Fact]
    public void FinalizingUnregistersTheInstructorAndStopsSendingTerrainChanges()
    {
        (Station simulator, Station instructor) = ExampleScenes.BuildConnectedStations();
        List<float> masses = new List<float>();
        instructor.Service<INetworkMessageService>().RegisterClientMessageHandler<FloatNetMessage>(NetMessageType.MASS_VARIATION, m => masses.Add(((FloatNetMessage)m).value));
        // After finalizing, no mass message may arrive, the vehicle must leave the collision
        // service, and the dug cells must no longer follow to the instructor.
        simulator.TerrainService.FinalizeInScene();

        simulator.Dig(10, 12, 4, 0.3);
        simulator.FillShovel(5);
        simulator.Frames();
        instructor.Frames(2);

        Assert.Empty(masses);
        Assert.False(Registered(simulator, simulator.OtherVehicle));
        Assert.NotEqual(simulator.Height(22, 20), instructor.Height(22, 20));
    }
}
