// Stand-in for AGX Dynamics' native API (agx, agxSDK, agxCollide, agxTerrain, agxDriveTrain, agxPowerLine).
// Plain state only: setters store, connect() records the link, heights and particles are kept in lists.
// There is no solver: the host (example, tests) changes heights, particles and contacts as the engine would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace agx
{
    public struct Vec3
    {
        public double x;
        public double y;
        public double z;

        public Vec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vec3 Z_AXIS() => new Vec3(0, 0, 1);
    }

    public struct Vec2i
    {
        public long x;
        public long y;

        public Vec2i(long x, long y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quat
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public Quat(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        // The rotation that turns one direction into the other.
        public Quat(Vec3 from, Vec3 to)
        {
            Vec3 axis = new Vec3(from.y * to.z - from.z * to.y, from.z * to.x - from.x * to.z, from.x * to.y - from.y * to.x);
            double dot = from.x * to.x + from.y * to.y + from.z * to.z;
            double length = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            double angle = Math.Atan2(length, dot);
            double s = length > 0 ? Math.Sin(angle / 2) / length : 0;
            x = axis.x * s;
            y = axis.y * s;
            z = axis.z * s;
            w = Math.Cos(angle / 2);
        }
    }

    public class Frame
    {
        public Quat LocalRotate { get; private set; } = new Quat(0, 0, 0, 1);

        public void setLocalRotate(Quat rotation) => LocalRotate = rotation;
    }

    public class Uuid
    {
        private readonly Guid value = Guid.NewGuid();

        public bool EqualWith(Uuid other) => other != null && value == other.value;
    }

    public struct RangeReal
    {
        public double lower;
        public double upper;

        public RangeReal(double lower, double upper)
        {
            this.lower = lower;
            this.upper = upper;
        }
    }

    // The native rigid body (named apart from AGXUnity.RigidBody so that files importing both stay unambiguous).
    public class Body
    {
        public Vec3 Position { get; private set; }
        public Quat Rotation { get; private set; } = new Quat(0, 0, 0, 1);

        public void setPosition(Vec3 position) => Position = position;
        public void setRotation(Quat rotation) => Rotation = rotation;
    }

    public class Motor1D
    {
        public bool Enable { get; private set; }
        public double Speed { get; private set; }
        public RangeReal ForceRange { get; private set; }

        public void setEnable(bool enable) => Enable = enable;
        public void setSpeed(double speed) => Speed = speed;
        public void setForceRange(RangeReal range) => ForceRange = range;
    }

    public class Constraint
    {
        public Hinge asHinge() => this as Hinge;
    }

    public class Hinge : Constraint
    {
        private readonly Motor1D motor = new Motor1D();

        public Hinge(Body body, Frame frame)
        {
            Body = body;
            Frame = frame;
        }

        public Body Body { get; }
        public Frame Frame { get; }

        public Motor1D getMotor1D() => motor;
    }

    public class ParticlePtr
    {
        public uint Id { get; internal set; }
    }

    public class GranularBodyPtrArray : List<ParticlePtr>
    {
        public GranularBodyPtrArray(IEnumerable<ParticlePtr> particles) : base(particles)
        {
        }

        public int size() => Count;
    }

    public class GranularBodySystem
    {
        private readonly List<ParticlePtr> particles = new List<ParticlePtr>();
        private uint lastId = 1;

        public GranularBodyPtrArray Particles => new GranularBodyPtrArray(particles);

        public ParticlePtr createParticle()
        {
            ParticlePtr particle = new ParticlePtr { Id = ++lastId };
            particles.Add(particle);
            return particle;
        }

        public ParticlePtr getParticle(uint id) => particles.FirstOrDefault(p => p.Id == id);

        public void removeParticle(ParticlePtr particle) => particles.Remove(particle);

        public void removeAllParticles() => particles.Clear();

        public bool contains(ParticlePtr particle) => particles.Contains(particle);
    }

    public class ParticleGeometryContactPtr
    {
        private uint particleId;
        private readonly uint geometryId;

        public ParticleGeometryContactPtr(uint particleId, uint geometryId)
        {
            this.particleId = particleId;
            this.geometryId = geometryId;
        }

        public uint getParticleId() => particleId;
        public void setParticleId(uint id) => particleId = id;
        public uint getGeometry() => geometryId;
    }
}

namespace agxCollide
{
    public class Geometry
    {
        private static uint lastId;
        private readonly agx.Uuid uuid = new agx.Uuid();

        public uint Id { get; } = ++lastId;

        public agx.Uuid getUuid() => uuid;
    }

    public class Space
    {
        private readonly List<Geometry> geometries = new List<Geometry>();
        private readonly List<agx.ParticleGeometryContactPtr> contacts = new List<agx.ParticleGeometryContactPtr>();

        public void add(Geometry geometry) => geometries.Add(geometry);
        public Geometry getGeometry(uint id) => geometries.FirstOrDefault(g => g.Id == id);

        /// <summary>The host adds the contacts of a step, as the engine's collision detection would.</summary>
        public void addParticleGeometryContact(agx.ParticleGeometryContactPtr contact) => contacts.Add(contact);

        public List<agx.ParticleGeometryContactPtr> getParticleGeometryContacts() => contacts;
    }
}

namespace agxSDK
{
    public class Simulation
    {
        private readonly agxCollide.Space space = new agxCollide.Space();
        private readonly HashSet<object> contents = new HashSet<object>();

        public agxCollide.Space getSpace() => space;
        public bool add(object item) => contents.Add(item);
        public bool remove(object item) => contents.Remove(item);
        public bool contains(object item) => contents.Contains(item);
    }
}

namespace agxTerrain
{
    public class Shovel
    {
    }

    public class SoilParticleAggregate
    {
        private readonly agx.GranularBodySystem system;
        private readonly List<agx.ParticlePtr> particles = new List<agx.ParticlePtr>();

        public SoilParticleAggregate(agx.GranularBodySystem system)
        {
            this.system = system;
        }

        /// <summary>The host puts a particle of the terrain in the shovel, as digging would.</summary>
        public void addParticle(agx.ParticlePtr particle) => particles.Add(particle);

        public List<agx.ParticlePtr> getInnerBodyParticles() => particles.Where(system.contains).ToList();
    }

    public class TerrainToolCollection
    {
        private readonly SoilParticleAggregate aggregate;

        public TerrainToolCollection(agx.GranularBodySystem system)
        {
            aggregate = new SoilParticleAggregate(system);
        }

        public SoilParticleAggregate getSoilParticleAggregate() => aggregate;
    }

    public class TerrainProperties
    {
        public double SoilParticleSizeScaling { get; private set; } = 1;
        public bool CreateParticles { get; private set; } = true;

        public void setSoilParticleSizeScaling(double scaling) => SoilParticleSizeScaling = scaling;
        public void setCreateParticles(bool enable) => CreateParticles = enable;
    }

    public class BulkProperties
    {
        public double DeltaReposeAngle { get; private set; }

        public void setDeltaReposeAngle(double angle) => DeltaReposeAngle = angle;
    }

    public class TerrainMaterial
    {
        private readonly BulkProperties bulk = new BulkProperties();

        public BulkProperties getBulkProperties() => bulk;
    }

    public class SoilSimulationInterface
    {
        private readonly agx.GranularBodySystem system = new agx.GranularBodySystem();

        public agx.GranularBodySystem getGranularBodySystem() => system;
    }

    public class ModifiedVerticesVector : List<agx.Vec2i>
    {
    }

    public class Terrain
    {
        private readonly double[,] heights;
        private readonly ModifiedVerticesVector modified = new ModifiedVerticesVector();
        private readonly Dictionary<Shovel, TerrainToolCollection> tools = new Dictionary<Shovel, TerrainToolCollection>();
        private readonly SoilSimulationInterface soil = new SoilSimulationInterface();
        private readonly TerrainProperties properties = new TerrainProperties();
        private readonly HashSet<Shovel> digging = new HashSet<Shovel>();

        public Terrain(int resolution)
        {
            heights = new double[resolution, resolution];
        }

        public int Resolution => heights.GetLength(0);
        public double Compaction { get; private set; } = 1;
        public TerrainMaterial Material { get; set; } = new TerrainMaterial();

        public double getHeight(agx.Vec2i index) => heights[index.x, index.y];

        /// <summary>Changes a cell's height and records it as modified, as digging would.</summary>
        public void setHeight(agx.Vec2i index, double height)
        {
            heights[index.x, index.y] = height;
            if (!modified.Contains(index))
            {
                modified.Add(index);
            }
        }

        internal void setHeightUnmodified(int x, int y, double height) => heights[x, y] = height;

        public ModifiedVerticesVector getModifiedVertices() => modified;

        public bool add(Shovel shovel)
        {
            if (tools.ContainsKey(shovel))
            {
                return false;
            }
            tools[shovel] = new TerrainToolCollection(soil.getGranularBodySystem());
            return true;
        }

        public TerrainToolCollection getToolCollection(Shovel shovel) => shovel != null && tools.TryGetValue(shovel, out TerrainToolCollection tool) ? tool : null;

        /// <summary>The host marks a shovel digging, as the engine would while it cuts this terrain.</summary>
        public void setDigging(Shovel shovel, bool isDigging)
        {
            if (isDigging)
            {
                digging.Add(shovel);
            }
            else
            {
                digging.Remove(shovel);
            }
        }

        public bool isDigging(Shovel shovel) => digging.Contains(shovel);
        public SoilSimulationInterface getSoilSimulationInterface() => soil;
        public void clearAllSoilParticles() => soil.getGranularBodySystem().removeAllParticles();
        public TerrainMaterial getTerrainMaterial() => Material;
        public void setCompaction(double compaction) => Compaction = compaction;
        public TerrainProperties getProperties() => properties;
    }
}

namespace agxPowerLine
{
    public class Unit
    {
        public List<Unit> Connections { get; } = new List<Unit>();

        public bool connect(Unit unit)
        {
            Connections.Add(unit);
            return true;
        }
    }

    public class PowerLine
    {
        public List<Unit> Units { get; } = new List<Unit>();

        public bool add(Unit unit)
        {
            Units.Add(unit);
            return true;
        }
    }

    public class RotationalActuator : Unit
    {
        public RotationalActuator(agx.Hinge hinge)
        {
            Hinge = hinge;
        }

        public agx.Hinge Hinge { get; }
    }
}

namespace agxDriveTrain
{
    public class RotationalDimension
    {
        private readonly agx.Body body = new agx.Body();

        public agx.Body getOrReserveBody() => body;
        /// <summary>
        /// Always the world Z axis here, whatever the body's rotation, unlike AGX, where the
        /// direction follows the orientation of the dimension's body.
        /// </summary>
        public agx.Vec3 getWorldDirection() => agx.Vec3.Z_AXIS();
    }

    public class Shaft : agxPowerLine.Unit
    {
        private readonly RotationalDimension dimension = new RotationalDimension();

        public RotationalDimension getRotationalDimension() => dimension;
    }

    public class Gear : agxPowerLine.Unit
    {
        public double GearRatio { get; private set; } = 1;

        public void setGearRatio(double ratio) => GearRatio = ratio;
    }

    public class Differential : agxPowerLine.Unit
    {
        public bool Lock { get; private set; }

        public void setLock(bool enable) => Lock = enable;
    }

    public class TorqueConverter : agxPowerLine.Unit
    {
    }

    public class DryClutch : agxPowerLine.Unit
    {
        public bool Engaged { get; private set; }
        public bool Lock { get; private set; }
        public double TorqueCapacity { get; private set; }

        public void setTorqueCapacity(double capacity) => TorqueCapacity = capacity;
        /// <summary>
        /// These three setters ignore their argument in this stub, so the time constant, auto-lock
        /// and manual mode are not kept, unlike AGX, where they configure how the clutch engages.
        /// </summary>
        public void setTimeConstant(double timeConstant) { }
        public void setAutoLock(bool enable) { }
        public void setManualMode(bool enable) { }
        public void setLock(bool enable) => Lock = enable;
        public void setEngage(bool engage) => Engaged = engage;
    }

    public class CombustionEngineParameters
    {
    }

    public class CombustionEngine : agxPowerLine.Unit, IDisposable
    {
        /// <summary>
        /// The parameters are ignored here, unlike AGX, where they define the engine's model.
        /// </summary>
        public CombustionEngine(CombustionEngineParameters parameters)
        {
        }

        public double Throttle { get; private set; }
        public bool Disposed { get; private set; }
        private bool enable;

        public void setThrottle(double throttle) => Throttle = throttle;
        public void setEnable(bool enable) => this.enable = enable;
        public bool getEnable() => enable;
        /// <summary>
        /// Only sets a flag here and releases nothing, unlike the AGX wrapper, whose Dispose frees
        /// the native object.
        /// </summary>
        public void Dispose() => Disposed = true;
    }
}
