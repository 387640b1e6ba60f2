/*
 * Holds the AGX engine and power-line handles shared by the drive trains and answers engine-state
 * and speed queries from them. Subclasses supply the engine object, the speed, the direction of
 * travel, braking and the RPM calculation. Update calls CalculateCustomRPM once per Unity frame,
 * whether or not the vehicle's OnUpdate runs.
 */
using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    /// <summary>
    /// Base of the AGX drive trains: engine state, RPM and speed.
    /// </summary>
    public abstract class DriveTrainController : BaseVehicleComponent
    {
        protected agxPowerLine.PowerLine _powerLine;
        protected agxDriveTrain.CombustionEngine _combustionEngine;
        [SerializeField] protected agxDriveTrain.CombustionEngineParameters _engineParameters = new agxDriveTrain.CombustionEngineParameters();
        /// <summary>
        /// Divisor for GetNormalizedSpeed, in the same unit that GetCurrentSpeed returns; a value
        /// of zero would turn the ratio into infinity or NaN before clamping.
        /// </summary>
        [SerializeField] protected float maxSpeed = 12f;
        [SerializeField] protected float rpmAnimModifier = 0.5f;
        protected float desiredRPM;
        protected float customRPM;

        protected virtual bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Unity calls this each frame while the component is enabled, so the RPM is recalculated
        /// even before the vehicle has spawned.
        /// </summary>
        private void Update()
        {
            CalculateCustomRPM();
        }

        public virtual void StartEngine(bool enable)
        {
            _combustionEngine.setEnable(enable);
        }

        public bool IsEngineStarted()
        {
            // Gives false while no engine has been assigned, so callers can ask before a subclass
            // creates one.
            return _combustionEngine != null && _combustionEngine.getEnable();
        }

        public bool IsWorking()
        {
            return IsEngineStarted();
        }

        public abstract bool IsGoingForward();

        public abstract void SetBrake(float value);

        protected abstract void CalculateCustomRPM();

        public abstract float GetCurrentSpeed();

        /// <summary>
        /// Current speed over the top speed (km/h), in [0, 1].
        /// </summary>
        public float GetNormalizedSpeed()
        {
            // With maxSpeed 12, a speed of 6 gives 0.5, a speed of 18 clamps to 1, and a negative
            // speed, such as when reversing, clamps to 0.
            return Mathf.Clamp01(GetCurrentSpeed() / maxSpeed);
        }

        protected agxSDK.Simulation GetSimulation()
        {
            return Simulation.Instance.Native;
        }

        protected void CalculateMass()
        {
        }
    }
}
