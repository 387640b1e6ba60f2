/*
 * Connects the AGX deformable terrains in the scene to the vehicles that dig into them, and keeps
 * a simulator host and an instructor client in step over the network. After Resolve supplies the
 * injected services, InitializeInScene gathers the scene's terrains, height fields and unload zone
 * checkers. It applies particle and material settings, wires shovels, buckets and particle
 * detectors for the current mode, then creates a DeformableTerrainManager and registers network
 * handlers. In Simulator mode the host answers an initial-status request, then streams batched
 * vertex changes, terrain resets and particle mass variations to that one client. In Instructor
 * mode the client sends its vehicle id once, requests the initial status, and applies incoming
 * heights, updates and resets through the terrain manager.
 */
namespace TellaDor.Services.DeformableTerrains
{
	using System;
	using System.Linq;
	using System.Collections;
	using System.Collections.Generic;
    using agx;
    using AGXUnity;
    using AGXUnity.Collide;
    using AGXUnity.Model;
    using TellaDor.Configuration;
    using TellaDor.Services.Algoryx;
    using TellaDor.Services.Network;
    using TellaDor.Services.Network.Messages;
    using TellaDor.SimulatorModes;
	using TellaDor.Vehicles;
	using UnityEngine;
	using UnityEngine.Networking;
    using Zenject;
	using VehicleDynamics;
    using VehicleFactory;

    /// <summary>
    /// Unity component acting as a scene service. FinalizeInScene and NetDispose use fields that
    /// InitializeInScene sets, so that call must have completed before them.
    /// </summary>
    public class DeformableTerrainAGXService : MonoService, IDeformableTerrainsOperationsService
	{

		/// <summary>
		/// Copied once in Resolve, so every later branch follows the mode active at injection time.
		/// </summary>
		private Mode _simulatorMode;
		private IVehicleService _vehicleService;
		private IVehicleConfigurationParserService _vehicleConfigurationService;
		private IConfiguration _configuration;
		private ISceneReplayService _replayService;
		private SceneryCargoManager sceneryCargoManager;
		private ILoadManager userLoadManager;

		/// <summary>
		/// Snapshots taken by FindObjectsOfType during InitializeInScene, so objects added to the
		/// scene later are not included. Index 0 of the terrain list is the terrain given to
		/// buckets and particle detectors.
		/// </summary>
		private List<DeformableTerrain> _deformableTerrains;
		private List<HeightField> _heightFields;
		private List<UnloadZoneChecker> _unloadZoneChecker;

		[Inject]
		private DiContainer diContainer;
		[Inject]
		private INetworkMessageService netService;
		[Inject]
		private IAlgoryxCollisionsService _collisionsService;
		/// <summary>
		/// Ids returned when the instructor registers its client handlers; NetDispose needs them to
		/// unregister those exact handlers.
		/// </summary>
		private NetworkMessageID initialStatusMessageId;
		private NetworkMessageID tileModifiedMessageId;
		private NetworkMessageID terrainResetMessageId;
		private ShovelDescriptor _shovelDescriptor;
		/// <summary>
		/// Set once the instructor's vehicle id has been sent, which blocks any further sends.
		/// </summary>
		private bool _initialrequest = false;
        private DeformableTerrainManager _terrainManager;
		/// <summary>
		/// Last tile-modified message received on the instructor side.
		/// </summary>
		private AGXTerrainStatusNetMessage deformableTerrainStatus;

		/// <summary>
		/// Connection of the client that requested the initial status, and null until then.
		/// SendMassVariation checks it for null, while the vertex and reset senders use it as is.
		/// Only one client is tracked, so a later request replaces it.
		/// </summary>
		private NetworkConnection clientConnection = null; 
		public int heightPrecisionOnNet = 1000; 
		[SerializeField] 
		private float sendInterval = 0.1f; 
        [SerializeField] 
		private int verticesMaxByteSize = 8000; 
        /// <summary>
        /// True while a SendTerrainUpdatesCoroutine is running, so at most one batch is in flight.
        /// </summary>
        private bool isSending = false; 
		/// <summary>
		/// Vertices waiting to be sent, keyed by terrain id, x and y, so repeated changes to one
		/// vertex keep only its latest height.
		/// </summary>
		private Dictionary<(int, int, int), float> pendingVertices = new(); 
		/// <summary>
		/// Instructor vehicle body registered with the collisions service, kept so NetDispose can
		/// unregister it.
		/// </summary>
		private RigidBody _instructorRb;

