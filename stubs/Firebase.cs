// Stand-in for the Firebase Unity SDK (Firebase App, Firebase.Auth, Firebase.Firestore): plain
// working replacement so the game's scripts build and run outside Unity. Dependencies are always
// available. As the SDK keeps the signed-in user on the device, the anonymous user's uid is kept in
// firebase_user.txt under Application.persistentDataPath. Firestore is a store in this process (values
// normalized as Firestore stores them: whole numbers as long, fractions as double, maps and lists),
// kept in firestore.json there: {"collection": {"document id": {fields}}}, a Timestamp written as
// {"$timestamp": "ISO 8601 UTC"}. The file is read when the store is first used and written after
// each change, so an operator may edit it between runs. Every call returns a completed or faulted Task.
// Host calls: FirebaseAuth.Reset(), FirebaseFirestore.Reset().

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
    /// <summary>
    /// Auth and Firestore each keep their state on a DefaultInstance, and the host's Reset calls
    /// replace it. Every Firestore reference is reached through Collection, whose first call loads
    /// the save file. The references and queries it hands out look up the shared Collections map
    /// under Gate on each call. Writes build a new field map, save the file, and then call
    /// listeners outside the lock. FirestoreValues turns game objects into the stored form on the
    /// way in, and back into typed values on the way out.
    /// </summary>
    public enum DependencyStatus
    {
        Available
    }

    public sealed class FirebaseApp
    {
        private FirebaseApp()
        {
        }

        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            return Task.FromResult(DependencyStatus.Available);
        }
    }
}

namespace Firebase.Auth
{
    public sealed class FirebaseUser
    {
        internal FirebaseUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; }
    }

    public sealed class AuthResult
    {
        internal AuthResult(FirebaseUser user)
        {
            User = user;
        }

        public FirebaseUser User { get; }
    }

    public sealed class FirebaseAuth
    {
        public static FirebaseAuth DefaultInstance { get; private set; } = new FirebaseAuth();

        public FirebaseUser CurrentUser { get; private set; }

        /// <summary>Host call: signed out; the next sign-in takes the user kept on the device, or a fresh uid.</summary>
        public static void Reset()
        {
            DefaultInstance = new FirebaseAuth();
        }

        // An anonymous user already signed in, or kept on the device, is returned again, as Firebase does.
        public Task<AuthResult> SignInAnonymouslyAsync()
        {
            if (CurrentUser == null)
            {
                string file = Path.Combine(Application.persistentDataPath, "firebase_user.txt");
                string uid = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                if (uid.Length == 0)
                {
                    uid = Guid.NewGuid().ToString("N").Substring(0, 28);
                    Directory.CreateDirectory(Application.persistentDataPath);
                    File.WriteAllText(file, uid);
                }
                CurrentUser = new FirebaseUser(uid);
            }
            return Task.FromResult(new AuthResult(CurrentUser));
        }
    }
}

