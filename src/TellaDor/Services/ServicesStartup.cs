/*
 * Starts a station from the services object in its scene. Start reads the settings file, parses
 * the mode and starts networking. It then binds each service in a new Zenject container, adding
 * the replay service only in Replay mode, and injects every root object of the active scene. A
 * coroutine waits one frame, spawns the vehicle, adds the AGX asset step and loads the exercise.
 * It then initializes the scene's terrain services and steps in that order. OnDestroy finalizes
 * them when the scene closes.
 */
namespace TellaDor.Services
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using TellaDor.Configuration;
	using TellaDor.Services.Algoryx;
	using TellaDor.Services.Network;
	using TellaDor.SimulatorModes;
	using TrainingManager;
	using UnityEngine;
	using UnityEngine.SceneManagement;
	using VehicleFactory;
	using Zenject;

	/// <summary>
	/// The start of a station, on the scene's services object: binds the services, injects the scene,
	/// spawns the vehicle and sets up the exercise.
	/// </summary>
	public class ServicesStartup : MonoBehaviour
	{
		[SerializeField]
		private string settingsFile = "Settings/simulator.json";

		private IConfiguration configuration;
		private VehicleService vehicleService;
		private IDeformableTerrainsOperationsService[] terrainsServices = new IDeformableTerrainsOperationsService[0];
		private readonly List<BaseTrainingManagerStep> steps = new List<BaseTrainingManagerStep>();

		public DiContainer Container { get; private set; }

		public string SettingsFile { get => settingsFile; set => settingsFile = value; }

		/// <summary>
		/// Settings paths are relative to the application folder; for example, the default becomes
		/// BaseDirectory combined with Settings/simulator.json.
		/// </summary>
		private static string FullPath(string file) => Path.Combine(AppContext.BaseDirectory, file);

		private void Start()
		{
			configuration = new Configuration(FullPath(settingsFile));
			ISimulatorModes simulatorModes = new SimulatorModes(configuration);
			NetworkMessageService netService = gameObject.AddComponent<NetworkMessageService>();
			// Networking starts before binding, so components injected below receive a service
			// that is already listening or connecting.
			netService.Initialize(simulatorModes.Mode, configuration);
			vehicleService = new VehicleService();

			Container = new DiContainer();
			Container.BindInstance(configuration);
			Container.BindInstance(simulatorModes);
			Container.BindInstance<INetworkMessageService>(netService);
			Container.BindInstance<IVehicleService>(vehicleService);
			Container.BindInstance<ILocalizationService>(new LocalizationService(FullPath(configuration.GetValue("LocalizationFile"))));
			Container.BindInstance<IGUIService>(new GUIService());
			Container.BindInstance<IVehicleConfigurationParserService>(new VehicleConfigurationParserService(FullPath(configuration.GetValue("VehicleSettingsFile"))));
			Container.BindInstance<IAlgoryxCollisionsService>(new AlgoryxCollisionsService());
			Container.BindInstance<ITrainingManagerService>(new TrainingManagerService());
			// Container.Instantiate fills the creation service's injected container field;
			// creating it with new would leave that field null.
			Container.BindInstance<IGameObjectCreationService>(Container.Instantiate<GameObjectCreationService>());
			if (simulatorModes.Mode == Mode.Replay)
			{
				Container.BindInstance<ISceneReplayService>(new SceneReplayService());
			}

			// Only the active scene's root objects are injected, so the station's scene must be
			// active when Start runs.
			foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
			{
				Container.InjectGameObject(root);
			}
			StartCoroutine(StartExercise());
		}

		private IEnumerator StartExercise()
		{
			// Once every object of the scene has started.
			yield return null;
			vehicleService.SpawnVehicle();
			// Instantiated through the container so the step's injected TmService is set before
			// InitializeInScene.
			steps.Add(Container.Instantiate<AGXAssetTMStep>());
			IExerciseConfiguration exercise = ExerciseConfiguration.Load(FullPath(configuration.GetValue("ExerciseFile")));

			terrainsServices = FindObjectsOfType<MonoBehaviour>().OfType<IDeformableTerrainsOperationsService>().ToArray();
			foreach (MonoService service in terrainsServices.OfType<MonoService>())
			{
				// The handlers are attached before InitializeInScene, so a service that becomes
				// ready or fails during initialization is still logged.
				service.OnServiceReady += readyService => Debug.Log(readyService.ServiceName + " ready");
				service.OnServiceFailed += (failedService, errorType, errorCode, message) => Debug.LogError($"{errorType} {errorCode}: {message}");
			}
			foreach (IDeformableTerrainsOperationsService service in terrainsServices)
			{
				service.InitializeInScene(exercise);
			}
			foreach (BaseTrainingManagerStep step in steps)
			{
				step.InitializeInScene(exercise);
			}
		}

		// The exercise ends when the host closes the scene.
		private void OnDestroy()
		{
			// MonoService terrain services that never became ready are skipped; any other kind is
			// always finalized.
			foreach (IDeformableTerrainsOperationsService service in terrainsServices.Where(s => !(s is MonoService monoService) || monoService.IsServiceReady))
			{
				service.FinalizeInScene();
			}
			foreach (BaseTrainingManagerStep step in steps)
			{
				step.FinalizeInScene();
			}
		}
	}
}
