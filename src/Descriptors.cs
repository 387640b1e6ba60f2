/*
 * Data-holder components that describe a scene's deformable terrain and a vehicle's shovels, plus
 * a component that records the visible emptying of a shovel. ShovelDescriptor holds one
 * ShovelParameters per shovel. Each entry ties an ID to its AGX terrain shovel, particle detector,
 * load limit, sand mound objects, load display object and emptying component. ShovelEmptying
 * counts emitted particles and tracks whether it is emitting.
 */
using System;
using AGXUnity.Model;
using UnityEngine;

public class BaseDescriptor : MonoBehaviour
{
}

public class DeformableTerrainDescriptor : BaseDescriptor
{
    public int TerrainId;
    public TerrainCollider TerrainCollider;
}

public class ShovelDescriptor : BaseDescriptor
{
    public ShovelParameters[] shovels;
}

[Serializable]
public class ShovelLoadParameters
{
    public float maxLoadWeight;
}

[Serializable]
public class ShovelParameters
{
    public int ID;
    public DeformableTerrainShovel deformableTerrainShovel;
    public AGXParticlesDetector detector;
    public ShovelLoadParameters shovelLoadParameters;
    public GameObject[] sandMounds;
    public GameObject SandAmountGO;
    public ShovelEmptying emptying;
    /// <summary>
    /// Set while the shovel is unloading; the example prints it after the operator empties the
    /// shovel.
    /// </summary>
    public bool isDownloadingLoad;
}

/// <summary>
/// Shows the load falling out of the shovel: emits a visual particle where it is asked to.
/// </summary>
public class ShovelEmptying : MonoBehaviour
{
    public bool IsEmitting { get; private set; }
    /// <summary>
    /// Counts every GenerateParticleAt call since the component was created;
    /// StopParticlesGenaration clears only IsEmitting, never this count.
    /// </summary>
    public int EmittedParticles { get; private set; }

    public void GenerateParticleAt(Vector3 position)
    {
        IsEmitting = true;
        EmittedParticles++;
    }

    public void StopParticlesGenaration()
    {
        IsEmitting = false;
    }
}
