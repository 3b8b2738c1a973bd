// Stand-in for the Unity engine (UnityEngine), not the engine itself: the object model, prefabs and
// live copies, destruction at the end of the frame, the frame loop the host drives, time, input and
// the few value types the mod uses. Written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// A live copy named "name(Clone)": components and their public fields are copied, then Awake
        /// runs on each in order.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Engine.Copy(original, original.name + "(Clone)", true);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Only Awake is sent; Unity also calls OnEnable on each enabled behaviour right after
            // Awake, and this stub sends OnEnable nowhere.
            copy.WakeAll();
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Engine.QueueDestroy(obj);
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.LiveComponents().OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        public override bool Equals(object other)
        {
            // Compares references only; Unity's Equals uses the same destroyed-aware test as ==,
            // so there a destroyed object equals null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            // Gives the bare name, whereas Unity appends the type in parentheses, as in Cube
            // (UnityEngine.GameObject).
            return name;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool live;
        private bool activeSelf = true;

        /// <summary>A new GameObject is live and active.</summary>
        public GameObject(string name) : this(name, true)
        {
        }

        /// <summary>A prefab (live false) is kept out of the scene: no Awake, never found.</summary>
        internal GameObject(string name, bool live)
        {
            this.name = name;
            this.live = live;
            // The Transform is kept outside the component list, so GetComponent<Transform>() finds
            // nothing here, unlike Unity, where every GameObject has its Transform as a component.
            transform = new Transform { gameObject = this };
            if (live)
            {
                Engine.Scene.Add(this);
            }
        }

        public Transform transform { get; }

        public bool activeInHierarchy
        {
            get { return live && activeSelf && !destroyed; }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Deactivating sends no OnDisable and reactivating no OnEnable, as Unity would; only
            // pending Awake calls run.
            WakeAll();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            WakeAll();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (!component.destroyed && component is T found)
                {
                    return found;
                }
            }

            return default(T);
        }

        public Component GetComponent(string type)
        {
            return components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        }

        /// <summary>The stand-in has no child objects, so this is the object's own components.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        /// <summary>Awake on every component not yet woken, once the object is live and active.</summary>
        internal void WakeAll()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Component component in components.ToArray())
            {
                if (!component.awoken && !component.destroyed)
                {
                    component.awoken = true;
                    Engine.Send(component, "Awake");
                }
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property: toggling it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public class Sprite : Object
    {
    }

    /// <summary>Plays once when its object wakes, unless disabled, muted or at volume 0.</summary>
    public class AudioSource : Behaviour
    {
        public bool mute;
        public float volume = 1f;

        private void Awake()
        {
            // Unity's AudioSource plays on awake only with playOnAwake set and a clip assigned,
            // and outputs audio; this stub ignores both and prints the object's name.
            if (enabled && !mute && volume > 0f)
            {
                Engine.Print("[Sound] " + gameObject.name.Replace("(Clone)", ""));
            }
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

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 v, float d)
        {
            return new Vector3(v.x * d, v.y * d, v.z * d);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Vector2Int
    {
        public int x;
        public int y;

        public static Vector2Int zero
        {
            get { return default(Vector2Int); }
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity
        {
            get { return new Quaternion { w = 1f }; }
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float deltaTime
        {
            // A fixed 0.05 seconds per frame, where Unity measures the real time between frames.
            get { return Engine.FrameSeconds; }
        }

        public static int frameCount { get; internal set; }
    }

    /// <summary>Keys are what the host pressed (down this frame) or holds.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return Down.Contains(key) || Held.Contains(key);
        }
    }

    /// <summary>
    /// The scene and the frame loop. The host drives frames; the engine calls the components'
    /// private messages by name, as the real engine does.
    /// </summary>
    internal static class Engine
    {
        internal const float FrameSeconds = 0.05f;
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static Action<string> Output = text => { };
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Print(string text)
        {
            Output(text);
        }

        internal static void Reset()
        {
            Scene.Clear();
            DestroyQueue.Clear();
            Input.Down.Clear();
            Input.Held.Clear();
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Time.frameCount = 0;
        }

        internal static IEnumerable<Component> LiveComponents()
        {
            return Scene.Where(go => go.activeInHierarchy).SelectMany(go => go.components).Where(c => !c.destroyed).ToList();
        }

        /// <summary>
        /// Start for new behaviours, then FixedUpdate, Update, the host's own step, LateUpdate, and the
        /// destruction queued during the frame. Only started, enabled behaviours get the updates.
        /// </summary>
        internal static void Frame(Action afterUpdate)
        {
            Time.frameCount++;
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            foreach (Behaviour behaviour in Running(false))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }

            // FixedUpdate runs exactly once per frame here; Unity runs it zero or more times per
            // frame on its own fixed timestep.
            foreach (string message in new[] { "FixedUpdate", "Update" })
            {
                foreach (Behaviour behaviour in Running(true))
                {
                    Send(behaviour, message);
                }
            }

            afterUpdate?.Invoke();
            foreach (Behaviour behaviour in Running(true))
            {
                Send(behaviour, "LateUpdate");
            }

            FlushDestroyed();
            Input.Down.Clear();
        }

        private static List<Behaviour> Running(bool started)
        {
            return LiveComponents().OfType<Behaviour>().Where(b => b.enabled && b.awoken && b.started == started).ToList();
        }

        internal static void Send(Component component, string message)
        {
            if (component.destroyed)
            {
                return;
            }

            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                // As the engine does, an exception in one message is logged and the frame goes on.
                Print("[Error] " + type.Name + "." + message + ": " + ex.InnerException);
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!DestroyQueue.Contains(obj))
            {
                DestroyQueue.Add(obj);
            }
        }

        internal static void FlushDestroyed()
        {
            while (DestroyQueue.Count > 0)
            {
                Object obj = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                GameObject go = obj as GameObject;
                List<Component> doomed = go != null ? go.components.ToList() : new List<Component> { (Component)obj };
                foreach (Component component in doomed.Where(c => !c.destroyed))
                {
                    if (component.awoken && component.gameObject.activeInHierarchy && (!(component is Behaviour b) || b.enabled))
                    {
                        Send(component, "OnDisable");
                    }

                    if (component.awoken)
                    {
                        Send(component, "OnDestroy");
                    }

                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                }

                if (go != null)
                {
                    go.destroyed = true;
                    Scene.Remove(go);
                }
            }
        }

        /// <summary>
        /// Copies an object with its components. Public fields are copied: lists, arrays and
        /// [Serializable] classes by value, references to engine objects kept.
        /// </summary>
        internal static GameObject Copy(GameObject original, string name, bool live)
        {
            GameObject copy = new GameObject(name, live);
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            foreach (Component component in original.components.Where(c => !c.destroyed))
            {
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                CopyFields(component, clone);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)clone).enabled = behaviour.enabled;
                }

                copy.components.Add(clone);
            }

            return copy;
        }

        internal static object CopyValue(object value)
        {
            // References to engine objects are kept pointing at the original, where Unity's
            // Instantiate redirects references inside the copied object to their copies.
            if (value == null || value is Object || value is string || value.GetType().IsValueType)
            {
                return value;
            }

            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i)), i);
                }

                return copy;
            }

            if (value is IList list && type.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item));
                }

                return copy;
            }

            if (type.IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate))
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy);
                return copy;
            }

            // Any other class instance stays shared between original and copy; Unity would not
            // serialize such a field, so its copy would keep the field's initial value.
            return value;
        }

        private static void CopyFields(object source, object target)
        {
            // Only public fields are copied; Unity also copies private fields marked
            // SerializeField.
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                field.SetValue(target, CopyValue(field.GetValue(source)));
            }
        }
    }
}
