// Stand-in for UnityEngine 2D physics: colliders, Rigidbody2D, Physics2D queries, collision messages, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A collider's shape in world space: a circle or a polygon.</summary>
    internal sealed class Shape2D
    {
        public bool Circle;
        public Vector2 C;
        public float R;
        public Vector2[] P;

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        public Vector2 Center
        {
            get
            {
                if (Circle) return C;
                var s = Vector2.zero;
                foreach (var p in P) s += p;
                return P.Length > 0 ? s / P.Length : s;
            }
        }

        public Bounds Bounds(float z)
        {
            if (Circle) return new Bounds(new Vector3(C.x, C.y, z), new Vector3(R * 2f, R * 2f, 0f));
            var b = new Bounds(new Vector3(P[0].x, P[0].y, z), Vector3.zero);
            foreach (var p in P) b.Encapsulate(new Vector3(p.x, p.y, z));
            return b;
        }

        public bool Contains(Vector2 p)
        {
            if (Circle) return (p - C).sqrMagnitude <= R * R;
            bool inside = false;
            for (int i = 0, j = P.Length - 1; i < P.Length; j = i++)
                if ((P[i].y > p.y) != (P[j].y > p.y) && p.x < (P[j].x - P[i].x) * (p.y - P[i].y) / (P[j].y - P[i].y) + P[i].x) inside = !inside;
            return inside;
        }

        /// <summary>Closest point on the outline.</summary>
        public Vector2 Closest(Vector2 p)
        {
            if (Circle) { var d = p - C; return C + (d.sqrMagnitude > 1e-12f ? d.normalized : Vector2.up) * R; }
            Vector2 best = P[0];
            float bd = float.MaxValue;
            for (int i = 0, j = P.Length - 1; i < P.Length; j = i++)
            {
                Vector2 a = P[j], e = P[i] - a;
                float t = e.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude) : 0f;
                var q = a + e * t;
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        /// <summary>Sweeps a circle of radius rad (0 = ray) from o along unit d up to max.</summary>
        public bool Cast(Vector2 o, Vector2 d, float max, float rad, out float t, out Vector2 n)
        {
            t = 0f;
            n = -d;
            if (Contains(o) || rad > 0f && (Closest(o) - o).sqrMagnitude <= rad * rad) return true;
            t = float.MaxValue;
            bool hit = false;
            if (Circle) hit = RayCircle(o, d, C, R + rad, ref t, ref n);
            else
            {
                float area = 0f;
                for (int i = 0, j = P.Length - 1; i < P.Length; j = i++) area += Cross(P[j], P[i]);
                float sign = area >= 0f ? 1f : -1f;
                for (int i = 0, j = P.Length - 1; i < P.Length; j = i++)
                {
                    Vector2 a = P[j], e = P[i] - a, outN = new Vector2(e.y, -e.x).normalized * sign;
                    if (Vector2.Dot(d, outN) < 0f && RaySeg(o, d, a + outN * rad, P[i] + outN * rad, out float s) && s < t) { t = s; n = outN; hit = true; }
                    if (rad > 0f) hit |= RayCircle(o, d, a, rad, ref t, ref n);
                }
            }
            return hit && t <= max;
        }

        private static bool RayCircle(Vector2 o, Vector2 d, Vector2 c, float r, ref float t, ref Vector2 n)
        {
            var f = o - c;
            float b = Vector2.Dot(f, d), disc = b * b - (f.sqrMagnitude - r * r);
            if (disc < 0f) return false;
            float s = -b - (float)Math.Sqrt(disc);
            if (s < 0f || s >= t) return false;
            t = s;
            n = (o + d * s - c).normalized;
            return true;
        }

        private static bool RaySeg(Vector2 o, Vector2 d, Vector2 a, Vector2 b, out float s)
        {
            var e = b - a;
            float den = Cross(d, e);
            s = 0f;
            if (Math.Abs(den) < 1e-9f) return false;
            var ao = a - o;
            s = Cross(ao, e) / den;
            float u = Cross(ao, d) / den;
            return s >= 0f && u >= 0f && u <= 1f;
        }

        /// <summary>Penetration of a and b: normal from a to b, depth &gt;= 0 when touching.</summary>
        public static float Contact(Shape2D a, Shape2D b, out Vector2 normal, out Vector2 point)
        {
            if (a.Circle && b.Circle)
            {
                var d = b.C - a.C;
                float dist = d.magnitude;
                normal = dist > 1e-6f ? d / dist : Vector2.up;
                point = a.C + normal * a.R;
                return a.R + b.R - dist;
            }
            if (a.Circle || b.Circle)
            {
                Shape2D c = a.Circle ? a : b, p = a.Circle ? b : a;
                point = p.Closest(c.C);
                var v = point - c.C;
                float dist = v.magnitude;
                bool inside = p.Contains(c.C);
                normal = dist > 1e-6f ? (inside ? -v : v) / dist : Vector2.up;
                if (!a.Circle) normal = -normal;
                return inside ? c.R + dist : c.R - dist;
            }
            float best = float.MaxValue;
            normal = Vector2.up;
            foreach (var s in new[] { a, b })
                for (int i = 0, j = s.P.Length - 1; i < s.P.Length; j = i++)
                {
                    var e = s.P[i] - s.P[j];
                    var ax = new Vector2(e.y, -e.x).normalized;
                    Project(a.P, ax, out float minA, out float maxA);
                    Project(b.P, ax, out float minB, out float maxB);
                    float o = Math.Min(maxA, maxB) - Math.Max(minA, minB);
                    if (o < best) { best = o; normal = ax; }
                }
            if (Vector2.Dot(b.Center - a.Center, normal) < 0f) normal = -normal;
            var sum = Vector2.zero;
            int n = 0;
            foreach (var q in b.P) if (a.Contains(q)) { sum += q; n++; }
            foreach (var q in a.P) if (b.Contains(q)) { sum += q; n++; }
            point = n > 0 ? sum / n : (a.Center + b.Center) * 0.5f;
            return best;
        }

        private static void Project(Vector2[] pts, Vector2 ax, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (var p in pts) { float d = Vector2.Dot(p, ax); min = Math.Min(min, d); max = Math.Max(max, d); }
        }
    }

    /// <summary>Base of 2D colliders.</summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        public Rigidbody2D attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                    if (t._gameObject.GetComponent<Rigidbody2D>() is Rigidbody2D rb) return rb;
                return null;
            }
        }

        internal virtual Shape2D Shape() => new Shape2D { Circle = true, C = transform.TransformPoint(offset), R = 0f };

        internal Shape2D Poly(Vector2[] local)
        {
            var p = new Vector2[local.Length];
            for (int i = 0; i < p.Length; i++) p[i] = transform.TransformPoint(offset + local[i]);
            return new Shape2D { P = p };
        }

        public Bounds bounds => Shape().Bounds(transform.position.z);

        public bool OverlapPoint(Vector2 point) => Shape().Contains(point);
    }

    /// <summary>Circle collider.</summary>
    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D Shape()
        {
            var s = transform.lossyScale;
            return new Shape2D { Circle = true, C = transform.TransformPoint(offset), R = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)) };
        }
    }

    /// <summary>Box collider.</summary>
    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Shape2D Shape()
        {
            Vector2 h = size * 0.5f;
            return Poly(new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) });
        }
    }

    /// <summary>Polygon collider (one path).</summary>
    public sealed class PolygonCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };

        internal override Shape2D Shape() => points != null && points.Length > 2 ? Poly(points) : base.Shape();
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public enum ForceMode2D { Force, Impulse }

    /// <summary>2D rigid body: integrated each fixed step under Physics2D.gravity.</summary>
    public sealed class Rigidbody2D : Component
    {
        internal Vector2 _force;
        internal float _torque;
        private float _inertia = -1f;

        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool freezeRotation { get; set; }
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;

        public bool isKinematic
        {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }

        public Vector2 position { get => transform.position; set => SetPos(value); }

        public float inertia
        {
            get
            {
                if (_inertia >= 0f) return _inertia;
                var c = GetComponentInChildren<Collider2D>(true);
                var e = c != null ? c.bounds.extents : new Vector3(0.5f, 0.5f, 0f);
                // Unity derives inertia from the attached colliders' actual shapes. This stub uses
                // the bounds' half-extents as if every collider were a box, so a circle of radius
                // 1 and mass 1 gets (1 + 1) / 3 = 2/3 here, where Unity's solid disc would give
                // 1/2.
                return mass * (e.x * e.x + e.y * e.y) / 3f;
            }
            set => _inertia = value;
        }

        private void SetPos(Vector2 p) => transform.position = new Vector3(p.x, p.y, transform.position.z);

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) velocity += force / Math.Max(mass, 1e-4f);
            else _force += force;
        }

        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic || freezeRotation) return;
            if (mode == ForceMode2D.Impulse) angularVelocity += torque / Math.Max(inertia, 1e-4f) * Mathf.Rad2Deg;
            else _torque += torque;
        }

        internal void Integrate(float dt)
        {
            if (bodyType == RigidbodyType2D.Static) return;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                velocity += (Physics2D.gravity * gravityScale + _force / Math.Max(mass, 1e-4f)) * dt;
                velocity *= 1f / (1f + dt * drag);
                if (!freezeRotation) angularVelocity = (angularVelocity + _torque / Math.Max(inertia, 1e-4f) * Mathf.Rad2Deg * dt) / (1f + dt * angularDrag);
            }
            _force = Vector2.zero;
            _torque = 0f;
            // A dynamic body's centre stops at the first solid collider without a body (a wall, the floor) on its way, so a
            // fast one cannot pass through; the contact then pushes it out.
            Vector2 move = velocity * dt;
            var own = bodyType == RigidbodyType2D.Dynamic ? GetComponentInChildren<Collider2D>() : null;
            if (own != null && !own.isTrigger)
                foreach (var hit in Physics2D.RaycastAll(position, move, move.magnitude, Physics2D.AllLayers))
                    if (hit.distance > 0f && !hit.collider.isTrigger && hit.rigidbody == null && !Physics2D.GetIgnoreCollision(own, hit.collider)) { move = move.normalized * hit.distance; break; }
            SetPos(position + move);
            if (!freezeRotation && angularVelocity != 0f) transform.rotation = Quaternion.Euler(0f, 0f, angularVelocity * dt) * transform.rotation;
        }
    }

    /// <summary>A query hit; converts to false when nothing was hit.</summary>
    public struct RaycastHit2D
    {
        internal Collider2D _collider;

        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public Vector2 centroid { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider => _collider;
        public Transform transform => _collider != null ? _collider.transform : null;
        public Rigidbody2D rigidbody => _collider != null ? _collider.attachedRigidbody : null;

        public static implicit operator bool(RaycastHit2D hit) => hit._collider != null;
    }

    /// <summary>A contact point of a collision.</summary>
    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
    }

    /// <summary>Argument of OnCollisionEnter2D.</summary>
    public class Collision2D
    {
        internal ContactPoint2D[] _contacts;

        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public int contactCount => _contacts.Length;

        public ContactPoint2D GetContact(int index) => _contacts[index];
    }

    /// <summary>Layer names and masks over a fixed layer table.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table rather than from project settings as in Unity. A
        /// layer a project defines elsewhere is unknown here, and NameToLayer returns -1 for it.
        /// </summary>
        private static readonly string[] _names = new string[32];

        static LayerMask()
        {
            _names[0] = "Default"; _names[1] = "TransparentFX"; _names[2] = "Ignore Raycast"; _names[4] = "Water"; _names[5] = "UI";
            _names[8] = "BackgroundObject"; _names[9] = "Player"; _names[10] = "Projectile"; _names[11] = "Map";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(_names, layerName);
    }

    /// <summary>The 2D physics world: queries against active colliders, simulation of rigid bodies.</summary>
    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        private static readonly HashSet<(Collider2D, Collider2D)> _ignored = new HashSet<(Collider2D, Collider2D)>();
        private static HashSet<(Collider2D, Collider2D)> _touching = new HashSet<(Collider2D, Collider2D)>();

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static void Reset()
        {
            _ignored.Clear();
            _touching.Clear();
            gravity = new Vector2(0f, -9.81f);
            queriesHitTriggers = true;
        }

        private static List<Collider2D> Colliders(int layerMask, bool query)
        {
            var list = new List<Collider2D>();
            foreach (var go in EngineLoop._objects)
            {
                if (go._destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                    if (c is Collider2D col && col._enabledActive && !(query && col.isTrigger && !queriesHitTriggers) && (col.attachedRigidbody is var rb && (rb == null || rb.simulated))) list.Add(col);
            }
            return list;
        }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore) { _ignored.Add((collider1, collider2)); _ignored.Add((collider2, collider1)); }
            else { _ignored.Remove((collider1, collider2)); _ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => _ignored.Contains((collider1, collider2));

        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit2D>();
            var d = direction.normalized;
            foreach (var c in Colliders(layerMask, true))
            {
                var s = c.Shape();
                if (!s.Cast(origin, d, distance, radius, out float t, out Vector2 n)) continue;
                var centroid = origin + d * t;
                var point = t == 0f ? (radius > 0f ? s.Closest(origin) : origin) : centroid - n * radius;
                hits.Add(new RaycastHit2D
                {
                    _collider = c, point = point, normal = n, centroid = centroid, distance = t,
                    fraction = float.IsInfinity(distance) || distance <= 0f ? 0f : t / distance
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            CircleCastAll(origin, 0f, direction, distance, layerMask);

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) =>
            CircleCastAll(start, 0f, end - start, (end - start).magnitude, layerMask);

        private static Collider2D[] Overlap(Shape2D shape, int layerMask)
        {
            var list = new List<Collider2D>();
            foreach (var c in Colliders(layerMask, true))
            {
                var s = c.Shape();
                if (Shape2D.Contact(shape, s, out _, out _) >= 0f || s.Contains(shape.Center)) list.Add(c);
            }
            return list.ToArray();
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) =>
            Overlap(new Shape2D { Circle = true, C = point, R = radius }, layerMask);

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            var q = Quaternion.Euler(0f, 0f, angle);
            Vector2 h = size * 0.5f;
            var p = new Vector2[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) };
            for (int i = 0; i < 4; i++) p[i] = point + (Vector2)(q * p[i]);
            return Overlap(new Shape2D { P = p }, layerMask);
        }

        /// <summary>One fixed step: integrate bodies, separate touching solid colliders, send Enter messages.</summary>
        internal static void Simulate(float dt)
        {
            var bodies = new List<Rigidbody2D>();
            foreach (var go in EngineLoop._objects.ToArray())
                if (!go._destroyed && go.activeInHierarchy && go.GetComponent<Rigidbody2D>() is Rigidbody2D rb && rb.simulated) bodies.Add(rb);
            foreach (var rb in bodies) rb.Integrate(dt);
            var all = Colliders(-1, false);
            var now = new HashSet<(Collider2D, Collider2D)>();
            var events = new List<(Collider2D a, Collider2D b, Vector2 n, Vector2 p, Vector2 rel)>();
            foreach (var a in all)
            {
                var ra = a.attachedRigidbody;
                if (ra == null || !ra.simulated) continue;
                var sa = a.Shape();
                foreach (var b in all)
                {
                    if (a == b || _ignored.Contains((a, b))) continue;
                    var rb = b.attachedRigidbody;
                    if (rb == ra) continue;
                    bool bMoving = rb != null && rb.simulated;
                    if (bMoving && b.GetInstanceID() < a.GetInstanceID() && rb.bodyType != RigidbodyType2D.Static) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && ra.bodyType != RigidbodyType2D.Dynamic && !(bMoving && rb.bodyType == RigidbodyType2D.Dynamic)) continue;
                    float depth = Shape2D.Contact(sa, b.Shape(), out Vector2 n, out Vector2 p);
                    if (depth < 0f) continue;
                    now.Add((a, b));
                    Vector2 va = ra.velocity, vb = bMoving ? rb.velocity : Vector2.zero;
                    if (!trigger) Separate(ra, bMoving ? rb : null, n, depth);
                    if (!_touching.Contains((a, b)) && !_touching.Contains((b, a))) events.Add((a, b, n, p, va - vb));
                    sa = a.Shape();
                }
            }
            _touching = now;
            foreach (var e in events)
            {
                if (e.a.isTrigger || e.b.isTrigger)
                {
                    Send(e.a, "OnTriggerEnter2D", e.b);
                    Send(e.b, "OnTriggerEnter2D", e.a);
                    continue;
                }
                Send(e.a, "OnCollisionEnter2D", Make(e.b, e.a, e.p, -e.n, e.rel));
                Send(e.b, "OnCollisionEnter2D", Make(e.a, e.b, e.p, e.n, -e.rel));
            }
        }

        /// <summary>
        /// Each collision here carries exactly one contact point, taken from Shape2D.Contact,
        /// whereas Unity can report two contact points for a polygon contact.
        /// </summary>
        private static Collision2D Make(Collider2D other, Collider2D self, Vector2 p, Vector2 n, Vector2 rel) => new Collision2D
        {
            collider = other, otherCollider = self, relativeVelocity = rel,
            _contacts = new[] { new ContactPoint2D { point = p, normal = n, collider = other, otherCollider = self } }
        };

        private static void Send(Collider2D c, string message, object arg)
        {
            if (c == null || !c.gameObject.activeInHierarchy) return;
            foreach (var comp in c.gameObject._components.ToArray()) EngineLoop.SendTo(comp, message, arg);
            var rb = c.attachedRigidbody;
            if (rb != null && rb.gameObject != c.gameObject)
                foreach (var comp in rb.gameObject._components.ToArray()) EngineLoop.SendTo(comp, message, arg);
        }

        /// <summary>
        /// Unity's solver also applies friction and bounciness from the physics material and
        /// changes angular velocity. This stub only pushes bodies apart by mass ratio and removes
        /// the velocity along the normal, so colliding bodies never bounce or slide with friction.
        /// </summary>
        private static void Separate(Rigidbody2D a, Rigidbody2D b, Vector2 n, float depth)
        {
            bool aDyn = a.bodyType == RigidbodyType2D.Dynamic, bDyn = b != null && b.bodyType == RigidbodyType2D.Dynamic;
            float wa = aDyn ? (bDyn ? b.mass / (a.mass + b.mass) : 1f) : 0f, wb = bDyn ? 1f - wa : 0f;
            if (aDyn) { a.position -= n * (depth * wa); float vn = Vector2.Dot(a.velocity, n); if (vn > 0f) a.velocity -= n * vn; }
            if (bDyn) { b.position += n * (depth * wb); float vn = Vector2.Dot(b.velocity, n); if (vn < 0f) b.velocity -= n * vn; }
        }
    }
}
