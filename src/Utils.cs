/*
 * Small helpers: a null test usable on any object, conversion of Euler angles to a quaternion, a
 * terrain vertex of grid coordinates with a height, and a contract for toggling chains with a
 * change event.
 */
using System;
using UnityEngine;

public static class ObjectUtil
{
    /// <summary>
    /// The comparison is made on object, so a destroyed Unity object that is still referenced
    /// counts as not null.
    /// </summary>
    public static bool IsNotNull(this object o)
    {
        return o != null;
    }
}

public static class VectorExtensions
{
    public static Quaternion EulerToQuat(this Vector3 euler)
    {
        return Quaternion.Euler(euler);
    }
}

public struct TerrainVertex
{
    public int x;
    public int y;
    public float height;

    public TerrainVertex(int x, int y, float height)
    {
        this.x = x;
        this.y = y;
        this.height = height;
    }
}

public interface IChains
{
    event Action<bool> OnChains;
    bool EnabledChains { get; set; }
}
