// Stand-in for the Unity engine (UnityEngine.CoreModule): what Object.Instantiate copies, and Unity's rule for which fields are serialized.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Instantiate: a GameObject (or a component's GameObject) is copied with its children and
    /// components; a script's serialized fields are copied (references to objects inside the copied
    /// hierarchy point at the copies), an engine component copies every field not marked
    /// [NonSerialized]. Any other object is copied field by field.
    /// </summary>
    internal static class ObjectCloner
    {
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly HashSet<Type> OwnBases = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject),
        };
        private static readonly Dictionary<Type, FieldInfo[]> copiedFields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.isDestroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject || original is Component)
            {
                var sourceRoot = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
                var cloneRoot = CloneGameObject(sourceRoot, parent, worldPositionStays, position, rotation, map);
                return original is GameObject ? cloneRoot : (Object)map[original];
            }
            return CloneObject(original);
        }

        private static GameObject CloneGameObject(GameObject source, Transform parent, bool worldPositionStays, Vector3? position,
            Quaternion? rotation, Dictionary<Object, Object> map)
        {
            var pairs = new List<(GameObject source, GameObject clone)>();
            var root = BuildTree(source, null, map, pairs);
            foreach (var (from, to) in pairs)
            {
                foreach (var component in from.components)
                {
                    if (component is Transform || component.isDestroyed)
                    {
                        continue;
                    }
                    var copy = to.CreateComponent(component.GetType());
                    if (component is Behaviour behaviour)
                    {
                        ((Behaviour)copy).SetEnabledSilently(behaviour.enabled);
                    }
                    map[component] = copy;
                }
            }
            foreach (var (from, to) in pairs)
            {
                for (var i = 0; i < from.components.Count; i++)
                {
                    var component = from.components[i];
                    if (map.TryGetValue(component, out var copy))
                    {
                        CopyFields(component, copy, map);
                    }
                }
            }
            root.name = source.name + "(Clone)";
            var t = root.transform;
            var s = source.transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            }
            else if ((object)parent != null && !worldPositionStays)
            {
                t.SetParent(parent, false);
            }
            else
            {
                t.localPosition = s.position;
                t.localRotation = s.rotation;
                t.localScale = s.lossyScale;
                t.SetParent(parent, true);
            }
            if (source.activeSelf)
            {
                root.SetActive(true);
            }
            return root;
        }

        private static GameObject BuildTree(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<(GameObject, GameObject)> pairs)
        {
            var clone = GameObject.CreateInactive(source.name);
            if (source.transform.GetType() != typeof(Transform))
            {
                clone.ReplaceTransform(source.transform.GetType());
            }
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            var s = source.transform;
            var t = clone.transform;
            t.SetLocalPositionAndRotation(s.localPosition, s.localRotation);
            t.localScale = s.localScale;
            if ((object)parent != null)
            {
                t.SetParent(parent, false);
                clone.SetActiveSilently(source.activeSelf);
            }
            map[source] = clone;
            map[s] = t;
            pairs.Add((source, clone));
            foreach (var child in s.children.ToArray())
            {
                BuildTree(child.gameObject, t, map, pairs);
            }
            return clone;
        }

        private static Object CloneObject(Object original)
        {
            var type = original.GetType();
            Object clone;
            if (type.Assembly == EngineAssembly)
            {
                clone = original.ShallowCopy();
                clone.InitIdentity();
                CopyFields(original, clone, null);
            }
            else
            {
                clone = (Object)Activator.CreateInstance(type, true);
                CopyFields(original, clone, null);
                if (clone is ScriptableObject scriptable)
                {
                    scriptable.Send("Awake");
                    scriptable.Send("OnEnable");
                }
            }
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            return clone;
        }

        /// <summary>Copies the fields that a clone takes over, from the concrete type down to the engine's own bases.</summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (var field in CopiedFields(from.GetType()))
            {
                field.SetValue(to, CopyValue(field.GetValue(from), map, 0));
            }
        }

        private static FieldInfo[] CopiedFields(Type type)
        {
            lock (copiedFields)
            {
                if (copiedFields.TryGetValue(type, out var fields))
                {
                    return fields;
                }
                var list = new List<FieldInfo>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && !OwnBases.Contains(t) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(flags))
                    {
                        if (t.Assembly == EngineAssembly)
                        {
                            if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                            {
                                list.Add(field);
                            }
                        }
                        else if (SerializedFields.IsSerialized(field))
                        {
                            list.Add(field);
                        }
                    }
                }
                fields = list.ToArray();
                copiedFields.Add(type, fields);
                return fields;
            }
        }

        /// <summary>A copy of a field's value: objects of the copied hierarchy are remapped, collections and serializable classes copied.</summary>
        internal static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field stays null in the copy. Unity's serializer gives a plain
                // [Serializable] class field, unlike a [SerializeReference] one, a new default
                // instance when it copies an object, so that field is never null after
                // Instantiate.
                case null:
                    return null;
                case Object unityObject:
                    return map != null && map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
                case string _:
                    return value;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 10)
            {
                return value;
            }
            if (value is Array array && array.Rank == 1)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (var i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1));
                }
                return list;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                // An engine component's lookup tables are its own: the copy gets the same entries in a new table.
                return Activator.CreateInstance(type, value, type.GetProperty("Comparer").GetValue(value));
            }
            // Each occurrence becomes its own copy, so two fields that held one object end up
            // holding two. Unity keeps such shared instances shared for [SerializeReference]
            // fields within one object.
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.IsValueType && type.Assembly == EngineAssembly))
            {
                var copy = SerializedFields.NewInstance(type);
                foreach (var field in CopiedFields(type))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(value), map, depth + 1));
                }
                return copy;
            }
            return value;
        }
    }

    /// <summary>Unity's serialization rule: public or [SerializeField] instance fields, not [NonSerialized], of serializable types.</summary>
    internal static class SerializedFields
    {
        private static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] For(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var fields))
                {
                    return fields;
                }
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                    && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                {
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (IsSerialized(field) || IsEngineStructField(field))
                        {
                            list.Add(field);
                        }
                    }
                }
                fields = list.ToArray();
                cache.Add(type, fields);
                return fields;
            }
        }

        /// <summary>The engine's own structs (vectors, colors, rects) keep every field.</summary>
        private static bool IsEngineStructField(FieldInfo field)
        {
            var owner = field.DeclaringType;
            return owner.IsValueType && owner.Assembly == typeof(Object).Assembly && !field.IsStatic && !field.IsNotSerialized
                && IsSerializableType(field.FieldType);
        }

        internal static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized)
            {
                return false;
            }
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false) && !field.IsDefined(typeof(SerializeReference), false))
            {
                return false;
            }
            // A [SerializeReference] field passes the attribute check above but then meets the
            // same type rule as any other field. One typed as an interface or abstract class
            // therefore gives false here, while Unity serializes such a field and holds its object
            // by reference.
            return IsSerializableType(field.FieldType);
        }

        internal static bool IsSerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return type != typeof(IntPtr) && type != typeof(UIntPtr);
            }
            if (type.IsArray)
            {
                var element = type.GetElementType();
                return type.GetArrayRank() == 1 && !IsCollection(element) && IsSerializableType(element);
            }
            if (IsCollection(type))
            {
                var element = type.GetGenericArguments()[0];
                return !IsCollection(element) && IsSerializableType(element);
            }
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract || type.IsPointer
                || type.Assembly == typeof(object).Assembly)
            {
                return false;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                return true;
            }
            return type.IsValueType && type.Assembly == typeof(Object).Assembly;
        }

        private static bool IsCollection(Type type) =>
            type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        internal static object NewInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
