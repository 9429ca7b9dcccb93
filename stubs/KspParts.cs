// Stand-in for KSP's part model (Assembly-CSharp): Part, PartModule with the KSPField/KSPEvent/KSPAction
// attributes and the Fields, Events and Actions lists built from them, attach nodes, resources,
// propellants, ModuleEngines and the decoupler modules. It keeps the state the mod sets and reads; the
// game's physics, staging and part menu are not here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Models KSP's part system through reflection. A module's Fields, Events and Actions lists are
/// built on first access by scanning its members for KSPField, KSPEvent and KSPAction, and each
/// entry reads, writes or invokes its member on the host. Parts keep their modules, attach nodes,
/// resources and a parent and child tree, and decouple splits that tree off into a new vessel.
/// Engines, curves and decouplers keep only simple state where the game would run its simulation.
/// </summary>
public class FieldAttribute : Attribute
{
    public string guiName { get; set; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : FieldAttribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiFormat;
    public string groupName;
    public string groupDisplayName;
    public bool groupStartCollapsed;
    public string guiUnits { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly;
    public float unfocusedRange;
    public string guiName { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public KSPAction(string guiName) => this.guiName = guiName;

    public string guiName { get; }
}

public class KSPActionParam { }

public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
}

public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue, stepIncrement;
}

public class UI_FloatEdit : UI_Control
{
    public float minValue, maxValue, incrementLarge, incrementSmall, incrementSlide;
    public int sigFigs;
    public string unit;
}

public class UI_ChooseOption : UI_Control
{
    public string[] options;
}

public class UI_Toggle : UI_Control
{
    public string enabledText, disabledText;
}

/// <summary>One [KSPField] of a module: reads and writes the field's value as text, invariant culture.</summary>
public class BaseField
{
    private readonly FieldInfo _info;

    internal BaseField(FieldInfo info, KSPField attribute)
    {
        _info = info;
        name = info.Name;
        guiName = attribute.guiName;
        isPersistant = attribute.isPersistant;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        uiControl = info.GetCustomAttribute<UI_Control>();
    }

    public string name { get; }
    public string guiName { get; set; }
    public bool isPersistant { get; }
    public bool guiActive { get; set; }
    public bool guiActiveEditor { get; set; }
    public UI_Control uiControl { get; }
    public Type FieldType => _info.FieldType;

    public object GetValue(object host) => _info.GetValue(host);

    public void SetValue(object value, object host) => _info.SetValue(host, value);

    public string GetStringValue(object host, bool gui)
    {
        object v = _info.GetValue(host);
        return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString();
    }

    public void Read(string value, object host)
    {
        Type t = _info.FieldType;
        object v;
        if (t == typeof(string)) v = value;
        else if (t.IsEnum) v = Enum.Parse(t, value, true);
        else if (t == typeof(bool)) v = bool.Parse(value);
        else v = Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        _info.SetValue(host, v);
    }
}

public class BaseEvent
{
    private readonly MethodInfo _method;
    private readonly object _host;

    internal BaseEvent(MethodInfo method, object host, KSPEvent attribute)
    {
        _method = method;
        _host = host;
        name = method.Name;
        guiName = attribute.guiName;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        guiActiveUnfocused = attribute.guiActiveUnfocused;
        externalToEVAOnly = attribute.externalToEVAOnly;
        unfocusedRange = attribute.unfocusedRange;
    }

    public string name { get; }
    public string guiName { get; set; }
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly;
    public float unfocusedRange;

    /// <summary>Host side: the player pressed the event's button in the part menu.</summary>
    public void Invoke() => _method.Invoke(_host, null);
}

public class BaseAction
{
    private readonly MethodInfo _method;
    private readonly object _host;

    internal BaseAction(MethodInfo method, object host, KSPAction attribute)
    {
        _method = method;
        _host = host;
        name = method.Name;
        guiName = attribute.guiName;
    }

