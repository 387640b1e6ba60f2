using System.Linq;
using agxDriveTrain;
using UnityEngine;
using VehicleDynamics;
using Xunit;

public class DozerTests
{
    /// <summary>
    /// Private fields are read by their exact name string, so renaming a field breaks these tests
    /// only at run time.
    /// </summary>
    private static T Field<T>(DozerDriveTrain driveTrain, string name) => ExampleScenes.GetSerialized<T>(driveTrain, name);

    private static (Station station, DozerDriveTrain driveTrain) StartDozer()
    {
        Station station = ExampleScenes.BuildDozer();
        station.Frames(2);
        return (station, station.Vehicle.GetComponent<DozerDriveTrain>());
    }

    private static (float left, float right) Drive(Station station, DozerDriveTrain driveTrain, XEGearBox.LeverGears lever, float sideways)
    {
        station.Vehicle.GetComponent<DozerGearBox>().leverGear = lever;
        driveTrain.NormalizedSidewaysInput = sideways;
        station.Frames();
        return (driveTrain.LeftTrackInput, driveTrain.RightTrackInput);
    }

    [Fact]
    public void TheSpawnBuildsThePowerLineAndTheEngineDrivesTheTracks()
    {
        (Station station, DozerDriveTrain driveTrain) = StartDozer();
        agxPowerLine.PowerLine powerLine = Field<agxPowerLine.PowerLine>(driveTrain, "_powerLine");
        agxSDK.Simulation simulation = AGXUnity.Simulation.Instance.Native;
        // The units reachable from the single top unit are collected by following connections for
        // 16 passes. Distinct keeps the array from growing with repeats, and a chain deeper than
        // 16 links would not be fully collected.
        agxPowerLine.Unit[] units = Enumerable.Repeat(powerLine.Units.Single(), 1).ToArray();
        for (int i = 0; i < 16; i++)
        {
            units = units.Concat(units.SelectMany(u => u.Connections)).Distinct().ToArray();
        }
        agx.Hinge[] brakes = Field<agx.Hinge[]>(driveTrain, "_lefttBrakeHinges").Concat(Field<agx.Hinge[]>(driveTrain, "_rightBrakeHinges")).ToArray();

        Assert.True(simulation.contains(powerLine));
        Assert.Equal((13, 2, 3, 12), (units.OfType<Gear>().Count(), units.OfType<DryClutch>().Count(), units.OfType<Differential>().Count(), units.OfType<agxPowerLine.RotationalActuator>().Count()));
        Assert.Contains(station.Vehicle.GetComponent<DozerGearBox>().gear, units);
        // Before the engine starts, every brake hinge already has its motor enabled at the full
        // force of 1.05e6.
        Assert.All(brakes, hinge => Assert.True(simulation.contains(hinge) && hinge.getMotor1D().Enable && hinge.getMotor1D().ForceRange.upper == 1.05e6f));
        Assert.False(driveTrain.IsEngineStarted());
        driveTrain.OnFinishSpawn();
        // OnFinishSpawn must keep the power line built at spawn, not replace it.
        Assert.Same(powerLine, Field<agxPowerLine.PowerLine>(driveTrain, "_powerLine"));

        driveTrain.StartEngine(true);
        XEBrakes brakePedal = station.Vehicle.GetComponent<XEBrakes>();
        brakePedal.NormalizedBrake = 0.5f;
        driveTrain.NormalizedThrotle = 0.8f;
        Drive(station, driveTrain, XEGearBox.LeverGears.F, 0f);
        Assert.Equal(1.0, Field<Gear[]>(driveTrain, "_leftGears")[5].GearRatio);
        Assert.True(Field<DryClutch>(driveTrain, "_leftClutch").Engaged && Field<DryClutch>(driveTrain, "_rightClutch").Engaged);
        // Half brake gives half the full force: 0.5 * 1.05e6 = 0.525e6.
        Assert.Equal(0.525e6, brakes[0].getMotor1D().ForceRange.upper, 0);
        Assert.Equal(0.8, Field<CombustionEngine>(driveTrain, "_combustionEngine").Throttle, 5);
        station.Vehicle.GetComponent<AGXUnity.RigidBody>().LinearVelocity = new Vector3(3, 0, 4);
        station.Frames(2);
        // A velocity of (3, 0, 4) has a magnitude of 5 m/s, which is reported as 18 (5 * 3.6).
        Assert.Equal(18f, driveTrain.GetCurrentSpeed());
        Assert.True(driveTrain.IsGoingForward());
        Assert.Equal(2f, driveTrain.leftTrackAnim.GetFloat("Speed"));
        brakePedal.ParkingBrake = true;
        station.Frames();
        // The parking brake doubles the full force: 2 * 1.05e6 = 2.1e6.
        Assert.Equal(2.1e6, brakes[0].getMotor1D().ForceRange.upper, 0);

        driveTrain.StartEngine(false);
        // Stopping the engine takes the old power line out of the simulation and puts a new one in
        // its place, and the tracks get no input.
        Assert.False(simulation.contains(powerLine));
        Assert.False(driveTrain.IsEngineStarted());
        Assert.True(simulation.contains(Field<agxPowerLine.PowerLine>(driveTrain, "_powerLine")));
        Assert.Equal((0f, 0f), Drive(station, driveTrain, XEGearBox.LeverGears.F, 0f));

        driveTrain.OnStartSpawn();
        // OnStartSpawn removes the current power line and disposes the engine.
        Assert.False(simulation.contains(Field<agxPowerLine.PowerLine>(driveTrain, "_powerLine")));
        Assert.True(Field<CombustionEngine>(driveTrain, "_combustionEngine").Disposed);
    }

