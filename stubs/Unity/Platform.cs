// Stand-in for UnityEngine's platform side: Application, Debug, PlayerPrefs, SystemInfo, Input, Resources, JsonUtility...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine;

public static class Application
{
    static string data = Path.Combine(AppContext.BaseDirectory, "UserData");
    /// <summary>
    /// isEditor is a settable value that starts true, while Unity's is read-only and reports
    /// whether the code runs inside the Editor.
    /// </summary>
    public static bool isEditor { get; set; } = true;
    public static string version { get; set; } = "1.0.0";
    /// <summary>
    /// isMobilePlatform is fixed at false here, while Unity returns true on phones and tablets.
    /// </summary>
    public static bool isMobilePlatform => false;
    public static int targetFrameRate { get; set; } = -1;
    // Host side: set once Quit was called.
    public static bool quitRequested { get; set; }
    /// <summary>
    /// persistentDataPath can be set here, unlike Unity's read-only property. Setting it also drops
    /// the loaded PlayerPrefs and the device id, so both are read again from the new folder the
    /// next time they are used.
    /// </summary>
    public static string persistentDataPath { get => data; set => (data, PlayerPrefs.prefs, SystemInfo.id) = (value, null, null); }
    public static void OpenURL(string url) => Debug.Write("[OpenURL] " + url);
    /// <summary>
    /// Quit here does not check isEditor: the first call sends OnApplicationQuit, and any later
    /// call only logs. Unity ignores Quit in the Editor.
    /// </summary>
    public static void Quit()
    {
        Debug.Write("[Quit]");
        if (quitRequested) return;
        quitRequested = true;
        Frames.SendApplicationMessage("OnApplicationQuit");
    }
}

public static class Debug
{
    // Host side: every printed line.
    public static event Action<string> onLog;
    public static void Log(object message) => Write(message?.ToString() ?? "Null");
    public static void LogWarning(object message) => Write("[Warning] " + message);
    public static void LogError(object message) => Write("[Error] " + message);
    public static void LogException(Exception exception) => Write("[Exception] " + exception);
    internal static void Write(string s) { Console.WriteLine(s); onLog?.Invoke(s); }
}

// Kept in PlayerPrefs.json in persistentDataPath, written on every change.
public static class PlayerPrefs
{
    internal static Dictionary<string, object> prefs;
    static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
    static Dictionary<string, object> P => prefs ??= File.Exists(FilePath)
        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
        : new();
    public static int GetInt(string key, int defaultValue = 0) => P.TryGetValue(key, out var v) && v is long n ? (int)n : defaultValue;
    public static void SetInt(string key, int value) => Set(key, (long)value);
    public static void SetString(string key, string value) => Set(key, value);
    static void Set(string key, object value) { P[key] = value; Save(); }
    public static void Save() { Directory.CreateDirectory(Application.persistentDataPath); File.WriteAllText(FilePath, JsonConvert.SerializeObject(P)); }
}

public static class SystemInfo
{
    internal static string id;
    // Made once per data folder and kept there.
    public static string deviceUniqueIdentifier
    {
        get
        {
            var f = Path.Combine(Application.persistentDataPath, "device_id.txt");
            if (id != null || File.Exists(f)) return id ??= File.ReadAllText(f);
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(f, id = Guid.NewGuid().ToString("N"));
            return id;
        }
    }
}

public static class GUIUtility
{
    static string buffer;
    /// <summary>
    /// The copy buffer is only a string kept in memory, never the system clipboard that Unity uses.
    /// It reads as empty until something sets it.
    /// </summary>
    public static string systemCopyBuffer { get => buffer ?? ""; set => buffer = value; }
}

public enum KeyCode { LeftAlt }

public static class Input
{
    static volatile bool pending, finger, stroke;
    static readonly HashSet<KeyCode> held = new();
    public static bool anyKeyDown { get; private set; }
    public static int touchCount { get; private set; }
    public static bool GetKey(KeyCode key) => held.Contains(key);
    // Host side: a key press makes anyKeyDown true for the next frame.
    public static void SimulateKeyDown() => pending = true;
    public static void SetKey(KeyCode key, bool down) { if (!down) held.Remove(key); else if (held.Add(key)) pending = true; }
    // Host side: a finger held on screen from down until up; a pen stroke touches the screen for the next frame.
    public static void SetTouch(bool down) => finger = down;
    public static void SimulateStroke() => stroke = true;
    internal static void NewFrame() { anyKeyDown = pending; touchCount = finger || stroke ? 1 : 0; pending = stroke = false; }
    internal static void Clear() { held.Clear(); pending = anyKeyDown = finger = stroke = false; touchCount = 0; }
}

// Reads Resources/<path>.json (ScriptableObject) or Resources/<path>.<any> (TextAsset) beside the running assembly.
public static class Resources
{
    internal static readonly Dictionary<string, Object> cache = new();
    public static T Load<T>(string path) where T : Object
    {
        var key = typeof(T).Name + "/" + path;
        if (cache.TryGetValue(key, out var hit) && hit) return (T)hit;
        var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
        var dir = Path.GetDirectoryName(file);
        Object r = null;
        if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) && File.Exists(file + ".json"))
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file + ".json"), r = ScriptableObject.CreateInstance(typeof(T)));
        else if (typeof(T) == typeof(TextAsset) && Directory.Exists(dir))
        {
            var f = Directory.EnumerateFiles(dir, Path.GetFileName(file) + ".*").FirstOrDefault();
            if (f != null) r = new TextAsset(File.ReadAllBytes(f));
        }
        if (r == null) return null;
        r.name = Path.GetFileName(path);
        return (T)(cache[key] = r);
    }
}

public class TextAsset(byte[] bytes) : Object
{
    public byte[] bytes { get; } = bytes;
}

public static class JsonUtility
{
    static readonly JsonSerializerSettings settings = new()
    {
        ContractResolver = new UnityFields(),
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
    };

    // Fills public fields and [SerializeField] private ones, like Unity's serializer.
    public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, settings);

    sealed class UnityFields : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type t)
        {
            if (t.IsValueType) return base.GetSerializableMembers(t); // Vector2, Color...
            var r = new List<MemberInfo>();
            for (; t != null && t != typeof(object); t = t.BaseType)
                r.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly));
            return r;
        }
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
        {
            var p = base.CreateProperty(member, ms);
            p.Readable = p.Writable = true;
            return p;
        }
    }
}

public static class Random
{
    static readonly System.Random r = new();
    public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? r.Next(minInclusive, maxExclusive) : minInclusive;
}

// Inspector attributes: metadata only.
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
public sealed class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; }
