// Runs the operator's station (Simulator) and the instructor's station (Instructor) in one process,
// connected over the in-process UNet stand-in, and prints what the project's code computed.
using System;
using System.Linq;
using AGXUnity.Model;
using TellaDor.Services;
using TellaDor.Services.Algoryx;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    /// <summary>
    /// Runs demonstrations in a fixed order on the same two stations. Terrain, load and reset
    /// checks happen before the scenes close; the replay and dozer stations are built separately.
    /// </summary>
    public static void Main()
    {
        (Station simulator, Station instructor) = ExampleScenes.BuildConnectedStations();
        DeformableTerrain terrain = simulator.Terrain;

        Console.WriteLine("== Simulator station ==");
        Console.WriteLine($"service ready: {simulator.TerrainService.IsServiceReady}");
        Console.WriteLine($"terrain: particle size {terrain.GetProperties().SoilParticleSizeScaling}, create particles {terrain.GetProperties().CreateParticles}, " +
            $"material {terrain.TerrainMaterial?.name}, compaction {terrain.Native.Compaction}");
        // Uses the first shovel of the vehicle; a non-null tool collection for its native shovel
        // is read as the shovel being attached to the terrain.
        ShovelParameters shovel = simulator.Vehicle.GetComponent<ShovelDescriptor>().shovels[0];
        Console.WriteLine($"shovel on terrain: {terrain.Native.getToolCollection(shovel.deformableTerrainShovel.Native) != null}, sand amount shown: {shovel.SandAmountGO.activeSelf}");
        // The cast to the concrete service exposes DynamicBodies so the check can see whether the
        // other vehicle's body is registered.
        AlgoryxCollisionsService collisions = (AlgoryxCollisionsService)simulator.Service<IAlgoryxCollisionsService>();
        Console.WriteLine($"instructor body registered: {collisions.DynamicBodies.Keys.Any(rb => rb.gameObject == simulator.OtherVehicle)}");

        Console.WriteLine("== Exercise assets ==");
        // Each registered smart asset is printed by its ParentObject.
        foreach (GameObject asset in ((TrainingManagerService)simulator.Service<ITrainingManagerService>()).SmartObjects.Select(s => s.ParentObject))
        {
            // Assets without an AGX RigidBody print "no body" instead of a position.
            agx.Body body = asset.GetComponent<AGXUnity.RigidBody>()?.Native;
            Console.WriteLine($"{asset.name}: active {asset.activeSelf}, scale {asset.transform.localScale}, " +
                (body == null ? "no body" : $"body at ({body.Position.x}, {body.Position.y}, {body.Position.z})"));
        }

        Console.WriteLine("== Terrain kept in step ==");
        // After the dig, both stations run frames before the same cell (22, 20) is read on each,
        // so the two heights can be compared.
        simulator.Dig(10, 12, 4, 0.3);
        simulator.Frames();
        instructor.Frames();
        Console.WriteLine($"operator cell (22, 20): {simulator.Height(22, 20):F4}, instructor: {instructor.Height(22, 20):F4}");

        Console.WriteLine("== Terrain reset ==");
        SceneManager.SetActiveScene(simulator.Scene);
        // The two resets differ only in vehicle position: (16, 2, 16) is printed as on the terrain
        // and (-20, 2, 10) as off it. Frames run only after the second reset.
        simulator.Vehicle.transform.position = new Vector3(16, 2, 16);
        simulator.TerrainService.TerrainManager.ResetDeformableTerrainHeights(1);
        Console.WriteLine($"vehicle on the terrain: operator cell (22, 20) still {simulator.Height(22, 20):F4}");
        simulator.Vehicle.transform.position = new Vector3(-20, 2, 10);
        simulator.TerrainService.TerrainManager.ResetDeformableTerrainHeights(1);
        simulator.Frames();
        instructor.Frames();
        Console.WriteLine($"vehicle off the terrain: operator cell (22, 20) {simulator.Height(22, 20):F4}, instructor: {instructor.Height(22, 20):F4}");

        Console.WriteLine("== Shovel load ==");
        ShovelManager shovelManager = simulator.Vehicle.GetComponent<ShovelManager>();
        // The instructor's copy of the operator's shovel. Array.FindIndex gives the first active
        // sand mound, or -1 when none is active.
        ShovelParameters copy = instructor.Shovel;
        // Four rounds of filling with 30 and stepping both stations 2 frames, so the load display
        // on each station can be watched as it grows.
        for (int load = 0; load < 4; load++)
        {
            simulator.FillShovel(30);
            ExampleScenes.Step(simulator, instructor, 2);
            Console.WriteLine($"operator: {shovelManager.GetCurrentNumOfParticles()} particles, {shovelManager.GetCurrentLoad()} kg, {shovelManager.GetOptimalLoadPercent():F0} %; " +
                $"instructor's mound: {Array.FindIndex(copy.sandMounds, mound => mound.activeSelf)}");
        }
        // Unloads with 50 and steps 3 frames, then checks the unloading flag, the instructor's
        // mound and the emptying count.
        simulator.EmptyShovel(50);
        ExampleScenes.Step(simulator, instructor, 3);
        Console.WriteLine($"operator unloads to {shovelManager.GetCurrentNumOfParticles()} particles: downloading {simulator.Shovel.isDownloadingLoad}; " +
            $"instructor's mound {Array.FindIndex(copy.sandMounds, mound => mound.activeSelf)}, emptying emitted {copy.emptying.EmittedParticles}");

        Console.WriteLine("== Replay station ==");
        Station replay = ExampleScenes.BuildReplay();
        replay.Frames(2);
        ShovelParameters replayShovel = replay.OtherVehicle.GetComponent<ShovelDescriptor>().shovels[0];
        Console.WriteLine($"replay shovel on terrain: {replay.Terrain.Native.getToolCollection(replayShovel.deformableTerrainShovel.Native) != null}");

        Console.WriteLine("== The exercise ends ==");
        // The instructor's scene closes first; `collisions` still refers to the operator's
        // service, so the last line reads the registry after both scenes have closed.
        FrameRunner.Close(instructor.Scene);
        FrameRunner.Close(simulator.Scene);
        Console.WriteLine($"instructor body registered: {collisions.DynamicBodies.Keys.Any(rb => rb.gameObject == simulator.OtherVehicle)}");

        Console.WriteLine("== Dozer ==");
        Station dozer = ExampleScenes.BuildDozer();
        dozer.Frames(2);
        DozerDriveTrain driveTrain = dozer.Vehicle.GetComponent<DozerDriveTrain>();
        driveTrain.StartEngine(true);
        driveTrain.NormalizedThrotle = 0.8f;
        // Sets a forward velocity of 2.5 along z before the gear loop, so speed and direction have
        // a value to report.
        dozer.Vehicle.GetComponent<AGXUnity.RigidBody>().LinearVelocity = new Vector3(0, 0, 2.5f);
        // Four cases: forward straight, forward with 0.7 sideways input, reverse, and neutral.
        // Each runs 10 frames before the drive-train state is read.
        foreach ((VehicleDynamics.XEGearBox.LeverGears lever, float sideways) in new[] { (VehicleDynamics.XEGearBox.LeverGears.F, 0f),
            (VehicleDynamics.XEGearBox.LeverGears.F, 0.7f), (VehicleDynamics.XEGearBox.LeverGears.R, 0f), (VehicleDynamics.XEGearBox.LeverGears.N, 0f) })
        {
            dozer.Vehicle.GetComponent<VehicleDynamics.DozerGearBox>().leverGear = lever;
            driveTrain.NormalizedSidewaysInput = sideways;
            dozer.Frames(10);
            // GetSerialized reads a private field by the name given, here the first left brake
            // hinge, whose motor force range is printed as the brake force.
            agx.Hinge brake = ExampleScenes.GetSerialized<agx.Hinge[]>(driveTrain, "_lefttBrakeHinges")[0];
            Console.WriteLine($"{lever} sideways {sideways}: tracks {driveTrain.LeftTrackInput}/{driveTrain.RightTrackInput}, " +
                $"clutches {ExampleScenes.GetSerialized<bool>(driveTrain, "_leftClutchBool")}/{ExampleScenes.GetSerialized<bool>(driveTrain, "_rightClutchBool")}, " +
                $"brake force {brake.getMotor1D().ForceRange.upper}, RPM {ExampleScenes.GetSerialized<float>(driveTrain, "customRPM"):F0}, " +
                $"speed {driveTrain.GetCurrentSpeed()} km/h, forward {driveTrain.IsGoingForward()}");
        }
    }
}
