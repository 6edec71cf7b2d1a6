// Stands in for the game engine: the base of scene objects and assets, with the engine's
// lifetime rules (destroyed objects compare equal to null) and its script attributes.
using System;

namespace UnityEngine
{
    /// <summary>Base of scene objects and assets; a destroyed one equals null.</summary>
    public class Object
    {
        internal bool _destroyed;
        private string _name = "";

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal static bool Alive(Object o) => o is not null && !o._destroyed;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b) =>
            Alive(a) && Alive(b) ? ReferenceEquals(a, b) : Alive(a) == Alive(b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys at the end of the frame, or once <paramref name="t"/> seconds of game time passed.</summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.DestroyLater(obj, t);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);

        /// <summary>Keeps the object's top-level object across level loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = target is GameObject g ? g.transform : (target as Component)?.transform;
            if (t != null)
            {
                t.root.gameObject._keep = true;
            }
        }

        public static Object Instantiate(Object original) => Engine.Clone(original, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Engine.Clone(original, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(Engine.FindAll(typeof(T)), o => (T)o);

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = Engine.FindAll(type);
            return all.Length > 0 ? all[0] : null;
        }
    }

    /// <summary>Options of <see cref="GameObject.SendMessage(string, object, SendMessageOptions)"/>.</summary>
    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    /// <summary>Marks a private field as saved with the scene (copied by Instantiate).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Editor menu path of a script; no effect here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    /// <summary>Adding the script adds the required component first when it is missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            Type = requiredComponent;
        }

        internal Type Type { get; }
    }
}