    public string name { get; }
    public string guiName { get; }
    public bool active = true;

    /// <summary>Host side: the action's group was triggered.</summary>
    public void Invoke(KSPActionParam param) => _method.Invoke(_host, new object[] { param });
}

public class BaseList<T> : IEnumerable<T> where T : class
{
    protected readonly List<T> items = new List<T>();
    private readonly Func<T, string> _name;

    internal BaseList(Func<T, string> name) => _name = name;

    public T this[string name] => items.Find(i => _name(i) == name);

    public int Count => items.Count;

    internal void Add(T item) => items.Add(item);

    protected const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Adds one item for each member that carries the attribute.</summary>
    protected void AddMarked<TAttribute>(IEnumerable<MemberInfo> members, Func<MemberInfo, TAttribute, T> make)
        where TAttribute : Attribute
    {
        foreach (MemberInfo mi in members)
        {
            TAttribute a = mi.GetCustomAttribute<TAttribute>();
            if (a != null) Add(make(mi, a));
        }
    }

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public class BaseFieldList : BaseList<BaseField>
{
    internal BaseFieldList(object host) : base(f => f.name) =>
        AddMarked<KSPField>(host.GetType().GetFields(Members), (m, a) => new BaseField((FieldInfo)m, a));
}

public class BaseEventList : BaseList<BaseEvent>
{
    internal BaseEventList(object host) : base(e => e.name) =>
        AddMarked<KSPEvent>(host.GetType().GetMethods(Members), (m, a) => new BaseEvent((MethodInfo)m, host, a));
}

public class BaseActionList : BaseList<BaseAction>
{
    internal BaseActionList(object host) : base(a => a.name) =>
        AddMarked<KSPAction>(host.GetType().GetMethods(Members), (m, a) => new BaseAction((MethodInfo)m, host, a));
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState
    {
        None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64,
        Orbital = 128,
    }

    private BaseFieldList _fields;
    private BaseEventList _events;
    private BaseActionList _actions;

    public Part part { get; set; }
    public Vessel vessel => part != null ? part.vessel : null;
    public string moduleName => GetType().Name;

    public BaseFieldList Fields => _fields ??= new BaseFieldList(this);
    public BaseEventList Events => _events ??= new BaseEventList(this);
    public BaseActionList Actions => _actions ??= new BaseActionList(this);

    public virtual void OnStart(StartState state) { }

    public virtual string GetInfo() => string.Empty;

    public virtual string GetModuleDisplayName() => moduleName;
}

public enum AttachModes { STACK, SRF_ATTACH }

public class AttachNode
{
    public string id;
    public Vector3 position, orientation, originalPosition, originalOrientation;
    public int size;
    public Part attachedPart;
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
    public Part part;
}

public class PartResourceList : IEnumerable<PartResource>
{
    private readonly List<PartResource> _list = new List<PartResource>();

    public PartResource this[string name] => _list.Find(r => r.resourceName == name);

    public int Count => _list.Count;

    public bool Remove(PartResource res) => _list.Remove(res);

    internal void Add(PartResource res) => _list.Add(res);

    public IEnumerator<PartResource> GetEnumerator() => _list.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
}

public class Part : MonoBehaviour
{
    private static uint _nextPersistentId = 1000;

    public readonly List<PartModule> Modules = new List<PartModule>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;
    public AttachModes attachMode;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public Vessel vessel;
    public uint persistentId = _nextPersistentId++;
    public string partName;
    public readonly List<Vector3d> torques = new List<Vector3d>();
    public int highlighterRefreshes;

    public PartResourceList Resources { get; } = new PartResourceList();

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules)
            if (m is T t && !m.destroyed) return t;
        return null;
    }

    public Transform FindModelTransform(string childName) => Find(transform, childName);

