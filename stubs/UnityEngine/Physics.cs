// Stand-in for Unity's physics: rigid bodies stepped per fixed step, collider bounds, ray and sphere casts, layer masks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        static LayerMask()
        {
            ResetNames();
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        // Stand-in hook: names a user layer, as the project's tag and layer settings would.
        public static void DefineLayer(int layer, string name)
        {
            if (layer < 0 || layer > 31)
                throw new ArgumentOutOfRangeException(nameof(layer));
            s_names[layer] = name;
        }

        public static int NameToLayer(string layerName)
        {
            foreach (KeyValuePair<int, string> entry in s_names)
            {
                if (entry.Value == layerName)
                    return entry.Key;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }

        internal static void ResetNames()
        {
            s_names.Clear();
            s_names[0] = "Default";
            s_names[1] = "TransparentFX";
            s_names[2] = "Ignore Raycast";
            s_names[4] = "Water";
            s_names[5] = "UI";
        }
    }

    public struct RaycastHit
    {
        internal Collider _collider;

        public Collider collider => _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => _collider ? _collider.attachedRigidbody : null;

        // As in Unity: the hit body's transform when the collider belongs to a Rigidbody, else the collider's.
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body ? body.transform : _collider ? _collider.transform : null;
            }
        }
    }

    public class Rigidbody : Component
    {
        [NonSerialized]
        private Vector3 _acceleration, _velocityChange, _angularAcceleration, _angularVelocityChange;
        [NonSerialized]
        private Vector3? _movePosition;
        [NonSerialized]
        private Quaternion? _moveRotation;

        public Rigidbody()
        {
            Physics.Bodies.Add(this);
        }

        [field: NonSerialized]
        public Vector3 linearVelocity { get; set; }
        [field: NonSerialized]
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Interpolation and collision detection mode are only stored: stepping never reads them,
        /// whereas Unity uses them to smooth rendered poses and to sweep fast bodies.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float maxLinearVelocity { get; set; } = 1e16f;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Always the transform's position here, and the Inertia scalar above is one number for
        /// every axis; Unity derives the centre of mass and an inertia tensor from the attached
        /// colliders unless they are set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        // Moment of inertia of a solid unit sphere with this mass.
        private float Inertia => Mathf.Max(1e-6f, 0.4f * mass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    _acceleration += force / Mathf.Max(1e-6f, mass);
                    break;
                case ForceMode.Acceleration:
                    _acceleration += force;
                    break;
                case ForceMode.Impulse:
                    _velocityChange += force / Mathf.Max(1e-6f, mass);
                    break;
                case ForceMode.VelocityChange:
                    _velocityChange += force;
                    break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    _angularAcceleration += torque / Inertia;
                    break;
                case ForceMode.Acceleration:
                    _angularAcceleration += torque;
                    break;
                case ForceMode.Impulse:
                    _angularVelocityChange += torque / Inertia;
                    break;
                case ForceMode.VelocityChange:
                    _angularVelocityChange += torque;
                    break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void MovePosition(Vector3 position) => _movePosition = position;
        public void MoveRotation(Quaternion rotation) => _moveRotation = rotation;

        // One fixed step: pending moves, then for a dynamic body gravity, forces, damping, caps and its new pose
        // (returned, so that every body steps from where it was before any moved).
        internal bool Simulate(float dt, List<Collider> levelColliders, out Vector3 newPosition, out Quaternion newRotation)
        {
            if (_movePosition.HasValue)
                position = _movePosition.Value;
            if (_moveRotation.HasValue)
                rotation = _moveRotation.Value;
            _movePosition = null;
            _moveRotation = null;
            newPosition = position;
            newRotation = rotation;
            if (isKinematic)
            {
                ClearForces();
                return false;
            }

            Vector3 velocity = linearVelocity + _velocityChange + _acceleration * dt;
            if (useGravity)
                velocity += Physics.gravity * dt;
            Vector3 angular = angularVelocity + _angularVelocityChange + _angularAcceleration * dt;
            ClearForces();
            RigidbodyConstraints c = constraints;
            velocity = new Vector3(
                (c & RigidbodyConstraints.FreezePositionX) != 0 ? 0f : velocity.x,
                (c & RigidbodyConstraints.FreezePositionY) != 0 ? 0f : velocity.y,
                (c & RigidbodyConstraints.FreezePositionZ) != 0 ? 0f : velocity.z);
            angular = new Vector3(
                (c & RigidbodyConstraints.FreezeRotationX) != 0 ? 0f : angular.x,
                (c & RigidbodyConstraints.FreezeRotationY) != 0 ? 0f : angular.y,
                (c & RigidbodyConstraints.FreezeRotationZ) != 0 ? 0f : angular.z);
            velocity *= Mathf.Max(0f, 1f - linearDamping * dt);
            angular *= Mathf.Max(0f, 1f - angularDamping * dt);
            if (velocity.magnitude > maxLinearVelocity)
                velocity = velocity.normalized * maxLinearVelocity;
            if (angular.magnitude > maxAngularVelocity)
                angular = angular.normalized * maxAngularVelocity;

            newPosition += velocity * dt;
            float angle = angular.magnitude * dt;
            if (angle > 0f)
                newRotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, angular) * newRotation;

            // Ground rule: a body that ends inside static level geometry (outside its own hierarchy) is lifted onto its top.
            Transform root = transform.root;
            // This bounds test is the only contact in this stub, unlike Unity's full collision
            // response: bodies never collide with each other, and only this body's position point
            // is tested, not its colliders.
            foreach (Collider level in levelColliders)
            {
                if (ReferenceEquals(level.transform.root, root))
                    continue;
                Bounds bounds = level.bounds;
                if (!bounds.Contains(newPosition))
                    continue;
                newPosition.y = bounds.max.y;
                if (velocity.y < 0f)
                    velocity.y = 0f;
            }
            linearVelocity = velocity;
            angularVelocity = angular;
            return true;
        }

        private void ClearForces()
        {
            _acceleration = _velocityChange = _angularAcceleration = _angularVelocityChange = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        // World bounds and activity, valid while no pose, hierarchy, activity or shape changed (Physics.Stamp).
        [NonSerialized]
        private int _stamp = -1;
        [NonSerialized]
        private Bounds _bounds;
        [NonSerialized]
        private bool _live;

        public Collider()
        {
            Physics.Colliders.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t._parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body)
                        return body;
                }
                return null;
            }
        }

        // World-space axis-aligned box around the shape.
        public Bounds bounds
        {
            get
            {
                Refresh();
                return _bounds;
            }
        }

        internal bool IsLive
        {
            get
            {
                Refresh();
                return _live;
            }
        }

        /// <summary>
        /// Closest point on the axis-aligned bounds box, not on the shape itself as in Unity, so
        /// near a rotated box or a sphere the point can lie off the surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        private void Refresh()
        {
            if (_stamp == Physics.Stamp)
                return;
            _bounds = ComputeBounds();
            _live = _go != null && _go.IsLive;
            _stamp = Physics.Stamp;
        }

        internal virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);

        internal Bounds BoxBounds(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Vector3 e = size * 0.5f, c = t.TransformPoint(center);
            Vector3 ax = t.TransformPoint(center + new Vector3(e.x, 0f, 0f)) - c;
            Vector3 ay = t.TransformPoint(center + new Vector3(0f, e.y, 0f)) - c;
            Vector3 az = t.TransformPoint(center + new Vector3(0f, 0f, e.z)) - c;
            return new Bounds(c, 2f * new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z)));
        }

        internal Bounds SphereBounds(Vector3 worldCenter, float worldRadius) =>
            new Bounds(worldCenter, Vector3.one * (2f * Mathf.Abs(worldRadius)));

        // Shape setters call this so cached bounds are recomputed.
        internal static T Changed<T>(T value)
        {
            Physics.Stamp++;
            return value;
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center, _size = Vector3.one;

        public Vector3 center { get => _center; set => _center = Changed(value); }
        public Vector3 size { get => _size; set => _size = Changed(value); }

        internal override Bounds ComputeBounds() => BoxBounds(center, size);
    }

    public class SphereCollider : Collider
    {
        private Vector3 _center;
        private float _radius = 0.5f;

        public Vector3 center { get => _center; set => _center = Changed(value); }
        public float radius { get => _radius; set => _radius = Changed(value); }

        internal override Bounds ComputeBounds()
        {
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return SphereBounds(transform.TransformPoint(center), radius * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 _center;
        private float _radius = 0.5f, _height = 2f;
        private int _direction = 1;

        public Vector3 center { get => _center; set => _center = Changed(value); }
        public float radius { get => _radius; set => _radius = Changed(value); }
        public float height { get => _height; set => _height = Changed(value); }
        // 0, 1, 2: the capsule runs along local x, y or z.
        public int direction { get => _direction; set => _direction = Changed(value); }

        internal override Bounds ComputeBounds()
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float sideScale = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y))
                : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float axisScale = Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float worldRadius = radius * sideScale;
            // The segment between the two cap centres, in local units along the axis.
            float halfSegment = Mathf.Max(0f, height * 0.5f * axisScale - worldRadius) / Mathf.Max(axisScale, 1e-6f);
            Bounds result = SphereBounds(transform.TransformPoint(center + axis * halfSegment), worldRadius);
            result.Encapsulate(SphereBounds(transform.TransformPoint(center - axis * halfSegment), worldRadius));
            return result;
        }
    }

    /// <summary>
    /// Joint settings are only stored here; nothing ties the connected bodies together, unlike
    /// Unity, which constrains them during simulation.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }

    public class CharacterJoint : Joint
    {
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        // Bumped by every change that can move or hide a collider.
        internal static int Stamp;
        internal static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Pairs are only recorded for GetIgnoreCollision; Step never reads them, since this stub
        /// has no contacts between colliders.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2)
                return;
            var pair = PairKey(collider1, collider2);
            if (ignore)
                s_ignoredPairs.Add(pair);
            else
                s_ignoredPairs.Remove(pair);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 && collider2 && s_ignoredPairs.Contains(PairKey(collider1, collider2));

        private static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // Poses are read straight from the transforms, so there is nothing to push.
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // Slab test of the ray against each collider's world bounds (grown by the radius for a sphere cast),
        // nearest first. UseGlobal and Ignore skip triggers; a ray starting inside a box does not hit it.
        private static List<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            // Direction is used unnormalized, so distances come out in units of its length: origin
            // at zero, direction (0,0,2), box spanning z 4 to 6 gives distance 2, not 4. Unity
            // normalizes the direction.
            Vector3 origin = ray.origin, direction = ray.direction;
            if (direction.sqrMagnitude == 0f)
                return hits;
            for (int i = 0; i < Colliders.Count; i++)
            {
                Collider collider = Colliders[i];
                if (collider._destroyed || !collider.enabled || !collider.IsLive ||
                    (layerMask & (1 << collider._go.layer)) == 0 ||
                    (collider.isTrigger && query != QueryTriggerInteraction.Collide))
                {
                    continue;
                }
                Bounds bounds = collider.bounds;
                if (radius > 0f)
                    bounds.extents += Vector3.one * radius;
                if (!IntersectRay(bounds, origin, direction, out float enter, out Vector3 normal))
                    continue;
                if (enter > maxDistance)
                    continue;
                var hit = new RaycastHit { _collider = collider };
                if (enter < 0f)
                {
                    if (radius <= 0f)
                        continue;
                    // A sphere cast that starts overlapping: distance 0, zero point, normal against the sweep.
                    hit.distance = 0f;
                    hit.point = Vector3.zero;
                    hit.normal = -direction;
                }
                else
                {
                    Vector3 centre = origin + direction * enter;
                    hit.distance = enter;
                    hit.normal = normal;
                    hit.point = collider.bounds.ClosestPoint(centre - normal * radius);
                }
                hits.Add(hit);
            }
            // Nearest first, which Raycast relies on to return the closest hit; Unity leaves the
            // order of RaycastAll and SphereCastAll results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Entry distance of the ray into the box (negative when it starts inside) and the face normal it enters.
        private static bool IntersectRay(Bounds bounds, Vector3 origin, Vector3 direction, out float enter, out Vector3 normal)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axisHit = -1;
            enter = 0f;
            normal = Vector3.zero;
            if (!Slab(origin.x, direction.x, bounds.center.x, bounds.extents.x, 0, ref tMin, ref tMax, ref axisHit) ||
                !Slab(origin.y, direction.y, bounds.center.y, bounds.extents.y, 1, ref tMin, ref tMax, ref axisHit) ||
                !Slab(origin.z, direction.z, bounds.center.z, bounds.extents.z, 2, ref tMin, ref tMax, ref axisHit) ||
                tMin > tMax || tMax < 0f)
            {
                return false;
            }
            enter = tMin;
            if (axisHit == 0)
                normal = new Vector3(direction.x > 0f ? -1f : 1f, 0f, 0f);
            else if (axisHit == 1)
                normal = new Vector3(0f, direction.y > 0f ? -1f : 1f, 0f);
            else if (axisHit == 2)
                normal = new Vector3(0f, 0f, direction.z > 0f ? -1f : 1f);
            return true;
        }

        private static bool Slab(float o, float d, float c, float e, int axis, ref float tMin, ref float tMax, ref int axisHit)
        {
            float lo = c - e, hi = c + e;
            if (d > -1e-9f && d < 1e-9f)
                return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            if (t1 > t2)
                (t1, t2) = (t2, t1);
            if (t1 > tMin)
            {
                tMin = t1;
                axisHit = axis;
            }
            if (t2 < tMax)
                tMax = t2;
            return true;
        }

        // One physics step: every dynamic body on an active object integrates; poses are written parents first.
        internal static void Step(float dt)
        {
            Bodies.RemoveAll(b => !b);
            Colliders.RemoveAll(c => !c);
            var level = new List<Collider>();
            foreach (Collider collider in Colliders)
            {
                if (collider.enabled && !collider.isTrigger && collider.IsLive &&
                    !collider.attachedRigidbody)
                {
                    level.Add(collider);
                }
            }
            var bodies = new List<Rigidbody>();
            foreach (Rigidbody body in Bodies)
            {
                if (body.gameObject != null && body.gameObject.IsLive)
                    bodies.Add(body);
            }
            bodies.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            var moved = new List<(Rigidbody Body, Vector3 Position, Quaternion Rotation)>();
            foreach (Rigidbody body in bodies)
            {
                if (body && body.Simulate(dt, level, out Vector3 position, out Quaternion rotation))
                    moved.Add((body, position, rotation));
            }
            foreach ((Rigidbody body, Vector3 position, Quaternion rotation) in moved)
                body.transform.SetPositionAndRotation(position, rotation);
        }

        private static int Depth(Transform t)
        {
            int depth = 0;
            for (; t._parent != null; t = t._parent)
                depth++;
            return depth;
        }

        internal static void ResetState()
        {
            Bodies.Clear();
            Colliders.Clear();
            s_ignoredPairs.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }
    }
}
