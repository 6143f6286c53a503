// Stand-in for the Unity engine (UnityEngine.CoreModule): Component, a part of a GameObject; the lookups go to its GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic]
        internal static GameObject constructingOwner;

        internal GameObject owner;

        public Component()
        {
            // AddComponent sets the owner before it runs the constructor, so engine components can
            // reach their GameObject while they are built.
            owner = constructingOwner;
        }

        public GameObject gameObject => owner;

        public Transform transform => (object)owner != null ? owner.transform : null;

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);

        internal override string GetObjectName() => (object)owner != null ? owner.name : base.GetObjectName();

        internal override void SetObjectName(string value)
        {
            if ((object)owner != null)
            {
                owner.name = value;
            }
            else
            {
                base.SetObjectName(value);
            }
        }

        internal override void DestroyNow()
        {
            if ((object)owner == null)
            {
                base.DestroyNow();
                return;
            }
            owner.DestroyComponent(this);
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        public bool TryGetComponent(Type type, out Component component) => owner.TryGetComponent(type, out component);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);

        public Component[] GetComponents(Type type) => owner.GetComponents(type);

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type type) => owner.GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) => owner.GetComponentInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);

        public Component[] GetComponentsInChildren(Type type) => owner.GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => owner.GetComponentsInChildren(type, includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type, false);
    }
}
