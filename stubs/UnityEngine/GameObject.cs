// Stand-in for UnityEngine.GameObject: a named node holding components, with activity and lookup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // The Transform is always the first component.
        internal List<Component> components = new();
        internal Transform transformRef;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transformRef = new Transform { owner = this };
            components.Add(transformRef);
        }

        public Transform transform => transformRef;

        public int layer { get; set; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>Active itself and through every parent; never for a registered resource asset.</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                var t = transformRef;
                while (true)
                {
                    if (!t.gameObject.activeSelf) return false;
                    if (t.parentRef == null) return !t.gameObject.isAsset;
                    t = t.parentRef;
                }
            }
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// components of the object and its children.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"{componentType} is not a component type.", nameof(componentType));
            return Attach((Component)Activator.CreateInstance(componentType));
        }

        private Component Attach(Component component)
        {
            component.owner = this;
            if (component is Transform replacement) ReplaceTransform(replacement);
            else components.Add(component);
            // Awake runs here even on an inactive GameObject, and OnEnable and Start never run,
            // while Unity waits to call a MonoBehaviour's Awake until its object is active and
            // then calls OnEnable and Start.
            InvokeAwake(component);
            return component;
        }

        // Adding a RectTransform swaps out the Transform, keeping its place in the hierarchy and its local values.
        private void ReplaceTransform(Transform replacement)
        {
            var old = transformRef;
            replacement.localPosition = old.localPosition;
            replacement.localRotation = old.localRotation;
            replacement.localScale = old.localScale;
            replacement.parentRef = old.parentRef;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = replacement;
            replacement.children = old.children;
            foreach (var child in replacement.children) child.parentRef = replacement;
            old.children = new List<Transform>();
            old.parentRef = null;
            components[components.IndexOf(old)] = replacement;
            transformRef = replacement;
            old.MarkDestroyed();
        }

        // The engine calls Awake on a new component; going through the MethodInfo lets Harmony patches run.
        private static void InvokeAwake(Component component)
        {
            for (var type = component.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (awake == null) continue;
                try
                {
                    awake.Invoke(component, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
                if (component is T match && !component.destroyed) return match;
            return default;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var match in InChildren<T>(includeInactive)) return match;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        // Depth first, this object before its children, children in order.
        private IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var match in GetComponents<T>()) yield return match;
            foreach (var child in transformRef.children.ToArray())
                foreach (var match in child.gameObject.InChildren<T>(includeInactive))
                    yield return match;
        }

        /// <summary>This object first, then each parent up to the root.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transformRef; t != null; t = t.parentRef)
            {
                var match = t.gameObject.GetComponent<T>();
                if (match != null) return match;
            }
            return default;
        }

        /// <summary>An active GameObject with that name, or a path "A/B/C" from a root; assets are skipped.</summary>
        /// <summary>A unit primitive: a mesh, its renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            // The filter gets no mesh and the collider is always a BoxCollider in this stub, while
            // Unity gives each primitive its mesh and a matching collider, such as a
            // SphereCollider for a sphere.
            primitive.AddComponent<MeshFilter>();
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var all = Snapshot().OfType<GameObject>().Where(go => !go.destroyed).ToList();
            if (!name.Contains('/')) return all.FirstOrDefault(go => go.name == name && go.activeInHierarchy);

            var parts = name.TrimStart('/').Split('/', 2);
            foreach (var root in all.Where(go => go.transformRef.parentRef == null && go.name == parts[0]))
            {
                var found = parts.Length == 1 ? root.transformRef : root.transformRef.Find(parts[1]);
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return null;
        }
    }
}
