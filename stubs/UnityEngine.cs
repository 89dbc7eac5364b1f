/*
 * Stand-in for the game engine (namespaces UnityEngine and UnityEngine.Networking). It holds the
 * plain objects, components, maths, clock, randomness and network flag that the plug-in and the
 * game stand-in use. A destroyed object compares equal to null, AddComponent runs the component's
 * Awake and then its Start, and the clock and the host flag are set by whoever runs the game loop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == looks at liveness; Equals and GetHashCode stay by reference.
    public class Object
    {
        private static int lastInstanceID;
        private readonly int instanceID = ++lastInstanceID;
        private bool destroyed;

        public string name;

        public int GetInstanceID() => instanceID;

        /// <summary>
        /// Marks the object gone at once, so == null holds right away; Unity destroys it only after
        /// the current frame's update loop, and until then it still compares unequal to null.
        /// </summary>
        public static void Destroy(Object obj) => obj.destroyed = true;

        internal virtual bool Alive => !destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = ReferenceEquals(a, null) || !a.Alive;
            bool bGone = ReferenceEquals(b, null) || !b.Alive;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            SendMessage(component, "Awake");
            // Start runs here, right after Awake; Unity runs Start later, before the component's
            // first Update.
            SendMessage(component, "Start");
            return component;
        }

        private static void SendMessage(Component component, string message)
        {
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.children)
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    child.gameObject.Collect(found, includeInactive);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        // A component goes with its GameObject.
        internal override bool Alive => base.Alive && gameObject.Alive;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public Vector3 position;

        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Light : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Shader : Object
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        private static System.Random random = new System.Random();

        public static void InitState(int seed) => random = new System.Random(seed);

        public static float value => (float)random.NextDouble();

        /// <summary>
        /// System.Random.NextDouble is below 1, so maxInclusive itself never comes back, though
        /// Unity's float Range can return it; for example Range(0, 100) here is always below 100.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }

    /// <summary>The game clock, moved by whoever runs the game loop.</summary>
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float fixedDeltaTime = 0.02f;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessVolume : MonoBehaviour
    {
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>True on the host, false on a client.</summary>
        public static bool active = true;
    }
}
