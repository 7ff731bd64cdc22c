// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): the objects, components,
// maths, clock and keyboard that the plug-in calls, with no renderer. The host program advances
// the clock, sets the keys and calls Update on its behaviours each frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        internal bool m_destroyed;

        /// <summary>
        /// False for null and for a destroyed object, as Unity's own test is.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return obj is not null && !obj.m_destroyed;
        }

        /// <summary>
        /// Clones the object, its components and its children, under <paramref name="parent"/>.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The clone's components get no Awake and keep the original's awake flag. Their fields
            // are copied shallowly, so a reference such as a Button's onClick is shared with the
            // original. Unity instead runs Awake on an active clone's components and gives the
            // clone its own copies.
            GameObject clone = original.CloneTree();
            clone.transform.SetParent(parent);
            return clone;
        }

        /// <summary>
        /// Destroys a GameObject with its components and children; behaviours get OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, so the object tests false straight after this
            // call, unlike Unity, which delays it until after the current Update loop.
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in go.m_components.ToArray())
                {
                    Destroy(component);
                }
                go.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                GameObject.Call(component, "OnDestroy");
            }
            obj.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();

        private bool m_active = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        public bool activeSelf
        {
            get { return m_active; }
        }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Adds a component; Awake runs now on an active object, else when it is activated.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        private Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            // Only Awake is sent here, never OnEnable or Start, unlike Unity.
            if (activeInHierarchy)
            {
                Wake(component);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return transform is T self ? self : default;
        }

        /// <summary>
        /// Inactive children are searched too, unlike Unity, whose GetComponentInChildren by
        /// default returns only components on active objects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in transform.m_children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public void SetActive(bool value)
        {
            m_active = value;
            // Only this object's own components are woken, not those of children that become
            // active with it, and no OnEnable or OnDisable is sent, unlike Unity.
            if (activeInHierarchy)
            {
                foreach (Component component in m_components.ToArray())
                {
                    Wake(component);
                }
            }
        }

        private static void Wake(Component component)
        {
            if (!component.m_awake)
            {
                component.m_awake = true;
                Call(component, "Awake");
            }
        }

        /// <summary>
        /// Calls a message method such as Awake or Update by name, public or not, as Unity does.
        /// </summary>
        public static void Call(object target, string method)
        {
            MethodInfo info = target.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null)
            {
                try
                {
                    info.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
        }

        internal GameObject CloneTree()
        {
            var clone = (GameObject)MemberwiseClone();
            clone.m_components = new List<Component>();
            clone.transform = transform.CopyFor(clone);
            foreach (Component component in m_components)
            {
                var copy = (Component)component.Copy();
                copy.gameObject = clone;
                clone.m_components.Add(copy);
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.CloneTree().transform.SetParent(clone.transform);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        internal bool m_awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal object Copy()
        {
            return MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 position;

        public Transform parent { get; private set; }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform value)
        {
            parent?.m_children.Remove(this);
            parent = value;
            value?.m_children.Add(this);
        }

        internal Transform CopyFor(GameObject owner)
        {
            var copy = (Transform)MemberwiseClone();
            copy.gameObject = owner;
            copy.parent = null;
            copy.m_children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public override string ToString()
        {
            // Trailing zeros are dropped, e.g. (300, -71.5), unlike Unity, which prints a fixed
            // number of decimals.
            return FormattableString.Invariant($"({x:0.##}, {y:0.##})");
        }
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
        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Sqrt(float value)
        {
            return MathF.Sqrt(value);
        }

        public static int Clamp(int value, int min, int max)
        {
            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// Equal within a tiny tolerance, scaled to the size of the numbers.
        /// </summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
        }
    }

    /// <summary>
    /// The frame clock; the host advances it.
    /// </summary>
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }

    /// <summary>
    /// The keyboard: the keys held, and those pressed on this frame. The host sets both.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> PressedThisFrame = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return PressedThisFrame.Contains(key);
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> m_listeners = new List<Action>();

            public void AddListener(Action listener)
            {
                m_listeners.Add(listener);
            }

            public void Invoke()
            {
                foreach (Action listener in m_listeners.ToArray())
                {
                    listener();
                }
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";

        public UnityEngine.RectTransform rectTransform
        {
            get { return transform as UnityEngine.RectTransform; }
        }
    }
}
