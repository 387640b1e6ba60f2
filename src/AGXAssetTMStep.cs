/*
 * Turns the exercise's asset list into networked AGX physics objects. For each asset flagged for
 * AGX physics, its prefab name is looked up in a fixed mapping to get the AGX prefab name. The
 * creation service then loads that prefab and spawns it, and both steps run asynchronously. Only
 * inside the spawn callback is the object named, activated, wrapped in a SmartAsset, placed and
 * registered. Rigid bodies of placed assets are kept so FinalizeInScene can deregister them from
 * the optional collisions service.
 */
using AGXUnity;
using AGXUnity.Collide;
using AGXUnity.Model;
using AGXUnity.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using BraveTia.SmartObjects;
using TellaDor.Services;
using TellaDor.Services.Algoryx;
using TextureArrayInspector;
using Zenject;
using UnityEngine;

public class AGXAssetTMStep : BaseTrainingManagerStep
{
    /// <summary>
    /// Loads a prefab by name and creates a networked instance of it, and each step reports back
    /// through a callback.
    /// </summary>
    [Inject]
    private readonly IGameObjectCreationService goCreationService;
    
    /// <summary>
    /// Used to add SmartAsset components through the container, so the new component gets its own
    /// injections.
    /// </summary>
    [Inject]
    private DiContainer container;

    /// <summary>
    /// Optional binding, so it stays null when nothing is bound, and every use below checks for
    /// that.
    /// </summary>
    [InjectOptional]
    private readonly IAlgoryxCollisionsService _collisionsService;

    /// <summary>
    /// Collision group tag given to each AGX box that AddAGXComponents creates.
    /// </summary>
    private const string AGXColliderTag = "TMColliderAGX";

    #region Variables

    /// <summary>
    /// Filled only with bodies of assets that carry both a MultiTag and a RigidBody, and
    /// FinalizeInScene walks this list to deregister them.
    /// </summary>
    private List<RigidBody> spawnedMachines = new List<RigidBody>();

    #endregion

    #region Mapping dictionary

    //Dictionary to match a TM prefab with its corresponding AGX equivalence
    //keys are TM prefabs, values are corresponding AGX prefabs

    private Dictionary<string, string> tmToAlgoryxMapping = new Dictionary<string, string>
    {
        {"NPC_CAT_982XE2_Prop_PF_TM", "NPC_CAT_982XE2_Prop_PF_AGX_Variant"},
        {"NPC_CAT374_Prop_PF_Variant_TM", "NPC_CAT374_Prop_PF_AGX_Variant"},
        {"NPC_Caterpillar775G_StaticPose_Prop_PF_TM", "NPC_Caterpillar775G_StaticPose_Prop_PF_AGX_Variant"},
        {"NPC_Caterpillar775G_StaticLoadProp_PF Variant_TM", "NPC_Caterpillar775G_StaticLoadProp_PF AGX Variant"},
        {"Chancadora_Prop_PF_Variant_TM", "Chancadora_Prop_PF_AGX_Variant"},
        {"DumperAD63_LoadProp Variant_TM", "DumperAD63_LoadProp AGX Variant"},
        {"NPC_EX3600_Prop_PF_Variant_TM", "NPC_EX3600_Prop_PF_AGX_Variant"},
        {"Truck_PF Variant_TM", "Truck_PF AGX Variant"},
        {"tolvaRamp_PF Variant_TM", "tolvaRamp_PF AGX Variant"},
        {"heightLimitGantry_3,6m_PF_Variant_TM", "heightLimitGantry_3,6m_PF_AGX_Variant"},
        {"heightLimitGantry_6,5m_PF_Variant_TM", "heightLimitGantry_6,5m_PF_AGX_Variant"},
        {"heightLimitGantry_8m_PF_Variant_TM", "heightLimitGantry_8m_PF_AGX_Variant"},
        {"heightLimitGantry_14,5m_PF_Variant_TM", "heightLimitGantry_14,5m_PF_AGX_Variant"},
        {"BigCone_PF", "BigCone_PF_Base_AGX_Variant"},
        {"SMB_Exercise_PF_TM", "SMB_Exercise_PF_AGX_Variant"},
        {"TrenDeMachaqueo_PF_Variant_TM", "TrenDeMachaqueo_PF_AGX_Variant"},
        {"Truck_Small_PF Variant_TM", "Truck_Small_PF AGX Variant"},
        {"tolvaSmall_PF Variant_TM", "tolvaSmall_PF AGX Variant"},
        {"Sig_PriorityOverOnComing_PF_Variant_TM", "Sig_PriorityOverOnComing_PF_AGX_Variant"},
        {"Sig_PriorityOverOnComingRound_PF_Variant_TM", "Sig_PriorityOverOnComingRound_PF_AGX_Variant"},
        {"CAT_993_PF_TM", "CAT_993_PF_AGX_Variant"},
        {"LiebherrR9300_Prop_PF_TM", "LiebherrR9300_Prop_PF_AGX_Variant"},
        {"PipelineBasic_PF_TM", "PipelineBasic_PF Variant_AGX"}
    };

