/*
 * Concrete services for a station. Configuration and localization are read from flat JSON maps of
 * strings, and the simulator mode is parsed from the configuration's Mode entry. Other services
 * keep a registry of tagged rigid bodies, log popups, parse the vehicle settings file, list remote
 * vehicles for replay, load prefabs and instantiate them with injection, and collect smart objects
 * for the training manager.
 */
namespace TellaDor.Configuration
{
	using System.Collections.Generic;
	using System.IO;
	using System.Text.Json;

	/// <summary>
	/// The station's settings: a JSON file of strings.
	/// </summary>
	public class Configuration : IConfiguration
	{
		private readonly Dictionary<string, string> values;

		public Configuration(string path)
		{
			values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
		}

		public string GetValue(string key)
		{
			// A missing key throws KeyNotFoundException. LocalizationService.Get instead falls
			// back to the key itself.
			return values[key];
		}
	}
}

namespace TellaDor.SimulatorModes
{
	using System;
	using TellaDor.Configuration;

	public class SimulatorModes : ISimulatorModes
	{
		public SimulatorModes(IConfiguration configuration)
		{
			// Enum.Parse is case-sensitive and throws on unknown names; "Simulation" also parses
			// to the same value as "Simulator".
			Mode = (Mode)Enum.Parse(typeof(Mode), configuration.GetValue("Mode"));
		}

		public Mode Mode { get; }
	}
}

namespace TellaDor.Services.Algoryx
{
	using System.Collections.Generic;
	using AGXUnity;

	/// <summary>
	/// Keeps each dynamic body with its tags until it is deregistered.
	/// </summary>
	public class AlgoryxCollisionsService : IAlgoryxCollisionsService
	{
		public Dictionary<RigidBody, MultiTag> DynamicBodies { get; } = new Dictionary<RigidBody, MultiTag>();

		public void RegisterDynamicRigidBody(RigidBody rigidBody, MultiTag tags)
		{
			// Unity's bool conversion skips null or destroyed bodies. Registering a body again
			// replaces its tags instead of adding a second entry.
			if (rigidBody)
			{
				DynamicBodies[rigidBody] = tags;
			}
		}

		public void DesregisterDynamicRigidBody(RigidBody rigidBody)
		{
			// Removing a body that was never registered leaves the dictionary unchanged.
			DynamicBodies.Remove(rigidBody);
		}
	}
}

namespace TellaDor.Services
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text.Json;
	using AGXUnity;
	using BraveTia.SmartObjects;
	using UnityEngine;
	using VehicleFactory;
	using Zenject;

	public class LocalizationService : ILocalizationService
	{
		private readonly Dictionary<string, string> texts;

		public LocalizationService(string path)
		{
			texts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
		}

		public string Get(string key)
		{
			return texts.TryGetValue(key, out string text) ? text : key;
		}
	}

	public class GUIService : IGUIService
	{
		public void ShowMessageInPopupForSeconds(string title, string text, float seconds)
		{
			Debug.Log($"Popup ({seconds} s): {title} - {text}");
		}
	}

	/// <summary>
	/// The vehicle settings file: load percentage and AGX parameters.
	/// </summary>
	public class VehicleConfigurationParserService : IVehicleConfigurationParserService
	{
		public VehicleConfigurationParserService(string path)
		{
			JsonElement root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
			JsonElement agx = root.GetProperty("AGXVehicleParameters");
			// GetProperty throws if a key is missing and GetSingle throws if the value is not a
			// number, so a partial settings file stops construction.
			MotorVehicleParsedSettings = new MotorVehicleParsedSettings { loadPercentage = root.GetProperty("loadPercentage").GetSingle() };
			UserVehicle = new UserVehicleSettings
			{
				AGXVehicleParameters = new AGXVehicleParametersData
				{
					DeformableTerrainMaterial = new DeformableTerrainMaterial { name = agx.GetProperty("DeformableTerrainMaterial").GetString() },
					EnableMaterialTrenchProperties = agx.GetProperty("EnableMaterialTrenchProperties").GetBoolean()
				}
			};
		}

		public MotorVehicleParsedSettings MotorVehicleParsedSettings { get; }
		public UserVehicleSettings UserVehicle { get; }
	}

	public class SceneReplayService : ISceneReplayService
	{
		/// <summary>
		/// The initializer runs once, at construction, so the list holds only the active
		/// RemoteVehicleHelper objects that exist at that moment.
		/// </summary>
		public List<GameObject> GraphicVehicles { get; } =
			UnityEngine.Object.FindObjectsOfType<RemoteVehicleHelper>().Select(vehicle => vehicle.gameObject).ToList();
	}

	public class GameObjectCreationService : IGameObjectCreationService
	{
		[Inject]
		private DiContainer container;

		public void GetEntity(string name, Action<GameObject> onLoaded)
		{
			// The callback runs synchronously with whatever Resources.Load returns, which is null
			// when no resource has that name.
			onLoaded(Resources.Load<GameObject>(name));
		}

		public void NetCreate(GameObject prefab, Action<GameObject> onCreated)
		{
			GameObject created = UnityEngine.Object.Instantiate(prefab);
			// Injection happens before the callback, so the [Inject] members of the new object are
			// already filled when onCreated sees it.
			container.InjectGameObject(created);
			onCreated(created);
		}
	}

	public class TrainingManagerService : ITrainingManagerService
	{
		public List<SmartAsset> SmartObjects { get; } = new List<SmartAsset>();

		public void AddSmartObject(SmartAsset smartObject)
		{
			SmartObjects.Add(smartObject);
		}
	}
}
