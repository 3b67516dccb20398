/*
 * A Json.NET contract resolver. For types whose assembly is named exactly CrowHotUpdate, it builds
 * object contracts and property lists from public instance fields through reflection, each field
 * read and written by a FieldInfo-backed value provider. All other types go to the base
 * DefaultContractResolver. For hot-update types only fields are serialized, never C# properties;
 * JsonIgnore drops a field and a non-empty JsonProperty name renames it. Assembly matches and
 * per-type field arrays are cached in static collections under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

/// <summary>
/// HybridCLR 安全的 JSON 合约解析器。
///
/// 问题背景：
///   IL2CPP 编译下，引用类型的泛型实例 List&lt;string&gt; 和 List&lt;MyClass&gt; 共享同一份
///   编译后代码（GenericInst 共享）。Newtonsoft.Json 的 DefaultContractResolver 通过 Emit
///   生成 get/set 代码时，泛型成员的 typeof 解析错误，导致 JsonSerializationException。
///
/// 解决方案：
///   热更程序集（CrowHotUpdate）中的类型跳过 DefaultContractResolver，改用反射构建合约。
///   反射是泛型安全的 —— FieldInfo.FieldType 始终返回正确的闭合类型。
///
/// 使用方式：
///   启动时调用：HybridCLRSafeContractResolver.InstallAsDefault();
///   会将 JsonConvert.DefaultSettings.ContractResolver 设为本解析器。
///   所有未显式指定 ContractResolver 的 JsonConvert 调用自动使用本解析器。
///
///   也可直接实例化使用：
///   var settings = new JsonSerializerSettings { ContractResolver = HybridCLRSafeContractResolver.Instance };
/// </summary>
public class HybridCLRSafeContractResolver : DefaultContractResolver
{
    public static readonly HybridCLRSafeContractResolver Instance = new HybridCLRSafeContractResolver();

    static readonly object _cacheLock = new object();
    static readonly HashSet<Assembly> _hotUpdateAssemblyCache = new HashSet<Assembly>();
    static readonly Dictionary<Type, FieldInfo[]> _fieldCache = new Dictionary<Type, FieldInfo[]>();

    /// <summary>
    /// 通过程序集名判定类型是否属于热更程序集。
    /// </summary>
    static bool IsHotUpdateType(Type type)
    {
        // Only positive matches are cached, so a non-hot assembly has its name compared again on
        // every call. The comparison is exact and case-sensitive.
        Assembly asm = type.Assembly;
        lock (_cacheLock)
        {
            if (_hotUpdateAssemblyCache.Contains(asm))
                return true;
            if (asm.GetName().Name == "CrowHotUpdate")
            {
                _hotUpdateAssemblyCache.Add(asm);
                return true;
            }
            return false;
        }
    }

    static FieldInfo[] GetCachedFields(Type type)
    {
        lock (_cacheLock)
        {
            if (!_fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                // Public instance fields only, inherited public fields included. Static and
                // non-public fields are never serialized, even when they carry JsonProperty. The
                // same array is reused for every later call.
                _fieldCache[type] = fields = type.GetFields(
                    BindingFlags.Public | BindingFlags.Instance);
            }
            return fields;
        }
    }

    //
    // ── 合约创建 ─────────────────────────────────────────────
    //

    protected override JsonObjectContract CreateObjectContract(Type objectType)
    {
        if (!IsHotUpdateType(objectType))
            return base.CreateObjectContract(objectType);

        var contract = new JsonObjectContract(objectType);
        // The property list is built explicitly below, so only the filtering done there decides
        // which members appear.
        contract.MemberSerialization = MemberSerialization.OptOut;

        // Value types always get a creator. Reference types get one only when a parameterless
        // constructor exists, public or not; otherwise DefaultCreator is left unset.
        if (objectType.IsValueType)
        {
            contract.DefaultCreator = () => Activator.CreateInstance(objectType);
        }
        else if (objectType.GetConstructor(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, Type.EmptyTypes, null) != null)
        {
            // The true argument lets Activator use a non-public parameterless constructor.
            contract.DefaultCreator = () => Activator.CreateInstance(objectType, true);
        }

        FieldInfo[] fields = GetCachedFields(objectType);
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            // Inherited JsonIgnore declarations also count, because the inherit argument is true.
            if (field.IsDefined(typeof(JsonIgnoreAttribute), true))
                continue;

            string propertyName = field.Name;
            var attr = (JsonPropertyAttribute)Attribute.GetCustomAttribute(field, typeof(JsonPropertyAttribute));
            if (attr != null && !string.IsNullOrEmpty(attr.PropertyName))
                propertyName = attr.PropertyName;

            // Of JsonPropertyAttribute, only PropertyName is carried over. Settings such as
            // Required, order or converters on the attribute are not applied to hot-update fields.
            var prop = new JsonProperty
            {
                PropertyName = propertyName,
                UnderlyingName = field.Name,
                PropertyType = field.FieldType,
                DeclaringType = objectType,
                Readable = true,
                Writable = true,
                ValueProvider = new SafeFieldValueProvider(field)
            };

            contract.Properties.Add(prop);
        }

        return contract;
    }

    protected override JsonArrayContract CreateArrayContract(Type objectType)
    {
        // Type.Assembly of a closed generic such as List<T> is the generic definition's assembly.
        // This branch is therefore taken only for collection types declared in the hot-update
        // assembly itself.
        if (!IsHotUpdateType(objectType))
            return base.CreateArrayContract(objectType);

        // 直接按具体的闭合泛型类型构建数组合约
        return new JsonArrayContract(objectType);
    }

    /// <summary>
    /// Uses the same field filtering and naming as CreateObjectContract. The memberSerialization
    /// argument is ignored for hot-update types.
    /// </summary>
    protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
    {
        if (!IsHotUpdateType(type))
            return base.CreateProperties(type, memberSerialization);

        var properties = new List<JsonProperty>();
        FieldInfo[] fields = GetCachedFields(type);

        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            if (field.IsDefined(typeof(JsonIgnoreAttribute), true))
                continue;

            string propertyName = field.Name;
            var attr = (JsonPropertyAttribute)Attribute.GetCustomAttribute(field, typeof(JsonPropertyAttribute));
            if (attr != null && !string.IsNullOrEmpty(attr.PropertyName))
                propertyName = attr.PropertyName;

            var prop = new JsonProperty
            {
                PropertyName = propertyName,
                UnderlyingName = field.Name,
                PropertyType = field.FieldType,
                DeclaringType = type,
                Readable = true,
                Writable = true,
                ValueProvider = new SafeFieldValueProvider(field)
            };

            properties.Add(prop);
        }

        return properties;
    }

    //
    // ── 静态方法：设置为默认解析器 ────────────────────
    //

    /// <summary>
    /// 启动时调用，将本解析器设为所有 JsonConvert 调用的默认配置。
    /// JsonConvert 静态方法会自动读取 JsonConvert.DefaultSettings。
    /// </summary>
    public static void InstallAsDefault()
    {
        // Replaces any earlier DefaultSettings. Every settings object the factory creates shares
        // the single Instance.
        JsonConvert.DefaultSettings = () => new JsonSerializerSettings
        {
            ContractResolver = Instance
        };
    }

    //
    // ── 安全的 Field ValueProvider ────────────────────
    //

    /// <summary>
    /// 安全的 FieldInfo 值提供器，避免 DefaultContractResolver.ReflectionValueProvider 的泛型问题。
    /// </summary>
    sealed class SafeFieldValueProvider : IValueProvider
    {
        readonly FieldInfo _field;

        public SafeFieldValueProvider(FieldInfo field)
        {
            _field = field;
        }

        /// <summary>
        /// Calls FieldInfo directly, with no generated accessors. Exceptions such as a type
        /// mismatch on SetValue reach the serializer.
        /// </summary>
        public object GetValue(object target)
        {
            return _field.GetValue(target);
        }

        public void SetValue(object target, object value)
        {
            _field.SetValue(target, value);
        }
    }
}
