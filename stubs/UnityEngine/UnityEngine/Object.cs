// Stand-in for the Unity engine (UnityEngine.CoreModule): Object identity, Unity's null rules for destroyed objects, Destroy, Instantiate and the Find functions.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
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
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public class Object
    {
        private static int lastInstanceId;
        private int instanceId;
        private string objectName = "";
        internal bool isDestroyed;

        public Object()
        {
            InitIdentity();
        }

        /// <summary>Gives the object a fresh id and files it with the live objects (also used for clones).</summary>
        internal void InitIdentity()
        {
            instanceId = Interlocked.Decrement(ref lastInstanceId);
            isDestroyed = false;
            if (!(this is GameObject) && !(this is Component))
            {
                ObjectRegistry.AddAsset(this);
            }
        }

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal long CreationOrder => -(long)instanceId;

        internal virtual string GetObjectName() => objectName;

        internal virtual void SetObjectName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        /// <summary>A field-for-field copy (Instantiate of an engine object; the caller gives it an identity).</summary>
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return isDestroyed;
            }
            if (!(other is Object otherObject))
            {
                return false;
            }
            return CompareObjects(this, otherObject);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>A destroyed object counts as null: it equals null and any other destroyed object.</summary>
        private static bool CompareObjects(Object a, Object b)
        {
            var aGone = (object)a == null || a.isDestroyed;
            var bGone = (object)b == null || b.isDestroyed;
            if (aGone || bGone)
            {
                return aGone && bGone;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareObjects(x, y);

        public static implicit operator bool(Object exists) => (object)exists != null && !exists.isDestroyed;

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.isDestroyed)
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored, and nothing is ever refused. Unity refuses to destroy
        /// a persistent asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if ((object)obj == null || obj.isDestroyed)
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>Tears the object down now: GameObject and Component run their callbacks first.</summary>
        internal virtual void DestroyNow()
        {
            isDestroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component component)
            {
                go = component.gameObject;
            }
            if ((object)go == null || go.isDestroyed)
            {
                return;
            }
            // A non-root object marks its whole hierarchy's root here. Unity applies
            // DontDestroyOnLoad only to root GameObjects (or components on them) and warns
            // otherwise.
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---- copies ----

        public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Clone(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            ObjectCloner.Clone(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            ObjectCloner.Clone(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            ObjectCloner.Clone(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        // ---- finding ----

        public static T FindFirstObjectByType<T>() where T : Object =>
            (T)ObjectRegistry.FindFirst(typeof(T), false);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            (T)ObjectRegistry.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);

        public static T FindAnyObjectByType<T>() where T : Object => (T)ObjectRegistry.FindFirst(typeof(T), false);

        /// <summary>
        /// sortMode is ignored, and results always come in creation order, oldest first. Unity
        /// leaves them unsorted for None and sorts them by instance id for InstanceID. Because ids
        /// count down here, that order would differ.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            ToArray<T>(ObjectRegistry.FindAll(typeof(T), false));

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            ToArray<T>(ObjectRegistry.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include));

        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(ObjectRegistry.FindAll(typeof(T), false));

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            ToArray<T>(ObjectRegistry.FindAll(typeof(T), includeInactive));

        private static T[] ToArray<T>(List<Object> found) where T : Object
        {
            var result = new T[found.Count];
            for (var i = 0; i < found.Count; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }
    }

    /// <summary>
    /// The live objects: every GameObject, the components by exact type, and weakly the other objects.
    /// Destroyed entries are skipped when read and dropped once they are many.
    /// </summary>
    internal static class ObjectRegistry
    {
        private static readonly object assetGate = new object();
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static int assetPruneAt = 256;
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static int deadGameObjects;
        private static readonly Dictionary<Type, List<Component>> componentsByType = new Dictionary<Type, List<Component>>();
        private static readonly Dictionary<Type, int> deadComponents = new Dictionary<Type, int>();
        private static readonly Dictionary<Type, List<Type>> assignableTypes = new Dictionary<Type, List<Type>>();

        internal static void AddAsset(Object obj)
        {
            lock (assetGate)
            {
                if (assets.Count >= assetPruneAt)
                {
                    assets.RemoveAll(w => !w.TryGetTarget(out var target) || target.isDestroyed);
                    assetPruneAt = Math.Max(256, assets.Count * 2);
                }
                assets.Add(new WeakReference<Object>(obj));
            }
        }

        internal static List<Object> Assets()
        {
            var result = new List<Object>();
            lock (assetGate)
            {
                foreach (var weak in assets)
                {
                    if (weak.TryGetTarget(out var target) && !target.isDestroyed)
                    {
                        result.Add(target);
                    }
                }
            }
            return result;
        }

        internal static void AddGameObject(GameObject go) => gameObjects.Add(go);

        internal static void RemoveGameObject(GameObject go)
        {
            deadGameObjects++;
            if (deadGameObjects > 64 && deadGameObjects > gameObjects.Count / 2)
            {
                gameObjects.RemoveAll(g => g.isDestroyed);
                deadGameObjects = 0;
            }
        }

        /// <summary>The live GameObjects, oldest first (a copy: callers may create or destroy while reading).</summary>
        internal static List<GameObject> GameObjects()
        {
            var result = new List<GameObject>(gameObjects.Count);
            foreach (var go in gameObjects)
            {
                if (!go.isDestroyed)
                {
                    result.Add(go);
                }
            }
            return result;
        }

        internal static void AddComponent(Component component)
        {
            var type = component.GetType();
            if (!componentsByType.TryGetValue(type, out var list))
            {
                list = new List<Component>();
                componentsByType.Add(type, list);
                assignableTypes.Clear();
            }
            list.Add(component);
        }

        internal static void RemoveComponent(Component component)
        {
            var type = component.GetType();
            if (!componentsByType.TryGetValue(type, out var list))
            {
                return;
            }
            deadComponents.TryGetValue(type, out var dead);
            dead++;
            if (dead > 32 && dead > list.Count / 2)
            {
                list.RemoveAll(c => c.isDestroyed);
                dead = 0;
            }
            deadComponents[type] = dead;
        }

        private static List<Type> TypesAssignableTo(Type type)
        {
            if (!assignableTypes.TryGetValue(type, out var types))
            {
                types = new List<Type>();
                foreach (var key in componentsByType.Keys)
                {
                    if (type.IsAssignableFrom(key))
                    {
                        types.Add(key);
                    }
                }
                assignableTypes.Add(type, types);
            }
            return types;
        }

        private static bool Visible(Component component, bool includeInactive)
        {
            if (component.isDestroyed)
            {
                return false;
            }
            var go = component.gameObject;
            return (object)go != null && (includeInactive || go.activeInHierarchy);
        }

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            if (typeof(Component).IsAssignableFrom(type))
            {
                Component best = null;
                foreach (var key in TypesAssignableTo(type))
                {
                    foreach (var component in componentsByType[key])
                    {
                        if (Visible(component, includeInactive))
                        {
                            if ((object)best == null || component.CreationOrder < best.CreationOrder)
                            {
                                best = component;
                            }
                            break;
                        }
                    }
                }
                return best;
            }
            var all = FindAll(type, includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type.IsAssignableFrom(typeof(Component)))
            {
                foreach (var key in typeof(Component).IsAssignableFrom(type) ? TypesAssignableTo(type) : TypesAssignableTo(typeof(Component)))
                {
                    if (!type.IsAssignableFrom(key))
                    {
                        continue;
                    }
                    foreach (var component in componentsByType[key])
                    {
                        if (Visible(component, includeInactive))
                        {
                            result.Add(component);
                        }
                    }
                }
            }
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                foreach (var go in gameObjects)
                {
                    if (!go.isDestroyed && (includeInactive || go.activeInHierarchy))
                    {
                        result.Add(go);
                    }
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                foreach (var asset in Assets())
                {
                    if (type.IsInstanceOfType(asset))
                    {
                        result.Add(asset);
                    }
                }
            }
            result.Sort((a, b) => a.CreationOrder.CompareTo(b.CreationOrder));
            return result;
        }

        /// <summary>Forgets everything (EngineLoop.Reset, after it destroyed the scene).</summary>
        internal static void Clear()
        {
            gameObjects.Clear();
            deadGameObjects = 0;
            componentsByType.Clear();
            deadComponents.Clear();
            assignableTypes.Clear();
            lock (assetGate)
            {
                assets.Clear();
            }
        }
    }
}
