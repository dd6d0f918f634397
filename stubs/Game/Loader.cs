// Stands in for the game's loader and bookkeeping: scenes, the add-on loader that starts [KSPAddon] classes,
// the loaded assemblies, events, cfg files, settings, input locks and screen messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -3, AllGameScenes = -4, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string path, url, name;
        public LoadedAssembly(Assembly assembly, string path, string name) { this.assembly = assembly; this.path = path; this.name = name; url = name; }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

/// <summary>Stub only: the game's scene changes, starting the [KSPAddon] classes of the loaded assemblies.</summary>
public static class AddonLoader
{
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();

    public static void Enter(GameScenes scene)
    {
        HighLogic.LoadedScene = scene;
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            foreach (Type t in a.assembly.GetTypes())
            {
                KSPAddon at = t.GetCustomAttribute<KSPAddon>();
                // Startup values are matched to scenes by number (Flight 7 is FLIGHT 7), so
                // Instantly and AllGameScenes, being negative, never match and never start here.
                // The game starts Instantly add-ons at load and AllGameScenes ones in each game
                // scene.
                if (at == null || !typeof(MonoBehaviour).IsAssignableFrom(t) || (int)at.startup != (int)scene && at.startup != KSPAddon.Startup.EveryScene) continue;
                if (at.once && !startedOnce.Add(t)) continue;
                new GameObject(t.Name).AddComponent(t);
            }
    }

    /// <summary>Announces the next scene, then unloads this one's objects.</summary>
    public static void Leave(GameScenes next)
    {
        GameEvents.onGameSceneLoadRequested.Fire(next);
        Frames.UnloadScene();
        HighLogic.LoadedScene = next;
    }
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static Game CurrentGame = new Game();
}

public class Game { public GameParameters Parameters = new GameParameters(); }

public class GameParameters
{
    public DifficultyParams Difficulty = new DifficultyParams();
    public class DifficultyParams { public bool IndestructibleFacilities; }
}

public static class KSPUtil
{
    /// <summary>
    /// This points at the running program's base directory, not at the game's install folder as in
    /// the game.
    /// </summary>
    public static string ApplicationRootPath = AppContext.BaseDirectory;
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<Part> onPartDie = new EventData<Part>();
    public static readonly EventData<DestructibleBuilding> OnKSCStructureCollapsing = new EventData<DestructibleBuilding>();
}

/// <summary>The game's cfg text: NAME { key = value ... } blocks, // comments.</summary>
public class ConfigNode
{
    public class Value { public string name, value; public Value(string n, string v) { name = n; value = v; } }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public static ConfigNode Load(string path) { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int cut = line.IndexOf("//", StringComparison.Ordinal);
            if (cut >= 0) line = line.Substring(0, cut);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int eq = head.IndexOf('=');
                    if (eq >= 0) { open.Peek().AddValue(head.Substring(0, eq).Trim(), head.Substring(eq + 1).Trim()); pending = null; }
                    else pending = head;
                }
                if (brace < 0) break;
                if (line[brace] == '{') { ConfigNode n = open.Peek().AddNode(pending ?? ""); open.Push(n); pending = null; }
                else if (open.Count > 1) open.Pop();
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }

    public ConfigNode AddNode(string name) { ConfigNode n = new ConfigNode(name); nodes.Add(n); return n; }
    public void AddValue(string name, object value) { values.Add(new Value(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))); }
    public bool HasNode(string name) { return GetNode(name) != null; }
    public bool HasValue(string name) { return GetValue(name) != null; }
    public ConfigNode GetNode(string name) { return nodes.Find(n => n.name == name); }
    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(n => n.name == name).ToArray(); }
    public string GetValue(string name) { Value v = values.Find(x => x.name == name); return v != null ? v.value : null; }
    public bool TryGetValue(string name, ref string value) { string v = GetValue(name); if (v == null) return false; value = v; return true; }
    public bool TryGetValue(string name, ref bool value) { bool b; if (!bool.TryParse(GetValue(name), out b)) return false; value = b; return true; }
    public bool TryGetValue(string name, ref int value) { int i; if (!int.TryParse(GetValue(name), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out i)) return false; value = i; return true; }
    public bool TryGetValue(string name, ref float value) { float f; if (!float.TryParse(GetValue(name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) return false; value = f; return true; }
    public bool TryGetValue(string name, ref double value) { double d; if (!double.TryParse(GetValue(name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return false; value = d; return true; }
    public void SetValue(string name, string value, bool createIfNotFound = false)
    {
        Value v = values.Find(x => x.name == name);
        if (v != null) v.value = value; else if (createIfNotFound) AddValue(name, value);
    }

    public override string ToString()
    {
        StringBuilder b = new StringBuilder();
        Write(b, "");
        return b.ToString();
    }

    void Write(StringBuilder b, string indent)
    {
        foreach (Value v in values) b.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            b.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(b, indent + "\t");
            b.Append(indent).Append("}\n");
        }
    }

    public bool Save(string path) { File.WriteAllText(path, ToString()); return true; }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    /// <summary>Stub only: what was posted, in order.</summary>
    public static readonly List<string> Posted = new List<string>();
    /// <summary>
    /// Duration and style are ignored and nothing is drawn, whereas the game shows the message on
    /// screen for the given time.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) { Posted.Add(message); Debug.Log("[screen] " + message); }
}

[Flags]
public enum ControlTypes : ulong { None = 0, All = ulong.MaxValue }

public static class InputLockManager
{
    /// <summary>Stub only: the locks held, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();
    public static bool IsLocked(ControlTypes kinds)
    {
        foreach (ControlTypes held in Locks.Values) if ((held & kinds) != 0) return true;
        return false;
    }
}

public class KeyBinding
{
    public KeyCode primary;
    public KeyBinding(KeyCode primary) { this.primary = primary; }
    /// <summary>
    /// Only the primary key is read, whereas the game's bindings also have a secondary key.
    /// </summary>
    public bool GetKey() { return Input.GetKey(primary); }
    public bool GetKeyDown() { return Input.GetKeyDown(primary); }
}

public static class GameSettings
{
    public static KeyBinding MODIFIER_KEY = new KeyBinding(KeyCode.LeftAlt);
}
