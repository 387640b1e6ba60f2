/*
 * Components that services initialize on vehicles and scenery. The bucket, blade and
 * particle-effect managers store what they are handed and mark themselves initialized. The scenery
 * cargo manager keeps the terrain service and the instructor's unload zones until Dispose clears
 * them. LoadManagerSync carries the shovel load from the operator's station to the instructor's.
 * In Simulator mode its Update sends the normalized load whenever it changes, and in Instructor
 * mode a client handler applies each received load to the ShovelManager under the same object.
 */
using System.Collections.Generic;
using AGXUnity.Model;
using TellaDor.Configuration;
using TellaDor.Services;
using TellaDor.Services.Network;
using TellaDor.Services.Network.Messages;
using TellaDor.SimulatorModes;
using UnityEngine;
using Zenject;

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
/// Keeps the instructor's copy of the operator's vehicle showing the operator's shovel load.
/// </summary>
public class LoadManagerSync : MonoBehaviour
{
    private INetworkMessageService netService;
    private Mode simMode;
    private float lastSentLoad;
    private NetworkMessageID loadSyncMessageId;

    /// <summary>
    /// Zenject calls this on injection. Only the instructor registers a handler, so on any other
    /// station loadSyncMessageId stays null and OnDestroy has nothing to unregister.
    /// </summary>
    [Inject]
    private void Resolve(INetworkMessageService networkMessageService, ISimulatorModes simulatorModes)
    {
        netService = networkMessageService;
        simMode = simulatorModes.Mode;
        if (simMode == Mode.Instructor)
        {
            loadSyncMessageId = netService.RegisterClientMessageHandler<LoadSyncNetMessage>(NetMessageType.SHOVEL_LOAD_SYNC, OnLoadSync);
        }
    }

    private void OnDestroy()
    {
        if (loadSyncMessageId != null)
        {
            netService.UnRegisterClientMessageHandler(loadSyncMessageId);
        }
    }

    /// <summary>
    /// Looked up with GetComponentInChildren on every access, so it reflects the current children
    /// rather than a cached reference.
    /// </summary>
    private ShovelManager ShovelManager => GetComponentInChildren<ShovelManager>();

    private void Update()
    {
        // lastSentLoad starts at 0, so nothing is sent until the load first differs from 0. After
        // that, one message is sent per change; for example, loads of 0.2, 0.2, 0.5 on three
        // frames send only 0.2 and 0.5.
        if (netService != null && simMode == Mode.Simulator && ShovelManager.IsInitialized() && ShovelManager.LoadValueNormalized != lastSentLoad)
        {
            ForceSendLoadSync();
        }
    }

    /// <summary>
    /// Sends even when the load has not changed. It updates lastSentLoad first so the next Update
    /// does not resend the same value. The message goes to every connected client together with the
    /// shovel's parameter ID.
    /// </summary>
    public void ForceSendLoadSync()
    {
        lastSentLoad = ShovelManager.LoadValueNormalized;
        netService.ServerSendMessageToAll(NetMessageType.SHOVEL_LOAD_SYNC, new LoadSyncNetMessage { load = lastSentLoad, shovelId = ShovelManager.GetParamID() });
    }

    private void OnLoadSync(BaseNetMessage message)
    {
        // The cast holds because the handler was registered for LoadSyncNetMessage on this message
        // type.
        LoadSyncNetMessage loadSync = (LoadSyncNetMessage)message;
        ShovelManager.SetLoadPercentage(loadSync.load, loadSync.shovelId);
    }
}
