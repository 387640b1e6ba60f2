/*
 * Service contracts that a station's components are given by injection. They cover terrain
 * operations run through the exercise lifecycle (initialize, finalize, exercise end), vehicle
 * lookup with a readiness callback, popups, localized text, replay vehicles, object creation,
 * smart-object registration and parsed vehicle settings. The settings classes are plain holders
 * that the parser service fills from the vehicle settings file.
 */
namespace TellaDor.Services
{
	using System;
	using System.Collections.Generic;
	using AGXUnity;
	using TellaDor.Vehicles;
	using TrainingManager;
	using UnityEngine;

	public interface IDeformableTerrainsOperationsService
	{
		void InitializeInScene(IExerciseConfiguration exerciseConfiguration);
		void FinalizeInScene();
		void OnExerciseEndInScene();
	}

	public interface IExerciseConfiguration
	{
		ExerciseTemplate ExerciseTemplate { get; }
	}

	public interface IVehicleService
	{
		IUserVehicle MainVehicle { get; }
		IRemoteVehicleHelper RemoteMotorVehicle { get; }
		void SubscribeVehicleReady(Action onVehicleReady);
	}

	public interface IGUIService
	{
		void ShowMessageInPopupForSeconds(string title, string text, float seconds);
	}

	public interface ILocalizationService
	{
		string Get(string key);
	}

	public interface ISceneReplayService
	{
		List<GameObject> GraphicVehicles { get; }
	}

	public interface IGameObjectCreationService
	{
		/// <summary>
		/// Both creation methods hand their result to a callback instead of returning it, so
		/// callers must continue their work inside the callback.
		/// </summary>
		void GetEntity(string name, Action<GameObject> onLoaded);
		void NetCreate(GameObject prefab, Action<GameObject> onCreated);
	}

	public interface ITrainingManagerService
	{
		void AddSmartObject(BraveTia.SmartObjects.SmartAsset smartObject);
	}

	public interface IVehicleConfigurationParserService
	{
		MotorVehicleParsedSettings MotorVehicleParsedSettings { get; }
		UserVehicleSettings UserVehicle { get; }
	}

	public class MotorVehicleParsedSettings
	{
		public float loadPercentage;
	}

	public class UserVehicleSettings
	{
		public AGXVehicleParametersData AGXVehicleParameters;
	}

	public class AGXVehicleParametersData
	{
		public DeformableTerrainMaterial DeformableTerrainMaterial;
		public bool EnableMaterialTrenchProperties;
	}

	public class DeformableTerrainService
	{
		public class TileModifiedEventArgs : EventArgs
		{
		}
	}

	public class ParticlesData : EventArgs
	{
	}

	public class TerrainModifier
	{
	}
}
