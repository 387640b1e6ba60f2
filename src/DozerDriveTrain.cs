/*
 * Builds a tracked vehicle's powertrain in the AGX power-line system and drives it from normalized
 * throttle, sideways and brake inputs each frame. Initialize wires the engine through a torque
 * converter, the gearbox gear and a locked central differential into two clutched sides, each with
 * its own locked differential feeding six per-wheel gears and brake hinges. While working,
 * OnUpdate turns the gearbox lever and sideways input into a gear ratio per track, re-engages the
 * clutches, applies brakes and sets the throttle; otherwise it forces neutral and full brakes.
 * _leftGearRange and _rightGearRange hold the last applied ratios so that only changes disengage a
 * clutch. Initialize must run before OnUpdate or SetBrake, because it fills the gear and
 * brake-hinge arrays they iterate.
 */
using System;
using agx;
using AGXUnity;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;
using Constraint = AGXUnity.Constraint;
using RigidBody = AGXUnity.RigidBody;

public class DozerDriveTrain : DriveTrainController, ITracksAGX, IThrotle
{
    /// <summary>
    /// Supplies the gear stage between the torque converter and the central differential, and the
    /// lever and automatic mode read by UpdateSideways and IsGoingForward.
    /// </summary>
    private DozerGearBox dozerGearBox;
    
    [SerializeField] private Constraint _leftSprocket;
    [SerializeField] private Constraint _rightSprocket;

    private Hinge _leftHinge;
    private Hinge _rightHinge;

    private agxDriveTrain.TorqueConverter _torqueConverter;

    private agxDriveTrain.DryClutch _rightClutch;
    private agxDriveTrain.Gear _rightGear;

    private agxDriveTrain.DryClutch _leftClutch;
    private agxDriveTrain.Gear _leftGear;

    private agxDriveTrain.Differential _differential;
    [SerializeField] private bool _enableEngine;

    [SerializeField] private float gearRatioValue = 100f;

    private Hinge _leftBrakeHinge;
    private Hinge _rightBrakeHinge;

    [SerializeField] private bool brake;
    /// <summary>
    /// Last value passed to SetBrake(float); it scales the per-wheel brake force from 0 to 1.
    /// </summary>
    [SerializeField, Range(0f,1f)] private float brakeValue;

    /// <summary>
    /// Scales the normalized speed into the track animation speed when driving straight; the
    /// turning multiplier below scales the body's angular speed instead.
    /// </summary>
    [SerializeField] private float animationMod = 2f;
    [SerializeField] private float animationTurningMod = 1.8f;
    [SerializeField] private bool _rightClutchBool;
    [SerializeField] private bool _leftClutchBool;
    /// <summary>
    /// Last gear ratio applied to every right wheel: 1 is forward, -1 is reverse, 0 is neutral and
    /// a fraction drives the inner track during a gentle turn.
    /// </summary>
    [Range(-1,1)]
    [SerializeField] private float _rightGearRange;
    [Range(-1,1)]
    [SerializeField] private float _leftGearRange;
    [SerializeField] private RigidBody _bodyRigidbody;
    [SerializeField] private float _middleRpms;
    
    /// <summary>
    /// Ratio for the inner track in a gentle turn; forward uses it as is and reverse uses its
    /// negation, so the default turns the inner track slowly backwards in F.
    /// </summary>
    [SerializeField] private float lowTurningGearRange = -0.3f;
    /// <summary>
    /// Target engine RPM for each of seven throttle steps, indexed by the throttle rounded to 0..6
    /// in CalculateCustomRPM.
    /// </summary>
    private float[] rpmByThrottlePosition = new float[] {800, 1000, 1200, 1400, 1600, 1675, 1750};
    [Range(0,1)]
    public float minThrottleReference;
    [Range(0,1)]
    public float maxThrottleReference;

    [SerializeField] private Constraint[] leftWheels;
    [SerializeField] private Constraint[] rightWheels;
    