    #endregion

    /// <summary>
    /// Returns before any asset exists, because all spawning finishes later in the creation
    /// service's callbacks.
    /// </summary>
    public override void InitializeInScene(IExerciseConfiguration _exerciseConfiguration)
    {
        CreateAssets(_exerciseConfiguration);
    }

    /// <summary>
    /// Assets without AgxPhysics are skipped entirely. A prefab missing from the mapping only logs
    /// an error, and the loop goes on with the other assets.
    /// </summary>
    private void CreateAssets(IExerciseConfiguration exerciseConfiguration)
    {
        foreach (TrainingManager.TMAsset asset in exerciseConfiguration.ExerciseTemplate.TrainingManagerExercise.Assets)
        {
            if (asset.AgxPhysics)
            {
                //Check if TM prefab is in the list of the mapping and raise error
                if (tmToAlgoryxMapping.ContainsKey(asset.Prefab))
                {
                    string agxName = tmToAlgoryxMapping[asset.Prefab];

                    // Each iteration's asset is captured by the nested callbacks, so every spawned
                    // object is paired with its own asset even when the callbacks arrive after the
                    // loop has ended.
                    goCreationService.GetEntity(agxName,
                        (loadedObject) =>
                        {
                            goCreationService.NetCreate(
                                loadedObject,
                                (spawned) =>
                                {
                                    OnAGXAssetSpawned(asset, spawned);
                                });
                        });
                }
                else
                {
                    Debug.LogError("Could not find \"" + asset.Prefab + "\" in TM-AGX mapping dictionary");
                }
            }
        }
    }

    /// <summary>
    /// The object is named and given its enabled state first, then registered as a smart object,
    /// then placed in physics, and only then are its descriptors instantiated.
    /// </summary>
    void OnAGXAssetSpawned(TrainingManager.TMAsset asset, UnityEngine.GameObject spawned)
    {
        spawned.name = asset.Name;
        spawned.SetActive(asset.Enabled);

        // The component is added to the spawned object and filled by the container before its
        // ParentObject is set and it is handed to TmService.
        SmartAsset smartObject = container.InstantiateComponent<SmartAsset>(spawned);
        smartObject.ParentObject = spawned;
        TmService.AddSmartObject(smartObject);

        PrepareAGXAsset(asset, spawned);
        InstantiateDescriptors(spawned);
    }

    /// <summary>
    /// Placement is done only for objects with a MultiTag. The pose is written straight to the
    /// native AGX body, with Unity values converted to AGX handedness. Collision registration below
    /// runs for any object that has a RigidBody, even without a MultiTag.
    /// </summary>
    private void PrepareAGXAsset(TrainingManager.TMAsset asset, UnityEngine.GameObject spawned)
    {
        if (spawned.GetComponent<MultiTag>().IsNotNull())
        {
            if (spawned.TryGetComponent(out RigidBody rb))
            {
                // Makes sure the native body exists before Native is read.
                rb = rb.GetInitialized<RigidBody>();
                rb.Native.setPosition(asset.Position.ToHandedVec3());
                // Angle is treated as Euler angles, turned into a quaternion and then converted to
                // AGX handedness.
                rb.Native.setRotation(asset.Angle.EulerToQuat().ToHandedQuat());

                PipelineDepthController pipelineDepth;
                if (spawned.TryGetComponent(out pipelineDepth))
                {
                    // Only pipeline objects take the asset size, as local scale, and they are then
                    // registered as ditches in the runtime registry.
                    spawned.transform.localScale = asset.Size;
                    RuntimeObjectRegistry<IDitch>.Register(pipelineDepth);
                }

                // Only bucket props get their bucket and particle detector initialised.
                if (spawned.GetComponent<MultiTag>().Tags.Contains(Tags.AGXBucketProp))
                    InitializeLoadableAsset(spawned);
                spawnedMachines.Add(rb);
            }
            else
            {
                Debug.LogError("Could not find AGX.Rigidbody component in TM loadable asset: " +
                               asset.Prefab);
            }
        }
        
        if (_collisionsService != null && spawned.TryGetComponent(out RigidBody body))
            _collisionsService.RegisterDynamicRigidBody(body, spawned.GetComponent<MultiTag>());

    }

