// Stand-in for Unity's object model: Object (null semantics, Destroy, Instantiate), GameObject, Component, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every object in one static list: Destroy only queues an object until
    /// ProcessPendingDestroys runs; GameObjects own components and a Transform tree whose active
    /// and asset state decide when each Behaviour goes live; Resources files registered assets; and
    /// Cloner copies hierarchies by reflection for Instantiate.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_all = new List<Object>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();

        private readonly int _id;
        private string _name = string.Empty;
        internal bool _destroyed;
        private bool _destroyPending;
        internal bool _dontDestroyOnLoad;

        public Object()
        {
            _id = ++s_nextId;
            s_all.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal bool IsAlive => !_destroyed;
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? string.Empty;

        public int GetInstanceID() => _id;

        // Unity null semantics: a destroyed object equals null and converts to false.
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => CompareBaseObjects(a, b);
        public static bool operator !=(Object a, Object b) => !CompareBaseObjects(a, b);

        private static bool CompareBaseObjects(Object a, Object b)
        {
            if (a is null && b is null)
                return true;
            if (a is null)
                return b._destroyed;
            if (b is null)
                return a._destroyed;
            return ReferenceEquals(a, b);
        }

        public override bool Equals(object other)
        {
            if (other is not null && other is not Object)
                return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override int GetHashCode() => _id;

        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            if (!obj || obj._destroyPending)
                return;
            obj._destroyPending = true;
            s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                obj.DestroyCore();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target)
                target._dontDestroyOnLoad = true;
        }

        // Runs every Destroy requested so far, including ones that OnDestroy requests in turn.
        internal static void ProcessPendingDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    obj._destroyPending = false;
                    if (obj)
                        obj.DestroyCore();
                }
            }
            s_all.RemoveAll(o => o._destroyed);
        }

        // Destroys every live object at once; OnDestroy handlers that make new objects get a few more rounds.
        internal static void DestroyEverything()
        {
            for (int round = 0; round < 8 && s_all.Exists(o => !o._destroyed); round++)
            {
                foreach (Object obj in s_all.ToArray())
                {
                    if (obj is GameObject go && go && go.transform.parent == null)
                        go.DestroyCore();
                }
                foreach (Object obj in s_all.ToArray())
                {
                    if (obj)
                        obj.DestroyCore();
                }
            }
            foreach (Object obj in s_pendingDestroy)
                obj._destroyPending = false;
            s_pendingDestroy.Clear();
            s_all.Clear();
        }

        internal virtual void DestroyCore()
        {
            if (_destroyed)
                return;
            if (this is ScriptableObject)
            {
                Messages.Send(this, "OnDisable");
                Messages.Send(this, "OnDestroy");
            }
            _destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);

        // Scene objects only (not assets registered through Resources.Register), in instance id order.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive,
            FindObjectsSortMode sortMode = FindObjectsSortMode.None) where T : Object
        {
            // The sortMode argument is ignored in this stub, so results always come back in
            // creation order, whereas Unity sorts by instance id when InstanceID is asked for and
            // gives no promised order for None.
            var result = new List<T>();
            foreach (Object obj in s_all)
            {
                if (obj._destroyed || obj is not T match)
                    continue;
                GameObject go = obj as GameObject ?? (obj as Component)?._go;
                if (go == null || go.IsInAsset)
                    continue;
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)
                    continue;
                result.Add(match);
            }
            return result.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _isAsset;
        private readonly Transform _transform;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            AttachRaw(_transform);
        }

        public Transform transform => _transform;
        /// <summary>
        /// This stub accepts any string as a tag, unlike Unity, whose setter throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here, while Unity only accepts layers 0 to 31 and reports an error for
        /// values outside that range.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed)
                    return false;
                for (Transform t = _transform; t != null; t = t._parent)
                {
                    if (!t._go._activeSelf)
                        return false;
                }
                return true;
            }
        }

        internal bool IsInAsset
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent)
                {
                    if (t._go._isAsset)
                        return true;
                }
                return false;
            }
        }

        // Active in the scene: the life cycle, physics and scene queries see only these.
        internal bool IsLive => activeInHierarchy && !IsInAsset;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed)
                return;
            bool before = IsLive;
            _activeSelf = value;
            Physics.Stamp++;
            if (before != IsLive)
                RefreshTree();
        }

        // Brings every behaviour in this hierarchy in line with its active and enabled state.
        internal void RefreshTree()
        {
            var behaviours = new List<Behaviour>();
            CollectComponents(this, true, behaviours);
            foreach (Behaviour behaviour in behaviours)
                behaviour.RefreshLife();
        }

        internal void AttachRaw(Component component)
        {
            component._go = this;
            _components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) ||
                componentType.IsAbstract || componentType == typeof(Transform))
            {
                throw new ArgumentException($"Cannot add component of type {componentType}.");
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachRaw(component);
            if (component is Behaviour behaviour)
                behaviour.RefreshLife();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T match)
                    return match;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component))
                    return component;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component component in _components)
            {
                if (component is T match)
                    result.Add(match);
            }
            return result.ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectComponents(this, includeInactive, result);
            return result.Count > 0 ? result[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectComponents(this, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._go.activeInHierarchy)
                    continue;
                T match = t._go.GetComponent<T>();
                if (match != null)
                    return match;
            }
            return default;
        }

        // Depth first, each object's own components before its children's.
        private static void CollectComponents<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            foreach (Component component in go._components)
            {
                if (component is T match)
                    result.Add(match);
            }
            foreach (Transform child in go._transform._children.ToArray())
                CollectComponents(child._go, includeInactive, result);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.GetPrimitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.GetDefault();
            // Only Sphere, Capsule and Cube get a collider in this stub; in Unity a Cylinder
            // primitive also gets a CapsuleCollider, and a Plane or Quad gets a MeshCollider.
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        // Unity order: OnDisable for the whole hierarchy, then OnDestroy, then the objects are gone.
        internal override void DestroyCore()
        {
            if (_destroyed)
                return;
            var objects = new List<GameObject>();
            CollectObjects(this, objects);
            foreach (GameObject go in objects)
            {
                foreach (Component component in go._components.ToArray())
                {
                    if (component is Behaviour behaviour)
                        behaviour.Shutdown();
                }
            }
            foreach (GameObject go in objects)
            {
                foreach (Component component in go._components.ToArray())
                {
                    if (component && component is not Transform)
                        component.DestroyCore();
                }
            }
            _transform._parent?._children.Remove(_transform);
            _transform._parent = null;
            foreach (GameObject go in objects)
            {
                go._transform._destroyed = true;
                go._destroyed = true;
            }
            Physics.Stamp++;
        }

        private static void CollectObjects(GameObject go, List<GameObject> result)
        {
            result.Add(go);
            foreach (Transform child in go._transform._children.ToArray())
                CollectObjects(child._go, result);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;

        public string tag
        {
            get => _go.tag;
            set => _go.tag = value;
        }

        internal override string GetName() => _go != null ? _go.name : base.GetName();

        internal override void SetName(string value)
        {
            if (_go != null)
                _go.name = value;
            else
                base.SetName(value);
        }

        public bool CompareTag(string tag) => _go.CompareTag(tag);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);

        internal override void DestroyCore()
        {
            if (_destroyed)
                return;
            if (this is Transform)
            {
                if (!_go._destroyed)
                    Debug.LogError("Destroying a Transform is not permitted; destroy its GameObject instead.");
                return;
            }
            if (this is Behaviour behaviour)
                behaviour.Shutdown();
            if (this is MonoBehaviour mono)
                mono.SendDestroy();
            _go._components.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        [NonSerialized]
        internal bool _live;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                RefreshLife();
            }
        }

        public bool isActiveAndEnabled => !_destroyed && _enabled && _go != null && _go.IsLive;

        internal void RefreshLife()
        {
            if (_destroyed || _go == null)
                return;
            if (!Prepare(_go.IsLive) || _destroyed)
                return;
            bool live = _enabled && _go.IsLive;
            if (live == _live)
                return;
            _live = live;
            OnLiveChanged(live);
        }

        internal void Shutdown()
        {
            if (!_live)
                return;
            _live = false;
            OnLiveChanged(false);
        }

        // Runs before the enabled state is applied (MonoBehaviour: Awake); false stops the refresh.
        internal virtual bool Prepare(bool objectLive) => true;

        internal virtual void OnLiveChanged(bool live)
        {
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Send(instance, "Awake");
            Messages.Send(instance, "OnEnable");
            return instance;
        }
    }

    public static class Resources
    {
        private static readonly List<KeyValuePair<string, Object>> s_assets = new List<KeyValuePair<string, Object>>();

        // Stand-in hook: files an asset under a resource path. A GameObject (or a component's GameObject) becomes
        // an asset like a prefab: no life cycle, no physics, not found by FindObjectsByType; Instantiate copies it
        // into the scene.
        public static void Register(string path, Object asset)
        {
            if (!asset)
                throw new ArgumentNullException(nameof(asset));
            s_assets.Add(new KeyValuePair<string, Object>((path ?? string.Empty).Trim('/'), asset));
            GameObject go = asset as GameObject ?? (asset as Component)?.gameObject;
            if (go != null && !go._isAsset)
            {
                go._isAsset = true;
                Physics.Stamp++;
                go.RefreshTree();
            }
        }

        // Assets filed under the path or below it; a GameObject asset yields its T component.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = (path ?? string.Empty).Trim('/');
            var result = new List<T>();
            foreach (KeyValuePair<string, Object> entry in s_assets)
            {
                if (!entry.Value || (path.Length > 0 && entry.Key != path && !entry.Key.StartsWith(path + "/", StringComparison.Ordinal)))
                    continue;
                Object match = entry.Value is T ? entry.Value
                    : entry.Value is GameObject go ? go.GetComponent(typeof(T))
                    : entry.Value is Component c ? (typeof(T) == typeof(GameObject) ? c.gameObject : c.GetComponent(typeof(T)))
                    : null;
                if (match is T typed && !result.Contains(typed))
                    result.Add(typed);
            }
            return result.ToArray();
        }

        // Every live object, assets and inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object obj in Object.s_all)
            {
                if (!obj._destroyed && obj is T match)
                    result.Add(match);
            }
            return result.ToArray();
        }

        internal static void Clear() => s_assets.Clear();
    }

    // Instantiate: copies a hierarchy with its components and points references inside it at the copies.
    internal static class Cloner
    {
        private static readonly object Skip = new object();
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position,
            Quaternion? rotation)
        {
            if (!original)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
                return CloneAsset(original);

            GameObject sourceRoot = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneTree(sourceRoot, map, pairs);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
                CopyFields(pair.Key, pair.Value, map);

            Transform source = sourceRoot.transform, target = root.transform;
            if (position.HasValue)
            {
                target.localPosition = position.Value;
                target.localRotation = rotation.Value;
            }
            else if (parent != null && !worldPositionStays)
            {
                target.SetParentRaw(parent);
            }
            else
            {
                target.SetPositionAndRotation(source.position, source.rotation);
                target.localScale = source.lossyScale;
                if (parent != null)
                    target.SetParent(parent, true);
            }
            root.RefreshTree();
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name)
            {
                tag = source.tag,
                layer = source.layer,
                hideFlags = source.hideFlags
            };
            go._activeSelf = source._activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component component in source._components)
            {
                if (component is Transform)
                    continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                go.AttachRaw(copy);
                map[component] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(component, copy));
            }
            foreach (Transform child in source.transform._children)
                CloneTree(child.gameObject, map, pairs).transform.SetParentRaw(go.transform);
            return go;
        }

        private static Object CloneAsset(Object original)
        {
            Object copy = original is Material material
                ? new Material(material)
                : (Object)Activator.CreateInstance(original.GetType(), true);
            if (original is not Material)
                CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject)
            {
                Messages.Send(copy, "Awake");
                Messages.Send(copy, "OnEnable");
            }
            return copy;
        }

        // Every instance field below the engine base types, except [NonSerialized] ones.
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in GetFields(source.GetType()))
            {
                object value = field.GetValue(source);
                if (map != null)
                {
                    value = Remap(value, map);
                    if (ReferenceEquals(value, Skip))
                        continue;
                }
                field.SetValue(target, value);
            }
        }

        private static FieldInfo[] GetFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached))
                return cached;
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // This copies private fields too, even without [SerializeField], unlike Unity,
                    // which serializes (and so copies on Instantiate) only public fields and
                    // fields marked [SerializeField].
                    if (!field.IsDefined(typeof(NonSerializedAttribute), false))
                        fields.Add(field);
                }
            }
            return s_fields[type] = fields.ToArray();
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object copy) ? copy : obj;
                case string:
                    return value;
                case Array array when array.Rank == 1:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        if (newArray.GetValue(i) is Object element && map.TryGetValue(element, out Object mapped))
                            newArray.SetValue(mapped, i);
                    }
                    return newArray;
                case Delegate:
                    // Not serialized by the engine: the copy keeps what its constructor made.
                    return Skip;
                case ICloneable cloneable when !value.GetType().IsValueType:
                    return cloneable.Clone();
            }
            Type type = value.GetType();
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                if (definition == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object element in (IList)value)
                        list.Add(element is Object obj && map.TryGetValue(obj, out Object mapped) ? mapped : element);
                    return list;
                }
                if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>) ||
                    definition == typeof(Queue<>) || definition == typeof(Stack<>))
                {
                    return Skip;
                }
            }
            // Other reference values, such as instances of a [Serializable] class or
            // reference-type elements inside a copied List, are handed back as the same instance,
            // so the original and the copy share them; Unity serializes such values, so its copies
            // get independent instances.
            return value;
        }
    }
}
