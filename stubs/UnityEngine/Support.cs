// Stand-in for Unity's Debug, Application, Screen, PlayerPrefs, JsonUtility, Gizmos and the
// inspector attributes: a plain working replacement so the game's scripts run outside Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// The context object is ignored here; in the Unity editor it picks out the object the
        /// message belongs to.
        /// </summary>
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        /// <summary>
        /// Draws nothing in this stub; Unity shows the line in the Scene view for the given
        /// duration.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public static class Application
    {
        /// <summary>The folder the host chose for saved data.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "game-data");
        /// <summary>True when the program was started with -batchmode (the dedicated server); the host may set it.</summary>
        public static bool isBatchMode { get; set; } = Environment.GetCommandLineArgs().Contains("-batchmode");

        public static void Quit()
        {
            Engine.SendToAll("OnApplicationQuit");
            PlayerPrefs.Save();
            Engine.QuitRequested = true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless the host sets them; Unity's Screen.width and height are
        /// read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; }
        /// <summary>
        /// These drawing calls do nothing in this stub, unlike Unity, which draws gizmos in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    /// <summary>Kept in memory and written as JSON to PlayerPrefs.json under persistentDataPath on Save.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
                    : new Dictionary<string, JsonElement>();
                return values;
            }
        }

        internal static void Unload() => values = null;
        static void Set(string key, object v) => Values[key] = JsonSerializer.SerializeToElement(v);

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number ? (int)e.GetDouble() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : defaultValue;
        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }

    /// <summary>Unity's rules: public and [SerializeField] fields of the object and of nested [Serializable] classes.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : ToNode(obj).ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });
        public static T FromJson<T>(string json)
        {
            var obj = (T)Activator.CreateInstance(typeof(T), true);
            Fill(obj, JsonNode.Parse(json) as JsonObject);
            return obj;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))) yield return f;
        }

        static JsonNode ToNode(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case Enum e: return JsonValue.Create(Convert.ToInt64(e));
                case float f: return JsonValue.Create(f);
                case double d: return JsonValue.Create(d);
                case IConvertible c when v.GetType().IsPrimitive: return JsonValue.Create(Convert.ToInt64(c));
                case IList list:
                    var arr = new JsonArray();
                    foreach (var item in list) arr.Add(ToNode(item));
                    return arr;
            }
            var o = new JsonObject();
            foreach (var f in Fields(v.GetType())) o[f.Name] = ToNode(f.GetValue(v));
            return o;
        }

        static void Fill(object obj, JsonObject node)
        {
            if (node == null) return;
            foreach (var f in Fields(obj.GetType()))
                if (node.TryGetPropertyValue(f.Name, out var n)) f.SetValue(obj, FromNode(n, f.FieldType, f.GetValue(obj)));
        }

        static object FromNode(JsonNode n, Type type, object current)
        {
            if (n == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return n.GetValue<string>();
            if (type == typeof(bool)) return n.GetValue<bool>();
            if (type.IsEnum) return Enum.ToObject(type, n.GetValue<long>());
            if (type.IsPrimitive) return Convert.ChangeType(n.GetValue<double>(), type);
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = ((JsonArray)n).Select(x => FromNode(x, elem, null)).ToList();
                if (type.IsArray) { var a = Array.CreateInstance(elem, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in items) list.Add(x);
                return list;
            }
            object obj = type.IsValueType ? Activator.CreateInstance(type) : current ?? Activator.CreateInstance(type, true);
            Fill(obj, n as JsonObject);
            return obj;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// Header, Tooltip, Range and Min drop their arguments here; Unity's versions keep them in
    /// public fields such as header, tooltip, min and max.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Only the one- and two-type constructors are given, while Unity's RequireComponent also
        /// has a three-type one, so m_Type2 is never set here.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
}