		/// <summary>
		/// FX managers of the main vehicle, initialized only in Simulator mode.
		/// </summary>
		private ParticlesFXManager[] _particlesFXManagers; 

		public event Action IsVehiclePoolReady;


		#region Service_Methods
		
		public override string ServiceName { get { return "DeformableTerrainAGXService"; } }
	
		public override event ServiceReady OnServiceReady;
		public override event ServiceInitializationFailed OnServiceFailed;

		public event EventHandler<DeformableTerrainService.TileModifiedEventArgs> TileModifiedTerrain;

		public event EventHandler<ParticlesData> Replay_ParticlesModify;

		[Inject]
		public void Resolve(IVehicleService vehicleService, ISimulatorModes simulatorModes, IVehicleConfigurationParserService parser, IConfiguration configuration, [InjectOptional] ISceneReplayService replayService)
		{
			_vehicleService = vehicleService;
			_simulatorMode = simulatorModes.Mode;
			_vehicleConfigurationService = parser;
			_configuration = configuration;
			_replayService = replayService;
		}

		/// <summary>
		/// Initialize Service.
		/// </summary>
		/// <param name="exerciseConfiguration"> Current exercise configuration. </param>
		public void InitializeInScene(IExerciseConfiguration exerciseConfiguration)
		{
			// A second instance reports Initialization_Error with ServiceIsAlreadyInstanced and
			// returns without touching the scene or setting IsServiceReady.
			if ( CheckInstance() )
			{
				OnServiceFailed?.Invoke(this, ServiceErrorType.Initialization_Error, (short)AdditionalErrorCodes.ServiceIsAlreadyInstanced, string.Format("Service {0} has been instanced twice", ServiceName));
				return;
			}

			_deformableTerrains = new List<DeformableTerrain>(FindObjectsOfType<DeformableTerrain>());
			_heightFields = new List<HeightField>(FindObjectsOfType<HeightField>());
			_unloadZoneChecker = new List<UnloadZoneChecker>(FindObjectsOfType<UnloadZoneChecker>());

			// Both settings arrive as strings and are parsed here; a value that fails to parse
			// throws, so the service never becomes ready.
			float size = float.Parse(_configuration.GetValue("Configuration_ParticleSize"));
			bool createParticles = bool.Parse(_configuration.GetValue("Configuration_Create_Particles_Enabled"));
			SetDeformableTerrainProperties(size, createParticles);

			if (_simulatorMode == Mode.Simulator)
			{
				// Simulator mode wires the locally driven vehicle. Every shovel's SandAmountGO
				// starts hidden, shovels are added to all terrains, then the vehicle's buckets,
				// shovels, blade and particle detectors get their terrain references.
				_shovelDescriptor      = _vehicleService.MainVehicle.GetComponentInVehicle<ShovelDescriptor>();
				userLoadManager        = _vehicleService.MainVehicle.GetComponentInVehicle<ILoadManager>();
				float loadPercentage   = _vehicleConfigurationService.MotorVehicleParsedSettings.loadPercentage;
                foreach (ShovelParameters paramenters in _shovelDescriptor.shovels)
                {
                    paramenters.SandAmountGO.SetActive(false);
                }
                AddShovelReferencesToDeformableTerrains();
                AddDeformableTerrainsReferencesInSIM(loadPercentage);
				// A component on the same GameObject. Simulator mode initializes it here with no
				// network service, while Instructor mode initializes it in InitNet with
				// netService.
				sceneryCargoManager = GetComponent<SceneryCargoManager>();
				sceneryCargoManager.InitializedByService(this, null, _vehicleService, true, _simulatorMode);
                _particlesFXManagers = _vehicleService.MainVehicle.GetComponentsInVehicle<ParticlesFXManager>(); 
                foreach (ParticlesFXManager fxManager in _particlesFXManagers)
                { 
                    fxManager?.InitializeByServiceSIM(); 
                }
            }
			else if (_simulatorMode == Mode.Instructor)
			{
                // Instructor mode takes shovels from the remote motor vehicle's graphic copy, so
                // terrain contact comes from the vehicle mirrored from the simulator.
                _shovelDescriptor = _vehicleService.RemoteMotorVehicle.GetComponentInGraphicVehicle<ShovelDescriptor>();
                float loadPercentage = _vehicleConfigurationService.MotorVehicleParsedSettings.loadPercentage;
                AddShovelReferencesToDeformableTerrains();
                AddDeformableTerrainsReferencesInPI(loadPercentage);
            }
            else if (_simulatorMode == Mode.Replay)
            {
                // Replay uses the shovels of the first replayed graphic vehicle and wires no
                // buckets or detectors.
                _shovelDescriptor = _replayService.GraphicVehicles[0].GetComponentInChildren<ShovelDescriptor>();
                AddShovelReferencesToDeformableTerrains();
            }

            // The manager must exist before InitNet, because the network handlers and update
            // subscriptions go through it.
            _terrainManager = diContainer.InstantiateComponent<DeformableTerrainManager>(gameObject);
            _terrainManager.Initialize();
			InitNet();

			IsServiceReady = true;
			OnServiceReady?.Invoke(this);
		}

