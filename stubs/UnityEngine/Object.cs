// Stand-in for UnityEngine's Object (null rule, ids, names, Destroy, Find, Instantiate) and ScriptableObject, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    // stand-in only: marks a non-public field that Instantiate and JsonUtility copy
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute {}

    public class Object
    {
        static int nextId = 1000;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed, destroyQueued, dying;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other == null ? destroyed : ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            if (!obj || obj.destroyQueued) return;
            obj.destroyQueued = true;
            StandIn.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => StandIn.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // This marks the root of whatever hierarchy holds the target. Unity applies
            // DontDestroyOnLoad only to root objects and warns for any other.
            if (go) go.transform.Root().gameObject.keep = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => StandIn.Find<T>();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);

        // Copies a hierarchy the way Unity serializes it (see DESIGN.md "The engine stand-in"), then wakes it.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (!sourceGo) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = CloneTree(sourceGo, null, map, pairs);
            root.name = sourceGo.name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                Serialization.CopyFields(from, to, map, 0);
                if (from is Transform ft) ft.CopyLocal((Transform)to);
                if (from is Behaviour fb) ((Behaviour)to).enabledSelf = fb.enabledSelf;
            }
            var t = root.transform;
            if (parent) t.SetParent(parent, false);
            t.position = position;
            t.rotation = rotation;
            root.SetActive(sourceGo.activeSelf);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, source.transform.GetType()) { layer = source.layer, tag = source.tag };
            go.activeSelf = go.activeH = false;
            if (parent) { go.transform.SetParent(parent, false); go.activeSelf = source.activeSelf; }
            map[source] = go;
            map[source.transform] = go.transform;
            pairs.Add((source.transform, go.transform));
            foreach (var c in source.comps.Skip(1).ToArray())
            {
                var copy = (Component)Serialization.New(c.GetType());
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in source.transform.children.ToArray()) CloneTree(child.gameObject, go.transform, map, pairs);
            return go;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object, while Unity's CreateInstance also calls Awake and
        /// OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Serialization.New(typeof(T));
    }

    // What Unity serializes: public and [SerializeField] fields (all fields of engine types), no [NonSerialized].
    static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new();
        static readonly Type[] core = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(GameObject) };

        internal static bool IsEngine(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

        internal static object New(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);

        internal static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var list)) return list;
            var found = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && !core.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && (f.IsPublic || IsEngine(t) || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        found.Add(f);
            return fields[type] = found.ToArray();
        }

        static bool Serializable(Type t)
        {
            // Every struct passes here, while Unity serializes a custom struct only when it
            // carries [Serializable].
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            // Nested collections such as a list of lists pass here, while Unity does not serialize
            // them.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System")
                && (t.IsDefined(typeof(SerializableAttribute), false) || IsEngine(t));
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map, depth));
        }

        static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field stays null in the copy, while Unity gives a serialized field of a
                // custom class a new instance instead of null.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string: return value;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(Copy(a.GetValue(i), map, depth), i);
                    return array;
                case IList l:
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l) list.Add(Copy(item, map, depth));
                    return list;
            }
            var type = value.GetType();
            if (type.IsValueType) return value;
            // Class values nested more than eight levels below the component come back null, while
            // Unity's serializer allows ten levels.
            if (depth > 7) return null;
            var clone = New(type);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }
    }
}
