using System.Collections.Generic;
using TellaDor.Services;
using TellaDor.SimulatorModes;
using UnityEngine;
using Zenject;

namespace TrainingManager
{
    public class TMAsset
    {
        public string Name;
        public string Prefab;
        public bool AgxPhysics;
        public bool Enabled;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Size;
    }

    public class TrainingManagerExercise
    {
        public List<TMAsset> Assets = new List<TMAsset>();
    }

    public class ExerciseTemplate
    {
        public TrainingManagerExercise TrainingManagerExercise = new TrainingManagerExercise();
    }
}

namespace BraveTia.SmartObjects
{
    public class SmartAsset : MonoBehaviour
    {
        public GameObject ParentObject;
    }
}

/// <summary>
/// A step of the training manager: sets up its part of the exercise in the scene and takes it down.
/// </summary>
public abstract class BaseTrainingManagerStep
{
    [Inject]
    protected ITrainingManagerService TmService { get; set; }

    public abstract void InitializeInScene(IExerciseConfiguration _exerciseConfiguration);

    public abstract void FinalizeInScene();
}

public enum Tags
{
    Untagged,
    AGXBucketProp
}

public class MultiTag : MonoBehaviour
{
    public List<Tags> Tags = new List<Tags>();
}

public interface IDitch
{
}

public class PipelineDepthController : MonoBehaviour, IDitch
{
}

public static class RuntimeObjectRegistry<T>
{
    public static List<T> Objects { get; } = new List<T>();

    public static void Register(T item)
    {
        Objects.Add(item);
    }
}

public static class CreatorTemplates
{
    /// <summary>
    /// Activates a descriptor's object for the mode the scene runs in.
    /// </summary>
    public static void Instantiate(GameObject descriptorObject, Mode mode)
    {
        descriptorObject.SetActive(true);
    }
}

namespace TrainingManager
{
    /// <summary>
    /// The exercise file: the assets that the training manager places in the scene.
    /// </summary>
    public class ExerciseConfiguration : IExerciseConfiguration
    {
        public ExerciseTemplate ExerciseTemplate { get; set; }

        public static ExerciseConfiguration Load(string path)
        {
            return System.Text.Json.JsonSerializer.Deserialize<ExerciseConfiguration>(System.IO.File.ReadAllText(path),
                new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        }
    }
}