    private static Transform Find(Transform t, string childName)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            if (c.name == childName) return c;
            Transform deeper = Find(c, childName);
            if (deeper != null) return deeper;
        }
        return null;
    }

    public AttachNode FindAttachNode(string nodeId) => attachNodes.Find(n => n.id == nodeId);

    public AttachNode FindAttachNodeByPart(Part other)
    {
        if (other == null) return null;
        foreach (AttachNode n in attachNodes)
            if (n.attachedPart == other) return n;
        return srfAttachNode != null && srfAttachNode.attachedPart == other ? srfAttachNode : null;
    }

    public PartResource AddResource(ConfigNode node)
    {
        var res = new PartResource
        {
            resourceName = node.GetValue("name"),
            amount = double.Parse(node.GetValue("amount") ?? "0", CultureInfo.InvariantCulture),
            maxAmount = double.Parse(node.GetValue("maxAmount") ?? "0", CultureInfo.InvariantCulture),
            part = this,
        };
        Resources.Add(res);
        return res;
    }

    public void AddTorque(Vector3d torque) => torques.Add(torque);

    private void RefreshHighlighter() => highlighterRefreshes++;

    /// <summary>Detaches this part from its parent; it and its children become a new vessel.</summary>
    public void decouple(float breakForce)
    {
        if (parent == null) return;
        foreach (AttachNode n in parent.attachNodes)
            if (n.attachedPart == this) n.attachedPart = null;
        if (parent.srfAttachNode != null && parent.srfAttachNode.attachedPart == this) parent.srfAttachNode.attachedPart = null;
        foreach (AttachNode n in attachNodes)
            if (n.attachedPart == parent) n.attachedPart = null;
        if (srfAttachNode != null && srfAttachNode.attachedPart == parent) srfAttachNode.attachedPart = null;
        parent.children.Remove(this);
        parent = null;

        // breakForce is not used and nothing is pushed apart: the parts are only unlinked and
        // moved into a new Vessel whose name is the old one's plus " Debris", whereas the game
        // also separates them physically.
        Vessel old = vessel;
        var nv = new Vessel { vesselName = (old != null ? old.vesselName : "") + " Debris", rootPart = this };
        if (old != null) old.CopyStateTo(nv);
        AddTree(this, nv, old);
        FlightGlobals.Vessels.Add(nv);
    }

    private static void AddTree(Part p, Vessel nv, Vessel old)
    {
        if (old != null) old.parts.Remove(p);
        p.vessel = nv;
        nv.parts.Add(p);
        foreach (Part c in p.children) AddTree(c, nv, old);
    }
}

public enum ResourceFlowMode { NO_FLOW, ALL_VESSEL, STAGE_PRIORITY_FLOW, STACK_PRIORITY_SEARCH, ALL_VESSEL_BALANCE }

public class Propellant
{
    public string name;
    public float ratio;
    public bool drawStackGauge;
    private ResourceFlowMode flowMode = ResourceFlowMode.STACK_PRIORITY_SEARCH;

    public ResourceFlowMode GetFlowMode() => flowMode;

    public void Load(ConfigNode node)
    {
        name = node.GetValue("name");
        ratio = float.Parse(node.GetValue("ratio") ?? "1", CultureInfo.InvariantCulture);
        drawStackGauge = string.Equals(node.GetValue("DrawGauge"), "True", StringComparison.OrdinalIgnoreCase);
        string mode = node.GetValue("resourceFlowMode");
        if (mode != null) flowMode = (ResourceFlowMode)Enum.Parse(typeof(ResourceFlowMode), mode);
    }
}

public class FloatCurve
{
    private readonly SortedList<float, float> _keys = new SortedList<float, float>();

    public void Add(float time, float value) => _keys[time] = value;

