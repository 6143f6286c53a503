// Stand-in for the Unity engine (UnityEngine.CoreModule): GameObject, its components, active state, tags, layers and the scene-wide finds.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private Transform transformComponent;
        private bool activeSelfFlag = true;
        private bool activeCached = true;
        private string tagName = "Untagged";
        internal bool dontDestroyOnLoad;
        internal readonly bool isAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        /// <summary>An asset (a prefab that Resources.Load built) is filed with no scene and gets no lifecycle.</summary>
        private GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            if (asset)
            {
                activeCached = false;
            }
            else
            {
                ObjectRegistry.AddGameObject(this);
            }
            var previous = Component.constructingOwner;
            Component.constructingOwner = this;
            try
            {
                transformComponent = new Transform();
            }
            finally
            {
                Component.constructingOwner = previous;
            }
            transformComponent.owner = this;
            components.Add(transformComponent);
            if (!asset)
            {
                ObjectRegistry.AddComponent(transformComponent);
            }
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null)
            {
                return;
            }
            foreach (var type in components)
            {
                AddComponent(type);
            }
        }

        /// <summary>A GameObject made inactive from the start, so Instantiate can fill it before any Awake.</summary>
        internal static GameObject CreateInactive(string name)
        {
            var go = new GameObject(name);
            go.activeSelfFlag = false;
            go.activeCached = false;
            return go;
        }

        /// <summary>A prefab asset: active itself, yet outside every scene, so its scripts never wake; Instantiate makes live copies.</summary>
        internal static GameObject CreateAsset(string name) => new GameObject(name, true);

        /// <summary>Sets activeSelf without any callback (Instantiate, while the copy's root is still inactive).</summary>
        internal void SetActiveSilently(bool value) => activeSelfFlag = value;

        public Transform transform => transformComponent;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => tagName;
            // Any non-empty name is kept, so a tag never defined in the project still sticks,
            // whereas Unity throws for a tag that is not defined; null or empty becomes "Untagged"
            // in this stub.
            set => tagName = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false here, where
        /// Unity also logs an error for it.
        /// </summary>
        public bool CompareTag(string tag) => tagName == tag;

        public Scene scene => SceneManager.SceneOf(this);

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy => activeCached && !isDestroyed;

        public void SetActive(bool value)
        {
            if (isDestroyed || activeSelfFlag == value)
            {
                return;
            }
            activeSelfFlag = value;
            RefreshActive();
        }

        /// <summary>
        /// Recomputes activeInHierarchy for this object and its children after activeSelf or the parent
        /// changed, then sends Awake/OnEnable/OnDisable to the scripts whose state changed (the whole
        /// subtree is updated first, so a script's Awake already sees its children active).
        /// </summary>
        internal void RefreshActive()
        {
            var changed = new List<GameObject>();
            CollectActivityChanges(changed);
            foreach (var go in changed)
            {
                foreach (var component in go.components.ToArray())
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviour.RefreshLifecycle();
                    }
                }
            }
        }

        private void CollectActivityChanges(List<GameObject> changed)
        {
            var parent = transformComponent.parent;
            var now = !isAsset && activeSelfFlag && ((object)parent == null || parent.gameObject.activeCached);
            if (now == activeCached)
            {
                return;
            }
            activeCached = now;
            changed.Add(this);
            foreach (var child in transformComponent.children.ToArray())
            {
                child.gameObject.CollectActivityChanges(changed);
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (isDestroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformComponent))
                {
                    return transformComponent;
                }
                ReplaceTransform(componentType);
                return transformComponent;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in require.Types)
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            var component = CreateComponent(componentType);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.RefreshLifecycle();
            }
            return component;
        }

        /// <summary>Makes and attaches a component without running its lifecycle (AddComponent and Instantiate).</summary>
        internal Component CreateComponent(Type componentType)
        {
            var previous = Component.constructingOwner;
            Component.constructingOwner = this;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                Component.constructingOwner = previous;
            }
            component.owner = this;
            components.Add(component);
            if (!isAsset)
            {
                ObjectRegistry.AddComponent(component);
            }
            return component;
        }

        /// <summary>Puts a Transform of another kind (RectTransform) in the Transform's place, keeping the hierarchy.</summary>
        internal void ReplaceTransform(Type transformType)
        {
            var old = transformComponent;
            var previous = Component.constructingOwner;
            Component.constructingOwner = this;
            Transform replacement;
            try
            {
                replacement = (Transform)Activator.CreateInstance(transformType, true);
            }
            finally
            {
                Component.constructingOwner = previous;
            }
            replacement.owner = this;
            replacement.TakeHierarchyFrom(old);
            components[0] = replacement;
            transformComponent = replacement;
            old.isDestroyed = true;
            ObjectRegistry.RemoveComponent(old);
            ObjectRegistry.AddComponent(replacement);
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T found && !component.isDestroyed)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var component in components)
            {
                if (type.IsInstanceOfType(component) && !component.isDestroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return (object)component != null;
        }

        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            GetComponents(results);
            return results.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            AddOwnComponents(results);
        }

        public Component[] GetComponents(Type type)
        {
            var results = new List<Component>();
            foreach (var component in components)
            {
                if (type.IsInstanceOfType(component) && !component.isDestroyed)
                {
                    results.Add(component);
                }
            }
            return results.ToArray();
        }

        private void AddOwnComponents<T>(List<T> results)
        {
            foreach (var component in components)
            {
                if (component is T found && !component.isDestroyed)
                {
                    results.Add(found);
                }
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                var own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }
            foreach (var child in transformComponent.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                var own = GetComponent(type);
                if ((object)own != null)
                {
                    return own;
                }
            }
            foreach (var child in transformComponent.children)
            {
                var found = child.gameObject.GetComponentInChildren(type, includeInactive);
                if ((object)found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            GetComponentsInChildren(includeInactive, results);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (includeInactive || activeInHierarchy)
            {
                AddOwnComponents(results);
            }
            foreach (var child in transformComponent.children)
            {
                child.gameObject.CollectInChildren(includeInactive, results);
            }
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var all = new List<Component>();
            CollectInChildren(includeInactive, all);
            return all.FindAll(c => type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transformComponent; (object)t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = transformComponent; (object)t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var found = t.gameObject.GetComponent(type);
                    if ((object)found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        // ---- destruction ----

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }
            var subtree = new List<GameObject>();
            CollectSubtree(subtree);
            foreach (var go in subtree)
            {
                foreach (var component in go.components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && !behaviour.isDestroyed)
                    {
                        behaviour.StopAllCoroutines();
                        if (behaviour.enabledState)
                        {
                            behaviour.enabledState = false;
                            EngineLoop.Send(behaviour, LifecycleMethods.For(behaviour.GetType()).OnDisable);
                        }
                    }
                }
            }
            foreach (var go in subtree)
            {
                foreach (var component in go.components.ToArray())
                {
                    if (component.isDestroyed)
                    {
                        continue;
                    }
                    if (component is MonoBehaviour behaviour && behaviour.awakened)
                    {
                        EngineLoop.Send(behaviour, LifecycleMethods.For(behaviour.GetType()).OnDestroy);
                    }
                    component.isDestroyed = true;
                    ObjectRegistry.RemoveComponent(component);
                }
                go.isDestroyed = true;
                go.activeCached = false;
                ObjectRegistry.RemoveGameObject(go);
            }
            transformComponent.DetachFromParent();
        }

        private void CollectSubtree(List<GameObject> subtree)
        {
            subtree.Add(this);
            foreach (var child in transformComponent.children.ToArray())
            {
                child.gameObject.CollectSubtree(subtree);
            }
        }

        internal void DestroyComponent(Component component)
        {
            if (component.isDestroyed)
            {
                return;
            }
            if (component is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (component is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                if (behaviour.enabledState)
                {
                    behaviour.enabledState = false;
                    EngineLoop.Send(behaviour, LifecycleMethods.For(behaviour.GetType()).OnDisable);
                }
                if (behaviour.awakened)
                {
                    EngineLoop.Send(behaviour, LifecycleMethods.For(behaviour.GetType()).OnDestroy);
                }
            }
            component.isDestroyed = true;
            components.Remove(component);
            ObjectRegistry.RemoveComponent(component);
        }

        // ---- scene-wide ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var fromRoot = name[0] == '/';
            var path = fromRoot ? name.Substring(1) : name;
            var slash = path.IndexOf('/');
            var first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var go in ObjectRegistry.GameObjects())
            {
                if (!go.activeInHierarchy || go.name != first || (fromRoot && (object)go.transform.parent != null))
                {
                    continue;
                }
                if (slash < 0)
                {
                    return go;
                }
                var found = go.transform.Find(path.Substring(slash + 1));
                if ((object)found != null && found.gameObject.activeInHierarchy)
                {
                    return found.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// A tag that no object carries, whether defined or not, gives an empty array here, whereas
        /// Unity throws for a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var results = new List<GameObject>();
            foreach (var go in ObjectRegistry.GameObjects())
            {
                if (go.activeInHierarchy && go.tagName == tag)
                {
                    results.Add(go);
                }
            }
            return results.ToArray();
        }

        /// <summary>A primitive's mesh is shared by every primitive of that shape, like Unity's built-in meshes.</summary>
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || !mesh)
            {
                mesh = Mesh.CreatePrimitiveMesh(type);
                primitiveMeshes[type] = mesh;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }
    }
}
