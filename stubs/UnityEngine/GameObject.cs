// Stands in for the game engine: scene objects, their components and the script base class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A scene object: a name, a tag, an active flag and its components (the first is its Transform).</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _keep;
        internal bool _inScene;
        internal bool _active = true;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            _inScene = inScene;
            if (inScene)
            {
                Engine.Register(this);
            }
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _active;

        internal bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating wakes (Awake) the components that have not woken yet.</summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value)
            {
                Engine.WakeTree(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component (and those it requires); it wakes at once when the object is active.</summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform))
            {
                return transform;
            }
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(r.Type) == null)
                {
                    AddComponent(r.Type);
                }
            }
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            Engine.WakeTree(this);
            return c;
        }

        internal Component Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
            return c;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        /// <summary>First component of the type on this object or its parents.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        public void SendMessage(string methodName, SendMessageOptions options) => Engine.Send(this, methodName, null, false, options);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            Engine.Send(this, methodName, value, true, options);

        /// <summary>First active object of that name.</summary>
        public static GameObject Find(string name) => Engine.Active().FirstOrDefault(g => g.name == name);

        public static GameObject FindWithTag(string tag) => Engine.Active().FirstOrDefault(g => g.tag == tag);

        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Active().Where(g => g.tag == tag).ToArray();
    }

    /// <summary>A part of a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awake;
        internal bool _started;

        public GameObject gameObject => _go;

        public Transform transform => _go.transform;

        public string tag
        {
            get { return _go.tag; }
            set { _go.tag = value; }
        }

        public override string name
        {
            get { return _go.name; }
            set { _go.name = value; }
        }

        public T GetComponent<T>() => _go.GetComponent<T>();

        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();

        public T[] GetComponents<T>() => _go.GetComponents<T>();

        public void SendMessage(string methodName, SendMessageOptions options) => _go.SendMessage(methodName, options);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            _go.SendMessage(methodName, value, options);
    }

    /// <summary>A component that can be switched off; a disabled script gets no Start, Update or OnGUI.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
    }

    /// <summary>Base of scripts: the engine calls their Awake, Start, Update, ... by name, and runs their coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now, then once per frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine, null);

        /// <summary>Starts the method of that name (public or not) as a coroutine; StopCoroutine(name) stops it.</summary>
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Engine.Method(GetType(), methodName, 0);
            return Engine.StartRoutine(this, (IEnumerator)m.Invoke(this, null), methodName);
        }

        public void StopCoroutine(string methodName) => Engine.StopRoutines(this, methodName);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine._done = true;
            }
        }
    }
}