		/// <summary>
		/// For each terrain, applies the user vehicle's AGX terrain material, the optional trench
		/// settings, particle size scaling and particle creation. The loop returns at the first
		/// terrain whose Native is null, so that terrain and any after it keep their previous
		/// properties.
		/// </summary>
		private void SetDeformableTerrainProperties(float size, bool createParticles)
		{
			if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
				return;

			foreach (DeformableTerrain dterrain in _deformableTerrains)
            {
				if (dterrain.Native == null)
					return;

				AGXVehicleParametersData vehicleAGXParameters = _vehicleConfigurationService.UserVehicle.AGXVehicleParameters;
				if(vehicleAGXParameters != null)	
				{
					dterrain.TerrainMaterial = vehicleAGXParameters.DeformableTerrainMaterial;
					if(vehicleAGXParameters.EnableMaterialTrenchProperties)
					{
						SetMaterialTrenchProperties(dterrain);
					}
				}

				agxTerrain.TerrainProperties property = dterrain.GetProperties();
				property.setSoilParticleSizeScaling(size);
				property.setCreateParticles(createParticles);
			}
		}

		/// <summary>
		/// Clears soil particles on every terrain collected at initialization; with no terrains it
		/// does nothing.
		/// </summary>
		public void ClearAllParticlesFromDeformableTerrain()
		{
			if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
				return;

			foreach (DeformableTerrain dterrain in _deformableTerrains)
            {
				dterrain.Native.clearAllSoilParticles();
			}
		}

		/// <summary>
		/// Add Deformable terrains to the particle detector.
		/// </summary>
		private void AddDeformableTerrainsReferencesInPI(float initLoadPercentage)
		{
			// Instructor side, where both the remote graphic vehicle and the local main vehicle
			// are wired. Buckets and particle detectors receive only the first terrain. Shovel
			// managers receive the first shovel and the whole terrain list, with their boolean
			// true for the remote vehicle and false for the local one.
			if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
				return;

			IRemoteVehicleHelper remoteMVH = _vehicleService.RemoteMotorVehicle;
			IUserVehicle userMVH = _vehicleService.MainVehicle;

			BucketManager remoteBucketManager   = remoteMVH.GraphicVehicle.GetComponentInChildren<BucketManager>();
			ShovelManager remoteShovelManager   = remoteMVH.GraphicVehicle.GetComponentInChildren<ShovelManager>();
			AGXParticlesDetector remoteParticlesDetector    = remoteMVH.GraphicVehicle.GetComponentInChildren<AGXParticlesDetector>();
			ParticlesFXManager[] remoteParticlesFXManagers = remoteMVH.GraphicVehicle.GetComponentsInChildren<ParticlesFXManager>(); 

			remoteBucketManager?.InitializedByService(_deformableTerrains[0],  _simulatorMode, _configuration, initLoadPercentage, false, false);
			remoteShovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains, true, _simulatorMode);
			remoteParticlesDetector?.SetDeformableTerrain(_deformableTerrains[0]);

