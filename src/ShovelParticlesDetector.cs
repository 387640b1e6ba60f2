/*
 * Polls a shovel's soil particle count every frame and raises the mass-variation callback only
 * when that count changes.
 */
using AGXUnity.Model;
using AGXUnity.Utils;
using UnityEngine;

public class ShovelParticlesDetector : AGXParticlesDetector
{
    public DeformableTerrainShovel shovel;

    /// <summary>
    /// Starting at 0 means the first nonzero count read also fires the callback.
    /// </summary>
    private float prevParticlesInShovel; //Its a method value to not set initial particles at 0
    private float particlesInShovel;
    
    //For debug particles in Bucked PI
    public AGXUnity.RigidBody bucketRB;

    private void Start()
    {
        Initialize();
    }

    public override void Initialize()
    {
        prevParticlesInShovel = 0;
    }

    void Update()
    {
        if (terrain && shovel)
        {
            agxTerrain.Shovel nativeShovel = shovel.Native;

            agxTerrain.TerrainToolCollection toolCollection = terrain.Native.getToolCollection(nativeShovel);
            // When the shovel isn't part of the terrain, the frame is skipped and the previous
            // count is kept.
            if (toolCollection == null) {
                return;
            }

            // Only the inner body particles of the soil aggregate are counted.
            particlesInShovel = toolCollection.getSoilParticleAggregate().getInnerBodyParticles().Count;

            if (prevParticlesInShovel != particlesInShovel)
            {
                CallOnMassVariation(particlesInShovel);
            }

            prevParticlesInShovel = particlesInShovel;
        }
    }
}
