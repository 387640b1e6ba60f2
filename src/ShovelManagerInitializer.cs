/*
 * Sets up shovels on a deformable terrain attached to this GameObject. Start schedules Initialize
 * half a second later, and only in scenes whose name contains test_scene. Initialize scales the
 * soil particle size on the first DeformableTerrain and adds every shovel of every descriptor to
 * it. It then starts each descriptor's ShovelManager with that descriptor's first shovel, in
 * Simulation mode and as a local vehicle.
 */
using System;
using System.Collections.Generic;
using AGXUnity.Model;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;
using TellaDor.SimulatorModes;

public class ShovelManagerInitializer : MonoBehaviour
{
    private List<DeformableTerrain> deformableTerrains;

    [SerializeField] private float sandParticleScale = 0.7f;

    public ShovelDescriptor[] shovelDescriptors;
    public int particlesInTerrain;

    private void Start()
    {
        if (SceneManager.GetActiveScene().name.Contains("test_scene"))
        {
            Invoke(nameof(Initialize), 0.5f);
        }
    }

    public void Initialize()
    {
        deformableTerrains = GetComponents<DeformableTerrain>().ToList();
        // Needs at least one DeformableTerrain on this GameObject, and only the first one gets the
        // scaling and the shovels.
        deformableTerrains[0].GetProperties().setSoilParticleSizeScaling(this.sandParticleScale);
        if (shovelDescriptors.Length > 0 && deformableTerrains[0])
        {
            foreach (var shovelDescriptor in shovelDescriptors)
            {
                if (shovelDescriptor.shovels.Length > 0)
                {
                    foreach (var shovelParameters in shovelDescriptor.shovels)
                    {
                        deformableTerrains[0].Add(shovelParameters.deformableTerrainShovel);
                        print("ShovelManagerInitializer: Shovel added " + shovelParameters.deformableTerrainShovel);
                    }

                    // The full terrain list is passed on, and the first shovel becomes the
                    // manager's active parameters.
                    shovelDescriptor.GetComponentInChildren<ShovelManager>()
                        .InitializedByService(shovelDescriptor.shovels[0], deformableTerrains, false, Mode.Simulation);
                }
                else
                {
                    Debug.LogError("ShovelManagerInitializer: Shovel not found at shovelDescriptor.");
                }
            }
        }
    }
}
