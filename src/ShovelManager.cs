/*
 * Tracks how much material a shovel bucket holds and shows it as sand-mound meshes. The detector
 * raises OnMassVariation with a particle count. That count becomes a weight, a normalised load and
 * a percent, using the configured weight per particle. In Simulation mode a falling count marks
 * the bucket as emptying, and a coroutine clears that state once the count settles. In Instructor
 * mode or on remote vehicles, the load instead arrives as a fraction through SetLoadPercentage.
 * That fraction picks a mound, and when it falls, Update spawns emptying particles. An
 * InitializedByService overload must run first to attach the detector handler and enable OnUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sirenix.OdinInspector;
using Sirenix.OdinInspector.Editor;
using Sirenix.Serialization;
using UnityEngine;
using TellaDor.Configuration;
using TellaDor.Scenario.Actions;
using VehicleDynamics;
using VehicleDynamics.ComponentBasedModel;
using VehicleDynamics.Config;
using VehicleDynamics.Control;
using Zenject;
using AGXUnity.Model;
using TellaDor.SimulatorModes;
using TellaDor.Services;
using VehicleDynamics.EventBasedModel;
using VehicleDynamics.Workflow;
using UnityEngine.Assertions.Must;

public class ShovelManager : BaseVehicleComponent, ILoadManager, ILoad
{
    /// <summary>
    /// Called by Zenject on injection. float.Parse uses the current culture and throws on text that
    /// isn't a number.
    /// </summary>
    [Inject]
    void Resolve(IConfiguration configuration)
    {
        particleWeight = float.Parse(configuration.GetValue("Configuration_ParticleWeight"));
    }
    /// <summary>
    /// Terrains that are asked each update whether this shovel is digging.
    /// </summary>
    public List<DeformableTerrain> terrains;

    [SerializeField] private float particleWeight;
    private ShovelParameters _shovelParameters;
    [SerializeField] ShovelDescriptor shovelDescriptor;
    [SerializeField] private float minAngleToEmptying;
    [SerializeField] private float bucketHalfWidth;

    /// <summary>
    /// Number of emptying particles generated on each emptying tick.
    /// </summary>
    [SerializeField, Range(0f, 10f)] private int numOfParticlesToDowloadPerFrame;

    /// <summary>
    /// currentLoad is in the same unit as maxLoadWeight, and loadPercent is that load as a percent
    /// of the maximum.
    /// </summary>
    private float currentLoad;
    private float loadPercent;
    private float loadPercentSync;
    private int currentNumOfParticles;
    private int maxNumOfParticles;
    /// <summary>
    /// Time accumulated toward the next emptying tick, and shared by UpdateEmptying and
    /// SetIsDownloadingBool.
    /// </summary>
    private float currentTime;
    private float intervalToCheckEmptying;
    
    public ShovelParameters ShovelParameters => _shovelParameters;
    
    private bool _isRemoteVehicle;
    /// <summary>
    /// Set by SetNearestSandMound when the incoming fraction drops, and drives particle generation
    /// in UpdateEmptying.
    /// </summary>
    private bool _isDownloadingPI;
    /// <summary>
    /// Set from a falling particle count in Simulation mode, and drives isDownloadingLoad.
    /// </summary>
    private bool _isDownloadingReplay;
    /// <summary>
    /// Keeps a second CheckEqualLoad coroutine from starting while one is running.
    /// </summary>
    private bool downloadingCoroutineOn;
    private int lastNumOfParticles;
    private const float TIMETOCHECKSAMELOAD = 0.5f;
    public bool _isDigging;

    /// <summary>
    /// Smallest drop in the load fraction that counts as emptying. For example, going from 0.50 to
    /// 0.45 is a drop of 0.05, which is more than 0.01.
    /// </summary>
    public float downloadingDiff = 0.01f;
    /// <summary>
    /// Compared against a difference of whole particle counts, so a drop of a single particle is
    /// already enough.
    /// </summary>
    public float replayDownloadingDiff = 0.01f;

    public float LoadValueNormalized { get; private set; }
    
    private TellaDor.SimulatorModes.Mode simMode;
    
    private bool initialized = false;

    private void Start()
    {
        terrains = new List<DeformableTerrain>();
    }

    /// <summary>
    /// Replaces the terrain list, while the overload below keeps the current one.
    /// </summary>
    public void InitializedByService(ShovelParameters shovelParameters, List<DeformableTerrain> deformableTerrain, bool isRemoteVehicle, TellaDor.SimulatorModes.Mode _simMode)
    {
        _shovelParameters = shovelParameters;
        _isRemoteVehicle = isRemoteVehicle;
        this.simMode = _simMode;
        terrains = deformableTerrain;
        ShovelManagerInitializer();
    }
    
    public void InitializedByService(ShovelParameters shovelParameters,  bool isRemoteVehicle, TellaDor.SimulatorModes.Mode _simMode)
    {
        _shovelParameters = shovelParameters;
        _isRemoteVehicle = isRemoteVehicle;
        this.simMode = _simMode;
        ShovelManagerInitializer();
    }

    /// <summary>
    /// Unsubscribes the old detector before subscribing the new one, so only the current detector's
    /// events count. The particle limit is then recomputed; for example, a max load of 20000 at 50
    /// per particle gives 400.
    /// </summary>
    public void SetDetectorAndParameters(ShovelParameters shovelParameters)
    {
        _shovelParameters.detector.OnMassVariation -= OnMassVariation;
        _shovelParameters = shovelParameters;
        _shovelParameters.detector.OnMassVariation += OnMassVariation;
        maxNumOfParticles = (int)(_shovelParameters.shovelLoadParameters.maxLoadWeight / particleWeight);
        CalculateWeight();
    }

    public bool IsInitialized()
    {
        return initialized;
    }
    
    /// <summary>
    /// The handler is subscribed and the counters are reset before the weight is computed and the
    /// mounds are hidden. In Instructor mode, SetNearestSandMound(0, 0) also hides the mounds of
    /// every shovel in the descriptor.
    /// </summary>
    private void ShovelManagerInitializer()
    {
        _shovelParameters.detector.OnMassVariation += OnMassVariation;
        currentLoad = loadPercent = currentNumOfParticles = 0;
        maxNumOfParticles = (int)(_shovelParameters.shovelLoadParameters.maxLoadWeight / particleWeight);
        CalculateWeight();
        HideSandMound();

        if (simMode == TellaDor.SimulatorModes.Mode.Instructor)
        {
            SetNearestSandMound(0f, 0);
        }

        // At 0.001 seconds, an emptying tick effectively happens on every frame.
        this.intervalToCheckEmptying = 0.001f;
        initialized = true;
    }

    /// <summary>
    /// Does nothing until initialised, and after that refreshes the digging flag on every vehicle
    /// update.
    /// </summary>
    public override void OnUpdate()
    {
        if (!initialized)
        {
            return;
        }
        
        this._isDigging = this.CheckIsShovelDigging(this._shovelParameters.deformableTerrainShovel.Native);
    }

    /// <summary>
    /// Only remote vehicles run emptying particles here.
    /// </summary>
    private void Update()
    {
        if (this._isRemoteVehicle)
        {
            this.UpdateEmptying();
        }
    }
    
    /// <summary>
    /// Returns true as soon as one terrain reports this shovel digging. A null list ends the loop
    /// at once, because the lifted comparison is false, and null entries count as not digging.
    /// </summary>
    private bool CheckIsShovelDigging(agxTerrain.Shovel shovel)
    {
        for (var index = 0; index < terrains?.Count; index++)
        {
            if (terrains[index]?.Native?.isDigging(shovel) == true)
            {
                return true;
            }
        }

        return false;
    }

    private void OnDestroy()
    {
        _shovelParameters.detector.OnMassVariation -= OnMassVariation;
    }

    public void Dispose()
    {
        _shovelParameters.detector.OnMassVariation -= OnMassVariation;
    }

    /// <summary>
    /// In Simulation mode, a count that falls by more than replayDownloadingDiff while not already
    /// emptying marks emptying, and any rise while emptying clears it. For example, going from 120
    /// to 100 starts emptying. After that the count is stored as an int, the weight is recomputed
    /// and the settle check starts if it isn't already running.
    /// </summary>
    void OnMassVariation(float numOfParticlesInShovel)
    {
        if (simMode == TellaDor.SimulatorModes.Mode.Simulation)
        {
            if (currentNumOfParticles > numOfParticlesInShovel && !_isDownloadingReplay)//Downloading
            {
                if (currentNumOfParticles - numOfParticlesInShovel > replayDownloadingDiff)
                {
                    _isDownloadingReplay = true;
                    SetIsDownloadingBool();
                }
            }
            else if (currentNumOfParticles < numOfParticlesInShovel && _isDownloadingReplay)
            {
                _isDownloadingReplay = false;
                SetIsDownloadingBool();
            }
        }
        
        currentNumOfParticles = (int)numOfParticlesInShovel;
        lastNumOfParticles = currentNumOfParticles;
        CalculateWeight();

        if (simMode == TellaDor.SimulatorModes.Mode.Simulation && !downloadingCoroutineOn)
        {
            StartCoroutine(nameof(CheckEqualLoad));
        }
    }

    /// <summary>
    /// For example, 100 particles at 50 each give 5000. With a max of 20000 that is a normalised
    /// load of 0.25, or 25 percent.
    /// </summary>
    void CalculateWeight()
    {
        currentLoad = currentNumOfParticles * particleWeight;
        LoadValueNormalized = currentLoad / _shovelParameters.shovelLoadParameters.maxLoadWeight;
        loadPercent = LoadValueNormalized * 100;
    }

    public void ResetContent()
    {
        currentNumOfParticles = 0;
        CalculateWeight();
    }

    public float GetCurrentLoad()
    {
        return currentLoad;
    }

    public float GetMaxLoad()
    {
        return _shovelParameters.shovelLoadParameters.maxLoadWeight;
    }
    
    /// <summary>
    /// Returns the maximum load, the same value as GetMaxLoad.
    /// </summary>
    public float GetOptimalLoad()
    {
        return _shovelParameters.shovelLoadParameters.maxLoadWeight;
    }

    public float GetOptimalLoadPercent()
    {
        return loadPercent;
    }

    public int GetCurrentNumOfParticles()
    {
        return currentNumOfParticles;
    }

    public int GetMaxPatricles()
    {
        return maxNumOfParticles;
    }

    /// <summary>
    /// Only divides the optimal load by 1000.
    /// </summary>
    public float GetOptimalLoadInTons()
    {
        return GetOptimalLoad() / 1000;
    }

    #region InterfaceILoadManager

    /// <summary>
    /// The ILoadManager bucket setters here do nothing, and GetPercentBucket always returns 0.
    /// </summary>
    public void SetPercentBucket(float percent)
    {
    }

    public void Set25PercentBucket()
    {}

    public void Set50PercentBucket()
    {}

    public void Set75PercentBucket()
    {}

    public void Set100PercentBucket()
    {}

    public float GetPercentBucket()
    {
        return 0;
    }
    #endregion

    /// <summary>
    /// value is a fraction of full, and it is compared with the previous fraction to set the
    /// emptying flag first. For the shovel whose ID matches, a mound index is chosen on
    /// _shovelParameters and the fraction is stored. Every other shovel in the descriptor has all
    /// of its mounds hidden.
    /// </summary>
    public void SetNearestSandMound(float value, int currShovelID)
    {
        //Download or upload loads
        _isDownloadingPI = loadPercentSync - value > downloadingDiff;
            
        foreach (var shovel in shovelDescriptor.shovels)
        {
            if (shovel.ID == currShovelID)
            {
                // For example, 0.01 hides all mounds, 0.5 picks index 3 and 1.2 picks index 6.
                if (value < 0.02) HideSandMound();
                else if (value < 0.1) SetSandMound(0);
                else if (value < 0.25) SetSandMound(1);
                else if (value < 0.45) SetSandMound(2);
                else if (value < 0.65) SetSandMound(3);
                else if (value < 0.85) SetSandMound(4);
                else if (value < 1.05) SetSandMound(5);
                else SetSandMound(6);

                loadPercentSync = value;
                
            }
            else
            {
                foreach (var sandMount in shovel.sandMounds)
                {
                    sandMount.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Each index step stands for 20 percent, which is what the method names count in.
    /// </summary>
    public void SetSandMound0()
        => SetSandMound(0);

    public void SetSandMound20()
        => SetSandMound(1);

    public void SetSandMound40()
        => SetSandMound(2);

    public void SetSandMound60()
        => SetSandMound(3);

    public void SetSandMound80()
        => SetSandMound(4);

    public void SetSandMound100()
        => SetSandMound(5);

    public void SetSandMound120()
        => SetSandMound(6);

    public void HideSandMound()
    {
        for (int i = 0; i < _shovelParameters.sandMounds.Length; i++)
        {
            _shovelParameters.sandMounds[i].SetActive(false);
        }
    }

    /// <summary>
    /// Activates only the mound at idx, and an index past the array leaves all of them hidden.
    /// </summary>
    private void SetSandMound(int idx)
    {
        for (int i = 0; i < _shovelParameters.sandMounds.Length; i++)
        {
            _shovelParameters.sandMounds[i].SetActive(i == idx);
        }
    }

    private bool IsEmptySync()
        => loadPercentSync <= 0;

    /// <summary>
    /// While the emptying flag is set, each tick spawns up to numOfParticlesToDowloadPerFrame
    /// particles. They appear at random points within plus or minus bucketHalfWidth in x and z
    /// around the emptying point. Nothing here lowers loadPercentSync, so emptying goes on until a
    /// new fraction arrives.
    /// </summary>
    private void UpdateEmptying()
    {
        if (_isDownloadingPI)
        {
            currentTime += Time.deltaTime;
            
            if (currentTime >= intervalToCheckEmptying)
            {
                currentTime = 0;

                for (int i = 0; i < numOfParticlesToDowloadPerFrame; i++)
                {
                    if (!IsEmptySync())
                    {
                        var emptyPosition = _shovelParameters.emptying.transform.position;
                        float randomEmptyPosX = UnityEngine.Random.Range(-bucketHalfWidth, bucketHalfWidth);
                        float randomEmptyPosZ = UnityEngine.Random.Range(-bucketHalfWidth, bucketHalfWidth);

                        emptyPosition.x += randomEmptyPosX;
                        emptyPosition.z += randomEmptyPosZ;

                        _shovelParameters.emptying.GenerateParticleAt(emptyPosition);
                    }
                    else
                        _shovelParameters.emptying.StopParticlesGenaration();
                }
            }
        }
        else
        {
            _shovelParameters.emptying.StopParticlesGenaration();
        }
    }
    
    /// <summary>
    /// Sets isDownloadingLoad to whether any load remains, but only on a tick where the interval
    /// has passed. Between ticks the flag is left as it was. When replay emptying is off, the flag
    /// is always cleared.
    /// </summary>
    private void SetIsDownloadingBool()
    {
        if (_isDownloadingReplay)
        {
            currentTime += Time.deltaTime;
            
            if (currentTime >= intervalToCheckEmptying)
            {
                currentTime = 0;

                for (int i = 0; i < numOfParticlesToDowloadPerFrame; i++)
                {
                    if (currentLoad != 0f)
                    {
                        _shovelParameters.isDownloadingLoad = true;
                    }
                    else
                    {
                        _shovelParameters.isDownloadingLoad = false;
                    }
                }
            }
        }
        else
        {
            _shovelParameters.isDownloadingLoad = false;
        }
    }

    /// <summary>
    /// Waits at least 0.5 seconds and keeps waiting while the stored and current counts differ. It
    /// then ends replay emptying and releases the guard.
    /// </summary>
    IEnumerator CheckEqualLoad()
    {
        downloadingCoroutineOn = true;
        yield return new WaitForSeconds(TIMETOCHECKSAMELOAD);

        while (lastNumOfParticles != GetCurrentNumOfParticles())
        {
            yield return new WaitForSeconds(TIMETOCHECKSAMELOAD);
        }//Same load
        
        _isDownloadingReplay = false;
        SetIsDownloadingBool();
        downloadingCoroutineOn = false;
    }

    /// <summary>
    /// Ignored until initialised. In Instructor mode, the shovel with the matching ID first becomes
    /// the active parameters, so the mound change applies to its meshes. If no shovel matches, the
    /// current parameters stay.
    /// </summary>
    public void SetLoadPercentage(float percentage, int currShovelID)
    {
        if (!initialized)
        {
            return;
        }

        if (simMode == TellaDor.SimulatorModes.Mode.Instructor)
        {
            foreach (var shovel in shovelDescriptor.shovels)
            {
                if (shovel.ID == currShovelID)
                    _shovelParameters = shovel;
            }
        }
        SetNearestSandMound(percentage, currShovelID);
    }

    /// <summary>
    /// Returns 0 when no parameters have been set yet.
    /// </summary>
    public int GetParamID()
    {
        if (_shovelParameters == null)
        {
            return 0;
        }

        return _shovelParameters.ID;
    }

    public override void Shutdown()
    {
        base.Shutdown();
        _shovelParameters.detector.OnMassVariation -= OnMassVariation;
    }
}
