// Stand-in for the Unity engine: only the members the mod and its host call, plus Engine.Step,
// a stand-in-only frame of the player loop. Objects live in one scene; a destroyed object
// compares equal to null, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        // Objects in the scene or kept across loads, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        private int _id;
        private bool _destroyed;

        public Object() { Enter(); }

        public string name { get; set; }

        public int GetInstanceID() => _id;

        private void Enter() { _id = ++_lastId; Live.Add(this); }

        internal Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Enter();
            return copy;
        }

        // Takes the object out of the scene: destroyed, or kept aside as an asset.
        internal virtual void Remove(bool destroy)
        {
            Live.Remove(this);
            _destroyed = destroy;
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj)
        {
            // Destruction here is immediate, so the object compares equal to null at once, whereas
            // Unity defers the actual destroy until after the current Update loop.
            if (obj) obj.Remove(true);
        }

        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).kept = true;

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        public static Object FindObjectOfType(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);

        public static GameObject Instantiate(GameObject original)
        {
            // The copy keeps the original's name unchanged here, whereas Unity appends (Clone) to
            // the name of an instantiated object.
            GameObject go = (GameObject)original.Copy();
            go.kept = false;
            go.components = original.components.Select(c =>
            {
                Component copy = (Component)c.Copy();
                copy.gameObject = go;
                return copy;
            }).ToList();
            foreach (Component c in go.components) Engine.Call(c, "Awake");
            return go;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool kept;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public string tag { get; set; } = "Untagged";

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// A tag that no object carries gives null in this stub, unlike Unity, which throws when
        /// the tag is not defined in the project.
        /// </summary>
        public static GameObject FindWithTag(string tag) =>
            Live.OfType<GameObject>().FirstOrDefault(g => g.tag == tag);

        internal override void Remove(bool destroy)
        {
            base.Remove(destroy);
            foreach (Component c in components) c.Remove(destroy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 to = worldPosition - position;
            float length = Vector3.Distance(to, Vector3.zero);
            if (length > 0) forward = to * (1 / length);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;

        public Vector3 normalized => Distance(this, zero) > 1E-05f ? this * (1f / Distance(this, zero)) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            float distance = Distance(current, target);
            if (distance <= maxDistanceDelta || distance == 0) return target;
            return current + (target - current) * (maxDistanceDelta / distance);
        }

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            frameCount++;
        }
    }

    // Stand-in only: what the engine does each frame.
    public static class Engine
    {
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (behaviour) Call(behaviour, "Update");
        }

        // Sends a message such as Awake or Update to a component that declares it.
        internal static void Call(Component target, string message) =>
            target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(target, null);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        // Destroys every object that is not kept, then announces the new scene.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (!go.kept) Object.Destroy(go);
            _active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private UnityAction _calls;
        public void AddListener(UnityAction call) => _calls += call;
        public void Invoke() => _calls?.Invoke();
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's asset catalog, filled by the host.
        private static readonly Dictionary<object, Object> Catalog = new Dictionary<object, Object>();

        // Stand-in only: the object leaves the scene and becomes an asset under the key.
        public static void Register(string key, GameObject asset)
        {
            asset.Remove(false);
            Catalog[key] = asset;
        }

        /// <summary>
        /// A missing key or an asset of the wrong type silently yields a handle whose result is
        /// default, whereas Addressables fails the operation with an invalid-key error.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>(Catalog.TryGetValue(key, out Object asset) && asset is T t ? t : default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T _result;
        internal AsyncOperationHandle(T result) { _result = result; }
        public T WaitForCompletion() => _result;
    }
}