			BucketManager bucketManager   = userMVH.GetComponentInVehicle<BucketManager>();
			ShovelManager shovelManager   = userMVH.GetComponentInVehicle<ShovelManager>();
			AGXParticlesDetector particlesDetector    = userMVH.GetComponentInVehicle<AGXParticlesDetector>();

			bucketManager?.InitializedByService(_deformableTerrains[0],  _simulatorMode, _configuration, initLoadPercentage, false, true);
			shovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains, false, _simulatorMode);
			particlesDetector?.SetDeformableTerrain(_deformableTerrains[0]);

        }

		/// <summary>
		/// Add Deformable terrains to the particle detector.
		/// </summary>
		private void AddDeformableTerrainsReferencesInSIM(float initLoadPercentage)
		{
			// Simulator side, where only the main vehicle is wired. Unlike the instructor path,
			// every particle detector on the vehicle gets the first terrain, and a
			// BladeMassDetector, if present, receives all terrains.
			if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
				return;

			IUserVehicle userMVH = _vehicleService.MainVehicle;

			BucketManager bucketManager   = userMVH.GetComponentInVehicle<BucketManager>();
			ShovelManager shovelManager   = userMVH.GetComponentInVehicle<ShovelManager>();
			AGXParticlesDetector[] particlesDetectors    = userMVH.GetComponentsInVehicle<AGXParticlesDetector>();
			BladeMassDetector bladeMassDetector = userMVH.GetComponentInVehicle<BladeMassDetector>();

			bucketManager?.InitializedByService(_deformableTerrains[0],  _simulatorMode, _configuration, initLoadPercentage, false, false);
			shovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains, false, _simulatorMode);
			bladeMassDetector?.InitializedByService(_deformableTerrains);

			foreach (AGXParticlesDetector particlesDetector in particlesDetectors)
            {
				particlesDetector?.SetDeformableTerrain(_deformableTerrains[0]);
            }
		}

		/// <summary>
		/// Add the shovels to the deformable terrain materials
		/// </summary>
		private void AddShovelReferencesToDeformableTerrains()
		{
			// Every shovel is added to every terrain, so two terrains and three shovels give six
			// Add calls. A missing descriptor, an empty shovel array or no terrains only logs an
			// error.
			if (_shovelDescriptor != null && _shovelDescriptor.shovels.Length != 0 && _deformableTerrains.Count > 0)
			{
				foreach(DeformableTerrain dterrain in _deformableTerrains)
				{
					foreach(ShovelParameters parameters in _shovelDescriptor.shovels)
					{
						dterrain.Add(parameters.deformableTerrainShovel);
						print("ShovelManagerInitializer: Shovel added " + parameters.deformableTerrainShovel);
					}
				}
			}
			else
			{
				Debug.LogError("DeformableTerrainAGXService: Shovel not found at shovelDescriptor or not found DeformableTerrain.");
			}
		}

		private void SetMaterialTrenchProperties(DeformableTerrain dterrain)
		{
			// Changes the repose-angle delta of the native terrain material's bulk properties and
			// the terrain compaction. Called only when EnableMaterialTrenchProperties is set.
			dterrain.Native.getTerrainMaterial().getBulkProperties().setDeltaReposeAngle(0.2617993950843811);
			dterrain.Native.setCompaction(1.05);
		}

		/// <summary>
		/// Finalize Service in Scene.
		/// </summary>
		public void FinalizeInScene()
		{
			// Network handlers are removed first. The cargo manager is assigned only in Simulator
			// and Instructor modes, hence the null check.
			NetDispose();

			if (ObjectUtil.IsNotNull(sceneryCargoManager))
			{
				sceneryCargoManager.Dispose();
			}
		}

		/// <summary>
		/// Event triggered on exercise end.
		/// </summary>
		public void OnExerciseEndInScene()
		{
		}

		public ISceneryCargoManager GetSceneryCargoManager()
        {
			return sceneryCargoManager;
        }

		public ILoadManager GetUserLoadManager()
        {
			// Assigned only in Simulator mode; null in the other modes.
			return userLoadManager;
        }

        public void RegisterTerrain(DeformableTerrain terrain)
        {
		}

		public void RegisterTerrainModifier(TerrainModifier modifier)
		{
		}

		public void UnregisterTerrain(DeformableTerrain terrain)
		{
		}

		public void UnregisterTerrainModifier(TerrainModifier modifier)
		{
		}

		public void NetNotifyMeshTileModified(int zoneid, int tileindex)
		{
		}

		public void ApplyReplayMessageDataToTerrain(int zoneID, int[] compressedData)
		{
        }

        public void ApplyReplayMessageDataToParticles(ParticlesData data)
		{
		}

		public void RestoreTerrainInitialStatus()
		{
		}

		public void ResetParticlesData()
		{
		}

		public void ParticlesPause(bool enable)
		{
		}

		public void NotifyTileModified(int zoneid, int tileindex)
		{
		}

		public List<DeformableTerrain> GetDeformableTerrains()
		{
			// Returns the service's own list, so changes made by a caller affect it.
			return _deformableTerrains;
		}

		public List<HeightField> GetHeightFields()
		{
			return _heightFields;
		}

		public List<UnloadZoneChecker> GetUnloadZoneCheckers()
		{
			return _unloadZoneChecker;
		}

		#endregion

		public DeformableTerrainManager TerrainManager => _terrainManager;

		#region Service_Network
		/// <summary>
		/// Init net handlers
		/// </summary>
		private void InitNet()
		{
			// The simulator acts as server: it waits for the instructor vehicle's id and for
			// initial-status requests, and subscribes to particle mass changes right away.
			if (_simulatorMode == Mode.Simulator)
			{
				netService.RegisterServerMessageHandler(NetMessageType.INSTRUCTOR_VEHICLE_NETID, ReceiveNetIdVehicle); 
				netService.RegisterServerMessageHandler(NetMessageType.DEFORMABLEMESH_INITIALSTATUS, InitialStatusRequested); 
				SetUpSendMassVariation();
			}
			else if(_simulatorMode == Mode.Instructor)
			{
				// The instructor acts as client. It sends its own vehicle id and the
				// initial-status request, then registers the three response handlers, whose ids
				// are kept for NetDispose.
				sceneryCargoManager = GetComponent<SceneryCargoManager>();
				sceneryCargoManager.InitializedByService(this, netService, _vehicleService, false, _simulatorMode);

				netService.RegisterServerBroadcastOthers<NetIdentityNetMessage>(NetMessageType.INSTRUCTOR_VEHICLE_NETID);
				SendNetIdVehicle();
				netService.ClientSendMessageToServer(NetMessageType.DEFORMABLEMESH_INITIALSTATUS, new EmptyNetMessage());
				initialStatusMessageId = netService.RegisterClientMessageHandler<AGXTerrainStatusNetMessage>(NetMessageType.DEFORMABLEMESH_INITIALSTATUS, InitialStatusReceived); 
				tileModifiedMessageId  = netService.RegisterClientMessageHandler<AGXTerrainStatusNetMessage>(NetMessageType.DEFORMABLEMESH_TILEMODIFIED,  UpdatedStatusReceived); 
				terrainResetMessageId  = netService.RegisterClientMessageHandler<IntNetMessage>(NetMessageType.DEFORMABLEMESH_TERRAINRESET,  TerrainResetReceived); 
			} 
		}

		/// <summary>
		/// Remove handlers
		/// </summary>
		private void NetDispose()
		{
			// Reverses InitNet for the current mode. In Simulator mode it also drops the terrain
			// update subscription, the mass-variation handlers and the instructor rigid body
			// registration.
			if (_simulatorMode == Mode.Simulator)
			{
				netService.UnRegisterServerMessageHandler(NetMessageType.INSTRUCTOR_VEHICLE_NETID);
				netService.UnRegisterServerMessageHandler(NetMessageType.DEFORMABLEMESH_INITIALSTATUS);
				_terrainManager.UnsubscribeFromTerrainUpdates(HandleOnTerrainModified, HandleOnTerrainReset);
				foreach (AGXParticlesDetector particlesDetector in _vehicleService.MainVehicle.GetComponentsInVehicle<AGXParticlesDetector>())
					particlesDetector.OnMassVariation -= SendMassVariation;

				if (_instructorRb != null)
					_collisionsService.DesregisterDynamicRigidBody(_instructorRb);
			}
			else if(_simulatorMode == Mode.Instructor)
			{
				netService.UnRegisterClientMessageHandler(initialStatusMessageId);
				netService.UnRegisterClientMessageHandler(tileModifiedMessageId);
				netService.UnRegisterClientMessageHandler(terrainResetMessageId);
			} 
		}
		#endregion

		private void ReceiveNetIdVehicle(NetworkMessage netmsg)
		{
			// Maps the instance id sent by the instructor to the local copy of that object through
			// ClientScene, then wires it as a digging vehicle on the simulator.
			NetIdentityNetMessage msg = netmsg.ReadMessage<NetIdentityNetMessage>();
			GameObject remoteGo = ClientScene.FindLocalObject(msg.instanceId);
			InitializeInstructorVehicle(remoteGo);
		}

		private void InitializeInstructorVehicle(GameObject remoteGo)
		{
			// With no terrains this does nothing. Otherwise it refreshes the mass-variation
			// handlers and gives the instructor vehicle's bucket, shovel and particle detector the
			// same references as a local vehicle. It also adds the vehicle's unload zone container
			// to the cargo manager, forces a load sync and registers the vehicle's body for
			// collisions.
			if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
				return;

			SetUpSendMassVariation();
			
			// Get Components
			BucketManager   bucketManager   = remoteGo.GetComponentInChildren<BucketManager>();
			ShovelManager   shovelManager   = remoteGo.GetComponentInChildren<ShovelManager>();
			AGXParticlesDetector    particlesDetector    = remoteGo.GetComponentInChildren<AGXParticlesDetector>();
			float loadPercentage   = _vehicleConfigurationService.MotorVehicleParsedSettings.loadPercentage;
			
			// Initialize Components
			bucketManager?.InitializedByService(_deformableTerrains[0], _simulatorMode, _configuration, loadPercentage, false, false);
			shovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains, true, _simulatorMode);
			particlesDetector?.SetDeformableTerrain(_deformableTerrains[0]);

			UnloadZoneContainer unloadZoneContainerIns = remoteGo.GetComponentInChildren<UnloadZoneContainer>();
            if(unloadZoneContainerIns != null)
            {
                sceneryCargoManager.AddedInstructorUnloadZoneContainerToSIM(unloadZoneContainerIns);
            }

			LoadManagerSync loadManagerSync	= _vehicleService.MainVehicle.GetComponentInVehicle<LoadManagerSync>();	
			if(loadManagerSync != null)
			{
				loadManagerSync.ForceSendLoadSync();
			}

			RigidBody rb = remoteGo.GetComponent<RigidBody>();
			// Stored so NetDispose can unregister it; a later id message overwrites the stored
			// body.
			_instructorRb = rb;
			_collisionsService.RegisterDynamicRigidBody(rb, rb.GetComponent<MultiTag>());
		}

		#region OperatorNetMethods
		private void InitialStatusRequested(NetworkMessage netmsg)
		{
			// StartCoroutine runs SendTerrainInitialStatus up to its first yield at once, so every
			// initial message goes out before the connection is stored and the terrain update
			// subscription starts.
			StartCoroutine(SendTerrainInitialStatus(netmsg));
			clientConnection = netmsg.conn;
			
			_terrainManager.SubscribeToTerrainUpdates(HandleOnTerrainModified, HandleOnTerrainReset);
		}

		private IEnumerator SendTerrainInitialStatus(NetworkMessage netmsg)
		{
			// Sends one message per registered terrain to the requesting connection, each holding
			// the compressed vertices modified since connection.
			foreach (KeyValuePair<int, DeformableTerrain> terrain in _terrainManager.DeformableTerrains)
            {
				AGXTerrainStatusNetMessage message = new AGXTerrainStatusNetMessage
				{
					Data = new AGXTerrainStatusData()
					{
						terrainId = terrain.Key,
						modifiedVertices = DeformableTerrainManager.CompressModifiedVertices(_terrainManager.ModifiedVerticesSinceConnection(terrain.Key))
					}
				};
				netService.ServerSendMessageToClient(netmsg.conn, NetMessageType.DEFORMABLEMESH_INITIALSTATUS, message);
            }
			yield return new WaitForSeconds(0.5f);
		}

		private void HandleOnTerrainModified(int terrainId, List<TerrainVertex> modifiedVertices)
        {
			foreach(TerrainVertex v in modifiedVertices)
            {
				 // Example: heights 2.0 then 2.5 for vertex (1, 4, 7) before a send leave one
				 // entry holding 2.5.
				 pendingVertices[(terrainId, v.x, v.y)] = v.height;
            }

            // While a batch is in flight, changes only accumulate; the running coroutine picks
            // them up when it finishes.
            if (!isSending)
                StartCoroutine(SendTerrainUpdatesCoroutine(terrainId));
        }

        /// <summary>
        /// Sends one batch for one terrain. It takes all pending vertices for terrainId, removes
        /// them from the dictionary and compresses them. It sends the result if it fits
        /// verticesMaxByteSize, then waits sendInterval. An oversized batch is logged and not sent,
        /// and its vertices are already removed. When finished, it starts a new batch for the
        /// terrain of the first remaining pending key, so changes to other terrains wait their
        /// turn.
        /// </summary>
        private IEnumerator SendTerrainUpdatesCoroutine(int terrainId)
        {
            isSending = true;

            // Construir la lista de vértices para este envío
            List<TerrainVertex> verticesToSend = pendingVertices.Where(kv => kv.Key.Item1 == terrainId).Select(kv => new TerrainVertex(kv.Key.Item2, kv.Key.Item3, kv.Value)).ToList();

            // Limpiar cambios acumulados
            foreach (TerrainVertex v in verticesToSend)
                pendingVertices.Remove((terrainId, v.x, v.y));

            // Comprimir en bloque
            byte[] compressed = DeformableTerrainManager.CompressModifiedVertices(verticesToSend);

            if (compressed.Length <= verticesMaxByteSize)
            {
                SendAGXTerrainStatusMessage(terrainId, compressed);
                yield return new WaitForSeconds(sendInterval);
            }
            else
            {
                Debug.LogError($"Compressed vertices length over {verticesMaxByteSize} bytes. Not sending to avoid net error.");
                yield return null;
            }

            // Cleared before the follow-up batch starts, which sets it again on its first line.
            isSending = false;

            // Enviar lo acumulado durante la espera
            if (pendingVertices.Count > 0)
                StartCoroutine(SendTerrainUpdatesCoroutine(pendingVertices.Keys.First().Item1));
        }

        private void SendAGXTerrainStatusMessage(int terrainId, byte[] data)
        {
            AGXTerrainStatusNetMessage message = new AGXTerrainStatusNetMessage
            {
                Data = new AGXTerrainStatusData
                {
                    terrainId = terrainId,
                    modifiedVertices = data
                }
            };
            netService.ServerSendMessageToClient(clientConnection, NetMessageType.DEFORMABLEMESH_TILEMODIFIED, message);
        }

		/// <summary>
		/// Forwards a reset terrain id to the client; the instructor treats a negative id as a
		/// reset of all terrains.
		/// </summary>
		private void HandleOnTerrainReset(int terrainId)
        {
			IntNetMessage message = new IntNetMessage(terrainId);
			netService.ServerSendMessageToClient(clientConnection, NetMessageType.DEFORMABLEMESH_TERRAINRESET, message);
        }

        /// <summary>
        /// Removing before adding keeps one SendMassVariation handler per detector, although this
        /// runs both in InitNet and each time an instructor vehicle is initialized.
        /// </summary>
        private void SetUpSendMassVariation()
        {
			AGXParticlesDetector[] particlesDetectors    = _vehicleService.MainVehicle.GetComponentsInVehicle<AGXParticlesDetector>();
			foreach (AGXParticlesDetector particlesDetector in particlesDetectors)
			{
				particlesDetector.OnMassVariation -= SendMassVariation;
				particlesDetector.OnMassVariation += SendMassVariation;
			}
        }

		private void SendMassVariation(float mass)
        {
			// Mass changes are dropped until a client has requested the initial status and set
			// clientConnection.
			if(clientConnection != null)
            {
				FloatNetMessage message = new FloatNetMessage(mass);
				netService.ServerSendMessageToClient(clientConnection, NetMessageType.MASS_VARIATION, message);
			}	
        }
		#endregion
		#region PerspectiveNetMethods
		private void SendNetIdVehicle()
		{
			// The vehicle id goes to the server at most once per service instance.
			if (_initialrequest)
			{
				return;
			}
			NetworkInstanceId netId = _vehicleService.MainVehicle.GetComponentInVehicle<NetworkIdentity>().netId;
			netService.ClientSendMessageToServer(NetMessageType.INSTRUCTOR_VEHICLE_NETID, new NetIdentityNetMessage(netId));
			_initialrequest = true;
		}

		private void InitialStatusReceived(BaseNetMessage message)
		{
			AGXTerrainStatusNetMessage terrainStatus = message as AGXTerrainStatusNetMessage;
			// Initial status is decompressed here and applied as heights, whereas tile updates are
			// handed to the manager still compressed.
			List<TerrainVertex> modifiedVertices = DeformableTerrainManager.DecompressModifiedVertices(terrainStatus.Data.modifiedVertices);
			_terrainManager.SetTerrainHeights(terrainStatus.Data.terrainId, modifiedVertices);
		}

        private void UpdatedStatusReceived(BaseNetMessage message)
        {
			deformableTerrainStatus = message as AGXTerrainStatusNetMessage;
			SetDeformableTerrainStatus(deformableTerrainStatus);
		}

		private void TerrainResetReceived(BaseNetMessage message)
        {
			IntNetMessage intMessage = message as IntNetMessage;
			// A value of zero or more resets that terrain id; a negative value resets every
			// terrain.
			if(intMessage.value >= 0)
			{
				_terrainManager.ResetTerrainHeights(intMessage.value);		
			}			
			else
			{
				_terrainManager.ResetAllTerrainHeights();
			}
		}

		/// <summary>
		/// Set the deformable terrains modified by the instructor.
		/// </summary>
		/// <param name="deformableTerrainStatus"> Message containing the modified vertices of a deformable terrain. </param>
		private void SetDeformableTerrainStatus(AGXTerrainStatusNetMessage deformableTerrainStatus)
		{
			_terrainManager.SetModifiedVertices(deformableTerrainStatus.Data.terrainId, deformableTerrainStatus.Data.modifiedVertices);
		}
		#endregion
	}
}
