using UnityEngine;

namespace VehicleDynamics
{
    /// <summary>
    /// A part of the vehicle: the vehicle spawns it and calls OnUpdate every frame.
    /// </summary>
    public class BaseVehicleComponent : MonoBehaviour
    {
        public virtual void OnStartSpawn()
        {
        }

        public virtual void OnFinishSpawn()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void Shutdown()
        {
        }
    }

    public interface ILoad
    {
        float GetCurrentLoad();
        float GetMaxLoad();
    }

    public interface ILoadManager
    {
        void SetPercentBucket(float percent);
        void Set25PercentBucket();
        void Set50PercentBucket();
        void Set75PercentBucket();
        void Set100PercentBucket();
        float GetPercentBucket();
    }
}
