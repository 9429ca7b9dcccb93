// Stand-in for KSP's game-side API (Assembly-CSharp): vessels and bodies, scenes and game mode, the editor
// ship, game events, screen messages, input locks, research state, resource definitions, config nodes and
// the game database that reads the mod's files under GameData. It keeps what the host and the mod set; the
// game itself is not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class FlightCtrlState
{
    public float mainThrottle;
}

public class CelestialBody
{
    public string bodyName;
    public double Radius = 600000.0;
    public bool ocean = true;
    public Vector3d position;
}

namespace Experience
{
    public class ExperienceTrait
    {
        public string TypeName { get; set; }
    }
}

public class ProtoCrewMember
{
    public string name;
    public Experience.ExperienceTrait experienceTrait;
}

public class Vessel
{
    public Guid id = Guid.NewGuid();
    public string vesselName = "";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public Part referenceTransformPart;
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public CelestialBody mainBody;
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public bool Landed, Splashed, packed, isEVA;
    public string landedAt = "";
    public double altitude, radarAltitude, terrainAltitude, srfSpeed, speedOfSound = 340.0;
    public double staticPressurekPa = 101.325;
    public Vector3d obt_velocity;

    public bool LandedOrSplashed => Landed || Splashed;

    public Part GetReferenceTransformPart() => referenceTransformPart ?? rootPart;

    public List<ProtoCrewMember> GetVesselCrew() => crew;

    internal void CopyStateTo(Vessel other)
    {
        other.mainBody = mainBody;
        other.Landed = Landed;
        other.Splashed = Splashed;
        other.altitude = altitude;
        other.radarAltitude = radarAltitude;
        other.terrainAltitude = terrainAltitude;
        other.srfSpeed = srfSpeed;
        other.speedOfSound = speedOfSound;
        other.staticPressurekPa = staticPressurekPa;
        other.obt_velocity = obt_velocity;
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; set; }
    public static List<Vessel> Vessels { get; } = new List<Vessel>();

    public static bool ForceSetActiveVessel(Vessel v)
    {
        ActiveVessel = v;
        return true;
    }

    /// <summary>Height of a world position above the body's sea level.</summary>
    public static double getAltitudeAtPos(Vector3d position, CelestialBody body) =>
        (position - body.position).magnitude - body.Radius;
}

public class Game
{
    public enum Modes { SANDBOX, CAREER, SCIENCE_SANDBOX }

    public Modes Mode = Modes.SANDBOX;
}

public static class HighLogic
{
    public static bool LoadedSceneIsEditor { get; set; }
    public static bool LoadedSceneIsFlight { get; set; }
    public static Game CurrentGame { get; set; }
    public static GUISkin Skin { get; } = new GUISkin();
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; set; }

    public ShipConstruct ship = new ShipConstruct();
}

public class EventVoid
{
    public delegate void OnEvent();

    private readonly List<OnEvent> _handlers = new List<OnEvent>();

    public void Add(OnEvent handler) => _handlers.Add(handler);

    public void Remove(OnEvent handler) => _handlers.Remove(handler);

    public int Count => _handlers.Count;

    public void Fire()
    {
        foreach (OnEvent h in _handlers.ToArray()) h();
    }
}

public class EventData<T>
{
    private readonly List<Action<T>> _handlers = new List<Action<T>>();

    public void Add(Action<T> handler) => _handlers.Add(handler);

    public void Remove(Action<T> handler) => _handlers.Remove(handler);

    public void Fire(T data)
    {
        foreach (Action<T> h in _handlers.ToArray()) h(data);
    }
}

public enum FlightEvents { STAGESEPARATION, STAGEACTIVATED }

public class EventReport
{
    public FlightEvents eventType;
    public Part origin;
    public string msg, other, sender;
    public int stage;
    public float param;

    public EventReport(FlightEvents type, Part eventCreator, string name, string otherName, int stageNumber,
        string customMsg, float param)
    {
        eventType = type;
        origin = eventCreator;
        sender = name;
        other = otherName;
        stage = stageNumber;
        msg = customMsg;
        this.param = param;
    }
}

public static class GameEvents
{
    public static EventData<ShipConstruct> onEditorShipModified { get; } = new EventData<ShipConstruct>();
    public static EventData<EventReport> onStageSeparation { get; } = new EventData<EventReport>();
    public static EventVoid onGamePause { get; } = new EventVoid();
    public static EventVoid onGameUnpause { get; } = new EventVoid();
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    public static List<ScreenMessage> Posted { get; } = new List<ScreenMessage>();

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        var m = new ScreenMessage { message = message, duration = duration, style = style };
        Posted.Add(m);
        Console.WriteLine("[screen] " + message);
        return m;
    }
}

[Flags]
public enum ControlTypes : ulong { None = 0, ALL = ulong.MaxValue }

public static class InputLockManager
{
    public static Dictionary<string, ControlTypes> lockStack { get; } = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID)
    {
        lockStack[lockID] = locks;
        return locks;
    }

    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

