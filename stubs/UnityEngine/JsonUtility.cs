// Stand-in for the Unity engine: JsonUtility with Unity's rules (public fields and [SerializeField]
// private fields of [Serializable] types; no properties, no dictionaries; null strings, lists and
// nested objects written as "", [] and {}), handed on to Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            // Newtonsoft also accepts a T that is an array, list or primitive at the top level,
            // where Unity's FromJson throws an ArgumentException because the JSON must represent
            // an object type.
            try { return JsonConvert.DeserializeObject<T>(json, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return string.Empty;
            return JsonConvert.SerializeObject(obj, Formatting.None, settings);
        }
    }

    /// <summary>Unity's serialization rules for fields.</summary>
    internal static class SerializedFields
    {
        private static readonly HashSet<Type> EngineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static IEnumerable<FieldInfo> Of(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && !EngineBases.Contains(t); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Serializable(f.FieldType))
                        yield return f;
        }

        internal static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Element(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Element(t.GetGenericArguments()[0]);
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || typeof(IDictionary).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static bool Element(Type t)
        {
            return !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && Serializable(t);
        }
    }

    internal sealed class UnityContractResolver : DefaultContractResolver
    {
        /// <summary>A dictionary is an object with no serialized fields to Unity: it is written as {}.</summary>
        protected override JsonContract CreateContract(Type objectType)
        {
            return typeof(IDictionary).IsAssignableFrom(objectType) ? CreateObjectContract(objectType) : base.CreateContract(objectType);
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            // Fields holding a UnityEngine.Object are left out of the JSON in this stub, whereas
            // Unity writes such a reference as an object carrying its instanceID.
            return SerializedFields.Of(objectType).Where(f => !typeof(Object).IsAssignableFrom(f.FieldType)).Cast<MemberInfo>().ToList();
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty p = base.CreateProperty(member, memberSerialization);
            p.Readable = true;
            p.Writable = true;
            p.ValueProvider = new NonNullValues((FieldInfo)member, p.ValueProvider);
            return p;
        }

        /// <summary>Unity writes a null string as "", a null list as [] and a null object as {}.</summary>
        private sealed class NonNullValues : IValueProvider
        {
            private readonly FieldInfo field;
            private readonly IValueProvider inner;
            public NonNullValues(FieldInfo field, IValueProvider inner) { this.field = field; this.inner = inner; }
            public void SetValue(object target, object value) { inner.SetValue(target, value); }
            public object GetValue(object target)
            {
                object v = inner.GetValue(target);
                if (v != null) return v;
                Type t = field.FieldType;
                if (t == typeof(string)) return string.Empty;
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                try { return Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { return null; }
            }
        }
    }
}
