// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: parts attached to a GameObject.
namespace UnityEngine
{
    /// <summary>
    /// Components reach their GameObject only through owner, which AddComponent sets; without one,
    /// transform is null and every lookup gives default or an empty array.
    /// </summary>
    public class Component : Object
    {
        // Set by GameObject.AddComponent; a component built with new T() alone has no GameObject.
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        internal override Object NameHolder => owner ?? (Object)this;

        public T GetComponent<T>() => owner == null ? default : owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner == null ? new T[0] : owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner == null ? default : owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner == null ? new T[0] : owner.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>() => owner == null ? default : owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
