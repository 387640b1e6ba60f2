/*
 * Runs the local vehicle's lifecycle. VehicleService finds the scene's UserVehicle and
 * RemoteVehicleHelper when it is constructed. SpawnVehicle spawns the user vehicle and then calls
 * the ready subscribers. UserVehicle.Spawn calls OnStartSpawn on every BaseVehicleComponent
 * beneath it before it calls any OnFinishSpawn, and only after that does its Update forward
 * OnUpdate each frame.
 */
using System;
using System.Collections.Generic;
using TellaDor.Services;
using TellaDor.Vehicles;
using UnityEngine;
using VehicleDynamics;

namespace VehicleFactory
{
    /// <summary>
    /// The station's own vehicle: spawns its components and updates them every frame.
    /// </summary>
    public class UserVehicle : MonoBehaviour, IUserVehicle
    {
        private bool spawned;

        public GameObject Model3D => gameObject;

        /// <summary>
        /// Passing true includes components on inactive children.
        /// </summary>
        public T GetComponentInVehicle<T>() => GetComponentInChildren<T>(true);

        public T[] GetComponentsInVehicle<T>() => GetComponentsInChildren<T>(true);

        public void Spawn()
        {
            BaseVehicleComponent[] components = GetComponentsInVehicle<BaseVehicleComponent>();
            foreach (BaseVehicleComponent component in components)
            {
                component.OnStartSpawn();
            }
            // A second pass, so each component's finishing step runs after every component has
            // started.
            foreach (BaseVehicleComponent component in components)
            {
                component.OnFinishSpawn();
            }
            // Set only after both passes, so Update never calls OnUpdate on a half-spawned
            // vehicle.
            spawned = true;
        }

        private void Update()
        {
            if (!spawned)
            {
                return;
            }
            // The components are fetched again every frame, so ones added or removed after
            // spawning are picked up.
            foreach (BaseVehicleComponent component in GetComponentsInVehicle<BaseVehicleComponent>())
            {
                component.OnUpdate();
            }
        }
    }

    /// <summary>
    /// This station's copy of another station's vehicle.
    /// </summary>
    public class RemoteVehicleHelper : MonoBehaviour, IRemoteVehicleHelper
    {
        public GameObject GraphicVehicle => gameObject;

        public T GetComponentInGraphicVehicle<T>() => GetComponentInChildren<T>(true);
    }

    public class VehicleService : IVehicleService
    {
        /// <summary>
        /// Runs when the service is constructed and is null if the scene has no UserVehicle then.
        /// </summary>
        private readonly UserVehicle mainVehicle = UnityEngine.Object.FindObjectOfType<UserVehicle>();
        private readonly List<Action> vehicleReadySubscribers = new List<Action>();
        private bool vehicleReady;

        public IUserVehicle MainVehicle => mainVehicle;
        public IRemoteVehicleHelper RemoteMotorVehicle { get; } = UnityEngine.Object.FindObjectOfType<RemoteVehicleHelper>();

        public void SpawnVehicle()
        {
            if (mainVehicle != null)
            {
                mainVehicle.Spawn();
            }
            // The service is marked ready even when no main vehicle was found.
            vehicleReady = true;
            foreach (Action subscriber in vehicleReadySubscribers)
            {
                subscriber();
            }
        }

        public void SubscribeVehicleReady(Action onVehicleReady)
        {
            vehicleReadySubscribers.Add(onVehicleReady);
            // A late subscriber is called at once and is also kept, so a later SpawnVehicle call
            // invokes it again.
            if (vehicleReady)
            {
                onVehicleReady();
            }
        }
    }
}