    /// <summary>
    /// This evaluates by straight lines between neighbouring keys, holds the end values outside the
    /// key range and returns 0 for an empty curve; the game's FloatCurve evaluates through a Unity
    /// AnimationCurve with tangents, so values between keys can differ. With keys (0, 320) and (1,
    /// 280), time 0.25 gives 320 + 0.25 × (280 − 320) = 310.
    /// </summary>
    public float Evaluate(float time)
    {
        if (_keys.Count == 0) return 0f;
        if (time <= _keys.Keys[0]) return _keys.Values[0];
        for (int i = 1; i < _keys.Count; i++)
        {
            if (time > _keys.Keys[i]) continue;
            float a = _keys.Keys[i - 1], b = _keys.Keys[i];
            return Mathf.Lerp(_keys.Values[i - 1], _keys.Values[i], (time - a) / (b - a));
        }
        return _keys.Values[_keys.Count - 1];
    }
}

/// <summary>While ignited and not flamed out, its throttle follows the vessel's and its thrust is throttle x maxThrust.</summary>
public class ModuleEngines : PartModule
{
    [KSPField] public float maxThrust;
    [KSPField] public float minThrust;
    [KSPField] public float maxFuelFlow;
    [KSPField] public float minFuelFlow;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Propellant> propellants = new List<Propellant>();
    public bool EngineIgnited;
    public bool flameout;
    public float currentThrottle;
    public float finalThrust;
    public int propellantSetups;

    public bool isOperational => EngineIgnited && !flameout;

    [KSPEvent(guiActive = true, guiName = "Activate Engine")]
    public virtual void Activate() => EngineIgnited = true;

    [KSPEvent(guiActive = true, guiName = "Shutdown Engine")]
    public virtual void Shutdown()
    {
        EngineIgnited = false;
        currentThrottle = 0f;
        finalThrust = 0f;
    }

    public void SetupPropellant() => propellantSetups++;

    /// <summary>
    /// Thrust here is only the clamped main throttle times maxThrust, so a throttle of 1.4 gives
    /// exactly maxThrust. minThrust, fuel flow and atmosphereCurve are never read, no propellant is
    /// drawn and flameout is never set, whereas the game's engine burns resources and can flame out
    /// when they run dry.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        bool on = EngineIgnited && !flameout && vessel != null;
        currentThrottle = on ? Mathf.Clamp01(vessel.ctrlState.mainThrottle) : 0f;
        finalThrust = currentThrottle * maxThrust;
    }
}

public class FXGroup
{
    public int bursts;

    public void Burst() => bursts++;
}

public class ModuleDecouplerBase : PartModule
{
    [KSPField] public float ejectionForce = 10f;
    [KSPField(isPersistant = true)] public float ejectionForcePercent = 100f;
    [KSPField] public string explosiveNodeID = "srf";
    [KSPField(isPersistant = true)] public bool isDecoupled;
    public FXGroup fx = new FXGroup();
    public bool refreshStaging;

    /// <summary>Decouples the part on the explosive node; subclasses replace what is released.</summary>
    public virtual void OnDecouple()
    {
        AttachNode n = part.FindAttachNode(explosiveNodeID);
        Part other = n != null ? n.attachedPart : null;
        if (other == null) return;
        // ejectionForce is passed on unscaled: ejectionForcePercent is not applied here and fx and
        // staging are left untouched, whereas the game's decoupler scales its push by that
        // percentage.
        if (other == part.parent) part.decouple(ejectionForce);
        else other.decouple(ejectionForce);
        isDecoupled = true;
    }

    [KSPEvent(guiActive = true, guiName = "Decouple")]
    public void Decouple() => OnDecouple();
}

public class ModuleDecouple : ModuleDecouplerBase { }

public enum ModifierChangeWhen { CONSTANTLY, STAGED, FIXED }
public enum ModifierStagingSituation { CURRENT, UNSTAGED, STAGED }

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}

public interface IPartSizeModifier
{
    Vector3 GetModuleSize(Vector3 defaultSize, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleSizeChangeWhen();
}

public interface IStageSeparatorChild
{
    bool PartDetaches(out List<Part> decoupledParts);
}