    /// <summary>
    /// One gear per wheel, filled by Initialize; its ratio sets that wheel's direction and speed
    /// relative to its side differential.
    /// </summary>
    private agxDriveTrain.Gear[] _leftGears;
    private agxDriveTrain.Gear[] _rightGears;

    /// <summary>
    /// Brake hinges on each wheel's final shaft; their motors, held at zero speed, act as brakes in
    /// SetBrake.
    /// </summary>
    private Hinge[] _lefttBrakeHinges;
    private Hinge[] _rightBrakeHinges;
    
    private agxDriveTrain.Differential _leftDifferential;
    private agxDriveTrain.Differential _rightDifferential;

    public Animator leftTrackAnim;
    public Animator rightTrackAnim;

    private ExcavatorWheelsSteering steeringComponent;
    private ExcavatorController _excavatorController;
    private IRabbitTurtleComponent _rabbitTurtleComponent;
    private IXEBrakes _brakes;

    public float LeftTrackInput
    {
        get => _leftGearRange;
    }

    public float RightTrackInput
    {
        get => _rightGearRange;
    }

    public float NormalizedForwardsInput { get; set; }
    public float NormalizedSidewaysInput { get; set; }
    public float NormalizedThrotle { get; set; }

    private float _normalizedSpeed;
    private float _angularSpeed;

    private bool initialized;

