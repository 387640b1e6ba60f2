/*
 * Holds operator control state for vehicles: gear lever positions and the automatic gearbox modes
 * they map to, brake inputs, the contracts for track and throttle input, and wheel steering
 * directions. The types only store values set by their callers and do not push them into the drive
 * train themselves.
 */
using UnityEngine;

namespace VehicleDynamics
{
    public enum GearboxAutomaticGear
    {
        P,
        R,
        N,
        D
    }

    public class XEGearBox : MonoBehaviour
    {
        public enum LeverGears
        {
            F,
            N,
            R
        }

        /// <summary>
        /// Starts in neutral, so GetAutomaticMode reports N until the lever is moved.
        /// </summary>
        public LeverGears leverGear = LeverGears.N;
    }

    /// <summary>
    /// The dozer's gearbox: the lever and the gear of the power line.
    /// </summary>
    public class DozerGearBox : XEGearBox
    {
        public agxDriveTrain.Gear gear;
        public bool isTurning;

        /// <summary>
        /// gear stays null until this runs, and each call replaces it with a new Gear, dropping any
        /// links made to the old one.
        /// </summary>
        public void Initialize()
        {
            gear = new agxDriveTrain.Gear();
        }

        public GearboxAutomaticGear GetAutomaticMode()
        {
            // F maps to D and R maps to R; N, and any other value, falls to N, so P is never
            // returned.
            switch (leverGear)
            {
                case LeverGears.F:
                    return GearboxAutomaticGear.D;
                case LeverGears.R:
                    return GearboxAutomaticGear.R;
                default:
                    return GearboxAutomaticGear.N;
            }
        }
    }

    public interface IXEBrakes
    {
        bool ParkingBrake { get; }
        float NormalizedBrake { get; }
    }

    /// <summary>
    /// The operator's brake pedal and parking brake.
    /// </summary>
    public class XEBrakes : MonoBehaviour, IXEBrakes
    {
        [SerializeField] private bool parkingBrake;
        /// <summary>
        /// Range only shapes the inspector slider; the NormalizedBrake setter stores any float,
        /// including values outside 0 to 1.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float normalizedBrake;

        public bool ParkingBrake { get => parkingBrake; set => parkingBrake = value; }
        public float NormalizedBrake { get => normalizedBrake; set => normalizedBrake = value; }
    }

    public interface IRabbitTurtleComponent
    {
    }

    public interface ITracksAGX
    {
        float LeftTrackInput { get; }
        float RightTrackInput { get; }
        float NormalizedSidewaysInput { get; set; }
    }

    public interface IThrotle
    {
        float NormalizedThrotle { get; set; }
    }

    public class ExcavatorWheelsSteering : MonoBehaviour
    {
        public float LeftDirection { get; private set; }
        public float RightDirection { get; private set; }

        /// <summary>
        /// Stores both values as given, with no clamping or normalizing.
        /// </summary>
        public void SelectSteerDirection(float left, float right)
        {
            LeftDirection = left;
            RightDirection = right;
        }
    }

    public class ExcavatorController : MonoBehaviour
    {
    }
}
