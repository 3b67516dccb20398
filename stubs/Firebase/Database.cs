// Stand-in for Firebase.Database (Firebase Unity SDK Realtime Database): a JSON tree kept in a file per database on this machine. Written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public static class ServerValue
    {
        /// <summary>Replaced by this machine's clock in Unix milliseconds when written.</summary>
        public static object Timestamp => new Dictionary<string, object> { { ".sv", "timestamp" } };
    }

    public sealed class DatabaseError
    {
        public const int Disconnected = -4;
        public const int PermissionDenied = -3;
        public const int Unavailable = -10;

        internal DatabaseError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; private set; }
        public string Message { get; private set; }
    }

    public sealed class ValueChangedEventArgs : EventArgs
    {
        internal ValueChangedEventArgs(DataSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DataSnapshot Snapshot { get; private set; }
        /// <summary>
        /// DatabaseError is always null in this stub, unlike the SDK, where it is set when the
        /// server cancels the listener, for example for a permission error.
        /// </summary>
        public DatabaseError DatabaseError => null;
    }

    public sealed class ChildChangedEventArgs : EventArgs
    {
        internal ChildChangedEventArgs(DataSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DataSnapshot Snapshot { get; private set; }
        /// <summary>
        /// DatabaseError is always null here too; in the SDK it is set when the server cancels a
        /// child listener.
        /// </summary>
        public DatabaseError DatabaseError => null;
    }

    public sealed class FirebaseDatabase
    {
        private static readonly Dictionary<string, FirebaseDatabase> instances = new Dictionary<string, FirebaseDatabase>();
        internal readonly object Gate = new object();
        internal readonly string Url;
        private readonly string file;
        private readonly List<Listener> listeners = new List<Listener>();
        private readonly List<KeyValuePair<string[], JToken>> onDisconnect = new List<KeyValuePair<string[], JToken>>();
        private bool loaded;
        private JToken root;

        private FirebaseDatabase(string url)
        {
            Url = url;
            file = Path.Combine(UnityEngine.Application.persistentDataPath, "firebase-rtdb", new Uri(url).Host + ".json");
            // Writes held with OnDisconnect are applied when the program ends, as the server applies them when the connection drops.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => ApplyOnDisconnect();
        }

        public static FirebaseDatabase DefaultInstance => GetInstance(FirebaseApp.DefaultInstance);

        public static FirebaseDatabase GetInstance(FirebaseApp app)
        {
            return GetInstance(app, app.Options.DatabaseUrl.ToString());
        }

        public static FirebaseDatabase GetInstance(FirebaseApp app, string url)
        {
            string key = url.TrimEnd('/');
            lock (instances)
            {
                // Kept per data folder too: a new data folder is a new machine's copy of the tree.
                string folder = UnityEngine.Application.persistentDataPath;
                if (!instances.TryGetValue(key + "|" + folder, out FirebaseDatabase database))
                    instances[key + "|" + folder] = database = new FirebaseDatabase(key);
                return database;
            }
        }

        public DatabaseReference RootReference => new DatabaseReference(this, new string[0]);

        public DatabaseReference GetReference(string path)
        {
            return RootReference.Child(path);
        }

        internal JToken Read(string[] path)
        {
            EnsureLoaded();
            JToken node = root;
            foreach (string segment in path)
            {
                node = (node as JObject)?[segment];
                if (node == null) return null;
            }
            return node;
        }

        /// <summary>Applies a set of writes (path, raw value) as one change: stored, saved to the file, then listeners told.</summary>
        internal void Write(IEnumerable<KeyValuePair<string[], JToken>> writes)
        {
            lock (Gate)
            {
                EnsureLoaded();
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var paths = new List<string>();
                foreach (KeyValuePair<string[], JToken> write in writes)
                {
                    Put(write.Key, Normalize(write.Value, now));
                    paths.Add(string.Join("/", write.Key));
                }
                Save();
                Console.WriteLine("[Firebase.Database] saved " + string.Join(", ", paths.Take(4)) + (paths.Count > 4 ? " (+" + (paths.Count - 4) + " more)" : "") + " to " + Path.GetFileName(file));
                Notify();
            }
        }

        internal void HoldOnDisconnect(string[] path, JToken value)
        {
            lock (Gate) onDisconnect.Add(new KeyValuePair<string[], JToken>(path, value));
        }

        private void ApplyOnDisconnect()
        {
            lock (Gate)
            {
                if (onDisconnect.Count == 0) return;
                var writes = onDisconnect.ToArray();
                onDisconnect.Clear();
                Write(writes);
            }
        }

        private void Put(string[] path, JToken value)
        {
            if (path.Length == 0)
            {
                root = value;
                return;
            }
            if (value == null)
            {
                // A removal drops the node, then every parent left empty, as empty nodes are not kept.
                var parents = new List<JObject>();
                JToken node = root;
                for (int i = 0; i < path.Length - 1; i++)
                {
                    if (!(node is JObject parent)) return;
                    parents.Add(parent);
                    node = parent[path[i]];
                }
                if (!(node is JObject last)) return;
                last.Remove(path[path.Length - 1]);
                parents.Add(last);
                for (int i = parents.Count - 1; i >= 0 && parents[i].Count == 0; i--)
                {
                    if (i == 0) root = null;
                    else parents[i - 1].Remove(path[i - 1]);
                }
                return;
            }
            if (!(root is JObject)) root = new JObject();
            JObject container = (JObject)root;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(container[path[i]] is JObject next))
                    container[path[i]] = next = new JObject();
                container = next;
            }
            container[path[path.Length - 1]] = value;
        }

        private void EnsureLoaded()
        {
            lock (Gate)
            {
                if (loaded) return;
                loaded = true;
                try
                {
                    if (File.Exists(file))
                        root = Normalize(JToken.Parse(File.ReadAllText(file)), 0);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[Firebase.Database] Unreadable database file " + file + ": " + e.Message);
                }
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + ".tmp";
            File.WriteAllText(temp, root == null ? "null" : root.ToString(Formatting.None));
            File.Move(temp, file, true);
        }

        /// <summary>Turns a written value into the stored form: arrays become objects keyed "0".."n", nulls and empty nodes vanish, server timestamps are filled in.</summary>
        internal static JToken Normalize(JToken value, long now)
        {
            if (value == null) return null;
            switch (value.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Object:
                {
                    var source = (JObject)value;
                    if (source.Count == 1 && (string)(source[".sv"] as JValue) == "timestamp")
                        return new JValue(now);
                    var result = new JObject();
                    foreach (JProperty property in source.Properties())
                    {
                        JToken child = Normalize(property.Value, now);
                        if (child != null) result[property.Name] = child;
                    }
                    return result.Count == 0 ? null : result;
                }
                case JTokenType.Array:
                {
                    var result = new JObject();
                    var items = (JArray)value;
                    for (int i = 0; i < items.Count; i++)
                    {
                        JToken child = Normalize(items[i], now);
                        if (child != null) result[i.ToString()] = child;
                    }
                    return result.Count == 0 ? null : result;
                }
                case JTokenType.Integer:
                    return new JValue(value.Value<long>());
                case JTokenType.Boolean:
                    return new JValue((bool)value);
                case JTokenType.String:
                    return new JValue((string)value);
                case JTokenType.Float:
                {
                    double number = value.Value<double>();
                    if (number == Math.Floor(number) && Math.Abs(number) < 9e15) return new JValue((long)number);
                    return new JValue(number);
                }
                default:
                    return new JValue(value.ToString());
            }
        }

        internal static JToken FromObject(object value)
        {
            if (value == null) return null;
            return value as JToken ?? JToken.FromObject(value);
        }

        /// <summary>Key order: keys that are 32-bit integers first, by number, then the rest by text.</summary>
        internal static int CompareKeys(string a, string b)
        {
            bool aNumber = int.TryParse(a, out int aValue) && aValue.ToString() == a;
            bool bNumber = int.TryParse(b, out int bValue) && bValue.ToString() == b;
            if (aNumber && bNumber) return aValue.CompareTo(bValue);
            if (aNumber != bNumber) return aNumber ? -1 : 1;
            return string.CompareOrdinal(a, b);
        }

        /// <summary>Value order for queries: missing, false, true, numbers, strings, then objects.</summary>
        internal static int CompareValues(JToken a, JToken b)
        {
            int rankA = Rank(a), rankB = Rank(b);
            if (rankA != rankB) return rankA.CompareTo(rankB);
            if (rankA == 3) return a.Value<double>().CompareTo(b.Value<double>());
            if (rankA == 4) return string.CompareOrdinal((string)a, (string)b);
            return 0;
        }

        private static int Rank(JToken value)
        {
            if (value == null) return 0;
            switch (value.Type)
            {
                case JTokenType.Boolean: return (bool)value ? 2 : 1;
                case JTokenType.Integer:
                case JTokenType.Float: return 3;
                case JTokenType.String: return 4;
                default: return 5;
            }
        }

        internal void AddListener(Listener listener)
        {
            lock (Gate)
            {
                EnsureLoaded();
                listeners.Add(listener);
                // A new listener hears the current state once: the whole value, or every present child.
                listener.Current = listener.Query.Evaluate(out listener.Order);
                if (listener.Kind == Listener.Value)
                    listener.Post(new DataSnapshot(listener.Query.Reference, listener.Current, listener.Order));
                else if (listener.Kind == Listener.ChildAdded)
                    foreach (string key in listener.Order)
                        listener.Post(new DataSnapshot(listener.Query.Reference.Child(key), listener.Current[key], null));
            }
        }

        internal void RemoveListener(Query query, int kind, Delegate handler)
        {
            lock (Gate)
            {
                int index = listeners.FindIndex(l => l.Kind == kind && l.Handler.Equals(handler) && l.Query.Spec == query.Spec);
                if (index < 0) return;
                listeners[index].Active = false;
                listeners.RemoveAt(index);
            }
        }

        private void Notify()
        {
            foreach (Listener listener in listeners)
            {
                JToken before = listener.Current;
                JToken after = listener.Query.Evaluate(out List<string> order);
                if (JToken.DeepEquals(before, after)) continue;
                listener.Current = after;
                listener.Order = order;
                if (listener.Kind == Listener.Value)
                {
                    listener.Post(new DataSnapshot(listener.Query.Reference, after, order));
                }
                else if (listener.Kind == Listener.ChildAdded)
                {
                    foreach (string key in order)
                        if ((before as JObject)?[key] == null)
                            listener.Post(new DataSnapshot(listener.Query.Reference.Child(key), after[key], null));
                }
                else if (before is JObject old)
                {
                    foreach (JProperty property in old.Properties())
                        if ((after as JObject)?[property.Name] == null)
                            listener.Post(new DataSnapshot(listener.Query.Reference.Child(property.Name), property.Value, null));
                }
            }
        }

        internal sealed class Listener
        {
            public const int Value = 0, ChildAdded = 1, ChildRemoved = 2;
            public Query Query;
            public int Kind;
            public Delegate Handler;
            public JToken Current;
            public List<string> Order;
            public volatile bool Active = true;

            /// <summary>Listener events run on the engine's main thread, as the SDK delivers them.</summary>
            public void Post(DataSnapshot snapshot)
            {
                UnityEngine.Headless.Engine.Post(() =>
                {
                    if (!Active) return;
                    if (Kind == Value) ((EventHandler<ValueChangedEventArgs>)Handler)(Query, new ValueChangedEventArgs(snapshot));
                    else ((EventHandler<ChildChangedEventArgs>)Handler)(Query, new ChildChangedEventArgs(snapshot));
                });
            }
        }
    }

    public class Query
    {
        internal readonly FirebaseDatabase Database;
        internal readonly string[] Path;
        private string orderChild;
        private JToken startAt;
        private JToken equalTo;
        private int limitToLast;

        internal Query(FirebaseDatabase database, string[] path)
        {
            Database = database;
            Path = path;
        }

        internal DatabaseReference Reference => new DatabaseReference(Database, Path);

        internal string Spec => string.Join("/", Path) + "|" + orderChild + "|" + startAt?.ToString(Formatting.None) + "|"
            + equalTo?.ToString(Formatting.None) + "|" + limitToLast;

        public Query OrderByChild(string path)
        {
            Query query = Copy();
            query.orderChild = path;
            return query;
        }

        public Query StartAt(double value)
        {
            Query query = Copy();
            query.startAt = new JValue(value);
            return query;
        }

        public Query EqualTo(bool value)
        {
            Query query = Copy();
            query.equalTo = new JValue(value);
            return query;
        }

        public Query LimitToLast(int limit)
        {
            Query query = Copy();
            query.limitToLast = limit;
            return query;
        }

        public Task<DataSnapshot> GetValueAsync()
        {
            DataSnapshot snapshot;
            // The stub reads only the local tree, so this task never fails, whereas the SDK's task
            // can fail when the server denies the read.
            lock (Database.Gate) snapshot = new DataSnapshot(Reference, Evaluate(out List<string> order), order);
            return Task.Run(() => snapshot);
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            add { Listen(FirebaseDatabase.Listener.Value, value); }
            remove { Database.RemoveListener(this, FirebaseDatabase.Listener.Value, value); }
        }

        public event EventHandler<ChildChangedEventArgs> ChildAdded
        {
            add { Listen(FirebaseDatabase.Listener.ChildAdded, value); }
            remove { Database.RemoveListener(this, FirebaseDatabase.Listener.ChildAdded, value); }
        }

        public event EventHandler<ChildChangedEventArgs> ChildRemoved
        {
            add { Listen(FirebaseDatabase.Listener.ChildRemoved, value); }
            remove { Database.RemoveListener(this, FirebaseDatabase.Listener.ChildRemoved, value); }
        }

        private void Listen(int kind, Delegate handler)
        {
            if (handler == null) return;
            Database.AddListener(new FirebaseDatabase.Listener { Query = this, Kind = kind, Handler = handler });
        }

        private Query Copy()
        {
            return new Query(Database, Path) { orderChild = orderChild, startAt = startAt, equalTo = equalTo, limitToLast = limitToLast };
        }

        /// <summary>The query's result on the stored data (a copy), and its children's keys in query order. Call under the database lock.</summary>
        internal JToken Evaluate(out List<string> order)
        {
            JToken node = Database.Read(Path);
            JObject children = node as JObject;
            if (children == null)
            {
                order = new List<string>();
                return node?.DeepClone();
            }
            string[] orderPath = orderChild?.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Func<JToken, JToken> orderValue = child =>
            {
                foreach (string segment in orderPath)
                    child = (child as JObject)?[segment];
                return child;
            };
            List<JProperty> matches = children.Properties().ToList();
            if (orderPath == null)
            {
                matches.Sort((a, b) => FirebaseDatabase.CompareKeys(a.Name, b.Name));
            }
            else
            {
                matches.Sort((a, b) =>
                {
                    int byValue = FirebaseDatabase.CompareValues(orderValue(a.Value), orderValue(b.Value));
                    return byValue != 0 ? byValue : FirebaseDatabase.CompareKeys(a.Name, b.Name);
                });
                if (startAt != null) matches = matches.Where(p => FirebaseDatabase.CompareValues(orderValue(p.Value), startAt) >= 0).ToList();
                if (equalTo != null) matches = matches.Where(p => FirebaseDatabase.CompareValues(orderValue(p.Value), equalTo) == 0).ToList();
            }
            if (limitToLast > 0 && matches.Count > limitToLast) matches = matches.Skip(matches.Count - limitToLast).ToList();
            order = matches.Select(p => p.Name).ToList();
            if (matches.Count == 0 && (orderPath != null || limitToLast > 0)) return null;
            var result = new JObject();
            foreach (JProperty property in matches) result[property.Name] = property.Value.DeepClone();
            return result;
        }
    }

    public sealed class DatabaseReference : Query
    {
        private static readonly object pushGate = new object();
        private static long lastPushTime;
        private static readonly byte[] lastPushRandom = new byte[12];

        internal DatabaseReference(FirebaseDatabase database, string[] path) : base(database, path)
        {
        }

        public string Key => Path.Length == 0 ? null : Path[Path.Length - 1];

        public DatabaseReference Child(string path)
        {
            // Segments are not checked for the characters the Realtime Database forbids in keys
            // (".", "#", "$", "[" and "]"); the SDK rejects such a path with an exception, but
            // this stub accepts it.
            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return new DatabaseReference(Database, Path.Concat(segments).ToArray());
        }

        /// <summary>A child with a new unique key; keys made later sort after earlier ones.</summary>
        public DatabaseReference Push()
        {
            const string alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
            var key = new char[20];
            lock (pushGate)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now != lastPushTime)
                {
                    lastPushTime = now;
                    System.Security.Cryptography.RandomNumberGenerator.Fill(lastPushRandom);
                    for (int i = 0; i < lastPushRandom.Length; i++) lastPushRandom[i] %= 64;
                }
                else
                {
                    // Within one millisecond the random part counts up, so keys stay in order.
                    int i = lastPushRandom.Length - 1;
                    for (; i >= 0 && lastPushRandom[i] == 63; i--) lastPushRandom[i] = 0;
                    if (i >= 0) lastPushRandom[i]++;
                }
                for (int i = 7; i >= 0; i--, now /= 64) key[i] = alphabet[(int)(now % 64)];
                for (int i = 0; i < 12; i++) key[8 + i] = alphabet[lastPushRandom[i]];
            }
            return Child(new string(key));
        }

        public Task SetValueAsync(object value)
        {
            return WriteAsync(() => new[] { new KeyValuePair<string[], JToken>(Path, FirebaseDatabase.FromObject(value)) });
        }

        public Task SetRawJsonValueAsync(string jsonValue)
        {
            return WriteAsync(() => new[] { new KeyValuePair<string[], JToken>(Path, JToken.Parse(jsonValue)) });
        }

        /// <summary>Writes each entry at its path below this reference; a key may hold several levels ("a/b/c").</summary>
        public Task UpdateChildrenAsync(IDictionary<string, object> update)
        {
            return WriteAsync(() => update.Select(entry => new KeyValuePair<string[], JToken>(Child(entry.Key).Path, FirebaseDatabase.FromObject(entry.Value))).ToArray());
        }

        public Task RemoveValueAsync()
        {
            return WriteAsync(() => new[] { new KeyValuePair<string[], JToken>(Path, null) });
        }

        public OnDisconnect OnDisconnect()
        {
            return new OnDisconnect(this);
        }

        public override string ToString()
        {
            return Path.Length == 0 ? Database.Url : Database.Url + "/" + string.Join("/", Path.Select(Uri.EscapeDataString));
        }

        private Task WriteAsync(Func<KeyValuePair<string[], JToken>[]> writes)
        {
            try
            {
                // No security rules are checked, so every write is accepted and PermissionDenied
                // never occurs here; against the server, a rejected write fails the returned task.
                Database.Write(writes());
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
            // The server's acknowledgement comes back after a round trip, never within the caller's own frame.
            return Task.Delay(WriteAcknowledgeMilliseconds);
        }

        private const int WriteAcknowledgeMilliseconds = 20;
    }

    public sealed class OnDisconnect
    {
        private readonly DatabaseReference reference;

        internal OnDisconnect(DatabaseReference reference)
        {
            this.reference = reference;
        }

        /// <summary>Held until the program ends, then written.</summary>
        public Task SetValue(object value)
        {
            reference.Database.HoldOnDisconnect(reference.Path, FirebaseDatabase.FromObject(value));
            return Task.Run(() => { });
        }
    }

    public sealed class DataSnapshot
    {
        private readonly DatabaseReference reference;
        private readonly JToken node;
        private readonly List<string> order;

        internal DataSnapshot(DatabaseReference reference, JToken node, List<string> order)
        {
            this.reference = reference;
            this.node = node;
            this.order = order;
        }

        public string Key => reference.Key;
        public bool Exists => node != null;
        public long ChildrenCount => (node as JObject)?.Count ?? 0;

        /// <summary>Dictionary&lt;string, object&gt;, List&lt;object&gt; for a node keyed like an array, long, double, string or bool; null when absent.</summary>
        public object Value => ToValue(node);

        public IEnumerable<DataSnapshot> Children
        {
            get
            {
                if (!(node is JObject children)) return Enumerable.Empty<DataSnapshot>();
                IEnumerable<string> keys = order != null && order.Count == children.Count
                    ? order
                    : children.Properties().Select(p => p.Name).OrderBy(k => k, Comparer<string>.Create(FirebaseDatabase.CompareKeys));
                return keys.Select(k => new DataSnapshot(reference.Child(k), children[k], null)).ToList();
            }
        }

        public DataSnapshot Child(string path)
        {
            JToken child = node;
            foreach (string segment in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                child = (child as JObject)?[segment];
            return new DataSnapshot(reference.Child(path), child, null);
        }

        public bool HasChild(string path)
        {
            return Child(path).Exists;
        }

        public string GetRawJsonValue()
        {
            return node == null ? null : JsonConvert.SerializeObject(ToValue(node));
        }

        private static object ToValue(JToken token)
        {
            if (token == null) return null;
            if (token is JObject children)
            {
                // Children keyed 0..n (more than half of the indexes present) read back as a list, as arrays were written.
                int max = -1;
                bool arrayLike = true;
                foreach (JProperty property in children.Properties())
                {
                    if (!int.TryParse(property.Name, out int index) || index < 0 || index.ToString() != property.Name) { arrayLike = false; break; }
                    max = Math.Max(max, index);
                }
                if (arrayLike && max < 2 * children.Count)
                {
                    var list = new List<object>(new object[max + 1]);
                    foreach (JProperty property in children.Properties()) list[int.Parse(property.Name)] = ToValue(property.Value);
                    return list;
                }
                var map = new Dictionary<string, object>();
                foreach (JProperty property in children.Properties()) map[property.Name] = ToValue(property.Value);
                return map;
            }
            return ((JValue)token).Value;
        }
    }
}
