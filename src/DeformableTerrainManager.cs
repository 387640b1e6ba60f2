/*
 * Tracks the Unity terrains marked by a descriptor, keeps a snapshot of each starting heightmap,
 * and passes deformations from the physics terrain on to subscribers. Initialize must run first,
 * because it fills the id-keyed dictionaries that every other method indexes and it registers for
 * the vehicle-ready callback that fills the vehicle colliders used by the reset guards. Once
 * subscribed, each simulation post-step reads the native modified vertices, converts them to
 * heightmap units and raises a modified or stopped event per terrain. Vertex lists travel as
 * packed 12-byte records compressed with gzip, and the receiving side writes them with both
 * indices mirrored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using AGXUnity;
using AGXUnity.Model;
using AGXUnity.Utils;
using UnityEngine;
using Zenject;
using TellaDor.Services;
using VehicleDynamics;

public class DeformableTerrainManager : MonoBehaviour
{
	[Inject] private readonly IVehicleService vehicleService;
	[Inject] private readonly IGUIService guiService;
	[Inject] private readonly ILocalizationService localizationService;
	
	public event Action<int, List<TerrainVertex>> OnTerrainModified;
	public event Action<int> OnTerrainModificationsStopped;
	public event Action<int> OnTerrainReset;

	/// <summary>
	/// GetModifiedVertices returns an empty list unless more than this many native vertices changed
	/// in one step, so a small change counts as no modification, including for the stopped event.
	/// </summary>
	private const int modifiedVerticesThreshold = 30;
	/// <summary>
	/// These are the vehicle box colliders on layer P_UserVehicle. The field stays null until
	/// OnVehicleReady runs with a main vehicle, and IsVehicleOverDeformableTerrain iterates it.
	/// </summary>
	private List<BoxCollider> uvColliders;
	/// <summary>
	/// This height is added above each collider corner to set the origin of the downward reset ray.
	/// </summary>
	private int resetRaycastHeight;
	private float resetRaycastMaxDistance = 10f;
	private LayerMask terrainMask;
	/// <summary>
	/// Holds, per terrain id, whether the previous step reported modifications, so
	/// OnTerrainModificationsStopped fires once when a terrain goes from modified to unmodified.
	/// </summary>
	private readonly Dictionary<int, bool> modifyingTerrain = new Dictionary<int, bool>();

	public Dictionary<int, DeformableTerrain> DeformableTerrains { get; set; } = new Dictionary<int, DeformableTerrain>();
	public Dictionary<int, float[,]> InitialHeights { get; set; } = new Dictionary<int, float[,]>();
	public Dictionary<int, Terrain> Terrains { get; set; } = new Dictionary<int, Terrain>();


	/// <summary>
	/// Registers only descriptors that carry a Terrain, along with a full resolution-by-resolution
	/// height snapshot that later comparisons and resets rely on. The DeformableTerrain is
	/// optional. A repeated TerrainId throws from Dictionary.Add.
	/// </summary>
	public void Initialize()
	{
		foreach (DeformableTerrainDescriptor uvTerrain in FindObjectsOfType<DeformableTerrainDescriptor>())
		{
			if (uvTerrain.TryGetComponent(out Terrain terrain))
			{
				Terrains.Add(uvTerrain.TerrainId, terrain);
				
				TerrainData data = terrain.terrainData;
				float[,] heights = data.GetHeights(0, 0, data.heightmapResolution, data.heightmapResolution);
				InitialHeights.Add(uvTerrain.TerrainId, heights);

				if (uvTerrain.TryGetComponent(out DeformableTerrain uvDeformableTerrain))
				{
					DeformableTerrains.Add(uvTerrain.TerrainId, uvDeformableTerrain);
				}

				modifyingTerrain[uvTerrain.TerrainId] = false;
			}
		}

		vehicleService.SubscribeVehicleReady(OnVehicleReady);
		
		terrainMask = LayerMask.GetMask("P_Ground", "P_GroundTerrain");
	}

	private void OnVehicleReady()
	{
		if (vehicleService.MainVehicle != null)
		{
			uvColliders =
				vehicleService.MainVehicle.Model3D.GetComponentsInChildren<BoxCollider>()
					.Where(boxCollider => boxCollider.gameObject.layer == LayerMask.NameToLayer("P_UserVehicle"))
					.ToList();
		}
	}

	/// <summary>
	/// Compares the current heightmap with the snapshot from Initialize, scanning rows in parallel
	/// and using exact float inequality. Every differing sample is returned with its current
	/// height, in no fixed order. Both arrays must still have the same resolution.
	/// </summary>
	public List<TerrainVertex> ModifiedVerticesSinceConnection(int terrainId)
	{
		float[,] currentHeights = GetTerrainHeights(terrainId);
		float[,] initialHeights = InitialHeights[terrainId];

		ConcurrentBag<TerrainVertex> modifiedVerticesBag = new ConcurrentBag<TerrainVertex>();

		Parallel.For(0, currentHeights.GetLength(0), x =>
		{
			for (int y = 0; y < currentHeights.GetLength(1); y++)
			{
				if (currentHeights[x, y] != initialHeights[x, y])
				{
					modifiedVerticesBag.Add(new TerrainVertex(x, y, currentHeights[x, y]));
				}
			}
		});

		return modifiedVerticesBag.ToList();
	}

	public float[,] GetTerrainHeights(int terrainId)
	{
		TerrainData terrainData = Terrains[terrainId].terrainData;
		return terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);
	}

	/// <summary>
	/// Reads the whole heightmap once, overwrites the listed samples, and writes everything back
	/// with a single SetHeights call.
	/// </summary>
	public void SetTerrainHeights(int terrainId, List<TerrainVertex> modifiedVertices)
	{
		TerrainData terrainData = Terrains[terrainId].terrainData;
		int resolution = terrainData.heightmapResolution;
		float[,] terrainHeights = terrainData.GetHeights(0, 0, resolution, resolution); // Get all heights just once

		Parallel.ForEach(modifiedVertices, modifiedVertex =>
		{
			terrainHeights[modifiedVertex.x, modifiedVertex.y] = modifiedVertex.height;
		});

		terrainData.SetHeights(0, 0, terrainHeights);
	}

	/// <summary>
	/// Resets the physics terrain only when no vehicle collider corner lies over it. Otherwise it
	/// shows a localized popup for 3 seconds and raises no event.
	/// </summary>
	public void ResetDeformableTerrainHeights(int terrainId)
	{
		if (!IsVehicleOverDeformableTerrain(terrainId))
		{
			DeformableTerrains[terrainId].ResetHeights();
			OnTerrainReset?.Invoke(terrainId);
		}
		else
		{
			guiService.ShowMessageInPopupForSeconds(localizationService.Get("Locution_2442"), localizationService.Get("Locution_2443"), 3f);
		}
	}

	public void ResetAllDeformableTerrainHeights()
	{
		if (!IsVehicleOverAnyDeformableTerrain())
		{
			foreach (DeformableTerrain terrain in DeformableTerrains.Values)
			{
				terrain.ResetHeights();
			}
			// An id of -1 tells handlers that every deformable terrain was reset.
			OnTerrainReset?.Invoke(-1);
		}
		else
		{
			guiService.ShowMessageInPopupForSeconds(localizationService.Get("Locution_2444"), localizationService.Get("Locution_2445"), 3f);
		}
	}

	/// <summary>
	/// Restores the Unity heightmap from the snapshot, with no vehicle check and no event, unlike
	/// the deformable resets above.
	/// </summary>
	public void ResetTerrainHeights(int terrainId)
	{
		Terrains[terrainId].terrainData.SetHeights(0, 0, InitialHeights[terrainId]);
	}

	public void ResetAllTerrainHeights()
	{
		foreach (int terrainId in Terrains.Keys)
		{
			ResetTerrainHeights(terrainId);
		}
	}

	/// <summary>
	/// Every call adds OnSimulationPost to the step callback again, so two subscribes without an
	/// unsubscribe raise each event twice per step.
	/// </summary>
	public void SubscribeToTerrainUpdates(Action<int, List<TerrainVertex>> modifiedVerticesHandler, Action<int> resetHandler)
	{
		Simulation.Instance.StepCallbacks.SimulationPost += OnSimulationPost;
		OnTerrainModified += modifiedVerticesHandler;
		OnTerrainReset += resetHandler;
	}

	public void SubscribeToTerrainUpdates(Action<int, List<TerrainVertex>> modifiedVerticesHandler, Action<int> resetHandler, Action<int> modificationsStoppedHandler)
	{
		Simulation.Instance.StepCallbacks.SimulationPost += OnSimulationPost;
		OnTerrainModified += modifiedVerticesHandler;
		OnTerrainModificationsStopped += modificationsStoppedHandler;
		OnTerrainReset += resetHandler;
	}

	public void UnsubscribeFromTerrainUpdates(Action<int, List<TerrainVertex>> modifiedVerticesHandler, Action<int> resetHandler)
	{
		Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
		OnTerrainModified -= modifiedVerticesHandler;
		OnTerrainReset -= resetHandler;
	}
	
	public void UnsubscribeFromTerrainUpdates(Action<int, List<TerrainVertex>> modifiedVerticesHandler, Action<int> resetHandler, Action<int> modificationsStoppedHandler)
	{
		Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
		OnTerrainModified -= modifiedVerticesHandler;
		OnTerrainModificationsStopped -= modificationsStoppedHandler;
		OnTerrainReset -= resetHandler;
	}

	/// <summary>
	/// For example, a step with 40 changed vertices raises OnTerrainModified and sets the flag. A
	/// following step with 10 changes yields an empty list, so the stopped event fires and the flag
	/// clears. Later empty steps raise nothing.
	/// </summary>
	private void OnSimulationPost()
	{
		foreach (int terrainId in DeformableTerrains.Keys)
		{
			List<TerrainVertex> modifiedVerticesSinceLastStep = GetModifiedVertices(terrainId);
			if (modifiedVerticesSinceLastStep.Count > 0)
			{
				OnTerrainModified?.Invoke(terrainId, modifiedVerticesSinceLastStep);
				modifyingTerrain[terrainId] = true;
			}
			else
			{
				if (modifyingTerrain[terrainId])
				{
					OnTerrainModificationsStopped?.Invoke(terrainId);
					modifyingTerrain[terrainId] = false;
				}
			}
		}
	}

	/// <summary>
	/// Takes the indices that the native terrain reports as changed and reads each native height,
	/// dividing by heightmapScale.y to get Unity's normalized height. For example, 2.5 with a scale
	/// of 10 gives 0.25. At 30 or fewer changes it returns an empty list.
	/// </summary>
	public List<TerrainVertex> GetModifiedVertices(int terrainId)
	{
		List<TerrainVertex> modifiedVertices = new List<TerrainVertex>();
		agxTerrain.ModifiedVerticesVector nativeModifiedVertices = DeformableTerrains[terrainId].Native.getModifiedVertices();
		if (nativeModifiedVertices.Count > modifiedVerticesThreshold)
		{
			DeformableTerrain sourceTerrain = DeformableTerrains[terrainId];
			float scale = sourceTerrain.TerrainData.heightmapScale.y;
			ConcurrentBag<TerrainVertex> concurrentVertices = new ConcurrentBag<TerrainVertex>();
			Parallel.ForEach(nativeModifiedVertices, index =>
			{
				float unityHeight = (float)sourceTerrain.Native.getHeight(index) / scale;
				concurrentVertices.Add(new TerrainVertex((int) index.x, (int) index.y, unityHeight));
			});
			modifiedVertices = concurrentVertices.ToList();
		}
		return modifiedVertices;
	}

	/// <summary>
	/// Decompresses a list built by CompressModifiedVertices and applies it to the Unity terrain
	/// with the indices flipped on both axes.
	/// </summary>
	public void SetModifiedVertices(int terrainId, byte[] modifiedVerticesCompressed)
	{
		List<TerrainVertex> modifiedVertices = DecompressModifiedVertices(modifiedVerticesCompressed);

		Terrain terrain = Terrains[terrainId];

		int resolution = terrain.terrainData.heightmapResolution;

		ConcurrentBag<TerrainVertex> heightUpdates = new ConcurrentBag<TerrainVertex>();

		Parallel.ForEach(modifiedVertices, terrainVertex =>
		{
			// With resolution 513, index 0 maps to 512 and index 512 maps to 0.
			int x = resolution-terrainVertex.x-1;
			int y = resolution-terrainVertex.y-1;
			float height = terrainVertex.height;

			heightUpdates.Add(new TerrainVertex(x, y, height));
		});

		foreach (TerrainVertex heightUpdate in heightUpdates)
		{
			float[,] height = new float[1, 1];
			height[0, 0] = heightUpdate.height;
			// Each sample is written as its own 1x1 block through SetHeightsDelayLOD, which defers
			// the terrain's LOD update.
			terrain.terrainData.SetHeightsDelayLOD(heightUpdate.x, heightUpdate.y, height);
		}
	}

	/* Modified vertices management */

	public static byte[] CompressModifiedVertices(List<TerrainVertex> modifiedVertices)
	{
		return CompressByteArray(ConvertToByteArray(modifiedVertices));
	}

	public static List<TerrainVertex> DecompressModifiedVertices(byte[] compressedData)
	{
		return ConvertToVerticesList(DecompressByteArray(compressedData));
	}

	// Convert List<TerrainVertex> modifiedVertices to byte[]
	public static byte[] ConvertToByteArray(List<TerrainVertex> modifiedVertices)
	{
		int intSize = sizeof(int); // 4 bytes
		int floatSize = sizeof(float); // 4 bytes
		int vertexSize = intSize * 2 + floatSize; // Two ints and one float

		byte[] byteArray = new byte[modifiedVertices.Count * vertexSize];


		Parallel.For(0, modifiedVertices.Count, i =>
		{
			TerrainVertex vertex = modifiedVertices[i];
			int offset = i * vertexSize;
			Buffer.BlockCopy(BitConverter.GetBytes(vertex.x), 0, byteArray, offset, intSize);
			Buffer.BlockCopy(BitConverter.GetBytes(vertex.y), 0, byteArray, offset + intSize, intSize);
			Buffer.BlockCopy(BitConverter.GetBytes(vertex.height), 0, byteArray, offset + intSize * 2, floatSize);


		});

		return byteArray;
	}

	// Compress byte[]
	public static byte[] CompressByteArray(byte[] byteArray)
	{
		// Closing the gzip stream before ToArray flushes the final block and footer. ToArray still
		// works on the MemoryStream that this closes.
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionLevel.Optimal))
			{
				gZipStream.Write(byteArray, 0, byteArray.Length);
				gZipStream.Close();
				return memoryStream.ToArray();
			}
		}
	}

	// Decompress byte[]
	public static byte[] DecompressByteArray(byte[] compressedData)
	{
		// Reverses CompressByteArray and returns the raw record bytes.
		using (MemoryStream compressedMemoryStream = new MemoryStream(compressedData))
		{
			using (GZipStream gZipStream = new GZipStream(compressedMemoryStream, CompressionMode.Decompress))
			{
				using (MemoryStream decompressedMemoryStream = new MemoryStream())
				{
					gZipStream.CopyTo(decompressedMemoryStream);
					return decompressedMemoryStream.ToArray();
				}
			}
		}
	}

	// Convert byte[] to List<TerrainVertex>
	public static List<TerrainVertex> ConvertToVerticesList(byte[] byteArray)
	{
		int intSize = sizeof(int); // 4 bytes
		int floatSize = sizeof(float); // 4 bytes
		int vertexSize = intSize * 2 + floatSize; // Two ints and one float
		// Integer division drops a trailing remainder under 12 bytes, so 40 bytes give 3 vertices.
		// The result comes back in no fixed order, and empty input gives an empty list.
		int totalVertices = byteArray.Length / vertexSize;

		ConcurrentBag<TerrainVertex> modifiedVertices = new ConcurrentBag<TerrainVertex>();

		Parallel.For(0, totalVertices, i =>
		{
			int x = BitConverter.ToInt32(byteArray, i * vertexSize);
			int y = BitConverter.ToInt32(byteArray, i * vertexSize + intSize);
			float height = BitConverter.ToSingle(byteArray, i * vertexSize + intSize * 2);
			modifiedVertices.Add(new TerrainVertex(x, y, height));
		});

		return modifiedVertices.ToList();
	}

	/// <summary>
	/// Casts a ray downward from the four corners of each vehicle box collider, on the ground
	/// layers and up to the maximum distance. It returns true on the first hit whose collider is
	/// this terrain's collider. A hit on another ground collider counts as not over this terrain.
	/// </summary>
	private bool IsVehicleOverDeformableTerrain(int terrainId)
	{
		TerrainCollider terrainCollider = DeformableTerrains[terrainId].GetComponentInChildren<DeformableTerrainDescriptor>().TerrainCollider;
		foreach (BoxCollider uvCollider in uvColliders)
		{
			Vector3[] baseCorners = GetBoxColliderBaseCorners(uvCollider);

			foreach (Vector3 corner in baseCorners)
			{
				Vector3 start = corner + Vector3.up * resetRaycastHeight; // Start a bit above the base of the uvCollider
				Vector3 direction = Vector3.down;
				float maxDistance = resetRaycastMaxDistance; // Large enough to hit the terrain below

				// Perform a raycast downwards
				if (Physics.Raycast(start, direction, out RaycastHit hit, maxDistance, terrainMask))
				{
					if (hit.collider == terrainCollider)
					{
						return true;
					}
				}
			}
		}
		
		return false;
	}

	/// <summary>
	/// Stops at the first deformable terrain that has the vehicle over it.
	/// </summary>
	private bool IsVehicleOverAnyDeformableTerrain()
	{
		foreach (int terrainId in DeformableTerrains.Keys)
		{
			if (IsVehicleOverDeformableTerrain(terrainId))
			{
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// The corners lie in the horizontal plane through the collider's center, because the vertical
	/// offset is 0. They are transformed to world space, so the vehicle's rotation and scale apply.
	/// </summary>
	private Vector3[] GetBoxColliderBaseCorners(BoxCollider collider)
	{
		Vector3[] corners = new Vector3[4];

		Vector3 center = collider.center;
		Vector3 extents = collider.size * 0.5f;

		// Local positions (relative to the collider center)
		corners[0] = collider.transform.TransformPoint(center + new Vector3(-extents.x, 0, -extents.z)); // Bottom-left-front
		corners[1] = collider.transform.TransformPoint(center + new Vector3(extents.x, 0, -extents.z));  // Bottom-right-front
		corners[2] = collider.transform.TransformPoint(center + new Vector3(-extents.x, 0, extents.z));  // Bottom-left-back
		corners[3] = collider.transform.TransformPoint(center + new Vector3(extents.x, 0, extents.z));   // Bottom-right-back

		return corners;
	}
}
