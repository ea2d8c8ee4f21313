// Stand-in for the Unity engine: game objects with components and a transform hierarchy, destroyed
// objects that compare equal to null, and a frame loop that wakes, updates and destroys behaviours.
// A prefab is an inactive object; Instantiate makes a live copy of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private bool m_destroyed;
        public string name { get; set; }

        private static bool Alive(Object obj) => (object)obj != null && !obj.m_destroyed;
        public static bool operator ==(Object first, Object second) => (object)first == null || (object)second == null ? !Alive(first) && !Alive(second) : ReferenceEquals(first, second);
        public static bool operator !=(Object first, Object second) => !(first == second);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, unlike Unity, which destroys objects at the end
        /// of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.m_components.ToArray()) Destroy(component);
                gameObject.transform.parent = null;
                GameObject.s_all.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.m_awake) behaviour.Call("OnDestroy");
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_all.Where(gameObject => gameObject.activeInHierarchy).SelectMany(gameObject => gameObject.m_components.OfType<T>()).ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            var copy = Copy(original, null);
            // The copy is always activated, unlike Unity, where a copy of an inactive object stays
            // inactive.
            copy.name = original.name + "(Clone)"; copy.transform.position = position; copy.SetActive(true);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.transform.parent = parent; copy.transform.m_localPosition = original.transform.m_localPosition; copy.m_active = original.m_active;
            foreach (var component in original.m_components.Where(component => !(component is Transform)))
            {
                // MemberwiseClone copies every field shallowly, private ones included, so a clone
                // shares lists and references with the original, unlike Unity, which copies
                // serialized fields and remaps references inside the copied hierarchy.
                var clone = (Component)component.MemberwiseClone(); clone.gameObject = copy; copy.m_components.Add(clone);
                if (clone is MonoBehaviour behaviour) behaviour.m_awake = false;
            }
            foreach (var child in original.transform.m_children) Copy(child.gameObject, copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name)
        {
            this.name = name; transform = new Transform { gameObject = this };
            m_components.Add(transform); s_all.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            foreach (var gameObject in Hierarchy(false)) foreach (var behaviour in gameObject.m_components.OfType<MonoBehaviour>().ToArray()) behaviour.Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>(); component.gameObject = this; m_components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        internal IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.m_children) foreach (var gameObject in child.gameObject.Hierarchy(includeInactive)) yield return gameObject;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.Hierarchy(includeInactive).SelectMany(child => child.m_components.OfType<T>()).ToArray();
    }

    public sealed class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;

        public Vector3 position
        {
            // Only the parent's offset is applied, unlike Unity, which also applies the parents'
            // rotation and scale.
            get => m_parent == null ? m_localPosition : m_parent.position + m_localPosition;
            set => m_localPosition = m_parent == null ? value : value - m_parent.position;
        }

        /// <summary>Setting the parent keeps the world position, as the engine does.</summary>
        public Transform parent
        {
            get => m_parent;
            set { var world = position; m_parent?.m_children.Remove(this); m_parent = value; value?.m_children.Add(this); position = world; }
        }

        public Transform root => m_parent == null ? this : m_parent.root;
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awake;

        internal void Wake() { if (m_awake) return; m_awake = true; Call("Awake"); }
        internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 first, Vector3 second) => new Vector3(first.x + second.x, first.y + second.y, first.z + second.z);
        public static Vector3 operator -(Vector3 first, Vector3 second) => new Vector3(first.x - second.x, first.y - second.y, first.z - second.z);
    }

    public record struct Vector2Int(int x, int y);

    public static class Mathf
    {
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The engine's frame loop, run by the host: advances the clock and updates each live behaviour once.</summary>
    public static class Engine
    {
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var gameObject in GameObject.s_all.Where(gameObject => gameObject.activeInHierarchy).ToArray())
                foreach (var behaviour in gameObject.m_components.OfType<MonoBehaviour>().Where(behaviour => behaviour.m_awake).ToArray())
                    if (behaviour != null) behaviour.Call("Update");
        }
    }
}
