// Stands in for the game engine's services: the log, levels, placeholder assets, web requests,
// coroutine waits and the immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Prints to stdout with the level: [Log], [Warning], [Error].</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Log] " + message);

        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);

        public static void LogError(object message) => Console.WriteLine("[Error] " + message);

        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }

    /// <summary>Levels, built by what the start registered with <see cref="Engine.RegisterLevel"/>.</summary>
    public static class Application
    {
        public static string loadedLevelName { get; internal set; } = "";

        /// <summary>Loads the level at the end of the frame.</summary>
        public static void LoadLevel(int index) => Engine.RequestLevel(index);

        public static void LoadLevel(string name) => Engine.RequestLevel(Engine.LevelIndex(name));
    }

    /// <summary>No art ships: every load is a blank placeholder named after the file part of the path.</summary>
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();

        /// <summary>A blank prefab (GameObject) outside the scene, for Instantiate.</summary>
        public static Object Load(string path) => Load<GameObject>(path);

        public static T Load<T>(string path) where T : Object
        {
            if (!_loaded.TryGetValue((path, typeof(T)), out Object o))
            {
                string name = path.Substring(path.LastIndexOf('/') + 1);
                o = typeof(T) == typeof(GameObject) ? new GameObject(name, false) : (Object)Activator.CreateInstance(typeof(T), true);
                o.name = name;
                _loaded[(path, typeof(T))] = o;
            }
            return (T)o;
        }

        internal static void Clear() => _loaded.Clear();
    }

    /// <summary>An HTTP GET run in the background; a coroutine can yield it to wait until it is done.</summary>
    public sealed class WWW
    {
        private static readonly HttpClient _http = new HttpClient();
        private readonly Task _task;
        private string _text = "";
        private string _error;

        public WWW(string url)
        {
            _task = Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage r = await _http.GetAsync(url);
                    _text = await r.Content.ReadAsStringAsync();
                    if (!r.IsSuccessStatusCode)
                    {
                        _error = (int)r.StatusCode + " " + r.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    _error = e.Message;
                }
            });
        }

        internal bool isDone => _task.IsCompleted;

        /// <summary>Null while running or on success; else the status line or the failure.</summary>
        public string error => isDone ? _error : null;

        public string text => isDone ? _text : "";
    }

    /// <summary>A coroutine yields it to wait that many seconds of game time.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    /// <summary>Handle of a running coroutine; another coroutine can yield it to wait for its end.</summary>
    public sealed class Coroutine
    {
        internal readonly Stack<System.Collections.IEnumerator> _stack = new Stack<System.Collections.IEnumerator>();
        internal MonoBehaviour _owner;
        internal string _name;
        internal object _wait;
        internal double _until;
        internal int _frame;
        internal bool _done;
    }

    /// <summary>Immediate-mode GUI: controls are drawn by OnGUI each frame; see Engine.PressButton / TypeText.</summary>
    public static class GUI
    {
        internal static List<string> _labels = new List<string>();
        internal static List<string> _buttons = new List<string>();
        internal static readonly List<string> _presses = new List<string>();
        internal static readonly Queue<string> _typed = new Queue<string>();

        public static void Label(Rect position, string text) => _labels.Add(text);

        /// <summary>True once for a press of this frame made with Engine.PressButton(text).</summary>
        public static bool Button(Rect position, string text)
        {
            _buttons.Add(text);
            return _presses.Remove(text);
        }

        /// <summary>Returns the next text of this frame typed with Engine.TypeText, else the text given.</summary>
        public static string TextField(Rect position, string text) => _typed.Count > 0 ? _typed.Dequeue() : text;
    }
}