    /// <summary>
    /// Needs at least six initialized hinge constraints in each wheel array, because indices 0 to 5
    /// are read directly for each side.
    /// </summary>
    protected override bool Initialize()
    {
        base.Initialize();
        
        InitArray();

        dozerGearBox = GetComponent<DozerGearBox>();
        steeringComponent = GetComponent<ExcavatorWheelsSteering>();
        _excavatorController = GetComponent<ExcavatorController>();
        _rabbitTurtleComponent = GetComponent<IRabbitTurtleComponent>();
        _brakes = GetComponent<IXEBrakes>();
        
        if (dozerGearBox)
        {
            dozerGearBox.Initialize();
        }
        else
        {
            print("DozerDriveTrain: Gearbox not found.");
        }

        // Every power-line component below hangs off this power line, so ResetDriveTrain can tear
        // the whole drivetrain down by removing it from the simulation.
        _powerLine = new agxPowerLine.PowerLine();
        GetSimulation().add(_powerLine);

        _combustionEngine = new agxDriveTrain.CombustionEngine(_engineParameters);
        // The engine starts disabled at zero throttle; SetThrottle drives it on each working
        // frame.
        _combustionEngine.setThrottle(0);

        _powerLine.add(_combustionEngine);
        _combustionEngine.setEnable(false);

        _torqueConverter = new agxDriveTrain.TorqueConverter();

        _differential = new agxDriveTrain.Differential();
        // Locked differentials make both of their output shafts turn at the same speed, so the
        // central one splits power evenly between the sides and each side's six wheels turn
        // together.
        _differential.setLock(true);
        _leftDifferential = new agxDriveTrain.Differential();
        _leftDifferential.setLock(true);
        _rightDifferential = new agxDriveTrain.Differential();
        _rightDifferential.setLock(true);


        _leftClutch = new agxDriveTrain.DryClutch();
        // The torque capacity is high enough that the clutch does not slip in normal use, and
        // manual mode makes engagement follow the setEngage calls in SetLeftClutch and
        // SetRightClutch.
        _leftClutch.setTorqueCapacity(1e+6);
        _leftClutch.setTimeConstant(2); // or 1.5
        _leftClutch.setAutoLock(true);
        _leftClutch.setManualMode(true);
        _leftClutch.setLock(true);
        
        _rightClutch = new agxDriveTrain.DryClutch();
        _rightClutch.setTorqueCapacity(1e+6);
        _rightClutch.setTimeConstant(2); // or 1.5
        _rightClutch.setAutoLock(true);
        _rightClutch.setManualMode(true);
        _rightClutch.setLock(true);

        // One rotational actuator per wheel hinge, six per side, each becoming the end of its own
        // branch in CreateSideDriveTrainN.
        agxPowerLine.RotationalActuator actuator0 = new agxPowerLine.RotationalActuator(leftWheels[0].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator1 = new agxPowerLine.RotationalActuator(leftWheels[1].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator2 = new agxPowerLine.RotationalActuator(leftWheels[2].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator3 = new agxPowerLine.RotationalActuator(leftWheels[3].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator4 = new agxPowerLine.RotationalActuator(leftWheels[4].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator5 = new agxPowerLine.RotationalActuator(leftWheels[5].GetInitialized<Constraint>().Native.asHinge());

        agxPowerLine.RotationalActuator actuator6 = new agxPowerLine.RotationalActuator(rightWheels[0].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator7 = new agxPowerLine.RotationalActuator(rightWheels[1].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator8 = new agxPowerLine.RotationalActuator(rightWheels[2].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator9 = new agxPowerLine.RotationalActuator(rightWheels[3].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator10 = new agxPowerLine.RotationalActuator(rightWheels[4].GetInitialized<Constraint>().Native.asHinge());
        agxPowerLine.RotationalActuator actuator11 = new agxPowerLine.RotationalActuator(rightWheels[5].GetInitialized<Constraint>().Native.asHinge());

        agxDriveTrain.Shaft engineShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft torqueConverterShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft gearBoxShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft leftDifferentialShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft rightDifferentialShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft leftClutchShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft rightClutchShaft = new agxDriveTrain.Shaft();


        // The main chain runs engine, torque converter, gearbox gear, central differential, and
        // then splits into the two side outputs.
        _combustionEngine.connect(engineShaft);
        engineShaft.connect(_torqueConverter);
        _torqueConverter.connect(torqueConverterShaft);
        torqueConverterShaft.connect(dozerGearBox.gear);
        dozerGearBox.gear.connect(gearBoxShaft);
        gearBoxShaft.connect(_differential);
        _differential.connect(leftDifferentialShaft);
        _differential.connect(rightDifferentialShaft);
        
        rightDifferentialShaft.connect(_leftClutch);
        _leftClutch.connect(leftClutchShaft);
        leftClutchShaft.connect(_leftDifferential);
        
        leftDifferentialShaft.connect(_rightClutch);
        _rightClutch.connect(rightClutchShaft);
        rightClutchShaft.connect(_rightDifferential);
        
        (_leftGears[0], _lefttBrakeHinges[0]) = CreateSideDriveTrainN(_leftDifferential, actuator0);
        (_leftGears[1], _lefttBrakeHinges[1]) = CreateSideDriveTrainN(_leftDifferential, actuator1);
        (_leftGears[2], _lefttBrakeHinges[2]) = CreateSideDriveTrainN(_leftDifferential, actuator2);
        (_leftGears[3], _lefttBrakeHinges[3]) = CreateSideDriveTrainN(_leftDifferential, actuator3);
        (_leftGears[4], _lefttBrakeHinges[4]) = CreateSideDriveTrainN(_leftDifferential, actuator4);
        (_leftGears[5], _lefttBrakeHinges[5]) = CreateSideDriveTrainN(_leftDifferential, actuator5);
        
        (_rightGears[0], _rightBrakeHinges[0]) = CreateSideDriveTrainN(_rightDifferential, actuator6);
        (_rightGears[1], _rightBrakeHinges[1]) = CreateSideDriveTrainN(_rightDifferential, actuator7);
        (_rightGears[2], _rightBrakeHinges[2]) = CreateSideDriveTrainN(_rightDifferential, actuator8);
        (_rightGears[3], _rightBrakeHinges[3]) = CreateSideDriveTrainN(_rightDifferential, actuator9);
        (_rightGears[4], _rightBrakeHinges[4]) = CreateSideDriveTrainN(_rightDifferential, actuator10);
        (_rightGears[5], _rightBrakeHinges[5]) = CreateSideDriveTrainN(_rightDifferential, actuator11);

        CalculateMass();
        
        // The vehicle starts with full brakes on and is held until OnUpdate applies the brake
        // input.
        SetBrake(1f);

        initialized = true;
        return true;
    }

    /// <summary>
    /// Stopping the engine tears down and rebuilds the whole drivetrain, which leaves a fresh
    /// disabled engine with full brakes; starting it defers to the base class.
    /// </summary>
    public override void StartEngine(bool enable)
    {
        if (!enable)
        {
            ResetDriveTrain();
            Initialize();
            return;
        }
        
        base.StartEngine(enable);
    }

    public override void OnStartSpawn()
    {
        // A drivetrain that was never built has nothing to remove, so resetting is skipped.
        if(!initialized) return;

        ResetDriveTrain();
    }

    public override void OnFinishSpawn()
    {
        // Guards against building a second drivetrain when one already exists.
        if(initialized) return;
        
        Initialize();
    }

    public override bool IsGoingForward()
    {
        // The speed is a magnitude with no sign, so direction comes only from the gearbox mode;
        // anything above 0.1 km/h in D counts as forward.
        return dozerGearBox.GetAutomaticMode() == GearboxAutomaticGear.D && GetCurrentSpeed() > 0.1f;
    }

    private void ResetDriveTrain()
    {
        // Clearing initialized lets OnFinishSpawn or StartEngine build the drivetrain again.
        GetSimulation().remove(_powerLine);

        _combustionEngine.Dispose();
        initialized = false;
    }

    private void InitArray()
    {
        // The size of six matches the six wheel actuators wired on each side in Initialize.
        _leftGears = new agxDriveTrain.Gear[6];
        _rightGears = new agxDriveTrain.Gear[6];

        _lefttBrakeHinges = new Hinge[6];
        _rightBrakeHinges = new Hinge[6];
    }
    
    // Helpers
    private void SetLeftTrackAnimValue(float gearRange, float mod)
    {
        // A ratio of exactly ±1 keeps its sign and any other ratio has its sign flipped: with mod
        // 2, a ratio of 1 gives 2, -0.3 gives 0.6 and 0 gives 0.
        float animValue = (gearRange == 1 || gearRange == -1) ? gearRange * mod : gearRange * (-mod);
        
        leftTrackAnim.SetFloat("Speed", animValue);
    }

    private void SetRightTrackAnimValue(float gearRange, float mod)
    {
        float animValue = (gearRange == 1 || gearRange == -1) ? gearRange * mod : gearRange * (-mod);
        
        rightTrackAnim.SetFloat("Speed", animValue);
    }

    public override void SetBrake(float value)
    {
        brakeValue = value;

        // The parking brake overrides the input and uses twice full force, 2.1e6; otherwise the
        // force is value times 1.05e6, so 0.5 gives 525000.
        bool enableWheelBrakes = brakeValue > 0 || _brakes.ParkingBrake;
        
        double brakeForce = (_brakes.ParkingBrake ? 2 : brakeValue) * 1.05e+6F;
        foreach (var hinge in _lefttBrakeHinges)
        {
            // The motor holds the shaft at zero speed until the torque needed exceeds the force
            // range, which makes the force range the brake strength.
            hinge.getMotor1D().setEnable(enableWheelBrakes);
            hinge.getMotor1D().setSpeed(0);
            hinge.getMotor1D().setForceRange(new RangeReal(-brakeForce, brakeForce));
        }

        foreach (var hinge in _rightBrakeHinges)
        {
            hinge.getMotor1D().setEnable(enableWheelBrakes);
            hinge.getMotor1D().setSpeed(0);
            hinge.getMotor1D().setForceRange(new RangeReal(-brakeForce, brakeForce));
        }
    }

    /// <summary>
    /// Brakes each side on its own, enabling a side only for a positive input; the parking brake is
    /// not consulted here.
    /// </summary>
    public void SetBrake(float left, float right)
    {
        float leftBrakeForce = left * 1.05e+6F;
        float rightBrakeForce = right * 1.05e+6F;
        
        foreach (var hinge in _lefttBrakeHinges)
        {
            hinge.getMotor1D().setEnable(left > 0);
            hinge.getMotor1D().setSpeed(0);
            hinge.getMotor1D().setForceRange(new RangeReal(-leftBrakeForce, leftBrakeForce));
        }

        foreach (var hinge in _rightBrakeHinges)
        {
            hinge.getMotor1D().setEnable(right > 0);
            hinge.getMotor1D().setSpeed(0);
            hinge.getMotor1D().setForceRange(new RangeReal(-rightBrakeForce, rightBrakeForce));
        }
    }

    protected override void CalculateCustomRPM()
    {
        // A throttle of 0.5 gives index 3 and 1400 RPM; Mathf.Round rounds halves to even, so 0.25
        // gives 1.5, then 2 and 1200 RPM. A throttle outside 0..1 would give an index outside the
        // table.
        int xeThrottle = (int)Mathf.Round(NormalizedThrotle*6);
        desiredRPM = IsEngineStarted() ? rpmByThrottlePosition[xeThrottle] : 0;
        // Eases the shown RPM toward the target each frame instead of jumping to it.
        customRPM = Mathf.Lerp(customRPM, desiredRPM, Time.deltaTime / rpmAnimModifier);
    }
    
    public override float GetCurrentSpeed()
    {
        // Converts m/s to km/h rounded to one decimal: 2.53 m/s gives 9.108 and then 9.1.
        return Mathf.Round(GetSpeedMeterPerSecond() * 3.6f * 10f) / 10f;
    }
    
    public float GetSpeedMeterPerSecond()
    {
        // Magnitude of the body's velocity, so it includes sideways and vertical motion and
        // carries no sign.
        return _bodyRigidbody.LinearVelocity.magnitude;
    }

    public void SetTracksDirectionAndClutch(float leftValue, float rightValue)
    {
    }

    private void SetClutch(float leftValue, float rightValue)
    {
        _leftClutchBool = leftValue > 0.01f || leftValue < -0.01f;
        _rightClutchBool = rightValue > 0.01f || rightValue < -0.01f;
        
        _leftClutch.setEngage(_leftClutchBool);
        _rightClutch.setEngage(_rightClutchBool);
    }

    private (agxDriveTrain.Gear gear, agxDriveTrain.DryClutch clutch, Hinge hinge) CreateSideDriveTrain(
            agxDriveTrain.Differential differential, agxPowerLine.RotationalActuator actuator)
    {
        agxDriveTrain.Shaft shaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft lastShaftClutch = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft firstShaftClutch = new agxDriveTrain.Shaft();

        agxDriveTrain.Gear gear = new agxDriveTrain.Gear();
        gear.setGearRatio(1f); // kan även skalas till rad

        agxDriveTrain.DryClutch clutch = new agxDriveTrain.DryClutch();
        clutch.setTorqueCapacity(1e+6);
        clutch.setTimeConstant(2d); // or 1.5
        clutch.setAutoLock(true);
        clutch.setManualMode(true);
        clutch.setLock(true);

        differential.connect(shaft);
        shaft.connect(clutch);
        clutch.connect(firstShaftClutch);
        firstShaftClutch.connect(gear);
        gear.connect(lastShaftClutch);
        lastShaftClutch.connect(actuator);

        agx.Frame frame = new agx.Frame();

        var body = lastShaftClutch.getRotationalDimension().getOrReserveBody();
        frame.setLocalRotate(new agx.Quat(agx.Vec3.Z_AXIS(), lastShaftClutch.getRotationalDimension().getWorldDirection()));

        Hinge hinge = new Hinge(body, frame);
        GetSimulation().add(hinge);

        return (gear, clutch, hinge);
    }

    /// <summary>
    /// Builds one wheel's branch from a side differential through a gear to the wheel actuator and
    /// adds a brake hinge on the final shaft's body. The frame rotates Z onto the shaft's world
    /// direction so that the hinge axis lines up with the shaft's rotation.
    /// </summary>
    private (agxDriveTrain.Gear, Hinge) CreateSideDriveTrainN(
    agxDriveTrain.Differential differential, 
    agxPowerLine.RotationalActuator actuator)
    {
        // Creating shafts
        agxDriveTrain.Shaft initialShaft = new agxDriveTrain.Shaft();
        agxDriveTrain.Shaft finalShaft = new agxDriveTrain.Shaft();

        // Creating gear with ratio
        agxDriveTrain.Gear gear = new agxDriveTrain.Gear();
        gear.setGearRatio(1.0); // Can be scaled if needed

        // Connecting shafts and actuator
        differential.connect(initialShaft);
        initialShaft.connect(gear);
        gear.connect(finalShaft);
        finalShaft.connect(actuator);

        // Creating hinge to rigidbody
        agx.Frame frame = new agx.Frame();
        var body = finalShaft.getRotationalDimension().getOrReserveBody();
        frame.setLocalRotate(new agx.Quat(agx.Vec3.Z_AXIS(), finalShaft.getRotationalDimension().getWorldDirection()));

        agx.Hinge hinge = new agx.Hinge(body, frame);
        GetSimulation().add(hinge);

        // Returning gear and hinge
        return (gear, hinge);
    }


    public override void OnUpdate()
    {
        // Order matters: UpdateSideways sets brakes, ratios and clutches before the throttle is
        // applied, and the normalized speed stored last is used by the next frame's track
        // animation.
        if (IsWorking())
        {
            UpdateSideways();
            SetThrottle();

            _normalizedSpeed = GetNormalizedSpeed();
        }
        else
        {
            // When not working, both tracks go to ratio 0, which leaves both clutches disengaged,
            // and the brakes are applied fully.
            SetGearDirectionTracks(0.0f, 0.0f);
            SetBrake(1f);
        }
    }

    /// <summary>
    /// Keeps the inspector flag in step with the actual clutch engagement.
    /// </summary>
    private void SetLeftClutch(bool enabler)
    {
        _leftClutchBool = enabler;
        _leftClutch.setEngage(enabler);
    }
    private void SetRightClutch(bool enabler)
    {
        _rightClutchBool = enabler;
        _rightClutch.setEngage(enabler);
    }
    
    private void SetGearDirection(float gearRange)
    {
        _rightGearRange = gearRange;
        _leftGearRange = gearRange;

        _leftGear.setGearRatio(gearRange);
        _rightGear.setGearRatio(gearRange);
    }
    
    private bool isTurning = false;
    
    /// <summary>
    /// Inputs beyond ±0.5 count as a turn. In F, a sideways input of 0.7 gives left 1 and right
    /// lowTurningGearRange (-0.3 by default), while 0.9, beyond 0.8, gives right -1 so the tracks
    /// counter-rotate.
    /// </summary>
    private void UpdateSideways()
    {
        int step = Step(NormalizedSidewaysInput, -0.5f, 0.5f);
        float leftGearRange = 0f;
        float rightGearRange = 0f;
        isTurning = step != 0;
        
        // The brake comes from the input first; neutral overrides it below with full braking.
        SetBrake(_brakes.NormalizedBrake);

        switch (dozerGearBox.leverGear)
        {
            case XEGearBox.LeverGears.F:
            {
                if (step > 0)
                {
                    leftGearRange = 1;
                    rightGearRange = NormalizedSidewaysInput <= .8f ? lowTurningGearRange : -1;
                }
                else if (step < 0)
                {
                    rightGearRange = 1;
                    leftGearRange = NormalizedSidewaysInput >= -.8f ? lowTurningGearRange : -1;
                }
                else
                {
                    leftGearRange = 1;
                    rightGearRange = 1;    
                }

                break;
            }
            case XEGearBox.LeverGears.R:
            {
                if (step > 0)
                {
                    leftGearRange = -1;
                    // Reverse mirrors forward with every ratio negated, so a gentle turn drives
                    // the inner track at the negated low ratio.
                    rightGearRange = NormalizedSidewaysInput <= .8f ? -lowTurningGearRange : 1;
                }
                else if (step < 0)
                {
                    rightGearRange = -1;
                    leftGearRange = NormalizedSidewaysInput >= -.8f ? -lowTurningGearRange : 1;
                }
                else
                {
                    leftGearRange = -1;
                    rightGearRange = -1;    
                }

                break;
            }
            case XEGearBox.LeverGears.N:
            default:
                // Neutral and any unlisted lever position stop both tracks, cancel turning and
                // brake fully.
                leftGearRange = 0;
                rightGearRange = 0;
                isTurning = false;
                SetBrake(1f);
                break;
        }

        // Shares the turning state with the gearbox.
        dozerGearBox.isTurning = isTurning;
        
        SetGearDirectionTracks(leftGearRange, rightGearRange);
    }

    private int Step(float value, float minThreshold,  float maxThreshold)
    {
        // The comparisons are strict, so an input of exactly ±0.5 still counts as straight.
        if (value > maxThreshold)
            return 1;

        return value < minThreshold ? -1 : 0;
    }

    private void SetGearDirectionTracks(float leftGearRange, float rightGearRange)
    {
        // A changed ratio first disengages that side's clutch and then applies the new ratio to
        // all six wheels; the clutch is engaged again at the end of the method if the ratio is
        // nonzero. A side whose ratio is unchanged keeps its clutch state.
        if (_leftGearRange != leftGearRange)
        {
            SetLeftClutch(false);
            _leftGearRange = leftGearRange;
            SetGearValueLeft(_leftGearRange);
        }
        if (_rightGearRange != rightGearRange)
        {
            SetRightClutch(false);
            _rightGearRange = rightGearRange;
            SetGearValueRight(_rightGearRange);
        }

        // While turning, the animation follows how fast the body yaws; otherwise it follows the
        // normalized speed from the last working frame.
        var animMod = isTurning ? (GetAngularSpeed() * animationTurningMod) : (_normalizedSpeed * animationMod);
        
        SetLeftTrackAnimValue(_leftGearRange, animMod);
        SetRightTrackAnimValue(_rightGearRange, animMod);
        
        if (steeringComponent != null)
        {
            steeringComponent.SelectSteerDirection(leftGearRange, rightGearRange);
        }

        // A zero ratio leaves that side's clutch disengaged, so the track is decoupled from the
        // engine in neutral.
        SetLeftClutch(leftGearRange != 0);
        SetRightClutch(rightGearRange != 0);
    }
    
    private void SetThrottle()
    {
        _combustionEngine.setThrottle(NormalizedThrotle);
    }
    
    private void SetGearValueLeft(float value)
    {
        // Every wheel on the side gets the same ratio, which keeps the six wheels of a track
        // turning together.
        foreach (var g in _leftGears)
            g.setGearRatio(value);
    }
    
    private void SetGearValueRight(float value)
    {
        foreach (var g in _rightGears)
            g.setGearRatio(value);
    }

    private float GetAngularSpeed()
    {
        // Unsigned magnitude of the body's angular velocity, so turning left and turning right
        // animate the tracks alike.
        return _bodyRigidbody.AngularVelocity.magnitude;
    }
}
