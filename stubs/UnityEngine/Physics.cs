// Stands in for the game engine's physics, only as far as the scripts need: bodies move by their
// velocity (and the gravity the project sets) each fixed step, an enabled hinge pins its body to the
// connected one and moves it along, a flat ground (EdgeCollider2D) holds bodies up, and colliders
// (treated as circles, swept along their body's velocity so fast ones do not pass through)
// that start to overlap are told so, the earliest touch first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>How AddForce changes velocity: Force by F / mass * fixedDeltaTime, Impulse by F / mass.</summary>
    public enum ForceMode2D
    {
        Force,
        Impulse
    }

    /// <summary>Axes a 2D body is held on.</summary>
    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4,
        FreezePosition = 3,
        FreezeAll = 7
    }

    /// <summary>The project's 2D physics settings.</summary>
    public static class Physics2D
    {
        /// <summary>Pull on every body times its gravityScale; none unless the project sets it (reset by Engine.Reset).</summary>
        public static Vector2 gravity { get; set; }
    }

    /// <summary>2D body: gravity, velocity, drag and constraints act each fixed step.</summary>
    public sealed class Rigidbody2D : Component
    {
        private Vector2 _force;
        private float _torque;

        public Vector2 velocity { get; set; }

        /// <summary>Degrees per second.</summary>
        public float angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public float drag { get; set; }

        public float gravityScale { get; set; } = 1f;

        public RigidbodyConstraints2D constraints { get; set; }

        public bool freezeRotation
        {
            get { return (constraints & RigidbodyConstraints2D.FreezeRotation) != 0; }
            set { constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation; }
        }

        public Vector2 position
        {
            get { return transform.position; }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }

        /// <summary>Rotation about z in degrees.</summary>
        public float rotation
        {
            get { return transform.rotation.eulerAngles.z; }
            set { transform.rotation = Quaternion.Euler(0, 0, value); }
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse)
            {
                velocity += force / mass;
            }
            else
            {
                _force += force;
            }
        }

        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse)
            {
                angularVelocity += torque / mass;
            }
            else
            {
                _torque += torque;
            }
        }

        internal void Step(float dt)
        {
            float damp = 1f / (1f + dt * drag);
            Vector2 v = (velocity + (_force / mass + Physics2D.gravity * gravityScale) * dt) * damp;
            float av = (angularVelocity + _torque / mass * dt) * damp;
            _force = Vector2.zero;
            _torque = 0;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0)
            {
                v.x = 0;
            }
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0)
            {
                v.y = 0;
            }
            if (freezeRotation)
            {
                av = 0;
            }
            velocity = v;
            angularVelocity = av;
            position += v * dt;
            if (av != 0)
            {
                rotation += av * dt;
            }
        }
    }

    /// <summary>3D body: velocity and angular velocity (radians per second) act each fixed step.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void MoveRotation(Quaternion rot) => rotation = rot;

        internal void Step(float dt)
        {
            position += velocity * dt;
            if (angularVelocity != Vector3.zero)
            {
                rotation = Quaternion.Euler(angularVelocity.x * Mathf.Rad2Deg * dt, angularVelocity.y * Mathf.Rad2Deg * dt, angularVelocity.z * Mathf.Rad2Deg * dt) * rotation;
            }
        }
    }

    /// <summary>Moves its object by what it is told.</summary>
    public sealed class CharacterController : Component
    {
        public void Move(Vector3 motion) => transform.position += motion;
    }

    /// <summary>While enabled, keeps its body at the connected body's position plus connectedAnchor.</summary>
    public sealed class HingeJoint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }

        public Vector2 connectedAnchor { get; set; }
    }

    /// <summary>A collider; overlap is tested as a circle of <see cref="Radius"/>.</summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        internal virtual float Radius => 0.1f;
    }

    /// <summary>Circle collider.</summary>
    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override float Radius => radius;
    }

    /// <summary>Flat ground at its object's height: bodies not held by a hinge do not sink below it.</summary>
    public sealed class EdgeCollider2D : Collider2D
    {
    }

    /// <summary>Box collider (small default extent).</summary>
    public sealed class BoxCollider2D : Collider2D
    {
    }

    /// <summary>Polygon collider (small default extent).</summary>
    public sealed class PolygonCollider2D : Collider2D
    {
    }

    /// <summary>What OnCollisionEnter2D receives: the other object.</summary>
    public sealed class Collision2D
    {
        internal Collision2D(Collider2D other)
        {
            gameObject = other.gameObject;
        }

        public GameObject gameObject { get; }

        public Transform transform => gameObject.transform;
    }

    /// <summary>One fixed physics step over the scene.</summary>
    internal static class Physics
    {
        private static HashSet<(Collider2D, Collider2D)> _contacts = new HashSet<(Collider2D, Collider2D)>();

        internal static void Reset()
        {
            _contacts.Clear();
            Physics2D.gravity = Vector2.zero;
        }

        internal static void Step(List<Component> all, float dt)
        {
            var colliders = new List<Collider2D>();
            foreach (Component c in all)
            {
                if (c is Rigidbody2D b2)
                {
                    b2.Step(dt);
                }
                else if (c is Rigidbody b3)
                {
                    b3.Step(dt);
                }
            }
            foreach (Component c in all)
            {
                if (c is HingeJoint2D h && h.enabled && h.connectedBody)
                {
                    Vector3 p = h.connectedBody.transform.position + (Vector3)h.connectedAnchor;
                    h.transform.position = new Vector3(p.x, p.y, h.transform.position.z);
                    if (h.GetComponent<Rigidbody2D>() is Rigidbody2D held)
                    {
                        held.velocity = h.connectedBody.velocity;
                    }
                }
                else if (c is EdgeCollider2D ground && ground.enabled)
                {
                    Ground(all, ground.transform.position.y);
                }
                else if (c is Collider2D col && col.enabled)
                {
                    colliders.Add(col);
                }
            }
            var shapes = colliders.Select(c => (c, p: (Vector2)c.transform.position, m: (c.GetComponent<Rigidbody2D>()?.velocity ?? Vector2.zero) * dt)).ToList();
            var now = new Dictionary<(Collider2D, Collider2D), float>();
            for (int i = 0; i < shapes.Count; i++)
            {
                for (int j = i + 1; j < shapes.Count; j++)
                {
                    var (a, b) = (shapes[i], shapes[j]);
                    Vector2 d = a.m - b.m, start = a.p - b.p - d;
                    float dd = d.x * d.x + d.y * d.y;
                    float sd = start.x * d.x + start.y * d.y, r = Extent(a.c) + Extent(b.c);
                    float t = dd > 0 ? Math.Clamp(-sd / dd, 0f, 1f) : 1f;
                    if (a.c.transform.root != b.c.transform.root && (start + d * t).magnitude <= r)
                    {
                        // Ordered by the moment they first touch within the step.
                        float c = start.x * start.x + start.y * start.y - r * r;
                        now[(a.c, b.c)] = c <= 0 ? 0 : (-sd - (float)Math.Sqrt(Math.Max(0, sd * sd - dd * c))) / dd;
                    }
                }
            }
            foreach ((Collider2D a, Collider2D b) in now.OrderBy(n => n.Value).Select(n => n.Key))
            {
                if (_contacts.Contains((a, b)))
                {
                    continue;
                }
                if (a.isTrigger || b.isTrigger)
                {
                    Engine.Send(a.gameObject, "OnTriggerEnter2D", b, true, SendMessageOptions.DontRequireReceiver);
                    Engine.Send(b.gameObject, "OnTriggerEnter2D", a, true, SendMessageOptions.DontRequireReceiver);
                }
                else
                {
                    Engine.Send(a.gameObject, "OnCollisionEnter2D", new Collision2D(b), true, SendMessageOptions.DontRequireReceiver);
                    Engine.Send(b.gameObject, "OnCollisionEnter2D", new Collision2D(a), true, SendMessageOptions.DontRequireReceiver);
                }
            }
            _contacts = new HashSet<(Collider2D, Collider2D)>(now.Keys);
        }

        private static void Ground(List<Component> all, float y)
        {
            foreach (Collider2D c in all.OfType<Collider2D>().Where(c => c.enabled && !c.isTrigger && c is not EdgeCollider2D))
            {
                Rigidbody2D b = c.GetComponent<Rigidbody2D>();
                HingeJoint2D h = c.GetComponent<HingeJoint2D>();
                if (b && !(h && h.enabled) && b.position.y < y + Extent(c))
                {
                    b.position = new Vector2(b.position.x, y + Extent(c));
                    b.velocity = new Vector2(b.velocity.x, Math.Max(0f, b.velocity.y));
                }
            }
        }

        private static float Extent(Collider2D c)
        {
            Vector3 s = c.transform.lossyScale;
            return c.Radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        }
    }
}
