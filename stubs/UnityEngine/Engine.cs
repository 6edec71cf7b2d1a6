// Stands in for the game engine's player loop. Engine is the host side used by the start and
// the tests: it builds levels, steps frames, presses GUI buttons and resets the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Host of the scene: levels, frames (Start, FixedUpdate + physics every 0.02 s of game time,
    /// Update, coroutines, LateUpdate, OnGUI, then destroys and a requested level load), GUI input.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Coroutine> _routines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> _doomed = new List<(Object, double)>();
        private static readonly Dictionary<int, (string name, Action build)> _levels = new Dictionary<int, (string, Action)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> _methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static int _pendingLevel = -1;
        private static bool _loading;
        private static double _time;
        private static double _fixedTime;
        private static int _frame;
        private static Stopwatch _clock;
        private static double _paced;

        /// <summary>When true, Step sleeps so that game frames keep pace with the wall clock.</summary>
        public static bool RealTime { get; set; }

        /// <summary>Exceptions thrown by scripts (also printed); the frame goes on, like the engine.</summary>
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        /// <summary>Texts of the GUI.Label calls of the last OnGUI pass.</summary>
        public static IReadOnlyList<string> GuiLabels { get; private set; } = Array.Empty<string>();

        /// <summary>Texts of the GUI.Button calls of the last OnGUI pass.</summary>
        public static IReadOnlyList<string> GuiButtons { get; private set; } = Array.Empty<string>();

        /// <summary>Registers how level <paramref name="index"/> (also loadable by name) is built.</summary>
        public static void RegisterLevel(int index, string name, Action build) => _levels[index] = (name, build);

        /// <summary>
        /// Loads a level now, as at start-up: destroys the scene except DontDestroyOnLoad objects, builds the
        /// level, then wakes (Awake) its active objects. Application.LoadLevel does the same at the end of
        /// the frame and then sends OnLevelWasLoaded(index).
        /// </summary>
        public static void LoadLevel(int index)
        {
            (string name, Action build) = _levels[index];
            foreach (GameObject g in _objects.ToArray())
            {
                if (g.transform._parent == null && !g._keep)
                {
                    DestroyNow(g);
                }
            }
            Application.loadedLevelName = name;
            int first = _objects.Count;
            _loading = true;
            try
            {
                build();
            }
            finally
            {
                _loading = false;
            }
            foreach (GameObject g in _objects.Skip(first).ToArray())
            {
                WakeTree(g);
            }
        }

        /// <summary>One frame of <paramref name="dt"/> seconds (scaled by Time.timeScale).</summary>
        public static void Step(float dt = 1f / 60f)
        {
            _frame++;
            foreach (MonoBehaviour mb in Scripts(false))
            {
                if (!mb._started && Live(mb))
                {
                    mb._started = true;
                    Message(mb, "Start");
                }
            }
            double scaled = dt * Time.timeScale;
            _time += scaled;
            // Every 0.02 s of scaled game time that has passed gets its own FixedUpdate and
            // physics step, with no limit per frame. Unity, by contrast, caps how much fixed time
            // one frame may catch up with Time.maximumDeltaTime. Here a single Step(1f) at
            // timeScale 1 runs fifty fixed steps in a row.
            while (_fixedTime + Time.fixedDeltaTime <= _time + 1e-7)
            {
                _fixedTime += Time.fixedDeltaTime;
                Time.time = (float)_fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                CallAll("FixedUpdate");
                Physics.Step(Active().SelectMany(g => g._components).ToList(), Time.fixedDeltaTime);
            }
            Time.time = (float)_time;
            Time.deltaTime = (float)scaled;
            CallAll("Update");
            foreach (Coroutine co in _routines.ToArray())
            {
                co._done |= !Object.Alive(co._owner) || !co._owner.gameObject.activeInHierarchy;
                if (!co._done && Ready(co))
                {
                    Advance(co);
                }
            }
            _routines.RemoveAll(c => c._done);
            CallAll("LateUpdate");
            GUI._labels = new List<string>();
            GUI._buttons = new List<string>();
            CallAll("OnGUI");
            GUI._presses.Clear();
            GUI._typed.Clear();
            GuiLabels = GUI._labels;
            GuiButtons = GUI._buttons;
            for (int i = 0; i < _doomed.Count; i++)
            {
                if (_doomed[i].at <= _time + 1e-7)
                {
                    Object o = _doomed[i].obj;
                    _doomed.RemoveAt(i--);
                    DestroyNow(o);
                }
            }
            if (_pendingLevel >= 0)
            {
                int level = _pendingLevel;
                _pendingLevel = -1;
                LoadLevel(level);
                foreach (GameObject g in Active().ToArray())
                {
                    Send(g, "OnLevelWasLoaded", level, true, SendMessageOptions.DontRequireReceiver);
                }
            }
            if (RealTime)
            {
                _clock ??= Stopwatch.StartNew();
                _paced += dt;
                double wait = _paced - _clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
        }

        /// <summary>Steps frames of 1/60 s until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds)
        {
            for (int n = (int)Math.Ceiling(seconds * 60f - 1e-3); n > 0; n--)
            {
                Step();
            }
        }

        /// <summary>A GUI.Button drawn with this text in the next frame's OnGUI returns true, once; the press is gone after that frame.</summary>
        public static void PressButton(string label) => GUI._presses.Add(label);

        /// <summary>The next frame's GUI.TextField returns this text, once (texts queue in order); it is gone after that frame.</summary>
        public static void TypeText(string text) => GUI._typed.Enqueue(text);

        /// <summary>Sends OnApplicationQuit to the active objects.</summary>
        public static void Quit()
        {
            foreach (GameObject g in Active().ToArray())
            {
                Send(g, "OnApplicationQuit", null, false, SendMessageOptions.DontRequireReceiver);
            }
        }

        /// <summary>Destroys every object (OnDestroy runs), forgets levels, coroutines, GUI input and assets, restarts time.</summary>
        public static void Reset()
        {
            foreach (GameObject g in _objects.ToArray())
            {
                if (g.transform._parent == null)
                {
                    DestroyNow(g);
                }
            }
            _objects.Clear();
            _routines.Clear();
            _doomed.Clear();
            _levels.Clear();
            _pendingLevel = -1;
            _time = _fixedTime = _paced = 0;
            _frame = 0;
            _clock = null;
            Time.time = Time.deltaTime = 0;
            Time.timeScale = 1;
            Time.fixedDeltaTime = 0.02f;
            GUI._presses.Clear();
            GUI._typed.Clear();
            GuiLabels = GuiButtons = Array.Empty<string>();
            Exceptions.Clear();
            Physics.Reset();
            Resources.Clear();
            Apple.ReplayKit.ReplayKit.Reset();
            Application.loadedLevelName = "";
        }

        internal static void Register(GameObject g) => _objects.Add(g);

        internal static IEnumerable<GameObject> Active() => _objects.Where(g => !g._destroyed && g.activeInHierarchy);

        internal static Object[] FindAll(Type type) =>
            Active().SelectMany<GameObject, Object>(g => type == typeof(GameObject) ? new Object[] { g } : g._components.Where(type.IsInstanceOfType)).ToArray();

        internal static void RequestLevel(int index) => _pendingLevel = index;

        internal static int LevelIndex(string name) => _levels.First(l => l.Value.name == name).Key;

        private static bool Live(MonoBehaviour mb) => Object.Alive(mb) && mb._enabled && mb.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> Scripts(bool started) =>
            Active().SelectMany(g => g._components.OfType<MonoBehaviour>()).Where(mb => !started || mb._started).ToList();

        private static void CallAll(string method)
        {
            foreach (MonoBehaviour mb in Scripts(true))
            {
                if (Live(mb))
                {
                    Message(mb, method);
                }
            }
        }

        /// <summary>Wakes (Awake) the not yet woken components of an active scene object and its active children.</summary>
        internal static void WakeTree(GameObject g)
        {
            if (_loading || !g._inScene || g._destroyed || !g.activeInHierarchy)
            {
                return;
            }
            // Only Awake is sent while waking, both at level load and after Instantiate. Unity
            // also sends OnEnable to each enabled script right after its Awake; this stub never
            // does that here.
            foreach (Component c in g._components.ToArray())
            {
                if (!c._awake && !g._destroyed)
                {
                    c._awake = true;
                    if (c is MonoBehaviour mb)
                    {
                        Message(mb, "Awake");
                    }
                }
            }
            foreach (Transform t in g.transform._children.ToArray())
            {
                WakeTree(t.gameObject);
            }
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (obj)
            {
                _doomed.Add((obj, _time + t));
            }
        }

        /// <summary>Destroys now: OnDestroy on woken scripts, children first removed with their object.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject g)
            {
                foreach (Component c in g._components.ToArray())
                {
                    Kill(c);
                }
                foreach (Transform t in g.transform._children.ToArray())
                {
                    DestroyNow(t.gameObject);
                }
                g._destroyed = true;
                _objects.Remove(g);
                g.transform._parent?._children.Remove(g.transform);
            }
            else if (obj is Component c)
            {
                Kill(c);
                c._go._components.Remove(c);
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void Kill(Component c)
        {
            if (c is MonoBehaviour mb && c._awake && !c._destroyed)
            {
                Message(mb, "OnDestroy");
            }
            c._destroyed = true;
        }

        /// <summary>
        /// Instantiate: copies the object tree (names, tags, active flags, local placement) and its components
        /// with their fields (scripts: public and [SerializeField] ones); references into the copied tree
        /// point to the copies, arrays and lists are new. The copy is in the scene and wakes when active.
        /// </summary>
        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            foreach (KeyValuePair<Object, Object> p in map)
            {
                if (p.Key is Component c && c is not Transform)
                {
                    CopyFields(c, p.Value, map);
                }
            }
            copy.name = src.name + "(Clone)";
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation.Value;
            }
            WakeTree(copy);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag, _active = src._active };
            Transform from = src.transform, to = g.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[src] = g;
            map[from] = to;
            foreach (Component c in src._components.Where(c => c is not Transform))
            {
                var copy = (Component)g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                if (c is Behaviour b)
                {
                    ((Behaviour)copy)._enabled = b._enabled;
                }
                map[c] = copy;
            }
            foreach (Transform child in from._children)
            {
                Transform t = CopyTree(child.gameObject, map).transform;
                t._parent = to;
                to._children.Add(t);
            }
            return g;
        }

        private static void CopyFields(Component from, Object to, Dictionary<Object, Object> map)
        {
            bool script = from.GetType().Assembly != typeof(Engine).Assembly;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (!script || f.IsPublic || f.IsDefined(typeof(SerializeField))))
                    {
                        f.SetValue(to, Remap(f.GetValue(from), map));
                    }
                }
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o)
            {
                return map.TryGetValue(o, out Object m) ? m : o;
            }
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++)
                {
                    c.SetValue(Remap(a.GetValue(i), map), i);
                }
                return c;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l)
                {
                    c.Add(Remap(e, map));
                }
                return c;
            }
            return v;
        }

        /// <summary>Method of a script (public or not, also inherited) by name and parameter count.</summary>
        internal static MethodInfo Method(Type type, string name, int parameters)
        {
            if (!_methods.TryGetValue((type, name, parameters), out MethodInfo found))
            {
                for (Type t = type; found == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
                }
                _methods[(type, name, parameters)] = found;
            }
            return found;
        }

        private static void Message(MonoBehaviour mb, string method)
        {
            MethodInfo m = Method(mb.GetType(), method, 0);
            if (m != null)
            {
                Call(mb, m, null);
            }
        }

        private static void Call(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try
            {
                if (m.Invoke(mb, args) is IEnumerator routine)
                {
                    StartRoutine(mb, routine, null);
                }
            }
            catch (TargetInvocationException e)
            {
                Exceptions.Add(e.InnerException);
                Console.WriteLine("[Exception] " + e.InnerException);
            }
        }

        /// <summary>SendMessage: every script of the object that has the method gets it, with the value or with none.</summary>
        internal static void Send(GameObject g, string method, object value, bool hasValue, SendMessageOptions options)
        {
            if (!g)
            {
                return;
            }
            bool received = false;
            foreach (MonoBehaviour mb in g._components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo m = hasValue ? Method(mb.GetType(), method, 1) : null;
                Type p = m?.GetParameters()[0].ParameterType;
                if (m != null && (value == null ? !p.IsValueType : p.IsInstanceOfType(value)))
                {
                    Call(mb, m, new[] { value });
                }
                else if ((m = Method(mb.GetType(), method, 0)) != null)
                {
                    Call(mb, m, null);
                }
                else
                {
                    continue;
                }
                received = true;
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + method + " has no receiver!");
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine, string name)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = owner, _name = name };
            co._stack.Push(routine);
            _routines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopRoutines(MonoBehaviour owner, string name)
        {
            foreach (Coroutine co in _routines.Where(c => c._owner == owner && c._name == name))
            {
                co._done = true;
            }
        }

        private static bool Ready(Coroutine co) => co._wait switch
        {
            WaitForSeconds _ => _frame > co._frame && Time.time >= co._until - 1e-5,
            WWW w => w.isDone,
            Coroutine c => c._done,
            _ => _frame > co._frame
        };

        /// <summary>Runs a coroutine to its next wait; a yielded IEnumerator runs nested.</summary>
        private static void Advance(Coroutine co)
        {
            while (!co._done)
            {
                IEnumerator top = co._stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        co._stack.Pop();
                        co._done = co._stack.Count == 0;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Exceptions.Add(e);
                    Console.WriteLine("[Exception] " + e);
                    co._done = true;
                    return;
                }
                if (top.Current is IEnumerator nested)
                {
                    co._stack.Push(nested);
                    continue;
                }
                co._wait = top.Current;
                co._frame = _frame;
                co._until = Time.time + (co._wait is WaitForSeconds w ? w._seconds : 0);
                return;
            }
        }
    }
}
