/*
 * Each frame reads how many inner-body soil particles one shovel holds on each of two terrains,
 * through the native tool collection that each terrain keeps for that shovel. It stores the counts
 * in p1 and p2 and prints them. Start sizes particlesInShovel to match the terrain array.
 */
using agx;
using agxCollide;
using AGXUnity;
using AGXUnity.Model;
using AGXUnity.Utils;
using UnityEngine;

public class MultipleShovelLoad : MonoBehaviour {

	public DeformableTerrain[] terrain;
	public DeformableTerrainShovel shovel;
	
	public float[] particlesInShovel;
	
	public DeformableTerrain terrain1;
	public DeformableTerrain terrain2;
	public float p1;
	
	public float p2;

	// Use this for initialization
	void Start () {
		particlesInShovel = new float[terrain.Length];
	}
	
	// Update is called once per frame
	void Update ()
	{
		// The same native shovel is the lookup key for both terrains' tool collections.
		agxTerrain.Shovel nativeShovel = shovel.Native;
		
		
		agxTerrain.TerrainToolCollection toolCollection1 = terrain1.Native.getToolCollection(nativeShovel);
		p1 = toolCollection1.getSoilParticleAggregate().getInnerBodyParticles().Count;
		
		agxTerrain.TerrainToolCollection toolCollection2 = terrain2.Native.getToolCollection(nativeShovel);
		p2 = toolCollection2.getSoilParticleAggregate().getInnerBodyParticles().Count;
		

		
		print("p1  = "+p1.ToString()+" p2 "+p2.ToString());

	}
}
