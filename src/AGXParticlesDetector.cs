using System;
using AGXUnity.Model;
using UnityEngine;

/// <summary>
/// Base of the particle detectors: raises OnMassVariation with the particle count it sees.
/// </summary>
public class AGXParticlesDetector : MonoBehaviour
{
    public DeformableTerrain terrain;

    public event Action<float> OnMassVariation;

    public virtual void Initialize()
    {
    }

    /// <summary>
    /// Used by props spawned in the scene: they take the scene's deformable terrain.
    /// </summary>
    public void InitParticlesDetector()
    {
        if (!terrain)
        {
            SetDeformableTerrain(FindObjectOfType<DeformableTerrain>());
        }
    }

    public void SetDeformableTerrain(DeformableTerrain deformableTerrain)
    {
        terrain = deformableTerrain;
    }

    protected void CallOnMassVariation(float numOfParticles)
    {
        OnMassVariation?.Invoke(numOfParticles);
    }
}
