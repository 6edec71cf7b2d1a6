// Stands in for the game engine: position, rotation and scale of an object in its parent's space.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Place of a GameObject; world values are composed through the parents.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        internal Transform _parent;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition) + _parent.position; }
            set
            {
                if (_parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 p = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                Vector3 s = _parent.lossyScale;
                localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        /// <summary>Moves under a new parent keeping the world position and rotation.</summary>
        public void SetParent(Transform parent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            position = p;
            rotation = r;
            if (parent != null && gameObject.activeInHierarchy)
            {
                Engine.WakeTree(gameObject);
            }
        }

        /// <summary>Direct child of that name.</summary>
        public Transform FindChild(string name) => _children.Find(c => c.name == name);
    }
}
