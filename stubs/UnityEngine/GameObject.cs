// Stand-in for the Unity engine: GameObject, Component, Behaviour. Components live in their object's
// list; AddComponent runs Awake (and OnEnable) at once when the object is active.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// GameObjects own a component list whose first entry is always their Transform. Adding,
    /// activating and destroying objects and components calls into EngineDriver, which sends Awake,
    /// OnEnable, OnDisable and OnDestroy. Component lookups filter out destroyed components and
    /// walk the transform tree.
    /// </summary>
    public enum PrimitiveType { Capsule = 1, Quad = 5 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool activeSelfValue = true;
        private int layerValue;

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
        }

        public Transform transform => (Transform)components[0];

        public int layer
        {
            get => layerValue;
            // Any int is stored as the layer here, while Unity only accepts layers 0 to 31.
            set => layerValue = value;
        }

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws for a tag not
        /// defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy =>
            !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy)
            {
                EngineDriver.ActiveChanged(this, !was);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            // RequireComponent attributes are not honoured here, while Unity's AddComponent first
            // adds the components a type requires.
            Component component = AddComponentInternal(componentType);
            EngineDriver.ComponentAdded(component);
            return component;
        }

        private Component AddComponentInternal(Type componentType)
        {
            Component.pendingOwner = this;
            try
            {
                var component = (Component)Activator.CreateInstance(componentType, true);
                component.owner = this;
                components.Add(component);
                return component;
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                Component.pendingOwner = null;
            }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(transform, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(Transform t, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(t.gameObject.GetComponents(type));
            foreach (Transform child in t.children.ToArray())
            {
                Collect(child, type, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive) =>
            GetComponentsInParent(type, includeInactive).FirstOrDefault();

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    found.AddRange(t.gameObject.GetComponents(type));
                }
            }
            return found.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The parts a primitive comes with: a mesh filter, a mesh renderer and a collider.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Capsule)
            {
                go.AddComponent<CapsuleCollider>();
            }
            else
            {
                go.AddComponent<MeshCollider>();
            }
            return go;
        }

        internal override Object CloneObject() => EngineDriver.CloneHierarchy(this, null);

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            Transform own = transform;
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in components.ToArray().Reverse())
            {
                c.DestroyNow();
            }
            // The transform is gone from the component list by now: detach through the saved one.
            own.parent?.children.Remove(own);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        [ThreadStatic]
        internal static GameObject pendingOwner;
        internal GameObject owner;

        public Component()
        {
            owner = pendingOwner;
        }

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public override string name
        {
            get => owner != null ? owner.name : base.name;
            set
            {
                if (owner != null)
                {
                    owner.name = value;
                }
            }
        }

        public bool CompareTag(string other) => owner.tag == other;

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal override Object CloneObject() => EngineDriver.CloneHierarchy(owner, this);

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            EngineDriver.ComponentDestroying(this);
            owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                {
                    EngineDriver.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }
}
