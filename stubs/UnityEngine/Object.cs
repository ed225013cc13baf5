// Stand-in for the Unity engine: UnityEngine.Object, the base of every engine object. Keeps the live
// objects so FindObjectsOfType can search them; a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int nextId = 1;
        private readonly int id;
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            id = nextId++;
            Live.Add(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Uses the short type name, as in "Cube (GameObject)", where Unity gives the
        /// namespace-qualified name, "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public override int GetHashCode() => id;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                EngineDriver.QueueDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj)
            {
                obj.DestroyNow();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
            {
                // A child object's root is marked here, so the whole hierarchy survives; Unity
                // accepts only root GameObjects or their components, and logs a warning for a
                // child.
                go.transform.root.gameObject.dontDestroyOnLoad = true;
            }
        }

        /// <summary>
        /// A null original throws NullReferenceException here; Unity throws ArgumentException.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            go?.transform.SetParent(parent, false);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            return copy;
        }

        /// <summary>Copies a plain object; GameObject overrides it to copy its hierarchy.</summary>
        internal virtual Object CloneObject()
        {
            // MemberwiseClone is shallow, so reference fields, such as a Material's property
            // dictionary, stay shared with the original; Unity's Instantiate gives the copy its
            // own data.
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.name = name + "(Clone)";
            return copy;
        }

        internal void Register()
        {
            typeof(Object).GetField("id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(this, nextId++);
            destroyed = false;
            Live.Add(this);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            Live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && (includeInactive || IsActiveForFind(o))).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        private static bool IsActiveForFind(Object o)
        {
            switch (o)
            {
                case GameObject go:
                    return go.activeInHierarchy;
                case Behaviour b:
                    return b.gameObject.activeInHierarchy && b.enabled;
                case Component c:
                    return c.gameObject.activeInHierarchy;
                default:
                    return true;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineDriver.Send(instance, "Awake");
            EngineDriver.Send(instance, "OnEnable");
            return instance;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
}
