// Stand-in for the Unity engine (UnityEngine.CoreModule): ScriptableObject, a data object outside any GameObject.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created: it is not a ScriptableObject type.");
                return null;
            }
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.Send("Awake");
            instance.Send("OnEnable");
            return instance;
        }

        internal void Send(string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    Debug.LogException(e.InnerException, this);
                }
                return;
            }
        }

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }
            Send("OnDisable");
            Send("OnDestroy");
            base.DestroyNow();
        }
    }
}
