// Stand-in for Unity's UnityEngine core: objects, GameObjects, components, transforms and scenes.
// Plain state only: no rendering, no physics; the host (example, tests) builds the scenes and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null reference is false here; Unity also gives false for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only the active scene is searched, while Unity searches every loaded scene.
            return SceneManager.GetActiveScene().AllObjects()
                .Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<T>()).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            // Clones keep the source's name, where Unity appends (Clone) to the copied root's
            // name, and no Awake or OnEnable runs on them.
            GameObject clone = Clone(source, null, map);
            foreach (Component component in map.Values.OfType<Component>())
            {
                for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                    }
                }
            }
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = clone;
            for (int i = 0; i < source.components.Count; i++)
            {
                Component component = i == 0 ? clone.transform : source.components[i].Clone(clone);
                if (i == 0)
                {
                    clone.transform.SetLocal(source.transform);
                }
                else
                {
                    clone.components.Add(component);
                }
                map[source.components[i]] = component;
            }
            if (parent != null)
            {
                clone.transform.SetParent(parent, false);
            }
            foreach (Transform child in source.transform.children.ToList())
            {
                Clone(child.gameObject, clone.transform, map);
            }
            return clone;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly Scene scene;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            scene.roots.Add(this);
            Transform t = new Transform();
            t.gameObject = this;
            components.Add(t);
        }

        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public void SetActive(bool value)
        {
            // Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Neither Awake nor OnEnable runs here; Unity calls both before AddComponent returns
            // when the object is active.
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return transform.Hierarchy().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal Component Clone(GameObject owner)
        {
            // MemberwiseClone copies every field, unserialized private ones too, and shares lists
            // and other reference objects with the source, while Unity copies through
            // serialization.
            Component clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            return clone;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            gameObject.scene.coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine((IEnumerator)Method(methodName).Invoke(this, null));
        }

        public void Invoke(string methodName, float time)
        {
            StartCoroutine(Delayed(methodName, time));
        }

        private IEnumerator Delayed(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Method(methodName).Invoke(this, null);
        }

        internal MethodInfo Method(string methodName)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        private float wait;
        internal bool done;

        // Runs the routine to its next yield once its wait is over.
        internal void Advance()
        {
            wait -= Time.deltaTime;
            if (done || wait > 0f)
            {
                return;
            }
            done = !routine.MoveNext();
            // Only WaitForSeconds delays; any other yield, including a nested routine or Coroutine
            // that Unity would wait on, resumes on the next frame.
            wait = routine.Current is WaitForSeconds seconds ? seconds.seconds : 0f;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null)
            {
                parent.children.Remove(this);
            }
            else
            {
                gameObject.scene.roots.Remove(gameObject);
            }
            parent = newParent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            else
            {
                gameObject.scene.roots.Add(gameObject);
            }
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
            }
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        internal void SetLocal(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }

        internal IEnumerable<Transform> Hierarchy()
        {
            yield return this;
            foreach (Transform child in children.ToList())
            {
                foreach (Transform t in child.Hierarchy())
                {
                    yield return t;
                }
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// The host's player loop: runs one frame of a scene as Unity would.
    /// </summary>
    public static class FrameRunner
    {
        public static void Frame(Scene scene, float deltaTime)
        {
            SceneManager.SetActiveScene(scene);
            Time.deltaTime = deltaTime;
            List<Coroutine> running = scene.coroutines.ToList();
            // Start comes without the Awake and OnEnable calls that Unity makes first.
            foreach (MonoBehaviour behaviour in Behaviours(scene).Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            // FixedUpdate runs exactly once per frame with the frame's deltaTime, while Unity runs
            // it at a fixed timestep, zero or more times a frame; LateUpdate is never sent.
            Call(scene, "FixedUpdate");
            Call(scene, "Update");
            // Coroutines advance even when their GameObject is inactive, where Unity stops a
            // deactivated object's coroutines.
            foreach (Coroutine coroutine in running)
            {
                try
                {
                    coroutine.Advance();
                }
                catch (Exception exception)
                {
                    coroutine.done = true;
                    Debug.LogError(exception);
                }
            }
            scene.coroutines.RemoveAll(c => c.done);
        }

        private static void Call(Scene scene, string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours(scene).Where(b => b.started))
            {
                Send(behaviour, message);
            }
        }

        /// <summary>
        /// Closes a scene as Unity unloads it: OnDestroy on every behaviour.
        /// </summary>
        public static void Close(Scene scene)
        {
            SceneManager.SetActiveScene(scene);
            // OnDestroy goes to every behaviour, inactive or never started ones too, while Unity
            // sends it only to objects that have been active.
            foreach (MonoBehaviour behaviour in scene.AllObjects().SelectMany(go => go.components.OfType<MonoBehaviour>()).ToList())
            {
                Send(behaviour, "OnDestroy");
            }
            scene.roots.Clear();
            scene.coroutines.Clear();
        }

        // As Unity, an exception in one behaviour's message is logged and the others still run.
        private static void Send(MonoBehaviour behaviour, string message)
        {
            try
            {
                behaviour.Method(message)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
            }
        }

        private static List<MonoBehaviour> Behaviours(Scene scene)
        {
            return scene.AllObjects().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public class Scene
    {
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public string name { get; internal set; }

        internal IEnumerable<GameObject> AllObjects()
        {
            return roots.ToList().SelectMany(root => root.transform.Hierarchy()).Select(t => t.gameObject);
        }

        public GameObject[] GetRootGameObjects() => roots.ToArray();
    }

    public static class SceneManager
    {
        private static Scene activeScene = new Scene { name = "Untitled" };

        public static Scene GetActiveScene() => activeScene;

        public static Scene CreateScene(string sceneName)
        {
            return new Scene { name = sceneName };
        }

        public static bool SetActiveScene(Scene scene)
        {
            activeScene = scene;
            return true;
        }
    }
}
