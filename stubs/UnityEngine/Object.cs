// Stand-in for UnityEngine.Object, HideFlags, ScriptableObject and Resources: object lifetime, Instantiate and the asset registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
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
        DontSave = DontSaveInEditor | DontSaveInBuild | DontUnloadUnusedAsset,
        HideAndDontSave = HideInHierarchy | DontSave | NotEditable,
    }

    public class Object : Il2CppSystem.Object
    {
        // Every live object in creation order, so FindObjectsOfTypeAll sees inactive objects and assets too.
        private static readonly List<Object> live = new();

        private string objectName = "";
        internal bool destroyed;
        internal bool isAsset;
        internal bool dontDestroyOnLoad;

        public Object() => Track(this);

        /// <summary>A component shares its GameObject's name, so it names the holder rather than itself.</summary>
        internal virtual Object NameHolder => this;

        public string name
        {
            get => NameHolder.objectName;
            set => NameHolder.objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        internal static void Track(Object obj)
        {
            lock (live) live.Add(obj);
        }

        internal static List<Object> Snapshot()
        {
            lock (live) return new List<Object>(live);
        }

        internal void MarkDestroyed()
        {
            if (destroyed) return;
            destroyed = true;
            lock (live) live.Remove(this);
        }

        // A destroyed object compares equal to null, as in the engine; otherwise identity decides.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (a is null || b is null) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        // Without worldPositionStays the engine keeps the local values under the new parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original switch
            {
                GameObject go => go,
                Component component => component.gameObject,
                _ => null,
            };
            if (source == null)
            {
                // ScriptableObjects, textures and other plain objects: a shallow copy.
                var copy = (T)original.CloneShallow();
                copy.name = original.name + "(Clone)";
                copy.OnCloned(new Dictionary<Object, Object>());
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            foreach (var pair in map) RemapFields(pair.Value, map);
            foreach (var pair in map) pair.Value.OnCloned(map);
            root.name = source.name + "(Clone)";

            // The copy keeps the original's local values; at the root, or when the world pose
            // should stay, it takes the original's world pose instead.
            if (parent == null || worldPositionStays)
            {
                root.transform.localPosition = source.transform.position;
                root.transform.localRotation = source.transform.rotation;
            }
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        private Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            copy.destroyed = false;
            copy.isAsset = false;
            copy.dontDestroyOnLoad = false;
            Track(copy);
            return copy;
        }

        /// <summary>Called on each copy made by Instantiate, so a type can stop sharing its own collections with the original.</summary>
        internal virtual void OnCloned(IReadOnlyDictionary<Object, Object> map) { }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.CloneShallow();
            copy.components = new List<Component>();
            map[source] = copy;
            foreach (var component in source.components)
            {
                var c = (Component)component.CloneShallow();
                c.owner = copy;
                copy.components.Add(c);
                map[component] = c;
            }
            copy.transformRef = (Transform)map[source.transform];
            copy.transformRef.parentRef = null;
            copy.transformRef.children = new List<Transform>();
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transformRef.parentRef = copy.transformRef;
                copy.transformRef.children.Add(childCopy.transformRef);
            }
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();

        // Fields that point into the copied hierarchy are pointed at the copies, as the engine does.
        private static void RemapFields(Object copy, Dictionary<Object, Object> map)
        {
            foreach (var field in ReferenceFields(copy.GetType()))
            {
                if (field.GetValue(copy) is Object value && map.TryGetValue(value, out var replacement))
                    field.SetValue(copy, replacement);
            }
        }

        private static FieldInfo[] ReferenceFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var fields = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.FieldType.IsValueType));
                }
                return fieldCache[type] = fields.ToArray();
            }
        }

        /// <summary>Immediate in the stand-in; afterwards the object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    go.transform.parentRef?.children.Remove(go.transform);
                    go.transformRef.parentRef = null;
                    DestroyTree(go);
                    break;
                case Transform:
                    // The engine refuses to destroy a Transform on its own.
                    break;
                case Component component:
                    component.gameObject?.components.Remove(component);
                    component.MarkDestroyed();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            go.transform.children.Clear();
            foreach (var component in go.components) component.MarkDestroyed();
            go.MarkDestroyed();
        }


        /// <summary>Marks the object (for a component, its GameObject) to survive UnloadScene; the root's mark decides.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) return;
            (target is Component component ? component.gameObject : target).dontDestroyOnLoad = true;
        }

        /// <summary>
        /// Stand-in extra (not in Unity): a scene change. Destroys every live GameObject whose root is
        /// neither a registered resource asset nor marked DontDestroyOnLoad; other objects stay.
        /// </summary>
        public static void UnloadScene()
        {
            var roots = Snapshot().OfType<GameObject>()
                .Where(go => !go.destroyed && go.transform.parentRef == null && !go.isAsset && !go.dontDestroyOnLoad)
                .ToList();
            foreach (var root in roots) Destroy(root);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new();
        private static readonly Dictionary<string, Object> builtins = new();

        /// <summary>
        /// Stand-in extra (not in Unity): puts a loaded resource at a path. A registered GameObject becomes
        /// an asset root: inactive in the hierarchy, skipped by GameObject.Find, kept by scene unloads.
        /// </summary>
        public static void Register(string path, Object asset)
        {
            asset.isAsset = true;
            lock (assets) assets[path] = asset;
        }

        public static Object Load(string path)
        {
            Object asset;
            lock (assets) assets.TryGetValue(path, out asset);
            return asset == null ? null : asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            var asset = Load(path);
            if (asset is T match) return match;
            // A prefab is a GameObject; asking for a component type gives that component of it.
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent<T>();
            if (asset is Component component && typeof(T) == typeof(GameObject)) return component.gameObject as T;
            return null;
        }

        /// <summary>Every live object of the type, including inactive ones, assets and ScriptableObjects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Snapshot().OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            lock (builtins)
            {
                if (builtins.TryGetValue(path, out var cached) && cached != null && cached is T hit) return hit;
                var created = Activator.CreateInstance<T>();
                created.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtins[path] = created;
                return created;
            }
        }
    }
}