    /// <summary>
    /// Either component may be missing in the children, and each one that is found is initialised
    /// on its own.
    /// </summary>
    private void InitializeLoadableAsset(UnityEngine.GameObject spawned)
    {
        var bucketManager = spawned.GetComponentInChildren<BucketManager>();
        var particlesDetector = spawned.GetComponentInChildren<AGXParticlesDetector>();
        if (bucketManager != null)
        {
            bucketManager.InitBucket();
        }
        particlesDetector?.InitParticlesDetector();
    }

    /// <summary>
    /// Several descriptors can sit on one GameObject, and the list makes sure each GameObject is
    /// instantiated once. For example, two descriptors on the same child lead to one Instantiate
    /// call.
    /// </summary>
    private void InstantiateDescriptors(UnityEngine.GameObject go)
    {
        List<UnityEngine.GameObject> instantiated = new List<UnityEngine.GameObject>();
        BaseDescriptor[] query = go.GetComponentsInChildren<BaseDescriptor>();
        foreach (var v in query)
        {
            if (instantiated.Contains(v.gameObject))
            {
                continue;
            }

            CreatorTemplates.Instantiate(v.gameObject, TellaDor.SimulatorModes.Mode.Simulation);
            instantiated.Add(v.gameObject);
        }
    }

    /// <summary>
    /// Each tracked body is deregistered only if the collisions service is bound, and the list is
    /// then emptied and released.
    /// </summary>
    public override void FinalizeInScene()
    {
        foreach (RigidBody rb in spawnedMachines)
        {
            _collisionsService?.DesregisterDynamicRigidBody(rb);
        }

        spawnedMachines.Clear();
        spawnedMachines = null;
    }

    /// <summary>
    /// Replaces child BoxColliders with AGX boxes under a new AGXComponents child. The root's own
    /// colliders are excluded. For a collider of size (4, 2, 6), the box gets HalfExtents (2, 1, 3)
    /// and is placed at the collider's world centre and rotation.
    /// </summary>
    private void AddAGXComponents(UnityEngine.GameObject go)
    {
        var agxComponents = new UnityEngine.GameObject("AGXComponents");

        agxComponents.transform.SetParent(go.transform, false);

        foreach (var collider in go.GetComponentsInChildren<BoxCollider>(true)
            .Where(collider => collider.gameObject != go).ToArray())
        {
            var agxCollider = new UnityEngine.GameObject("AGXBox");
            agxCollider.transform.SetParent(agxComponents.transform, false);
            // Deactivating the collider's GameObject hides everything on that object, not only the
            // collider.
            collider.gameObject.SetActive(false);
            var box = agxCollider.AddComponent<Box>();
            box.HalfExtents = collider.size / 2.0f;
            Vector3 worldCenter = collider.transform.TransformPoint(collider.center);
            box.transform.SetPositionAndRotation(worldCenter, collider.transform.rotation);

            // Add to TM collision group
            CollisionGroups collisionGroups = agxCollider.AddComponent<CollisionGroups>();
            // Each box gets its own CollisionGroups component holding one entry with the shared
            // tag.
            var entry = new CollisionGroupEntry();
            entry.Tag = AGXColliderTag;

            collisionGroups.Groups.Add(entry);
        }
    }

    /// <summary>
    /// Builds a single AGX box from the bounds of the first MeshFilter found in go or its children.
    /// </summary>
    private void AddAGXBoxColliderFromMesh(UnityEngine.GameObject go)
    {
        var agxComponents = new UnityEngine.GameObject("AGXComponents");

        agxComponents.transform.SetParent(go.transform, false);

        var box = agxComponents.AddComponent<Box>();

        MeshFilter meshFilter = go.GetComponentInChildren<MeshFilter>();
        Bounds localBounds = meshFilter.sharedMesh.bounds;

        // Bounds extents are already half the size, which matches what HalfExtents expects.
        box.HalfExtents = localBounds.extents;
        // The bounds centre is in mesh-local space, so it goes through world space into go's local
        // space.
        Vector3 worldBoxCenter = meshFilter.transform.TransformPoint(localBounds.center);
        Vector3 realLocalCenter = go.transform.InverseTransformPoint(worldBoxCenter);
        agxComponents.transform.SetPositionAndRotation(realLocalCenter, Quaternion.identity);
    }
}