public class RDTech
{
    public enum State { Unavailable, Available }
}

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance { get; set; }

    /// <summary>The techs the host marks researched.</summary>
    public HashSet<string> researched = new HashSet<string>();

    public static RDTech.State GetTechnologyState(string techId) =>
        Instance != null && Instance.researched.Contains(techId) ? RDTech.State.Available : RDTech.State.Unavailable;
}

public class PartResourceDefinition
{
    public string name;
    public float density;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; set; }

    private readonly Dictionary<string, PartResourceDefinition> _defs = new Dictionary<string, PartResourceDefinition>();

    public void Register(PartResourceDefinition def) => _defs[def.name] = def;

    public PartResourceDefinition GetDefinition(string name) =>
        name != null && _defs.TryGetValue(name, out PartResourceDefinition d) ? d : null;
}

/// <summary>A node of KSP's config syntax: named values (repeats allowed) and child nodes.</summary>
public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) => this.name = name;

    public void AddValue(string key, string value) => values.Add(new KeyValuePair<string, string>(key, value));

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public string GetValue(string key)
    {
        foreach (var kv in values)
            if (kv.Key == key) return kv.Value;
        return null;
    }

    public List<string> GetValues(string key)
    {
        var list = new List<string>();
        foreach (var kv in values)
            if (kv.Key == key) list.Add(kv.Value);
        return list;
    }

    public ConfigNode GetNode(string nodeName) => nodes.Find(n => n.name == nodeName);

    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();

    /// <summary>Parses .cfg text into a root node holding its top-level nodes and values.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int eq = head.IndexOf('=');
                    if (eq >= 0) stack.Peek().AddValue(head.Substring(0, eq).Trim(), head.Substring(eq + 1).Trim());
                    else pending = head;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    var node = stack.Peek().AddNode(new ConfigNode(pending ?? ""));
                    stack.Push(node);
                }
                else if (stack.Count > 1) stack.Pop();
                pending = null;
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        sb.Append(pad).Append(name).Append('\n').Append(pad).Append("{\n");
        foreach (var kv in values) sb.Append(pad).Append('\t').Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth + 1);
        sb.Append(pad).Append("}\n");
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = "";
}

/// <summary>Reads the mod's textures, sounds and config nodes from GameData under KSPUtil.ApplicationRootPath.</summary>
public class GameDatabase
{
    public static GameDatabase Instance { get; set; } = new GameDatabase();

    private static string GameData => Path.Combine(KSPUtil.ApplicationRootPath, "GameData");

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        string file = Path.Combine(GameData, url + ".png");
        if (!File.Exists(file)) return null;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = url };
        return ImageConversion.LoadImage(tex, File.ReadAllBytes(file), false) ? tex : null;
    }

    /// <summary>A PCM WAV's name, sample count and rate from its header.</summary>
    public AudioClip GetAudioClip(string url)
    {
        string file = Path.Combine(GameData, url + ".wav");
        if (!File.Exists(file)) return null;
        byte[] b = File.ReadAllBytes(file);
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            return null;
        int channels = 1, rate = 0, bits = 16, data = 0;
        for (int p = 12; p + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int size = BitConverter.ToInt32(b, p + 4);
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(b, p + 10);
                rate = BitConverter.ToInt32(b, p + 12);
                bits = BitConverter.ToInt16(b, p + 22);
            }
            else if (id == "data") data = size;
            p += 8 + size + (size & 1);
        }
        return new AudioClip { name = url, frequency = rate, channels = channels, samples = data / Math.Max(1, channels * bits / 8) };
    }

    /// <summary>The top-level nodes of that name in every .cfg under GameData.</summary>
    public ConfigNode[] GetConfigNodes(string typeName)
    {
        var found = new List<ConfigNode>();
        if (!Directory.Exists(GameData)) return found.ToArray();
        var files = Directory.GetFiles(GameData, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files)
            found.AddRange(ConfigNode.Parse(File.ReadAllText(file)).GetNodes(typeName));
        return found.ToArray();
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
    }

    public class LoadedAssembyList : List<LoadedAssembly> { }

    public static LoadedAssembyList loadedAssemblies { get; } = new LoadedAssembyList();
}

public class CameraManager
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }

    public static CameraManager Instance { get; set; }

    public CameraMode currentCameraMode;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; set; }
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }

    public static float CurrentRate { get; set; } = 1f;
    public static Modes WarpMode { get; set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, EditorAny, Flight, SpaceCentre }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

namespace KSP.UI.Screens
{
    public static class StageManager
    {
        public static int CurrentStage { get; set; }
    }
}

public static class FloatingOrigin
{
    public static List<ParticleSystem> particleSystems { get; } = new List<ParticleSystem>();

    public static bool RegisterParticleSystem(ParticleSystem ps)
    {
        if (particleSystems.Contains(ps)) return false;
        particleSystems.Add(ps);
        return true;
    }

    public static bool UnregisterParticleSystem(ParticleSystem ps) => particleSystems.Remove(ps);
}
