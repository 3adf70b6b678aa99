// Stand-in for UnityEngine's physics: box and capsule colliders as oriented boxes, ray tests, swept and
// overlapping box queries (separating axes) filtered by layer mask and enabled state, the layer table,
// and rigidbodies that move by their velocity (no gravity, no collisions) or by MovePosition.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        internal Vector3 m_point;
        internal float m_distance;

        public Collider collider { get { return m_collider; } }
        public Vector3 point { get { return m_point; } }
        public float distance { get { return m_distance; } }
    }

    public struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            null, "character", "piece", "terrain", "item", "blocker", null, "static_solid",
            "Default_small", "character_net", "character_noenv", null, null, null, null, null,
            null, null, null, null, "vehicle", null, null, null
        };

        /// <summary>
        /// Layer names come from this fixed table here, while Unity reads them from the project's
        /// layer settings; an unknown name gives -1 in both.
        /// </summary>
        public static int NameToLayer(string layerName) { return Array.IndexOf(s_names, layerName); }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                mask |= l >= 0 ? 1 << l : 0;
            }
            return mask;
        }
    }

    // An oriented box in world space: centre, unit axes, half extents.
    internal sealed class Obb
    {
        internal readonly Vector3 c;
        internal readonly Vector3[] a;
        internal readonly float[] h;

        internal Obb(Vector3 center, Quaternion r, Vector3 half)
        {
            c = center;
            a = new Vector3[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            h = new float[] { Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z) };
        }

        internal float Radius(Vector3 l)
        {
            return h[0] * Math.Abs(Vector3.Dot(a[0], l)) + h[1] * Math.Abs(Vector3.Dot(a[1], l)) + h[2] * Math.Abs(Vector3.Dot(a[2], l));
        }

        internal Bounds Aabb()
        {
            return new Bounds(c, new Vector3(Radius(Vector3.right), Radius(Vector3.up), Radius(Vector3.forward)) * 2f);
        }

        internal Vector3 Closest(Vector3 p)
        {
            Vector3 q = c;
            for (int i = 0; i < 3; i++)
            {
                q += a[i] * Mathf.Clamp(Vector3.Dot(p - c, a[i]), -h[i], h[i]);
            }
            return q;
        }

        // Slab test; a ray starting inside the box doesn't hit it, as in Unity.
        internal bool Ray(Vector3 o, Vector3 d, float max, out float t)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float p = Vector3.Dot(o - c, a[i]), v = Vector3.Dot(d, a[i]);
                if (Math.Abs(v) < 1e-9f)
                {
                    if (Math.Abs(p) > h[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t0 = (-h[i] - p) / v, t1 = (h[i] - p) / v;
                near = Math.Max(near, Math.Min(t0, t1));
                far = Math.Min(far, Math.Max(t0, t1));
            }
            t = near;
            return near <= far && near >= 0f && near <= max;
        }

        // Separating axes for box m moving along d against the still box s: the first touch in [enter, exit]
        // (enter below 0 when they overlap at the start); false when they never touch ahead. d = 0 is an overlap test.
        internal static bool Sweep(Obb m, Vector3 d, Obb s, out float enter)
        {
            enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l = k < 3 ? m.a[k] : k < 6 ? s.a[k - 3] : Vector3.Cross(m.a[(k - 6) / 3], s.a[(k - 6) % 3]);
                if (l.sqrMagnitude < 1e-8f)
                {
                    continue;
                }
                l = l.normalized;
                float r = m.Radius(l) + s.Radius(l), gap = Vector3.Dot(s.c - m.c, l), v = Vector3.Dot(d, l);
                if (Math.Abs(v) < 1e-9f)
                {
                    if (Math.Abs(gap) > r)
                    {
                        return false;
                    }
                    continue;
                }
                float t0 = (gap - r) / v, t1 = (gap + r) / v;
                enter = Math.Max(enter, Math.Min(t0, t1));
                exit = Math.Min(exit, Math.Max(t0, t1));
                if (enter > exit)
                {
                    return false;
                }
            }
            return exit >= 0f;
        }
    }

    public class Collider : Component
    {
        private bool m_enabled = true;

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        /// <summary>
        /// Unity gives empty bounds for a disabled collider or an inactive object; this stub
        /// computes the box whatever the enabled state.
        /// </summary>
        public Bounds bounds { get { return World().Aabb(); } }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        return body;
                    }
                }
                return null;
            }
        }

        internal virtual Vector3 Center { get { return Vector3.zero; } }
        internal virtual Vector3 Half { get { return Vector3.zero; } }

        internal Obb World() { return new Obb(transform.TransformPoint(Center), transform.rotation, Vector3.Scale(Half, transform.lossyScale)); }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            float t;
            hitInfo = default(RaycastHit);
            if (!World().Ray(ray.origin, ray.direction, maxDistance, out t))
            {
                return false;
            }
            hitInfo.m_collider = this;
            hitInfo.m_distance = t;
            hitInfo.m_point = ray.GetPoint(t);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_center;
        private Vector3 m_size = Vector3.one;

        public Vector3 center { get { return m_center; } set { m_center = value; } }
        public Vector3 size { get { return m_size; } set { m_size = value; } }
        internal override Vector3 Center { get { return m_center; } }
        internal override Vector3 Half { get { return m_size * 0.5f; } }
    }

    // A capsule along y, taken as its bounding box.
    public class CapsuleCollider : Collider
    {
        private Vector3 m_center = new Vector3(0f, 1f, 0f);
        private float m_radius = 0.5f;
        private float m_height = 2f;

        public Vector3 center { get { return m_center; } set { m_center = value; } }
        public float radius { get { return m_radius; } set { m_radius = value; } }
        public float height { get { return m_height; } set { m_height = value; } }
        internal override Vector3 Center { get { return m_center; } }
        internal override Vector3 Half { get { return new Vector3(m_radius, Math.Max(m_height * 0.5f, m_radius), m_radius); } }
    }

    public class Rigidbody : Component
    {
        private bool m_kinematic;
        private bool m_gravity = true;
        private float m_mass = 1f;
        private RigidbodyInterpolation m_interpolation;
        [NonSerialized] private Vector3 m_velocity;
        [NonSerialized] private Vector3? m_movePos;
        [NonSerialized] private Quaternion? m_moveRot;

        public bool isKinematic { get { return m_kinematic; } set { m_kinematic = value; } }
        public bool useGravity { get { return m_gravity; } set { m_gravity = value; } }
        public float mass { get { return m_mass; } set { m_mass = value; } }
        public RigidbodyInterpolation interpolation { get { return m_interpolation; } set { m_interpolation = value; } }
        public Vector3 linearVelocity { get { return m_velocity; } set { m_velocity = value; } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void MovePosition(Vector3 position) { m_movePos = position; }
        public void MoveRotation(Quaternion rot) { m_moveRot = rot; }
        /// <summary>
        /// The point is ignored: Unity adds the spin from the angular velocity at that point, while
        /// this stub returns the linear velocity alone.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return m_velocity; }
        /// <summary>
        /// Always false here, where a resting Unity body can fall asleep; WakeUp below does nothing
        /// in this stub.
        /// </summary>
        public bool IsSleeping() { return false; }
        public void WakeUp() { }

        // One physics step: a pending MovePosition/MoveRotation is reached; a free body moves by its velocity.
        internal void Step(float dt)
        {
            if (m_moveRot.HasValue)
            {
                transform.rotation = m_moveRot.Value;
            }
            if (m_movePos.HasValue)
            {
                transform.position = m_movePos.Value;
            }
            else if (!m_kinematic)
            {
                transform.position += m_velocity * dt;
            }
            m_movePos = null;
            m_moveRot = null;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        private static readonly bool[,] s_ignore = new bool[32, 32];

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return s_ignore[layer1, layer2]; }

        internal static void ResetLayers() { Array.Clear(s_ignore); }

        private static List<Collider> Live(int mask)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Engine.s_colliders)
            {
                if (c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0)
                {
                    list.Add(c);
                }
            }
            return list;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored here and in the two queries below, while Unity uses
        /// it to decide whether trigger colliders are hit.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Ray ray = new Ray(origin, direction);
            int n = 0;
            foreach (Collider c in Live(layerMask))
            {
                if (n < results.Length && c.Raycast(ray, out results[n], maxDistance))
                {
                    n++;
                }
            }
            return n;
        }

        // A collider that overlaps the box at the start is hit at distance 0 with point zero, as in Unity.
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Obb box = new Obb(center, orientation, halfExtents);
            Vector3 dir = direction.normalized;
            int n = 0;
            foreach (Collider c in Live(layerMask))
            {
                float t;
                Obb other = c.World();
                if (n < results.Length && Obb.Sweep(box, dir, other, out t) && t <= maxDistance)
                {
                    results[n].m_collider = c;
                    results[n].m_distance = Math.Max(t, 0f);
                    results[n].m_point = t <= 0f ? Vector3.zero : other.Closest(center + dir * t);
                    n++;
                }
            }
            return n;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Obb box = new Obb(center, orientation, halfExtents);
            int n = 0;
            foreach (Collider c in Live(mask))
            {
                float t;
                if (n < results.Length && Obb.Sweep(box, Vector3.zero, c.World(), out t))
                {
                    results[n++] = c;
                }
            }
            return n;
        }
    }
}
