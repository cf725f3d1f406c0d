// Stand-in for UnityEngine's JsonUtility (serialized fields only), handing on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly Dictionary<int, WeakReference<Object>> references = new();
        static readonly JsonSerializerSettings settings = new() { ContractResolver = new Fields(), Converters = { new References() }, ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
        /// <summary>
        /// Newtonsoft also reads top-level arrays and primitives, which Unity's JsonUtility does
        /// not.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        sealed class Fields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => Serialization.Fields(objectType).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }

        // Object references are written as instance ids, as Unity does.
        sealed class References : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = (Object)value;
                if (!o) { writer.WriteNull(); return; }
                references[o.GetInstanceID()] = new WeakReference<Object>(o);
                // This writes the bare id, while Unity writes an object holding an instanceID
                // field.
                writer.WriteValue(o.GetInstanceID());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.Value is long id && references.TryGetValue((int)id, out var r) && r.TryGetTarget(out var o) && objectType.IsInstanceOfType(o) ? o : null;
        }
    }
}
