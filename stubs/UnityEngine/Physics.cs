// Plain stand-in for Unity's physics (colliders, Rigidbody, Physics queries, LayerMask): not Unity's
// code. Shapes are signed distance functions; casts march along the ray against each enabled
// collider; bodies fall with gravity and stop on the colliders below them. No other contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each query tests every registered collider by sphere tracing its distance function, so hit
    /// distances and points are approximate. QueryTriggerInteraction.UseGlobal behaves like Collide
    /// here, whereas Unity decides that case through Physics.queriesHitTriggers, which this stub
    /// lacks.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>
    /// This is a static class here, so a LayerMask value cannot be declared or stored as it can in
    /// Unity, where LayerMask is a struct; masks travel as plain ints instead.
    /// </summary>
    public static class LayerMask
    {
        // The layers DragonBorn, the stand-ins and the example name, by number.
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "static_solid", "Default_small", "piece_nonsolid", "character_net",
            "character_ghost", "hitbox", "character_noenv", "vehicle",
        };

        public static int NameToLayer(string name) { return Array.IndexOf(s_layers, name); }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }

        // Signed distance from a world point to the shape's surface (negative inside).
        internal abstract float Distance(Vector3 p);

        public abstract Bounds bounds { get; }

        protected float MaxScale
        {
            get { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        protected Vector3 WorldCenter { get { return transform.TransformPoint(center); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 Half
        {
            get { Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        }

        internal override float Distance(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - WorldCenter);
            Vector3 h = Half;
            var q = new Vector3(Math.Abs(l.x) - h.x, Math.Abs(l.y) - h.y, Math.Abs(l.z) - h.z);
            return Vector3.Max(q, Vector3.zero).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half, c = WorldCenter;
                Quaternion r = transform.rotation;
                Vector3 min = c, max = c;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + r * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal override float Distance(Vector3 p) { return (p - WorldCenter).magnitude - radius * MaxScale; }

        public override Bounds bounds { get { return new Bounds(WorldCenter, Vector3.one * (2f * radius * MaxScale)); } }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            r = radius * MaxScale;
            float half = Math.Max(0f, height * 0.5f * MaxScale - r);
            Vector3 c = WorldCenter, d = transform.rotation * axis * half;
            a = c - d;
            b = c + d;
        }

        internal override float Distance(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude - r;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                Vector3 min = Vector3.Min(a, b) - Vector3.one * r, max = Vector3.Max(a, b) + Vector3.one * r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static bool Eligible(Collider c, int mask, QueryTriggerInteraction q)
        {
            return c.enabled && !c.m_destroyed && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & mask) != 0
                   && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);
        }

        // Marches from the origin along the direction until the swept sphere touches the collider.
        private static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float t = 0f;
            for (int i = 0; i < 400 && t <= max; i++)
            {
                Vector3 p = origin + dir * t;
                float s = c.Distance(p) - radius;
                if (s < 1e-3f)
                {
                    Vector3 n = Normal(c, p);
                    hit.collider = c;
                    hit.distance = t;
                    hit.normal = n;
                    // When the sweep starts inside the shape, the point is zero as in Unity. The
                    // normal, however, is the distance function's gradient, whereas Unity sets it
                    // opposite to the sweep direction.
                    hit.point = t == 0f ? Vector3.zero : p - n * radius;
                    return true;
                }
                t += s;
            }
            return false;
        }

        private static Vector3 Normal(Collider c, Vector3 p)
        {
            const float e = 0.01f;
            var n = new Vector3(
                c.Distance(p + Vector3.right * e) - c.Distance(p - Vector3.right * e),
                c.Distance(p + Vector3.up * e) - c.Distance(p - Vector3.up * e),
                c.Distance(p + Vector3.forward * e) - c.Distance(p - Vector3.forward * e));
            return n.sqrMagnitude > 0f ? n.normalized : Vector3.up;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in s_colliders.ToArray())
            {
                if (Eligible(c, layerMask, queryTriggerInteraction) && Cast(c, origin, dir, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.distance < hitInfo.distance) hitInfo = h;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// This is a sphere cast of radius zero, so a ray whose origin lies inside a collider hits
        /// it at distance zero. Unity's raycasts do not detect colliders they start inside, and
        /// Linecast below inherits this difference.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in s_colliders)
            {
                if (n >= results.Length) break;
                if (Eligible(c, layerMask, queryTriggerInteraction) && c.Distance(position) <= radius) results[n++] = c;
            }
            return n;
        }

        // One fixed step: gravity, motion, and a stop on whatever solid collider is under the body.
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody b in s_bodies.ToArray())
            {
                if (b.isKinematic || b.m_destroyed || !b.gameObject.activeInHierarchy) continue;
                Vector3 v = b.linearVelocity;
                if (b.useGravity) v += gravity * dt;
                Transform t = b.transform;
                Vector3 next = t.position + v * dt;
                Collider own = b.GetComponent<Collider>();
                if (own != null)
                {
                    Bounds bb = own.bounds;
                    float foot = bb.min.y - t.position.y, mid = bb.center.y - t.position.y;
                    float ground = GroundUnder(b, next + Vector3.up * mid, mid - foot + 0.05f);
                    if (ground > float.MinValue && next.y + foot < ground)
                    {
                        next.y = ground - foot;
                        if (v.y < 0f) v.y = 0f;
                    }
                }
                b.linearVelocity = v;
                t.position = next;
            }
        }

        private static float GroundUnder(Rigidbody body, Vector3 from, float reach)
        {
            float best = float.MinValue;
            foreach (Collider c in s_colliders)
            {
                if (c.isTrigger || !Eligible(c, ~0, QueryTriggerInteraction.Ignore) || c.transform.IsChildOf(body.transform)) continue;
                if (Cast(c, from + Vector3.up * 0.5f, Vector3.down, 0f, reach + 0.5f, out RaycastHit h))
                {
                    float y = h.distance == 0f ? c.bounds.max.y : h.point.y;
                    if (y > best) best = y;
                }
            }
            return best;
        }
    }
}