    [Fact]
    public void TheLeverAndTheSidewaysInputSetTheTrackGears()
    {
        (Station station, DozerDriveTrain driveTrain) = StartDozer();
        driveTrain.StartEngine(true);
        // Up to 0.5 sideways both tracks keep the lever direction. At 0.6 the inner track turns
        // back at 0.3, and at 0.81 it counter-rotates fully. Reverse mirrors this with the signs
        // flipped, and neutral gives zero whatever the sideways input.
        var table = new (XEGearBox.LeverGears lever, float sideways, float left, float right)[]
        {
            (XEGearBox.LeverGears.F, 0.5f, 1, 1), (XEGearBox.LeverGears.F, 0.6f, 1, -0.3f), (XEGearBox.LeverGears.F, 0.81f, 1, -1),
            (XEGearBox.LeverGears.F, -0.6f, -0.3f, 1), (XEGearBox.LeverGears.F, -0.81f, -1, 1),
            (XEGearBox.LeverGears.R, 0f, -1, -1), (XEGearBox.LeverGears.R, 0.6f, -1, 0.3f), (XEGearBox.LeverGears.R, 0.81f, -1, 1),
            (XEGearBox.LeverGears.R, -0.6f, 0.3f, -1), (XEGearBox.LeverGears.R, -0.81f, 1, -1),
            (XEGearBox.LeverGears.N, 0.9f, 0, 0)
        };

        foreach (var row in table)
        {
            Assert.Equal((row.left, row.right), Drive(station, driveTrain, row.lever, row.sideways));
        }
        // These checks see the state left by the last row, the neutral one.
        Assert.False(Field<DryClutch>(driveTrain, "_leftClutch").Engaged);
        Assert.Equal(1.05e6, Field<agx.Hinge[]>(driveTrain, "_rightBrakeHinges")[0].getMotor1D().ForceRange.upper, 0);
        Assert.False(driveTrain.IsGoingForward());
    }

    [Fact]
    public void TheRpmEasesTowardTheThrottlePositionAndIsZeroWithTheEngineOff()
    {
        (Station station, DozerDriveTrain driveTrain) = StartDozer();
        // The RPM is zero until the engine is started.
        Assert.Equal(0f, Field<float>(driveTrain, "customRPM"));
        driveTrain.StartEngine(true);

        foreach ((float throttle, float rpm) in new[] { (0f, 800f), (0.25f, 1200f), (0.5f, 1400f), (1f, 1750f) })
        {
            driveTrain.NormalizedThrotle = throttle;
            float before = Field<float>(driveTrain, "customRPM");
            station.Frames();
            Assert.Equal(rpm, Field<float>(driveTrain, "desiredRPM"));
            // Each frame the RPM closes the fraction DeltaTime / 0.5 of its gap to the desired
            // RPM, an easing with a 0.5 s time constant.
            Assert.Equal(before + (rpm - before) * ExampleScenes.DeltaTime / 0.5f, Field<float>(driveTrain, "customRPM"), 2);
        }
    }
}