namespace Firebase.Firestore
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class FirestoreDataAttribute : Attribute
    {
    }

    /// <summary>
    /// The SDK's attribute can also take a name to store a member under; this one takes none, so
    /// Members always stores a member under its C# name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class FirestorePropertyAttribute : Attribute
    {
    }

    public struct Timestamp
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // 100 ns ticks since the Unix epoch; the default value is the epoch itself.
        private readonly long ticks;

        private Timestamp(long ticks)
        {
            this.ticks = ticks;
        }

        public static Timestamp GetCurrentTimestamp() => FromDateTime(DateTime.UtcNow);

        public static Timestamp FromDateTime(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Timestamp.FromDateTime needs a UTC DateTime", nameof(dateTime));
            return new Timestamp(dateTime.Ticks - Epoch.Ticks);
        }

        public DateTime ToDateTime() => new DateTime(Epoch.Ticks + ticks, DateTimeKind.Utc);

        public int CompareTo(Timestamp other) => ticks.CompareTo(other.ticks);
    }

    public sealed class SetOptions
    {
        private SetOptions()
        {
        }

        public static SetOptions MergeAll { get; } = new SetOptions();

        /// <summary>Only the named top-level fields of the data are written; the others are left as stored.</summary>
        public static SetOptions MergeFields(params string[] fields) => new SetOptions { Fields = fields };

        internal string[] Fields { get; private set; }
    }

    public sealed class FieldValue
    {
        private FieldValue(object increment)
        {
            IncrementBy = increment;
        }

        internal object IncrementBy { get; }

        /// <summary>
        /// Only a long increment is offered here; the SDK's FieldValue also has a double Increment,
        /// Delete, ServerTimestamp, ArrayUnion and ArrayRemove.
        /// </summary>
        public static FieldValue Increment(long value) => new FieldValue(value);
    }

    public sealed class ListenerRegistration
    {
        private readonly Action stop;

        internal ListenerRegistration(Action stop)
        {
            this.stop = stop;
        }

        public void Stop() => stop();
    }

    public sealed class FirebaseFirestore
    {
        public static FirebaseFirestore DefaultInstance { get; private set; } = new FirebaseFirestore();

        // collection path -> document id -> fields. A stored field map is never changed in place:
        // each write stores a new map, so snapshots can keep the one they were given.
        internal readonly Dictionary<string, SortedDictionary<string, Dictionary<string, object>>> Collections =
            new Dictionary<string, SortedDictionary<string, Dictionary<string, object>>>();
        internal readonly Dictionary<string, List<Action<DocumentSnapshot>>> Listeners =
            new Dictionary<string, List<Action<DocumentSnapshot>>>();
        internal readonly object Gate = new object();
        private string file;

        /// <summary>Host call: a store with no listeners, read again from the save folder when first used.</summary>
        public static void Reset()
        {
            DefaultInstance = new FirebaseFirestore();
        }

        public CollectionReference Collection(string path)
        {
            lock (Gate)
            {
                if (file == null)
                {
                    file = Path.Combine(Application.persistentDataPath, "firestore.json");
                    if (File.Exists(file))
                        foreach (var collection in (Dictionary<string, object>)FirestoreValues.FromJson(JsonDocument.Parse(File.ReadAllText(file)).RootElement))
                            Collections[collection.Key] = new SortedDictionary<string, Dictionary<string, object>>(
                                ((Dictionary<string, object>)collection.Value).ToDictionary(d => d.Key, d => (Dictionary<string, object>)d.Value), StringComparer.Ordinal);
                }
            }
            return new CollectionReference(this, path);
        }

        // Called under Gate after each change.
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(FirestoreValues.ToJson(Collections), new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public class Query
    {
        internal readonly FirebaseFirestore Store;
        internal readonly string CollectionPath;
        private readonly List<KeyValuePair<string, object>> equalities;
        private readonly int limit;

        internal Query(FirebaseFirestore store, string collectionPath,
            List<KeyValuePair<string, object>> equalities, int limit)
        {
            Store = store;
            CollectionPath = collectionPath;
            this.equalities = equalities;
            this.limit = limit;
        }

        public Query WhereEqualTo(string fieldPath, object value)
        {
            var more = new List<KeyValuePair<string, object>>(equalities)
            {
                new KeyValuePair<string, object>(fieldPath, FirestoreValues.Normalize(value))
            };
            return new Query(Store, CollectionPath, more, limit);
        }

        public Query Limit(int limit) => new Query(Store, CollectionPath, equalities, limit);

        public Task<QuerySnapshot> GetSnapshotAsync()
        {
            var documents = new List<DocumentSnapshot>();
            lock (Store.Gate)
            {
                if (Store.Collections.TryGetValue(CollectionPath, out var collection))
                {
                    foreach (var pair in collection)
                    {
                        if (limit >= 0 && documents.Count >= limit) break;
                        if (equalities.All(e => FirestoreValues.TryGetPath(pair.Value, e.Key, out object v)
                                                && FirestoreValues.ValuesEqual(v, e.Value)))
                            documents.Add(new DocumentSnapshot(pair.Key, pair.Value));
                    }
                }
            }
            return Task.FromResult(new QuerySnapshot(documents));
        }
    }

    public sealed class CollectionReference : Query
    {
        internal CollectionReference(FirebaseFirestore store, string path)
            : base(store, path, new List<KeyValuePair<string, object>>(), -1)
        {
        }

        public DocumentReference Document(string path) => new DocumentReference(Store, CollectionPath, path);
    }

    public sealed class DocumentReference
    {
        private readonly FirebaseFirestore store;
        private readonly string collectionPath;

        internal DocumentReference(FirebaseFirestore store, string collectionPath, string id)
        {
            this.store = store;
            this.collectionPath = collectionPath;
            Id = id;
        }

        public string Id { get; }

        private string Key => collectionPath + "/" + Id;

        public Task<DocumentSnapshot> GetSnapshotAsync() => Task.FromResult(Snapshot());

        public Task SetAsync(object documentData, SetOptions options = null)
        {
            if (!(FirestoreValues.Normalize(documentData) is Dictionary<string, object> fields))
                throw new ArgumentException("SetAsync needs a map or a [FirestoreData] object", nameof(documentData));
            if (options?.Fields != null)
                fields = fields.Where(pair => options.Fields.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
            Write(old =>
            {
                if ((options == SetOptions.MergeAll || options?.Fields != null) && old != null)
                    return FirestoreValues.Merge(old, fields);
                return FirestoreValues.Merge(new Dictionary<string, object>(), fields);
            });
            return Task.CompletedTask;
        }

        public Task UpdateAsync(IDictionary<string, object> updates)
        {
            bool found = Write(old =>
            {
                if (old == null) return null;
                var fields = (Dictionary<string, object>)FirestoreValues.Copy(old);
                foreach (var pair in updates)
                    FirestoreValues.SetPath(fields, pair.Key, FirestoreValues.Normalize(pair.Value));
                return fields;
            });
            if (!found)
                return Task.FromException(new Exception("No document to update: " + Key));
            return Task.CompletedTask;
        }

        public ListenerRegistration Listen(Action<DocumentSnapshot> callback)
        {
            lock (store.Gate)
            {
                if (!store.Listeners.TryGetValue(Key, out var listeners))
                    store.Listeners[Key] = listeners = new List<Action<DocumentSnapshot>>();
                listeners.Add(callback);
            }
            // The callback runs at once on the calling thread, before Listen returns, and Write
            // calls it again synchronously after each change to this document; the SDK delivers
            // snapshots later, asynchronously.
            callback(Snapshot());
            return new ListenerRegistration(() =>
            {
                lock (store.Gate)
                {
                    if (store.Listeners.TryGetValue(Key, out var listeners))
                        listeners.Remove(callback);
                }
            });
        }

        private DocumentSnapshot Snapshot()
        {
            lock (store.Gate)
            {
                if (store.Collections.TryGetValue(collectionPath, out var collection)
                    && collection.TryGetValue(Id, out var fields))
                    return new DocumentSnapshot(Id, fields);
                return new DocumentSnapshot(Id, null);
            }
        }

        // Replaces the document with change(old fields or null); a null result writes nothing.
        // Listeners hear of the new state after the store is updated. Returns whether it wrote.
        private bool Write(Func<Dictionary<string, object>, Dictionary<string, object>> change)
        {
            DocumentSnapshot snapshot;
            Action<DocumentSnapshot>[] listeners;
            lock (store.Gate)
            {
                if (!store.Collections.TryGetValue(collectionPath, out var collection))
                    store.Collections[collectionPath] = collection =
                        new SortedDictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                collection.TryGetValue(Id, out var old);
                var fields = change(old);
                if (fields == null) return false;
                collection[Id] = fields;
                store.Save();
                snapshot = new DocumentSnapshot(Id, fields);
                listeners = store.Listeners.TryGetValue(Key, out var list) ? list.ToArray() : new Action<DocumentSnapshot>[0];
            }
            foreach (var listener in listeners)
                listener(snapshot);
            return true;
        }
    }

    public sealed class DocumentSnapshot
    {
        private readonly Dictionary<string, object> fields;

        internal DocumentSnapshot(string id, Dictionary<string, object> fields)
        {
            Id = id;
            this.fields = fields;
        }

        public string Id { get; }

        public bool Exists => fields != null;

        public T ConvertTo<T>()
        {
            if (fields == null) return default(T);
            return (T)FirestoreValues.FromStored(fields, typeof(T));
        }

        public bool ContainsField(string path)
        {
            return fields != null && FirestoreValues.TryGetPath(fields, path, out _);
        }

        public T GetValue<T>(string path)
        {
            if (fields == null || !FirestoreValues.TryGetPath(fields, path, out object value))
                throw new InvalidOperationException("Field not found: " + path);
            return (T)FirestoreValues.FromStored(value, typeof(T));
        }
    }

    public sealed class QuerySnapshot
    {
        private readonly List<DocumentSnapshot> documents;

        internal QuerySnapshot(List<DocumentSnapshot> documents)
        {
            this.documents = documents;
        }

        public int Count => documents.Count;

        public DocumentSnapshot this[int index] => documents[index];
    }

    // Conversion between the game's values and the stored form: null, bool, long, double, string,
    // Timestamp, Dictionary<string, object> (maps and [FirestoreData] objects), List<object>.
    internal static class FirestoreValues
    {
        public static object Normalize(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string _:
                case bool _:
                case long _:
                case double _:
                case Timestamp _:
                case FieldValue _:
                    return value;
                case Enum _:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case int _:
                case short _:
                case sbyte _:
                case byte _:
                case ushort _:
                case uint _:
                case ulong _:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case float _:
                case decimal _:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DateTime dateTime:
                    return Timestamp.FromDateTime(dateTime);
                case IDictionary map:
                    var fields = new Dictionary<string, object>();
                    foreach (DictionaryEntry entry in map)
                        fields[(string)entry.Key] = Normalize(entry.Value);
                    return fields;
                case IEnumerable items:
                    var list = new List<object>();
                    foreach (object item in items)
                        list.Add(Normalize(item));
                    return list;
            }
            Type type = value.GetType();
            if (type.GetCustomAttribute<FirestoreDataAttribute>() == null)
                throw new ArgumentException("Firestore cannot store a " + type.Name);
            var result = new Dictionary<string, object>();
            foreach (var member in Members(type))
                result[member.Name] = Normalize(member.Get(value));
            return result;
        }

        public static object FromStored(object value, Type type)
        {
            if (type == typeof(object)) return Copy(value);

            Type nullable = Nullable.GetUnderlyingType(type);
            if (value == null)
            {
                if (type.IsValueType && nullable == null)
                    throw new ArgumentException("Cannot convert null to " + type.Name);
                return null;
            }
            Type target = nullable ?? type;

            if (target.IsEnum && value is long)
                return Enum.ToObject(target, value);
            if (IsNumber(target) && (value is long || value is double))
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            if (target.IsInstanceOfType(value) && !(value is Dictionary<string, object>) && !(value is List<object>))
                return value;
            if (target == typeof(DateTime) && value is Timestamp timestamp)
                return timestamp.ToDateTime();

            if (value is Dictionary<string, object> map)
            {
                if (target.GetCustomAttribute<FirestoreDataAttribute>() != null)
                {
                    object result = Activator.CreateInstance(target, true);
                    foreach (var member in Members(target))
                    {
                        if (map.TryGetValue(member.Name, out object field))
                            member.Set(result, FromStored(field, member.Type));
                    }
                    return result;
                }
                Type dictionaryType = GenericArgumentOf(target, typeof(IDictionary<,>), 1);
                if (dictionaryType != null)
                {
                    var dictionary = (IDictionary)Activator.CreateInstance(
                        target.IsInterface ? typeof(Dictionary<,>).MakeGenericType(typeof(string), dictionaryType) : target);
                    foreach (var pair in map)
                        dictionary[pair.Key] = FromStored(pair.Value, dictionaryType);
                    return dictionary;
                }
            }

            if (value is List<object> items)
            {
                Type elementType = target.IsArray ? target.GetElementType() : GenericArgumentOf(target, typeof(IEnumerable<>), 0);
                if (elementType != null)
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                    foreach (object item in items)
                        list.Add(FromStored(item, elementType));
                    if (target.IsArray)
                    {
                        Array array = Array.CreateInstance(elementType, list.Count);
                        list.CopyTo(array, 0);
                        return array;
                    }
                    if (target.IsInterface || target == list.GetType()) return list;
                }
            }

            throw new ArgumentException("Cannot convert a stored " + value.GetType().Name + " to " + type.Name);
        }

        // The file's form of stored values: maps and lists as they are, a Timestamp as {"$timestamp": ISO 8601}.
        public static object ToJson(object value)
        {
            if (value is IDictionary map)
            {
                var result = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (DictionaryEntry entry in map)
                    result[(string)entry.Key] = ToJson(entry.Value);
                return result;
            }
            if (value is List<object> list)
                return list.Select(ToJson).ToList();
            if (value is Timestamp timestamp)
                return new Dictionary<string, object> { { "$timestamp", timestamp.ToDateTime().ToString("o", CultureInfo.InvariantCulture) } };
            return value;
        }

        public static object FromJson(JsonElement json)
        {
            switch (json.ValueKind)
            {
                case JsonValueKind.Object:
                    if (json.TryGetProperty("$timestamp", out JsonElement iso))
                        return Timestamp.FromDateTime(DateTime.Parse(iso.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                    return json.EnumerateObject().ToDictionary(p => p.Name, p => FromJson(p.Value));
                case JsonValueKind.Array:
                    return json.EnumerateArray().Select(FromJson).ToList();
                case JsonValueKind.String:
                    return json.GetString();
                case JsonValueKind.Number:
                    return json.TryGetInt64(out long whole) ? whole : (object)json.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return json.GetBoolean();
                default:
                    return null;
            }
        }

        // A deep copy of stored maps and lists (other stored values are immutable).
        public static object Copy(object value)
        {
            if (value is Dictionary<string, object> map)
                return map.ToDictionary(pair => pair.Key, pair => Copy(pair.Value));
            if (value is List<object> list)
                return list.Select(Copy).ToList();
            return value;
        }

        // old with fields written over it, maps merged field by field (fields is normalized).
        public static Dictionary<string, object> Merge(Dictionary<string, object> old, Dictionary<string, object> fields)
        {
            var result = (Dictionary<string, object>)Copy(old);
            foreach (var pair in fields)
            {
                result.TryGetValue(pair.Key, out object previous);
                if (pair.Value is Dictionary<string, object> inner)
                    result[pair.Key] = Merge(previous as Dictionary<string, object> ?? new Dictionary<string, object>(), inner);
                else
                    result[pair.Key] = Resolve(pair.Value, previous);
            }
            return result;
        }

        // Sets a dotted field path ("a.b"), making maps on the way as needed.
        public static void SetPath(Dictionary<string, object> fields, string path, object value)
        {
            string[] parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!(fields.TryGetValue(parts[i], out object next) && next is Dictionary<string, object> inner))
                    fields[parts[i]] = inner = new Dictionary<string, object>();
                fields = inner;
            }
            string last = parts[parts.Length - 1];
            fields.TryGetValue(last, out object previous);
            fields[last] = Resolve(value, previous);
        }

        public static bool TryGetPath(Dictionary<string, object> fields, string path, out object value)
        {
            value = null;
            object current = fields;
            foreach (string part in path.Split('.'))
            {
                if (!(current is Dictionary<string, object> map) || !map.TryGetValue(part, out current))
                    return false;
            }
            value = current;
            return true;
        }

        public static bool ValuesEqual(object a, object b)
        {
            if ((a is long || a is double) && (b is long || b is double))
                return Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture);
            if (a is Dictionary<string, object> mapA && b is Dictionary<string, object> mapB)
                return mapA.Count == mapB.Count
                    && mapA.All(pair => mapB.TryGetValue(pair.Key, out object other) && ValuesEqual(pair.Value, other));
            if (a is List<object> listA && b is List<object> listB)
                return listA.Count == listB.Count && listA.Zip(listB, ValuesEqual).All(same => same);
            return Equals(a, b);
        }

        // The value a write leaves in a field: an increment adds to a number already there
        // (long stays long), otherwise the increment's own value is stored.
        private static object Resolve(object value, object previous)
        {
            if (!(value is FieldValue fieldValue)) return value;
            object by = fieldValue.IncrementBy;
            if (previous is long oldLong && by is long byLong)
                return oldLong + byLong;
            if (previous is long || previous is double)
                return Convert.ToDouble(previous, CultureInfo.InvariantCulture) + Convert.ToDouble(by, CultureInfo.InvariantCulture);
            return by;
        }

        private static bool IsNumber(Type type)
        {
            return type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(sbyte)
                || type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong)
                || type == typeof(double) || type == typeof(float) || type == typeof(decimal);
        }

        private static Type GenericArgumentOf(Type type, Type openInterface, int argument)
        {
            var candidates = new[] { type }.Concat(type.GetInterfaces());
            foreach (Type candidate in candidates)
            {
                if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == openInterface)
                {
                    Type[] arguments = candidate.GetGenericArguments();
                    if (openInterface == typeof(IDictionary<,>) && arguments[0] != typeof(string)) return null;
                    return arguments[argument];
                }
            }
            return null;
        }

        private sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        // The [FirestoreProperty] fields and properties of a [FirestoreData] type.
        private static IEnumerable<Member> Members(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                var attribute = property.GetCustomAttribute<FirestorePropertyAttribute>();
                if (attribute == null) continue;
                yield return new Member
                {
                    Name = property.Name,
                    Type = property.PropertyType,
                    Get = property.GetValue,
                    Set = property.SetValue
                };
            }
            foreach (FieldInfo field in type.GetFields(flags))
            {
                var attribute = field.GetCustomAttribute<FirestorePropertyAttribute>();
                if (attribute == null) continue;
                yield return new Member
                {
                    Name = field.Name,
                    Type = field.FieldType,
                    Get = field.GetValue,
                    Set = field.SetValue
                };
            }
        }
    }
}
