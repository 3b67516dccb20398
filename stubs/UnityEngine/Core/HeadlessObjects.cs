// Stand-in for Unity's scene/prefab serialization (Unity engine): type lookup by name, blank objects, serialized fields, Instantiate copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Headless
{
    internal static class ObjectTools
    {
        /// <summary>How deep blank objects for empty serialized references get blank references of their own.</summary>
        private const int FillDepth = 3;
        private const int CopyDepth = 8;

        private static readonly Assembly StubsAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> serializedFields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, FieldInfo[]> copiedFields = new Dictionary<Type, FieldInfo[]>();
        private static Dictionary<string, Type> behaviourTypes = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static int indexedAssemblyCount;

        // ---- types by name ----

        /// <summary>
        /// A MonoBehaviour type of the loaded assemblies, by full or simple name. The game is loaded
        /// from bytes, so it is looked up in AppDomain.CurrentDomain.GetAssemblies(); a later load wins.
        /// </summary>
        internal static Type FindBehaviourType(string name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.Length != indexedAssemblyCount)
            {
                var index = new Dictionary<string, Type>(StringComparer.Ordinal);
                foreach (Assembly assembly in assemblies)
                {
                    if (assembly.IsDynamic || !UsesStubs(assembly)) continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (Type type in types)
                    {
                        if (type == null || type.IsAbstract || type.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                        index[type.FullName] = type;
                        index[type.Name] = type;
                    }
                }
                behaviourTypes = index;
                indexedAssemblyCount = assemblies.Length;
            }
            behaviourTypes.TryGetValue(name, out Type found);
            return found;
        }

        /// <summary>A behaviour by name, or one of the engine's own parts (a renderer, a canvas) that a declared object carries.</summary>
        private static Type FindComponentType(string name)
        {
            return FindBehaviourType(name) ?? Array.Find(StubsAssembly.GetTypes(),
                t => !t.IsAbstract && typeof(Component).IsAssignableFrom(t) && (t.Name == name || t.FullName == name));
        }

        private static bool UsesStubs(Assembly assembly)
        {
            if (assembly == StubsAssembly) return true;
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
            {
                if (reference.Name == StubsAssembly.GetName().Name) return true;
            }
            return false;
        }

        // ---- blank objects ----

        /// <summary>A new blank object of the type (missing art and assets), or null if the type cannot be made.</summary>
        internal static Object CreateBlank(Type type, string name)
        {
            if (type.IsAbstract || type.ContainsGenericParameters) return null;
            Object blank = null;
            if (type == typeof(GameObject)) blank = new GameObject(name, true);
            else if (typeof(Component).IsAssignableFrom(type)) blank = new GameObject(name, true).AddComponent(type);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) blank = (Object)ApplyDefaults(ScriptableObject.CreateInstance(type), 0);
            else blank = Construct(type) as Object;
            if (blank != null) blank.name = name;
            return blank;
        }

        /// <summary>Runs the constructor with the fewest parameters that accepts default arguments.</summary>
        private static object Construct(Type type)
        {
            var constructors = new List<ConstructorInfo>(type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
            constructors.Sort((a, b) => a.GetParameters().Length.CompareTo(b.GetParameters().Length));
            foreach (ConstructorInfo constructor in constructors)
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                var args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type p = parameters[i].ParameterType;
                    args[i] = p.IsValueType ? Activator.CreateInstance(p) : null;
                }
                try { return constructor.Invoke(args); }
                catch (TargetInvocationException) { }
            }
            return null;
        }

        // ---- serialized fields ----

        private static bool IsEngineBase(Type t)
        {
            return t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        /// <summary>Fields Unity serializes: public or [SerializeField], not [NonSerialized], not readonly; declared below the engine's classes.</summary>
        private static FieldInfo[] SerializedFields(Type type)
        {
            if (serializedFields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            }
            fields = list.ToArray();
            serializedFields[type] = fields;
            return fields;
        }

        /// <summary>
        /// As a scene or prefab gives them: first the values declared for the component's type (a declared null
        /// stays null); an empty reference to a game component type that the object or a parent carries points at
        /// it (a part of a character points at the character); other empty serialized references get blank objects
        /// (a Component type on a new child object, a GameObject as a new child, an asset type as a new blank
        /// asset), strings are "", arrays and lists are empty, [Serializable] classes are made.
        /// </summary>
        internal static void FillReferences(Component component, int depth, JObject values = null)
        {
            if (component == null) return;
            JObject declared = ApplyDeclaredValues(component, values ?? Engine.GetFieldValues(component.GetType()));
            foreach (FieldInfo f in SerializedFields(component.GetType()))
            {
                if (f.GetValue(component) != null || (declared != null && declared.ContainsKey(f.Name))) continue;
                Type type = f.FieldType;
                object value;
                if (typeof(Object).IsAssignableFrom(type))
                {
                    Component inParents = FindInParents(component, type);
                    if (inParents != null) value = inParents;
                    else if (type.IsAbstract && type != typeof(Object)) continue;
                    else if (type == typeof(GameObject)) value = NewChild(component, f.Name);
                    else if (typeof(Transform).IsAssignableFrom(type)) value = NewChild(component, f.Name).transform;
                    else if (typeof(Component).IsAssignableFrom(type))
                    {
                        Component added = NewChild(component, f.Name).AddComponent(type);
                        if (depth < FillDepth) FillReferences(added, depth + 1);
                        value = added;
                    }
                    else if (type == typeof(Object)) continue;
                    else value = CreateBlank(type, f.Name);
                }
                else
                {
                    value = DefaultValue(type, 0);
                }
                if (value != null) f.SetValue(component, value);
            }
        }

        private static Component FindInParents(Component component, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.Assembly == StubsAssembly) return null;
            for (Transform t = component.transform; !ReferenceEquals(t, null); t = t.parent)
            {
                foreach (Component c in t.gameObject.components)
                {
                    if (!ReferenceEquals(c, component) && !c.destroyed && type.IsInstanceOfType(c)) return c;
                }
            }
            return null;
        }

        /// <summary>
        /// The declared components of one scene or prefab: they reference each other (an empty serialized field
        /// of a game type that another of them has points at it), then the rest is filled as above; a prefab's
        /// root component (the first) takes the values declared for its resource path over its type's.
        /// </summary>
        internal static void FillReferences(List<Component> components, string resourcePath = null)
        {
            foreach (Component component in components)
            {
                foreach (FieldInfo f in SerializedFields(component.GetType()))
                {
                    if (f.GetValue(component) != null || f.FieldType.Assembly == StubsAssembly) continue;
                    Component other = components.Find(c => !ReferenceEquals(c, component) && f.FieldType.IsInstanceOfType(c));
                    if (other != null) f.SetValue(component, other);
                }
            }
            for (int i = 0; i < components.Count; i++)
                FillReferences(components[i], 0, i == 0 && resourcePath != null ? Engine.GetFieldValues(components[i].GetType(), resourcePath) : null);
        }

        /// <summary>
        /// The values that the scenes and prefabs hold for the component type's serialized fields, or that one prefab
        /// holds for its root component (Engine.DeclareFieldValues);
        /// a reference is declared by the name of the component type that the referenced object carries, or by the
        /// values of a blank component of the field's type; an array of assets (sprites) by the names of blank assets;
        /// a [Serializable] class field by its own values, its references carried by objects inside the component;
        /// a Transform of an array by its local position [x, y, z]; a key "/name" is a child object of that name
        /// carrying the components listed ("Canvas,SafeArea"), one that the code finds by name; "/" the component's own object.
        /// </summary>
        private static JObject ApplyDeclaredValues(Component component, JObject values, object target = null)
        {
            if (values == null) return null;
            target = target ?? component;
            foreach (JProperty property in values.Properties())
            {
                FieldInfo field = Array.Find(SerializedFields(target.GetType()), f => f.Name == property.Name);
                if (field == null && property.Name.StartsWith("/", StringComparison.Ordinal) && ReferenceEquals(target, component))
                {
                    GameObject child = property.Name == "/" ? component.gameObject : NewChild(component, property.Name.Substring(1));
                    foreach (string typeName in ((string)property.Value).Split(','))
                        child.AddComponent(FindBehaviourType(typeName) ?? StubsAssembly.GetType("UnityEngine." + typeName, true));
                }
                else if (field == null) Debug.LogWarning("[Engine] " + target.GetType().Name + ": no serialized field " + property.Name);
                else if (property.Value.Type == JTokenType.String && typeof(Object).IsAssignableFrom(field.FieldType))
                    field.SetValue(target, BlankCarrying(component, field.Name, field.FieldType, (string)property.Value));
                else if (property.Value is JArray names && field.FieldType.IsArray && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                {
                    Type element = field.FieldType.GetElementType();
                    Array array = Array.CreateInstance(element, names.Count);
                    for (int i = 0; i < names.Count; i++)
                        array.SetValue(names[i] is JArray at && element == typeof(Transform) ? Placed(component, field.Name, at)
                            : element == typeof(GameObject) || typeof(Component).IsAssignableFrom(element)
                            ? BlankCarrying(component, field.Name, element, (string)names[i]) : CreateBlank(element, (string)names[i]), i);
                    field.SetValue(target, array);
                }
                else if (property.Value is JArray rows && field.FieldType.IsArray && IsSerializableClass(field.FieldType.GetElementType())
                    && Array.Exists(SerializedFields(field.FieldType.GetElementType()), f => typeof(Object).IsAssignableFrom(f.FieldType)))
                {
                    // Rows of a [Serializable] class holding references (a layout's pages and bindings): each reference is
                    // declared by component type names as below, on objects named by the row's id; a row "Page.Name" sits
                    // inside the object of the row "Page" declared before it (a page's buttons inside the page).
                    Type rowType = field.FieldType.GetElementType();
                    Array array = Array.CreateInstance(rowType, rows.Count);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        object row = NewInstance(rowType);
                        foreach (JProperty cell in ((JObject)rows[i]).Properties())
                        {
                            FieldInfo f = Array.Find(SerializedFields(rowType), x => x.Name == cell.Name);
                            if (cell.Value is JArray && f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                                ApplyDeclaredValues(component, new JObject(new JProperty(cell)), row);
                            else f.SetValue(row, cell.Value.Type == JTokenType.String && typeof(Object).IsAssignableFrom(f.FieldType)
                                ? BlankCarrying(InsidePage(component, (string)rows[i]["id"]), (string)rows[i]["id"] ?? f.Name, f.FieldType, (string)cell.Value)
                                : cell.Value.ToObject(f.FieldType, JsonSerializer.Create()));
                        }
                        array.SetValue(row, i);
                    }
                    field.SetValue(target, array);
                }
                else if (property.Value is JObject tree && typeof(Transform).IsAssignableFrom(field.FieldType))
                {
                    // A prefab the code instantiates, as a tree of named objects (each key a child, a string the component it carries).
                    GameObject root = NewChild(component, field.Name);
                    root.SetActive(false);
                    AddTree(root, tree);
                    field.SetValue(target, root.transform);
                }
                else if (property.Value is JObject own && typeof(Component).IsAssignableFrom(field.FieldType))
                {
                    // {"$prefab": values}: a prefab the code instantiates, not on screen (inactive), as a GameObject prefab is;
                    // {"$inactive": values}: an object of the scene that starts hidden (a popup the code shows).
                    JObject prefab = (own["$prefab"] ?? own["$inactive"]) as JObject;
                    GameObject holder = NewChild(component, field.Name);
                    if (prefab != null) holder.SetActive(false);
                    Component blank = holder.AddComponent(field.FieldType);
                    FillReferences(blank, 1, prefab ?? own);
                    field.SetValue(target, blank);
                }
                else if (property.Value is JObject asset && typeof(Object).IsAssignableFrom(field.FieldType) && !typeof(Component).IsAssignableFrom(field.FieldType))
                {
                    // An asset (a catalog, a clip): its values, its references carried by objects inside the component.
                    Object instance = CreateBlank(field.FieldType, field.Name);
                    ApplyDeclaredValues(component, asset, instance);
                    field.SetValue(target, instance);
                }
                else if (property.Value is JObject inner && IsSerializableClass(field.FieldType))
                {
                    object instance = DefaultValue(field.FieldType, 0);
                    ApplyDeclaredValues(component, inner, instance);
                    field.SetValue(target, instance);
                }
                else field.SetValue(target, property.Value.ToObject(field.FieldType, JsonSerializer.Create()));
            }
            return values;
        }

        /// <summary>
        /// A reference declared by component type names: a blank object carrying that component (such as a list's
        /// row prefab); "A/B/C" is a path of objects, each inside the one before, and the field gets the one whose
        /// component is of the field's type (a GameObject field: the last). A GameObject field so declared holds a
        /// prefab that the code instantiates (a list's row template): it is not on screen, so it is made inactive.
        /// "+A" adds the component to the owner's own object instead (a part that moves the object it is on).
        /// </summary>
        private static Object BlankCarrying(Component owner, string name, Type fieldType, string typeNames)
        {
            Component carried = owner, result = null;
            if (typeNames.StartsWith("+", StringComparison.Ordinal))
            {
                Type own = FindBehaviourType(typeNames.Substring(1));
                if (own == null)
                {
                    Debug.LogWarning("[Engine] " + owner.GetType().Name + "." + name + ": component type not found: " + typeNames);
                    return null;
                }
                Component added = owner.gameObject.AddComponent(own);
                FillReferences(added, 1);
                return added;
            }
            foreach (string typeName in typeNames.Split('/'))
            {
                // A path may start at the object of another reference field declared before it ("anchor/Type": inside it;
                // "pages.2/Type": inside the third object of an array field).
                string[] anchor = typeName.Split('.');
                FieldInfo start = ReferenceEquals(carried, owner) ? Array.Find(SerializedFields(owner.GetType()), f => f.Name == anchor[0]) : null;
                object at = start?.GetValue(owner);
                if (at is Array objects && anchor.Length == 2) at = objects.GetValue(int.Parse(anchor[1], System.Globalization.CultureInfo.InvariantCulture));
                if (start != null && (at is GameObject go ? go.transform : at as Component) is Component startAt)
                {
                    carried = startAt;
                    continue;
                }
                if (typeName == nameof(RectTransform))
                {
                    // A plain object: its RectTransform is the reference.
                    carried = NewChild(carried, name).transform;
                    if (result == null && fieldType.IsInstanceOfType(carried)) result = carried;
                    continue;
                }
                Type type = FindComponentType(typeName);
                if (type == null)
                {
                    Debug.LogWarning("[Engine] " + owner.GetType().Name + "." + name + ": component type not found: " + typeName);
                    return null;
                }
                GameObject child = NewChild(carried, name);
                if (ReferenceEquals(carried, owner) && fieldType == typeof(GameObject)) child.SetActive(false);
                carried = child.AddComponent(type);
                FillReferences(carried, 1);
                if (result == null && fieldType.IsInstanceOfType(carried)) result = carried;
            }
            return fieldType == typeof(GameObject) ? carried.gameObject
                : result == null && typeof(Transform).IsAssignableFrom(fieldType) ? carried.transform : (Object)result;
        }

        /// <summary>The object named by the part of the id before its first dot, when the component holds one; else the component.</summary>
        private static Component InsidePage(Component component, string id)
        {
            int dot = id == null ? -1 : id.IndexOf('.');
            return (dot > 0 ? component.transform.Find(id.Substring(0, dot)) : null) ?? (Component)component;
        }

        /// <summary>A Transform declared by its local position [x, y, z] (a spawn point in a map): a new child placed there.</summary>
        private static Transform Placed(Component owner, string name, JArray at)
        {
            Transform point = NewChild(owner, name).transform;
            point.localPosition = new Vector3((float)at[0], (float)at[1], (float)at[2]);
            return point;
        }

        private static void AddTree(GameObject parent, JObject tree)
        {
            foreach (JProperty node in tree.Properties())
            {
                GameObject child = NewChild(parent.transform, node.Name);
                if (node.Value is JObject inner) AddTree(child, inner);
                else FillReferences(child.AddComponent(FindComponentType((string)node.Value)), 1);
            }
        }

        private static GameObject NewChild(Component owner, string name)
        {
            var child = new GameObject(name, owner.gameObject.isAsset);
            child.transform.SetParent(owner.transform, false);
            return child;
        }

        private static object DefaultValue(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray && type.GetArrayRank() == 1) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (depth < CopyDepth && IsSerializableClass(type))
            {
                object instance = NewInstance(type);
                return instance == null ? null : ApplyDefaults(instance, depth);
            }
            return null;
        }

        private static object ApplyDefaults(object instance, int depth)
        {
            foreach (FieldInfo f in SerializedFields(instance.GetType()))
            {
                if (typeof(Object).IsAssignableFrom(f.FieldType) || f.GetValue(instance) != null) continue;
                object value = DefaultValue(f.FieldType, depth + 1);
                if (value != null) f.SetValue(instance, value);
            }
            return instance;
        }

        /// <summary>A [Serializable] class of the game or the stand-ins (UnityEvents are serialized as well).</summary>
        private static bool IsSerializableClass(Type type)
        {
            return type.IsClass && !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type) && !typeof(Object).IsAssignableFrom(type)
                && (type.IsDefined(typeof(SerializableAttribute), false) || typeof(Events.UnityEventBase).IsAssignableFrom(type))
                && (type.Namespace == null || !type.Namespace.StartsWith("System", StringComparison.Ordinal));
        }

        private static object NewInstance(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
            catch (TargetInvocationException) { return null; }
        }

        // ---- Instantiate ----

        /// <summary>
        /// Copies an object tree: each component is a new instance whose serialized fields (all fields
        /// for the stand-ins' own components) are copied, references inside the tree pointing at the
        /// copies. Awake/OnEnable run once the whole copy exists.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.ShallowCopy();
                copy.destroyed = copy.destroyQueued = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root;
            Engine.BeginBatch();
            try
            {
                root = CopyNode(source, parent, map, pairs);
                root.name = source.name + "(Clone)";
                if (position.HasValue)
                {
                    root.transform.position = position.Value;
                    root.transform.rotation = rotation.Value;
                }
                else if (worldPositionStays && !ReferenceEquals(parent, null))
                {
                    root.transform.position = source.transform.position;
                    root.transform.rotation = source.transform.rotation;
                }
                foreach (KeyValuePair<Component, Component> pair in pairs)
                {
                    CopyFields(pair.Key, pair.Value, map);
                    if (pair.Key is Behaviour from) ((Behaviour)pair.Value).enabled = from.enabled;
                }
            }
            finally
            {
                Engine.EndBatch();
            }
            return map.TryGetValue(original, out Object result) ? result : root;
        }

        private static GameObject CopyNode(GameObject source, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, hideFlags = source.hideFlags };
            copy.SetActive(source.activeSelf);
            if (!ReferenceEquals(parent, null)) copy.transform.SetParent(parent, false);
            copy.transform.CopyLocalValues(source.transform);
            ((RectTransform)copy.transform).CopyRectValues((RectTransform)source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed) continue;
                var instance = (Component)Activator.CreateInstance(component.GetType(), true);
                map[component] = instance;
                pairs.Add(new KeyValuePair<Component, Component>(component, instance));
                copy.Attach(instance);
            }
            foreach (Transform child in source.transform.children)
            {
                if (!child.destroyed) CopyNode(child.gameObject, copy.transform, map, pairs);
            }
            return copy;
        }

        /// <summary>The fields an Instantiate copies: the serialized ones, and every field of the stand-ins' own component classes.</summary>
        private static FieldInfo[] CopiedFields(Type type)
        {
            if (copiedFields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (t.Assembly == StubsAssembly || (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))))
                        list.Add(f);
                }
            }
            fields = list.ToArray();
            copiedFields[type] = fields;
            return fields;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopiedFields(from.GetType()))
            {
                object value = CopyValue(f.GetValue(from), map, 0, out bool skip);
                if (!skip) f.SetValue(to, value);
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth, out bool skip)
        {
            skip = false;
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                var array = (Array)value;
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object element = CopyValue(array.GetValue(i), map, depth + 1, out bool skipElement);
                    copy.SetValue(skipElement ? array.GetValue(i) : element, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    object element = CopyValue(item, map, depth + 1, out bool skipElement);
                    copy.Add(skipElement ? item : element);
                }
                return copy;
            }
            if (depth < CopyDepth && IsSerializableClass(type))
            {
                object copy = NewInstance(type);
                if (copy == null) return value;
                foreach (FieldInfo f in SerializedFields(type))
                {
                    object fieldValue = CopyValue(f.GetValue(value), map, depth + 1, out bool skipField);
                    if (!skipField) f.SetValue(copy, fieldValue);
                }
                return copy;
            }
            skip = true;
            return null;
        }

        /// <summary>An object moved into or out of a prefab template takes the template's state.</summary>
        internal static void SetAsset(GameObject go, bool asset)
        {
            go.isAsset = asset;
            if (!asset) Engine.Register(go);
            foreach (Transform child in go.transform.children) SetAsset(child.gameObject, asset);
        }
    }
}
