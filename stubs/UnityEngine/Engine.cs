// Stand-in for Unity's UnityEngine engine classes: time, log, attributes, terrain, colliders, raycasts,
// animator and resources. Plain state: terrains keep a height grid, raycasts look only at terrain colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class TerrainData
    {
        private float[,] heights = new float[1, 1];

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // Reallocates the grid at exactly the given size and clears it, unlike Unity, which
            // clamps the resolution to a supported size.
            set => heights = new float[value, value];
        }

        public Vector3 size { get; set; } = Vector3.one;

        public Vector3 heightmapScale =>
            new Vector3(size.x / (heightmapResolution - 1), size.y, size.z / (heightmapResolution - 1));

        // Unity's layout: [y, x].
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            float[,] result = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result[y, x] = heights[yBase + y, xBase + x];
                }
            }
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
            {
                for (int x = 0; x < values.GetLength(1); x++)
                {
                    heights[yBase + y, xBase + x] = values[y, x];
                }
            }
        }

        /// <summary>
        /// Writes at once, like SetHeights, unlike Unity, which defers the LOD update until
        /// SyncHeightmap is called.
        /// </summary>
        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] values) => SetHeights(xBase, yBase, values);
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }

    public class Collider : Component
    {
    }

    public class TerrainCollider : Collider
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class MeshRenderer : Component
    {
    }

    public class Mesh
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        // Casts down onto the active scene's terrain colliders on the mask: a hit is a terrain surface
        // that lies within maxDistance below the origin.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            // direction is ignored here and only the nearest grid cell's height is read, unlike
            // Unity, which follows the ray and hits any collider.
            hitInfo = default;
            foreach (TerrainCollider collider in Object.FindObjectsOfType<TerrainCollider>())
            {
                Terrain terrain = collider.GetComponent<Terrain>();
                if ((layerMask & 1 << collider.gameObject.layer) == 0 || terrain == null)
                {
                    continue;
                }
                TerrainData data = terrain.terrainData;
                Vector3 local = origin - terrain.transform.position;
                int x = (int)Math.Round(local.x / data.heightmapScale.x);
                int y = (int)Math.Round(local.z / data.heightmapScale.z);
                if (x < 0 || y < 0 || x >= data.heightmapResolution || y >= data.heightmapResolution)
                {
                    continue;
                }
                float distance = local.y - data.GetHeights(x, y, 1, 1)[0, 0] * data.size.y;
                if (distance >= 0f && distance <= maxDistance && (!hitInfo.collider || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { collider = collider, distance = distance };
                }
            }
            return hitInfo.collider;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>The host registers the project's prefabs here, as Unity's build would pack them.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object
        {
            return assets.TryGetValue(path, out Object asset) ? asset as T : null;
        }
    }
}

namespace UnityEngine.Assertions.Must
{
}
