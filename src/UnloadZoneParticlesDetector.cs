/*
 * Each frame, reads from the AGX terrain how many soil particles sit inside the shovel and passes
 * that count to CallOnMassVariation whenever it differs from the previous frame's count.
 */
using AGXUnity.Model;
using AGXUnity.Utils;
using UnityEngine;

public class UnloadZoneParticlesDetector : AGXParticlesDetector
{
    public DeformableTerrainShovel shovel;
    private float prevParticlesInShovel; //Its a method value to not set initial particles at 0
    private float particlesInShovel;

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
        // Unity object checks fail for unassigned or destroyed components.
        if (terrain && shovel)
        {
            agxTerrain.Shovel nativeShovel = shovel.Native;
            
            agxTerrain.TerrainToolCollection toolCollection =
                terrain.Native.getToolCollection(nativeShovel);

            particlesInShovel = toolCollection.getSoilParticleAggregate().getInnerBodyParticles().Count;

            // Reports only on change; starting at 0 means the first non-zero count is reported.
            if (prevParticlesInShovel != particlesInShovel)
            {
                CallOnMassVariation(particlesInShovel);
            }

            prevParticlesInShovel = particlesInShovel;
        }
    }
}
