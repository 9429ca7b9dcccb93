/*
 * Declares shared option enums for spinners, nacelles, aspiration, blade planform, engine
 * architecture and engine phase, plus plain value structs that carry sound inputs, live propeller
 * readings and computed performance figures. The two EngineWorkshopWindow subclasses add no
 * members; their KSPAddon attributes make KSP start that window in editor and flight scenes.
 */
namespace ROPlanesPlus
{
    public enum SpinnerStyle
    {
        PointedFighter,
        RoundedDome,
        HollowCannon,
        ExposedHub,
    }

    public enum NacelleStyle
    {
        FirewallMount,
        ShortWingNacelle,
        StreamlinedTankNacelle,
    }

    public enum AspirationType
    {
        NaturallyAspirated,
        SingleStage1Speed,
        SingleStage2Speed,
        TwoStageIntercooled,
        Turbosupercharged,
        TurboCompound,
    }

    public enum BladePlanform
    {
        Elliptical,
        Paddle,
        Scimitar,
    }

    public enum EngineArchitecture
    {
        Radial,
        VInline,
        Turboprop,
    }

    public enum EnginePhase
    {
        /// <summary>
        /// Off is the zero value, so a default EngineSoundInput reports phase Off until a caller
        /// sets it.
        /// </summary>
        Off,
        Cranking,
        Catching,
        Running,
    }

    /// <summary>
    /// Being a struct, each assignment or argument pass copies all fields, so changes made to a
    /// copy do not reach the caller's value.
    /// </summary>
    public struct EngineSoundInput
    {
        public EnginePhase phase;
        public float engineRPM;
        public float propRPM;
        public float coreN;
        public float firing;
        public float starter;
        public bool starterEngaged;
        public bool igniters;
        public float load;
        public float tipMach;
        public float boost;
        public float boostPitch;
        public float roughness;
        public float pressure;
        public bool feathered;
        public bool reversed;
        public bool wep;
        public float windSpeed;
    }

    public struct PropellerLiveState
    {
        public float propRPM;
        public float bladePitchDeg;
        public float shaftHP;
        public float manifoldInHg;
        public int boostMode;
        public bool hasData;
    }

    public struct PropellerPerformanceMetrics
    {
        public AJEParameters aje;
        public float shaftPowerHP;
        public float wepMultiplier;
        public float effectiveGearRatio;
        public float maxPropRPM;
        public float minPropRPM;
        public float staticTipMach;
        public float staticThrustKn;
        public float residualJetThrustKn;
        public float sfcLbPerHpHr;
        public float criticalAltitudeKm;
        public float dryMassTons;
        public float partCostFunds;
        public string fuelResourceName;
        public float integratedFuelLiters;
    }

    /// <summary>
    /// With once set to false, KSP creates this addon again every time any editor scene loads, not
    /// just the first time.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class EngineWorkshopEditor : EngineWorkshopWindow
    {
    }

    /// <summary>
    /// The same pattern applies to flight scenes, with a fresh instance each time a flight scene
    /// starts.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class EngineWorkshopFlight : EngineWorkshopWindow
    {
    }
}
