// Stand-in for AGXUnity, the Unity components over AGX Dynamics: the scene's simulation and its step
// callbacks, rigid bodies, constraints, shapes, deformable terrains and shovels. No physics: a step runs
// the callbacks and keeps the Unity terrain in step with the native heights that the host changed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AGXUnity
{
    public class ScriptComponent : MonoBehaviour
    {
        private bool initialized;

        public T GetInitialized<T>() where T : ScriptComponent
        {
            if (!initialized)
            {
                initialized = true;
                Initialize();
            }
            return this as T;
        }

        /// <summary>
        /// GetInitialized ignores this result in this stub, so a failed initialization still
        /// returns the component, unlike AGXUnity, which returns null.
        /// </summary>
        protected virtual bool Initialize() => true;

        protected virtual void Start() => GetInitialized<ScriptComponent>();
    }

    public class StepCallbacks
    {
        public Action PreStepForward;
        public Action PostStepForward;
        public Action SimulationPost;
    }

    public class Simulation : ScriptComponent
    {
        public StepCallbacks StepCallbacks { get; } = new StepCallbacks();
        public agxSDK.Simulation Native { get; } = new agxSDK.Simulation();

        // One per scene, created on first use.
        public static Simulation Instance =>
            FindObjectOfType<Simulation>() ?? new GameObject("AGXUnity.Simulation").AddComponent<Simulation>();

        private void FixedUpdate()
        {
            StepCallbacks.PreStepForward?.Invoke();
            StepCallbacks.PostStepForward?.Invoke();
            Model.DeformableTerrain[] terrains = FindObjectsOfType<Model.DeformableTerrain>();
            foreach (Model.DeformableTerrain terrain in terrains)
            {
                terrain.WriteModifiedHeights();
            }
            StepCallbacks.SimulationPost?.Invoke();
            foreach (Model.DeformableTerrain terrain in terrains)
            {
                terrain.Native.getModifiedVertices().Clear();
            }
            Native.getSpace().getParticleGeometryContacts().Clear();
        }
    }

    public class RigidBody : ScriptComponent
    {
        private agx.Body native;

        public agx.Body Native => GetInitialized<RigidBody>().native;
        public Vector3 LinearVelocity { get; set; }
        public Vector3 AngularVelocity { get; set; }

        protected override bool Initialize()
        {
            native = new agx.Body();
            return true;
        }
    }

    public class Constraint : ScriptComponent
    {
        private agx.Constraint native;

        public agx.Constraint Native => GetInitialized<Constraint>().native;

        protected override bool Initialize()
        {
            // Always a hinge in this stub, whatever the component is set up as, unlike AGXUnity,
            // where the native constraint follows the configured type.
            native = new agx.Hinge(new agx.Body(), new agx.Frame());
            return true;
        }
    }

    public class CollisionGroupEntry
    {
        public string Tag;
    }

    public class CollisionGroups : ScriptComponent
    {
        public List<CollisionGroupEntry> Groups { get; } = new List<CollisionGroupEntry>();
    }

    public class DeformableTerrainMaterial
    {
        public string name;
    }
}

namespace AGXUnity.Collide
{
    public class Shape : ScriptComponent
    {
        private agxCollide.Geometry native;

        public agxCollide.Geometry NativeGeometry => GetInitialized<Shape>().native;

        protected override bool Initialize()
        {
            native = new agxCollide.Geometry();
            Simulation.Instance.Native.getSpace().add(native);
            return true;
        }
    }

    public class Box : Shape
    {
        public Vector3 HalfExtents { get; set; }
    }

    public class HeightField : Shape
    {
    }
}

namespace AGXUnity.Model
{
    public class DeformableTerrainShovel : ScriptComponent
    {
        private readonly agxTerrain.Shovel native = new agxTerrain.Shovel();

        public agxTerrain.Shovel Native => native;
    }

    public class DeformableTerrain : ScriptComponent
    {
        private agxTerrain.Terrain native;
        private double[,] initialHeights;

        public agxTerrain.Terrain Native => GetInitialized<DeformableTerrain>().native;
        public TerrainData TerrainData => GetComponent<Terrain>().terrainData;
        public DeformableTerrainMaterial TerrainMaterial { get; set; }

        // The native grid is mirrored against Unity's: native (x, y) is Unity's cell (res-1-x, res-1-y).
        protected override bool Initialize()
        {
            int resolution = TerrainData.heightmapResolution;
            float[,] heights = TerrainData.GetHeights(0, 0, resolution, resolution);
            native = new agxTerrain.Terrain(resolution);
            Simulation.Instance.Native.add(native);
            initialHeights = new double[resolution, resolution];
            for (int x = 0; x < resolution; x++)
            {
                for (int y = 0; y < resolution; y++)
                {
                    initialHeights[x, y] = heights[resolution - 1 - y, resolution - 1 - x] * TerrainData.heightmapScale.y;
                    native.setHeightUnmodified(x, y, initialHeights[x, y]);
                }
            }
            return true;
        }

        public agxTerrain.TerrainProperties GetProperties() => Native.getProperties();

        public bool Add(DeformableTerrainShovel shovel) => Native.add(shovel.Native);

        public agx.GranularBodyPtrArray GetParticles() => Native.getSoilSimulationInterface().getGranularBodySystem().Particles;

        public void ResetHeights()
        {
            int resolution = Native.Resolution;
            for (int x = 0; x < resolution; x++)
            {
                for (int y = 0; y < resolution; y++)
                {
                    native.setHeightUnmodified(x, y, initialHeights[x, y]);
                    WriteHeight(x, y);
                }
            }
        }

        internal void WriteModifiedHeights()
        {
            foreach (agx.Vec2i index in Native.getModifiedVertices())
            {
                WriteHeight((int)index.x, (int)index.y);
            }
        }

        private void WriteHeight(int x, int y)
        {
            int last = native.Resolution - 1;
            float height = (float)(native.getHeight(new agx.Vec2i(x, y)) / TerrainData.heightmapScale.y);
            TerrainData.SetHeightsDelayLOD(last - x, last - y, new float[,] { { height } });
        }
    }
}

namespace AGXUnity.Utils
{
    public static class HandedExtensions
    {
        // Unity is left-handed, AGX right-handed: the x axis flips.
        public static agx.Vec3 ToHandedVec3(this Vector3 v) => new agx.Vec3(-v.x, v.y, v.z);

        public static agx.Quat ToHandedQuat(this Quaternion q) => new agx.Quat(-q.x, q.y, q.z, -q.w);
    }
}
