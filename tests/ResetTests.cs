using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class ResetTests
{
    [Fact]
    public void AResetOffTheTerrainRestoresItsHeightsAndTheInstructorFollows()
    {
        (Station simulator, Station instructor) = ExampleScenes.BuildConnectedStations();
        // The point (22, 20) lies inside the dug area, so it shows both the dig and the reset.
        float initial = simulator.Height(22, 20);
        List<int> resets = new List<int>();
        simulator.TerrainService.TerrainManager.OnTerrainReset += resets.Add;
        simulator.Dig(10, 12, 4, 0.3);
        simulator.Frames();
        instructor.Frames();
        Assert.NotEqual(initial, instructor.Height(22, 20));

        simulator.TerrainService.TerrainManager.ResetDeformableTerrainHeights(1);
        simulator.Frames();
        instructor.Frames();
        Assert.Equal(initial, simulator.Height(22, 20), 6);
        // After one frame on each side, the instructor must hold exactly the restored height.
        Assert.Equal(initial, instructor.Height(22, 20));

        simulator.Frames(6);
        simulator.Dig(10, 12, 4, 0.3);
        simulator.Frames();
        instructor.Frames();
        Assert.NotEqual(initial, instructor.Height(22, 20));
        simulator.TerrainService.TerrainManager.ResetAllDeformableTerrainHeights();
        simulator.Frames();
        instructor.Frames();
        Assert.Equal(initial, instructor.Height(22, 20));
        // A reset of one terrain reports its index, 1, and a reset of all terrains reports -1.
        Assert.Equal(new[] { 1, -1 }, resets);
    }

    [Fact]
    public void AResetIsRefusedWhileTheVehicleStandsOnTheTerrain()
    {
        Station simulator = ExampleScenes.BuildConnectedStations().simulator;
        // At (16, 2, 16) the vehicle counts as standing on the terrain, so both resets are refused
        // and the dug height remains.
        simulator.Vehicle.transform.position = new Vector3(16, 2, 16);
        simulator.Dig(10, 12, 4, 0.3);
        simulator.Frames();
        float dug = simulator.Height(22, 20);

        string log = StartTests.CaptureLog(() =>
        {
            simulator.TerrainService.TerrainManager.ResetDeformableTerrainHeights(1);
            simulator.TerrainService.TerrainManager.ResetAllDeformableTerrainHeights();
        });

        Assert.Equal(dug, simulator.Height(22, 20));
        Assert.Contains("Popup (3 s): Terrain reset - The terrain cannot be reset while the vehicle stands on it.", log);
        Assert.Contains("Popup (3 s): Terrains reset - The terrains cannot be reset while the vehicle stands on one of them.", log);
    }
}
