// Stand-in for UnityEngine.JsonUtility (Unity engine), written from the game's calls.
// Follows the engine's field rules on top of Newtonsoft.Json: public fields and [SerializeField] non-public
// fields (inherited ones included), no properties, no static/readonly/[NonSerialized] fields, no dictionaries;
// nested [Serializable] classes and structs, arrays and List<T>. Enums are written as numbers. On writing,
// a null string is "", a null array or list is [] and a null nested object is written with its defaults.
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
            ContractResolver = new FieldRulesResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Formatting = Formatting.None,
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            // Unity's JsonUtility.FromJson throws an ArgumentException when T derives from
            // MonoBehaviour or ScriptableObject; this stub has no such check and passes any T to
            // Newtonsoft.Json.
            try
            {
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, settings);
        }

        private sealed class FieldRulesResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                {
                    var own = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                            && IsSerializableType(f.FieldType, true));
                    fields.InsertRange(0, own);
                }
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                property.ValueProvider = new DefaultingValueProvider(property.ValueProvider, ((FieldInfo)member).FieldType);
                return property;
            }

            private static bool IsSerializableType(Type type, bool allowCollection)
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)) return true;
                if (allowCollection && type.IsArray && type.GetArrayRank() == 1) return IsSerializableType(type.GetElementType(), false);
                if (allowCollection && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    return IsSerializableType(type.GetGenericArguments()[0], false);
                if (typeof(IDictionary).IsAssignableFrom(type) || typeof(Object).IsAssignableFrom(type)) return false;
                return !type.IsGenericType && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false)
                    && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null);
            }
        }

        private sealed class DefaultingValueProvider : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public DefaultingValueProvider(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public void SetValue(object target, object value) => inner.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = inner.GetValue(target);
                if (value != null) return value;
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                return Activator.CreateInstance(type);
            }
        }
    }
}
