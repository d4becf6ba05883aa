// Stand-in for UnityEngine.Transform and RectTransform: the parent/child hierarchy and its TRS math.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentRef;
        internal List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world pose, as SetParent(parent) does.</summary>
        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null; // a destroyed parent counts as none
            for (var t = parent; t != null; t = t.parentRef)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be parented under itself or its children.");
            if (ReferenceEquals(parent, parentRef)) return;

            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentRef?.children.Remove(this);
            parentRef = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            localScale = parent == null ? worldScale : Vector3.Unscale(worldScale, parent.lossyScale);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException in this stub, whereas Unity
            // throws UnityException with this message.
            if (index < 0 || index >= children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return children[index];
        }

        /// <summary>A direct child by name, or a path "a/b/c" through children (inactive ones too); null if none.</summary>
        public Transform Find(string name)
        {
            if (name == null) return null;
            var current = this;
            foreach (var part in name.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children)
                {
                    if (child.gameObject.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentRef != null) t = t.parentRef;
                return t;
            }
        }

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        // Product of the scales up the chain; like the engine's, approximate under rotated non-uniform scale.
        public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        // Local to parent space: scale, then rotate, then translate.
        private Vector3 LocalToParent(Vector3 point) => localPosition + localRotation * Vector3.Scale(localScale, point);
        private Vector3 ParentToLocal(Vector3 point) => Vector3.Unscale(Quaternion.Inverse(localRotation) * (point - localPosition), localScale);

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = LocalToParent(position);
            return parentRef == null ? p : parentRef.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position) =>
            ParentToLocal(parentRef == null ? position : parentRef.InverseTransformPoint(position));

        /// <summary>Rotation and scale, no translation.</summary>
        public Vector3 TransformVector(Vector3 vector)
        {
            var v = localRotation * Vector3.Scale(localScale, vector);
            return parentRef == null ? v : parentRef.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = parentRef == null ? vector : parentRef.InverseTransformVector(vector);
            return Vector3.Unscale(Quaternion.Inverse(localRotation) * v, localScale);
        }

        /// <summary>Rotation only.</summary>
    }

    /// <summary>Plain storage of the layout values; no layout is computed.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    }
}
