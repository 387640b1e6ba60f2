using System.Linq;
using AGXUnity;
using TellaDor.Services;
using TellaDor.Services.Algoryx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zenject;

public class ExerciseAssetsTests
{
    private static Station StartSimulator()
    {
        // Prefabs have to be registered before the build, so that the mapping can resolve the
        // assets.
        ExampleScenes.RegisterPrefabs();
        Station simulator = ExampleScenes.BuildSimulator();
        simulator.Frames(2);
        return simulator;
    }

    [Fact]
    public void MappedAssetsAreSpawnedPlacedRegisteredAndDeregisteredAtTheEnd()
    {
        Station simulator = StartSimulator();
        GameObject[] spawned = ((TrainingManagerService)simulator.Service<ITrainingManagerService>()).SmartObjects.Select(s => s.ParentObject).ToArray();
        AlgoryxCollisionsService collisions = (AlgoryxCollisionsService)simulator.Service<IAlgoryxCollisionsService>();

        // Spawned objects come back in exercise order, and the cone is spawned inactive.
        Assert.Equal(new[] { "Loaded truck", "Pipeline", "Cone" }, spawned.Select(go => go.name));
        Assert.Equal(new[] { true, true, false }, spawned.Select(go => go.activeSelf));
        GameObject truck = spawned[0];
        GameObject pipeline = spawned[1];
        agx.Body body = truck.GetComponent<RigidBody>().Native;
        Assert.Equal((-40.0, 0.0, 12.0), (body.Position.x, body.Position.y, body.Position.z));
        Assert.Equal(0.7071, body.Rotation.y, 4);
        Assert.Equal(-0.7071, body.Rotation.w, 4);
        Assert.True(truck.GetComponent<BucketManager>().IsInitialized);
        // The truck's particle detector has to be wired to the station's own terrain.
        Assert.Same(simulator.Terrain, truck.GetComponentInChildren<AGXParticlesDetector>().terrain);
        Assert.Equal(new Vector3(2, 1, 30), pipeline.transform.localScale);
        Assert.Contains(pipeline.GetComponent<PipelineDepthController>(), RuntimeObjectRegistry<IDitch>.Objects);
        Assert.Contains(truck.GetComponent<RigidBody>(), collisions.DynamicBodies.Keys);
        Assert.Contains(pipeline.GetComponent<RigidBody>(), collisions.DynamicBodies.Keys);

        FrameRunner.Close(simulator.Scene);
        // Closing the scene must deregister every dynamic body that the assets registered.
        Assert.Empty(collisions.DynamicBodies);
    }

    [Fact]
    public void WithoutACollisionsServiceTheAssetsAreStillSpawnedAndEnded()
    {
        ExampleScenes.RegisterPrefabs();
        SceneManager.SetActiveScene(SceneManager.CreateScene("assets"));
        // This container binds no IAlgoryxCollisionsService, so the step has to spawn and finalize
        // without one.
        DiContainer container = new DiContainer();
        container.BindInstance<IGameObjectCreationService>(container.Instantiate<GameObjectCreationService>());
        TrainingManagerService trainingManager = new TrainingManagerService();
        container.BindInstance<ITrainingManagerService>(trainingManager);
        AGXAssetTMStep step = container.Instantiate<AGXAssetTMStep>();

        step.InitializeInScene(TrainingManager.ExerciseConfiguration.Load(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Settings/exercise.json")));
        step.FinalizeInScene();

        Assert.Equal(3, trainingManager.SmartObjects.Count);
    }

    [Fact]
    public void UnmappedAssetsAndTaggedObjectsWithoutABodyLogTheirErrors()
    {
        // Failures are only logged. An unmapped asset and a tagged object without a rigid body do
        // not stop the start, and heightLimitGantry must raise no error.
        string log = StartTests.CaptureLog(() => StartSimulator());

        Assert.Contains("Could not find \"Signpost_PF_TM\" in TM-AGX mapping dictionary", log);
        Assert.Contains("Could not find AGX.Rigidbody component in TM loadable asset: BigCone_PF", log);
        Assert.DoesNotContain("heightLimitGantry", log);
    }
}
