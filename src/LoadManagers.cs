using System.Collections.Generic;
using AGXUnity.Model;
using TellaDor.Configuration;
using TellaDor.Services;
using TellaDor.Services.Network;
using TellaDor.SimulatorModes;
using UnityEngine;

public class BucketManager : MonoBehaviour
{
    public DeformableTerrain Terrain { get; private set; }
    public Mode SimMode { get; private set; }
    public float InitialLoadPercentage { get; private set; }
    public bool IsInitialized { get; private set; }

    public void InitializedByService(DeformableTerrain terrain, Mode simMode, IConfiguration configuration, float loadPercentage, bool isRemoteVehicle, bool isLocalVehicle)
    {
        Terrain = terrain;
        SimMode = simMode;
        InitialLoadPercentage = loadPercentage;
        IsInitialized = true;
    }

    public void InitBucket()
    {
        IsInitialized = true;
    }
}

public class BladeMassDetector : MonoBehaviour
{
    public List<DeformableTerrain> Terrains { get; private set; }

    public void InitializedByService(List<DeformableTerrain> terrains)
    {
        Terrains = terrains;
    }
}

public class ParticlesFXManager : MonoBehaviour
{
    public bool IsInitialized { get; private set; }

    public void InitializeByServiceSIM()
    {
        IsInitialized = true;
    }
}

public interface ISceneryCargoManager
{
}

public class SceneryCargoManager : MonoBehaviour, ISceneryCargoManager
{
    public IDeformableTerrainsOperationsService TerrainsService { get; private set; }
    public List<UnloadZoneContainer> InstructorUnloadZoneContainers { get; } = new List<UnloadZoneContainer>();

    public void InitializedByService(IDeformableTerrainsOperationsService terrainsService, INetworkMessageService netService, IVehicleService vehicleService, bool isSimulator, Mode simMode)
    {
        TerrainsService = terrainsService;
    }

    public void AddedInstructorUnloadZoneContainerToSIM(UnloadZoneContainer container)
    {
        InstructorUnloadZoneContainers.Add(container);
    }

    public void Dispose()
    {
        TerrainsService = null;
        InstructorUnloadZoneContainers.Clear();
    }
}

public class UnloadZoneChecker : MonoBehaviour
{
}

public class UnloadZoneContainer : MonoBehaviour
{
}

/// <summary>
/// Sends the operator's shovel load to the instructor.
/// </summary>
public class LoadManagerSync : MonoBehaviour
{
    public void ForceSendLoadSync()
    {
    }
}
