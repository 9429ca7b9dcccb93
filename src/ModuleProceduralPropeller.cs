/*
 * Runs a procedural propeller engine part. OnStart binds model transforms and per-instance meshes
 * and materials, copies any active preset's engine values and calls RebuildEverything. That call
 * clamps fields, evaluates metrics, sizes the cowl and pushes the results into the meshes, the
 * engine modules and the helpers. In the editor, Update compares signature strings to spot edits,
 * marks edited presets Custom, rebuilds and copies the design to symmetry counterparts under the
 * _isSyncing guard. In flight, FixedUpdate feeds the AJE bridge or a fallback thrust model and
 * handles WEP, feathering and strikes. Update then animates rotors, pitch, flaps and exhaust from
 * the live state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// The brain of the mod, a fully procedural piston engine / turboprop.
    ///
    /// Flow: OnStart binds the model hierarchy, creates per-instance materials,
    /// applies the starting preset, rebuilds every runtime mesh and wires up
    /// the ModuleEngines (through the AJE bridge when it is present).
    /// In the editor, Update() watches for field changes, then rebuilds.
    /// In flight, FixedUpdate() drives thrust, the start sequence, feathering
    /// and prop strikes, while Update() spins the mesh rotors (the rear
    /// counter-rotates against the front, the prop-rotation setting picks
    /// the sense) and does cosmetics.
    /// </summary>
    public class ModuleProceduralPropeller : PartModule, IPartMassModifier,
                                              IPartCostModifier, IPartSizeModifier
    {
        /// <summary>
        /// Visual RPM at which the solid blades start fading into the rotor disc. Together with
        /// BlurFullRPM the blur runs from 0 to 1 over 170 to 430 RPM, so at 300 RPM the blur is 130
        /// / 260 = 0.5.
        /// </summary>
        private const float BlurStartRPM = 170f;
        /// <summary>
        /// The blades are hidden once the blur reaches 0.6, that is from 170 + 0.6 × 260 = 326
        /// visual RPM upward.
        /// </summary>
        private const float BlurFullRPM = 430f;
        /// <summary>
        /// Reference pitch subtracted from the live blade pitch to get the visual pitch delta. A
        /// live pitch of 21.25° draws the blades with a delta of zero, and 30° draws them with a
        /// delta of 8.75°.
        /// </summary>
        private const float BladePitchRef = 21.25f;
        /// <summary>
        /// Prefix for the stock livery textures; a key from PropellerPresets.LiveryKeys is appended
        /// to it.
        /// </summary>
        private const string LiveryPath = "ROPlanesPlus/Parts/PropShared/ropp_livery_";
        /// <summary>
        /// Seconds within which engines on one vessel reuse the same start seed in StartGroupSeed.
        /// </summary>
        private const float StartGroupWindow = 1.5f;
        /// <summary>
        /// Texture looked up for the material that EnforceDamagedBlade puts on wrecked blades. When
        /// it is not found, that material keeps the body texture it was copied with.
        /// </summary>
        private const string DamagedBladeTexPath = "ROPlanesPlus/Parts/PropShared/ropp_blades_damaged";
        /// <summary>
        /// Layers hit by the prop-strike raycasts in CheckPropStrike.
        /// </summary>
        private const int GroundLayerMask = (1 << 15) | (1 << 28);

        #region Persisted fields

        /// <summary>
        /// Adds the rear rotor. When false, the rear hub is scaled to 0.0001 and the rear disc
        /// alpha is zeroed. When true, reaction torque is skipped and strike debris counts twice
        /// the blades.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool isContraRotating;

        /// <summary>
        /// Copied to symmetry counterparts and part of the full signature; ApplyPreset always
        /// resets it to false.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool isPusher;

        // ---- Micro-management persistent fields ------------------------------

        /// <summary>Applies the propeller's reaction torque to the part.  Off by default.</summary>
        [KSPField(isPersistant = true)]
        public bool propTorque;

        /// <summary>Cylinders per bank (0 = use the architecture default).</summary>
        [KSPField(isPersistant = true)]
        public int cylindersPerRow;

        /// <summary>Piston mode: displacement per cylinder in litres (0.8-5.0); 0 = derived from the shaft power.</summary>
        [KSPField(isPersistant = true)]
        public float cylinderLitres;

        /// <summary>Manifold boost in inHg; 0 = the aspiration default.</summary>
        [KSPField(isPersistant = true)]
        public float boostInHg;

        /// <summary>Propeller spin direction: 0 = counter-clockwise, 1 = clockwise.  Contra-rotation always uses both senses regardless of this setting.</summary>
        [KSPField(isPersistant = true)]
        public int propRotation;

        /// <summary>Mirror behaviour: false = symmetry (identical props), true = handed pair (mirrored counterparts spin the opposite way).</summary>
        [KSPField(isPersistant = true)]
        public bool handedPair;

        // ---- Turboprop system --------------------------------------------------

        /// <summary>Mirrors the architecture choice for consumers that read the persisted flag.</summary>
        [KSPField(isPersistant = true)]
        public bool isTurboprop;

        /// <summary>War emergency power is currently engaged.</summary>
        [KSPField(isPersistant = true)]
        public bool wepEngaged;

        /// <summary>Propeller is feathered (blades on the pitch stops, drag minimised).</summary>
        [KSPField(isPersistant = true)]
        public bool isFeathered;

        /// <summary>Reverse pitch is engaged (turboprops only).</summary>
        [KSPField(isPersistant = true)]
        public bool isReversed;

        /// <summary>The propeller was wrecked by a strike on the ground or water:
        /// no thrust, no torque, the blades are rebuilt bent (seeded per wreck),
        /// and only an engineer on EVA can fit a new one on the ground.</summary>
        [KSPField(isPersistant = true)]
        public bool propDamaged;

        /// <summary>Generator seed of this strike's damage: the bend pattern is
        /// reproducible for the same seed, while separate strikes look different.</summary>
        [KSPField(isPersistant = true)]
        public int propDamageSeed;

        /// <summary>True when the feather came from the automatic switch (not the player).</summary>
        [KSPField(isPersistant = true)]
        public bool autoFeathered;

        [KSPField]
        public string frontHubTransformName = "FrontPropHub";

        [KSPField]
        public string rearHubTransformName = "RearPropHub";

        [KSPField]
        public string frontBladesTransformName = "FrontBladesMesh";

        [KSPField]
        public string rearBladesTransformName = "RearBladesMesh";

        [KSPField]
        public string frontDiscTransformName = "FrontRotorDisc";

        [KSPField]
        public string rearDiscTransformName = "RearRotorDisc";

        /// <summary>
        /// A preset id, or PropellerPresets.CustomId once an engine-shaping field differs from the
        /// preset. Ids that GetPreset does not know become Custom in NormalizeLegacyValues.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string selectedPreset = "R2800";

        [KSPField(isPersistant = true)]
        public string liveryName = "US Navy Sea Blue";

        /// <summary>
        /// Stored as the option text rather than an index; architectureIndex parses it back, and
        /// index 2 means turboprop.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string architectureName = "Radial";

        [KSPField(isPersistant = true)]
        public string subStyleName = "A";

        /// <summary>
        /// Shaft power, in hp for pistons and shp for turboprops. For custom piston designs,
        /// EnforceEngineLimits rewrites it from the rounded cylinder volume.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float shaftPowerHP = 2100f;

        [KSPField(isPersistant = true)]
        public string aspirationName = "1-Stage 2-Speed";

        [KSPField(isPersistant = true)]
        public float criticalAltitudeKm = 7.9f;

        /// <summary>
        /// Clamped to 1800–3400 for custom pistons and further capped by the piston-speed limit;
        /// turboprops are pinned to 2600.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float maxEngineRPM = 2800f;

        /// <summary>
        /// Metres. EnforcePropClearance raises it when the cowl grows past what MinPropDiameter
        /// allows.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float propDiameter = 4.01f;

        /// <summary>
        /// Float backing for the half-step slider; bladeCount reads it rounded and clamped to 2–8.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float bladeCountFloat = 4f;

        [KSPField(isPersistant = true)]
        public string bladePlanformName = "Wide Paddle";

        [KSPField(isPersistant = true)]
        public string spinnerStyleName = "Rounded Dome";

        /// <summary>
        /// Metres. While autoCowl is on, each rebuild replaces it with the auto-sized value;
        /// otherwise it is clamped between MinCowlDiameter and 2.6.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float cowlDiameter = 1.34f;

        [KSPField(isPersistant = true)]
        public float cowlLength = 1.55f;

        [KSPField(isPersistant = true)]
        public string nacelleName = "Firewall Mount";

        [KSPField(isPersistant = true)]
        public bool autoCowl = true;

        /// <summary>
        /// Enables the ground and water checks in CheckPropStrike.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool propStrikes = true;

        /// <summary>
        /// Turboprops only: lets UpdateAutoFeather feather the propeller one second after an
        /// airborne engine-out.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool autoFeather = true;

        /// <summary>
        /// Hex colour strings for the custom livery, parsed by CustomPaint.ParseColor with palette
        /// fallbacks. They are also part of LiveryKey, so any edit to them re-textures the part.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string paintCowl = "B21E20";

        [KSPField(isPersistant = true)]
        public string paintNose = "ECECE8";

        [KSPField(isPersistant = true)]
        public string paintSpinner = "ECECE8";

        /// <summary>
        /// Finish index handed to CustomPaint.GetTexture for the custom livery.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int paintFinish = 1;

        /// <summary>
        /// Cowl fit handed to PropellerPhysicsEngine.AutoCowl and clamped to 0–2 in
        /// ApplyCowlSizing; fit 0 also supplies TightCowlDiameter.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int cowlFit = 1;

        /// <summary>
        /// Editor-only readouts filled by UpdateSpecDisplay on every rebuild.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiActive = false, guiName = "Engine")]
        public string engineNameDisplay = "-";

        [KSPField(guiActiveEditor = true, guiActive = false, guiName = "Spec")]
        public string specDisplay = "-";

        /// <summary>
        /// Flight-only readouts refreshed every 0.25 s by UpdateFlightTelemetry.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "Power")]
        public string powerDisplay = "-";

        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "Propeller")]
        public string propDisplay = "-";

        /// <summary>
        /// Cowl flap opening from 0 to 100. In flight it is animated toward the flap target, and it
        /// is passed to the mesh builder as a 0–1 fraction.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float cowlFlapPercent = 20f;

        /// <summary>
        /// War emergency power budget in seconds, capped at 300. It drains at 1 s per second while
        /// WEP runs with the engine up and refills at 0.35 s per second while disengaged, so an
        /// empty budget takes about 857 s to refill.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float wepRemainingSec = 300f;

        /// <summary>Fields that make up a saved engine design.</summary>
        public static readonly string[] DesignFieldNames =
        {
            "selectedPreset", "liveryName", "architectureName", "subStyleName", "shaftPowerHP",
            "aspirationName", "criticalAltitudeKm", "maxEngineRPM", "propDiameter", "bladeCountFloat",
            "isContraRotating", "bladePlanformName", "spinnerStyleName", "cowlDiameter", "cowlLength",
            "nacelleName", "isPusher", "autoCowl", "propStrikes", "autoFeather", "paintCowl",
            "paintNose", "paintSpinner", "paintFinish", "cylindersPerRow", "cylinderLitres",
            "cowlFit", "boostInHg", "propTorque", "propRotation", "handedPair"
        };

        #endregion

        #region Runtime

        // Hierarchy pieces.
        private Transform _frontHubTr;
        private Transform _rearHubTr;
        private Transform _frontDiscTr;
        private Transform _rearDiscTr;
        /// <summary>
        /// Thrust transform, placed at the front hub height and pointed along local down, or along
        /// local up when reversed.
        /// </summary>
        private Transform _thrustTr;
        /// <summary>
        /// Exhaust port transforms positioned by PlaceExhaustTransforms and handed to EngineEffects
        /// for its effects.
        /// </summary>
        private Transform _exhaustLTr;
        private Transform _exhaustRTr;

        // Runtime meshes (cleared and rebuilt in place).
        private Mesh _cowlMesh;
        private Mesh _coreMesh;
        private Mesh _exhMesh;
        private Mesh _flapMesh;
        private Mesh _fSpinMesh;
        private Mesh _fBladesMesh;
        private Mesh _fDiscMesh;
        private Mesh _rSpinMesh;
        private Mesh _rBladesMesh;
        private Mesh _rDiscMesh;
        /// <summary>
        /// Collider meshes are created fresh by BindCollider rather than taken from a filter, and
        /// they are rebuilt with the visual meshes.
        /// </summary>
        private Mesh _cowlColMesh;
        private Mesh _spinColMesh;
        private MeshCollider _cowlCollider;
        private MeshCollider _spinCollider;
        /// <summary>
        /// Blade renderers are hidden once the blur passes 0.6, and they carry the damaged material
        /// while the propeller is wrecked.
        /// </summary>
        private Renderer _fBladesRenderer;
        private Renderer _rBladesRenderer;
        private Renderer _fDiscRenderer;
        private Renderer _rDiscRenderer;
        /// <summary>
        /// The exhaust renderer gets its own material copy so that the glow colour only tints the
        /// exhaust.
        /// </summary>
        private Renderer _exhaustRenderer;

        // Per-instance materials (never the shared prefab materials).
        private Material _bodyMat;
        private Material _exhaustMat;
        private Material _fDiscMat;
        private Material _rDiscMat;
        /// <summary>
        /// Renderers that share _bodyMat, including the blade renderers.
        /// </summary>
        private readonly List<Renderer> _bodyRenderers = new List<Renderer>();
        /// <summary>
        /// Every material this module created, so that Enforce can tell its own copies from foreign
        /// ones.
        /// </summary>
        private readonly List<Material> _ourMaterials = new List<Material>();

        // Prefab references used to detect overwrites.
        private Material _prefabBodyMat;
        /// <summary>
        /// The disc prefab material is taken from the front disc only, and both disc checks compare
        /// against it.
        /// </summary>
        private Material _prefabDiscMat;

        // Defences against other mods replacing or resetting materials.
        private int _adoptCount;
        /// <summary>
        /// Only the first adoption is logged. _adoptCount caps adopted copies at 16 per module,
        /// after which a foreign material is used directly.
        /// </summary>
        private bool _adoptLogged;

        /// <summary>
        /// Meshes and materials created by this module; OnDestroy destroys every entry.
        /// </summary>
        private readonly List<UnityEngine.Object> _ownedObjects =
            new List<UnityEngine.Object>();
        /// <summary>
        /// The last signatures seen. EditorUpdate compares fresh ones against these to detect
        /// edits.
        /// </summary>
        private string _lastFullSig = string.Empty;
        private string _lastEngineSig = string.Empty;
        private string _lastPreset = string.Empty;
        private string _lastLiveryApplied = string.Empty;
        private int _lastArchIdx = -1;
        /// <summary>
        /// Pitch delta and flap fraction that the meshes were last built with; the sentinel
        /// starting values never match a real build.
        /// </summary>
        private float _builtPitchDelta = -999f;
        private float _builtFlap = -1f;
        /// <summary>
        /// Throttle state on the previous AJE tick, used to catch the moment a turboprop's throttle
        /// opens from closed.
        /// </summary>
        private bool _throttleWasClosed = true;
        /// <summary>
        /// The last values sent through ApplyTweaks. RebuildEverything resets them to -1 so the
        /// next fixed tick resends both.
        /// </summary>
        private float _appliedVolE = -1f;
        private float _appliedCt = -1f;
        /// <summary>
        /// Seconds left before auto-feather; -1 means no countdown is running.
        /// </summary>
        private float _featherTimer = -1f;
        /// <summary>
        /// Parallel lists: filter i must keep showing mesh i, and ReclaimMeshes restores that
        /// pairing.
        /// </summary>
        private readonly List<MeshFilter> _ownedFilters = new List<MeshFilter>();
        private readonly List<Mesh> _ownedFilterMeshes = new List<Mesh>();

        // Wiring.
        private ModuleEngines _eng;
        /// <summary>
        /// Wraps _eng; its Valid flag picks the AJE path over the fallback thrust model in
        /// FlightFixedUpdate.
        /// </summary>
        private AJEBridge _aje;
        private PropellerAudio _audio;
        private PropellerPerformanceMetrics _metrics;
        private PropellerLiveState _live;

        // Editor sync guard.
        private bool _isSyncing;

        // Flight animation state.
        private float _visualRPM;
        private float _frontAngle;
        private float _rearAngle;
        private float _discSlowAngle;
        private float _visualPitchDelta;
        private float _exhaustGlow;
        private bool _wasFlameout;
        /// <summary>
        /// Start sequence, created only in flight. Most flight code treats a null sequence as an
        /// engine that is already running.
        /// </summary>
        private EngineStartSequence _seq;
        /// <summary>
        /// Set when the engine is already running at load, so that the first AJE tick seeds the
        /// prop RPM.
        /// </summary>
        private bool _seedRPMPending;
        /// <summary>
        /// Phase from 0 to 1 through one compression stroke, which drives the cranking stutter.
        /// </summary>
        private float _compPhase;
        private float _telemetryTimer;
        private bool _appliedFeather;
        private bool _pauseHooked;
        /// <summary>
        /// The texture last applied as the livery; Enforce re-asserts it on every body material.
        /// </summary>
        private Texture2D _liveryTex;
        private float _materialCheckTimer;
        private float _strikeTimer;
        private bool _fixedWasRunning;
        /// <summary>
        /// Counts down between repeats of the wrecked-propeller message, which are 4 s apart.
        /// </summary>
        private float _restartNagTimer;

        /// <summary>Exhaust, start and prop-strike effects; deleted with the part.</summary>
        private EngineEffects _effects;

        private float _editorCheckTimer;   // rate-limit for the editor's change checks

        // Wind noise only comes from the vessel's first propeller part, so
        // several engines don't stack their wind on top of each other.
        // Timer for re-evaluating that decision.
        private float _windOwnerCheckTimer;

        // cached wind owner decision, time-boxed
        private bool _windOwner;
        /// <summary>
        /// Limits the mesh-swap log in ReclaimMeshes to one line per module.
        /// </summary>
        private bool _meshSwapLogged;
        /// <summary>
        /// Created on first need by EnforceDamagedBlade, as a copy of _bodyMat.
        /// </summary>
        private Material _damagedBladeMat;

        // Engines started together on one vessel share a start seed.
        private static readonly Dictionary<Guid, KeyValuePair<float, int>> StartGroups =
            new Dictionary<Guid, KeyValuePair<float, int>>();

        /// <summary>
        /// Tri-state cache for DebugTools: -1 means not yet checked, 0 off, 1 on. It is static, so
        /// every instance shares it.
        /// </summary>
        private static int _debugTools = -1;

        #endregion

        #region Derived accessors

        /// <summary>+1 = clockwise, -1 = counter-clockwise.</summary>
        public float SpinSign => propRotation == 1 ? 1f : -1f;

        // Dropdowns are string-backed so nothing breaks when options reorder.
        public int architectureIndex
        {
            // The getter returns whatever ParseArchitecture gives for the stored text; the setter
            // clamps to 0–2 before picking the option text.
            get { return PropellerPresets.ParseArchitecture(architectureName); }
            set { architectureName = PropellerPresets.ArchitectureOptions[Mathf.Clamp(value, 0, 2)]; }
        }

        public int subStyleIndex
        {
            get { return PropellerPresets.ParseSubStyle(subStyleName); }
            set { subStyleName = PropellerPresets.SubStyleOptions[Mathf.Clamp(value, 0, 2)]; }
        }

        /// <summary>Whole-number blade count (driven by the 0.5-steps UI slider).</summary>
        public int bladeCount
        {
            // Mathf.RoundToInt rounds halves to even, so 4.5 reads as 4 and 5.5 as 6; values
            // outside the range clamp to 2 or 8.
            get { return Mathf.Clamp(Mathf.RoundToInt(bladeCountFloat), 2, 8); }
            set { bladeCountFloat = Mathf.Clamp(value, 2, 8); }
        }

        public int bladePlanformIndex
        {
            // Unknown or empty names read as the fallback index passed to MatchOptionIndex, which
            // is 1 here.
            get { return MatchOptionIndex(PropellerPresets.BladePlanformOptions, bladePlanformName, 1); }
            set { bladePlanformName = PropellerPresets.BladePlanformOptions[Mathf.Clamp(value, 0, 2)]; }
        }

        public int spinnerStyleIndex
        {
            get { return MatchOptionIndex(PropellerPresets.SpinnerStyleOptions, spinnerStyleName, 1); }
            set { spinnerStyleName = PropellerPresets.SpinnerStyleOptions[Mathf.Clamp(value, 0, 3)]; }
        }

        public int nacelleIndex
        {
            get { return MatchOptionIndex(PropellerPresets.NacelleOptions, nacelleName, 0); }
            set { nacelleName = PropellerPresets.NacelleOptions[Mathf.Clamp(value, 0, 2)]; }
        }

        public int aspirationIndex
        {
            get { return MatchOptionIndex(PropellerPresets.AspirationOptions, aspirationName, 2); }
            // BuildSoundInput treats aspiration index 0 as unboosted and indices 4 and 5 as
            // turbocharged.
            set { aspirationName = PropellerPresets.AspirationOptions[Mathf.Clamp(value, 0, 5)]; }
        }

        /// <summary>
        /// Architecture index 2 is the turboprop throughout this class.
        /// </summary>
        public bool IsTurboprop => architectureIndex == 2;

        /// <summary>Cylinders per bank after resolving the per-style default.</summary>
        public int CylindersPerRowResolved => PropellerPhysicsEngine.CylindersPerRow(this);

        /// <summary>Total cylinder count of the engine.</summary>
        public int TotalCylinders => PropellerPhysicsEngine.CylinderCount(this);

        /// <summary>Fills an unset per-cylinder displacement from the current
        /// shaft power (piston only).  When the active preset states a
        /// displacement, the boost is first derived from it so the implied
        /// volume matches the historical engine.  Turboprops have no volume.</summary>
        public void FreezeDisplacement()
        {
            // Nothing is done when a displacement is already stored, and turboprops keep 0.
            if (IsTurboprop || cylinderLitres > 0f)
                return;
            PropellerPreset freezePreset = ActivePreset;
            AspirationType freezeAsp = (AspirationType)Mathf.Clamp(aspirationIndex, 0, 5);
            // Only presets that state a displacement above 1 and have an aspiration other than
            // naturally aspirated back-solve the boost.
            if (freezePreset != null && freezePreset.displacement > 1f
                && freezeAsp != AspirationType.NaturallyAspirated)
            {
                // Worked example: 2100 hp at 2800 RPM with a displacement of 2800 gives 2100 /
                // (5.2e-06 × 2800 × 2800) ≈ 51.5. That value is then clamped to the aspiration's
                // boost range and rounded to the nearest half.
                float freezeRpm = Mathf.Clamp(maxEngineRPM, 1800f, 3400f);
                float impliedBoost = shaftPowerHP /
                    (5.2e-06f * freezeRpm
                     * (float)freezePreset.displacement);
                float boostMin, boostMax;
                PropellerPhysicsEngine.BoostRange(freezeAsp,
                    out boostMin, out boostMax);
                boostInHg = Mathf.Round(Mathf.Clamp(impliedBoost,
                    boostMin, boostMax) * 2f) / 2f;
            }
            // The per-cylinder volume is then back-solved from the power, with the boost above
            // already in place, and clamped to the allowed litres.
            cylinderLitres = Mathf.Clamp(
                PropellerPhysicsEngine.LitresFromPower(this, shaftPowerHP),
                PropellerPhysicsEngine.MinCylinderLitres, PropellerPhysicsEngine.MaxCylinderLitres);
        }

        /// <summary>Power arrived in the editor: keep the implied cylinder
        /// volume consistent and lock it into its field (turboprops: shp is
        /// the source directly).</summary>
        public void SetPowerViaCylinders(float hp)
        {
            // Turboprops store the power directly, with no cylinder round trip.
            if (IsTurboprop)
            {
                shaftPowerHP = hp;
                return;
            }
            // Power goes to litres and back, so the stored hp is what the clamped volume actually
            // yields. A request that needs more than MaxCylinderLitres ends up below the power
            // asked for.
            cylinderLitres = Mathf.Clamp(
                PropellerPhysicsEngine.LitresFromPower(this, hp),
                PropellerPhysicsEngine.MinCylinderLitres, PropellerPhysicsEngine.MaxCylinderLitres);
            shaftPowerHP = PropellerPhysicsEngine.PowerFromLitres(this, cylinderLitres);
        }

        /// <summary>The historical preset this engine matches, or null when the
        /// player has moved any engine-shaping slider off it ("Custom").</summary>
        public PropellerPreset ActivePreset =>
            string.Equals(selectedPreset, PropellerPresets.CustomId, StringComparison.OrdinalIgnoreCase)
                ? null
                : PropellerPresets.GetPreset(selectedPreset);

        /// <summary>The performance metrics recomputed on the last rebuild.</summary>
        public PropellerPerformanceMetrics CurrentMetrics => _metrics;

        /// <summary>The live state read on the last flight fixed tick: from
        /// the AJE engine when present, otherwise from the fallback model.</summary>
        public PropellerLiveState CurrentLiveState => _live;

        /// <summary>Engine thrust (kN) right now in flight, read from the stock
        /// ModuleEngines (0 with no engine module).</summary>
        public float LiveThrustKN => _eng != null ? _eng.finalThrust : 0f;

        /// <summary>True while the engine module reports itself ignited, not
        /// flamed out and operational.</summary>
        public bool LiveRunning => EngineRunning();

        /// <summary>The live start phase (Off when the engine is down).</summary>
        public EnginePhase LivePhase =>
            _seq != null ? _seq.Phase
                         : (EngineRunning() ? EnginePhase.Running : EnginePhase.Off);

        /// <summary>The tightest cowl opening for the current engine.
        /// Zero = the metrics pass has not run yet.</summary>
        public float TightCowlDiameter { get; private set; }

        /// <summary>Floor of the cowl-diameter slider bounds on this engine.</summary>
        public float MinCowlDiameter => Mathf.Max(0.5f,
            (TightCowlDiameter > 0.1f ? TightCowlDiameter : AutoCowlDiameter) * 0.99f);

        /// <summary>Floor of the cowl-length slider bounds.</summary>
        public float MinCowlLength =>
            Mathf.Max(0.6f, AutoCowlLength * 0.98f);

        /// <summary>
        /// Auto-sized cowl dimensions for the current fit, set by ApplyCowlSizing on each rebuild.
        /// </summary>
        public float AutoCowlDiameter { get; private set; }

        public float AutoCowlLength { get; private set; }

        /// <summary>Floor of the propeller-diameter slider on this cowl opening:
        /// the blades need arc room around the spinner.</summary>
        public float MinPropDiameter =>
            Mathf.Max(1.2f, cowlDiameter * 2.9f / 2f);

        /// <summary>Re-asserts the clearance floor, snapping up to a 0.05 m grid.</summary>
        /// <returns>True when the diameter actually moved.</returns>
        private bool EnforcePropClearance()
        {
            float floor = MinPropDiameter;
            // A diameter already at or above the floor, with a small tolerance for float error,
            // does not move.
            if (propDiameter >= floor - 1e-4f)
                return false;
            // Worked example: a 1.34 m cowl gives a floor of 1.34 × 1.45 ≈ 1.943 m, and
            // ceil(38.86) / 20 snaps it up to 1.95 m.
            propDiameter = Mathf.Ceil(floor * 20f) / 20f;
            return true;
        }

        private void EnforceEngineLimits()
        {
            criticalAltitudeKm = Mathf.Clamp(criticalAltitudeKm, 0.5f, 12f);
            if (IsTurboprop)
            {
                // Turboprops run at a fixed 2600 RPM and only clamp their power to the range from
                // GetPowerLimits.
                maxEngineRPM = 2600f;
                float tpMin, tpMax; string tpLabel;
                PropellerPhysicsEngine.GetPowerLimits(this, out tpMin, out tpMax, out tpLabel);
                shaftPowerHP = Mathf.Clamp(shaftPowerHP, tpMin, tpMax);
                return;
            }
            maxEngineRPM = Mathf.Clamp(maxEngineRPM, 1800f, 3400f);
            // Piston volume upkeep: the cylinder count resolves to the style
            // default, an explicit boost is re-clamped to the aspiration's
            // range, the displacement is filled in when unset, the piston-speed
            // limit caps the RPM, and the 100-to-6000 hp corridor keeps every
            // (cylinders, displacement, boost) combination in range.
            cylindersPerRow = CylindersPerRowResolved;
            // A boost of 0 stands for the aspiration default and is left at 0.
            if (boostInHg > 0f)
                boostInHg = PropellerPhysicsEngine.EffectiveBoostInHg(this);
            FreezeDisplacement();
            float litres = Mathf.Clamp(cylinderLitres, PropellerPhysicsEngine.MinCylinderLitres, PropellerPhysicsEngine.MaxCylinderLitres);
            // Bigger cylinders lower the RPM ceiling through the piston-speed limit.
            maxEngineRPM = Mathf.Min(maxEngineRPM,
                PropellerPhysicsEngine.PistonSpeedLimitRPM(litres));
            // Power outside the range from 100 hp to MaxPistonHP is pulled back by resizing the
            // cylinders, not by changing the count or the boost.
            float power = PropellerPhysicsEngine.PowerFromLitres(this, litres);
            if (power > PropellerPhysicsEngine.MaxPistonHP)
                litres = PropellerPhysicsEngine.LitresFromPower(this, PropellerPhysicsEngine.MaxPistonHP);
            else if (power < 100f)
                litres = PropellerPhysicsEngine.LitresFromPower(this, 100f);
            // Litres are rounded to 0.01 and the power is recomputed from the rounded value, so
            // the two fields stay consistent.
            cylinderLitres = Mathf.Round(litres * 100f) / 100f;
            shaftPowerHP = Mathf.Round(PropellerPhysicsEngine.PowerFromLitres(this, cylinderLitres));
        }

        /// <summary>
        /// Switches the architecture and picks sensible power defaults for the
        /// new engine family, marking the design as custom.
        /// </summary>
        public void ChangeArchitecture(int newArch)
        {
            int oldArch = architectureIndex;
            if (newArch == oldArch) return;

            bool wasTurbo = oldArch == 2;
            bool isTurboNow = newArch == 2;
            // Power is scaled by 2.5 across the piston/turboprop line: a 2100 hp piston becomes
            // 5250 shp, and 5250 shp becomes 2100 hp on the way back.
            if (!wasTurbo && isTurboNow)
                shaftPowerHP *= 2.5f;
            else if (wasTurbo && !isTurboNow)
                shaftPowerHP /= 2.5f;

            architectureIndex = newArch;
            // Cylinder count, volume and boost return to their defaults, so EnforceEngineLimits
            // derives them fresh for the new family.
            cylindersPerRow = 0;
            cylinderLitres = 0f;
            boostInHg = 0f;
            if (isTurboNow)
            {
                maxEngineRPM = 2600f;
                // The sub-style is picked by power: above 7000 shp gives 1, below 1500 gives 2,
                // otherwise 0. So 5250 shp gives 0.
                subStyleIndex = shaftPowerHP > 7000f ? 1 : shaftPowerHP < 1500f ? 2 : 0;
            }
            else
            {
                if (wasTurbo)
                {
                    // Leaving the turboprop family resets RPM, aspiration and critical altitude to
                    // piston values, because turboprops pinned the RPM at 2600.
                    maxEngineRPM = 2700f;
                    aspirationIndex = 2;
                    criticalAltitudeKm = 6f;
                }
                subStyleIndex = 0;
            }
            MarkCustom();
        }

        public string DisplayName
        {
            get
            {
                PropellerPreset preset = ActivePreset;
                if (preset != null)
                    return preset.displayName;
                // Custom designs are named from the architecture, the sub-style and the total
                // cylinder count.
                return "Custom " + PropellerPresets.EngineTypeName(architectureIndex, subStyleIndex, TotalCylinders);
            }
        }

        /// <summary>
        /// Turboprop availability is gated by PropellerPresets.IsTechAvailable.
        /// </summary>
        public static bool TurbopropAllowed => PropellerPresets.IsTechAvailable(PropellerPresets.TurbopropTech);

        #endregion

        #region Lifecycle

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Normalization runs first, so later parsing sees canonical names and either a known
            // preset or Custom.
            NormalizeLegacyValues();
            if (HighLogic.LoadedSceneIsEditor)
            {
                // A wrecked or auto-feathered state does not follow the craft into the editor.
                propDamaged = false;
                autoFeathered = false;
            }
            _eng = part.FindModuleImplementing<ModuleEngines>();
            // The bridge is built even when no engine module was found.
            _aje = new AJEBridge(_eng);
            BindModelHierarchy();
            SetupMaterials();
            PropellerPreset startPreset = ActivePreset;
            // On load, a preset's engine values are copied again, so the engine fields of a preset
            // design come from the preset rather than from the saved values.
            if (startPreset != null)
                CopyPresetEngineFields(startPreset);
            // The trackers are set before the rebuild so that the editor's first check does not
            // read the loaded values as edits.
            _lastPreset = selectedPreset;
            _lastArchIdx = architectureIndex;
            _lastEngineSig = EngineSignature();
            RebuildEverything(false);
            // Forced, so the livery is applied again even though the rebuild has just stored the
            // same livery key.
            ApplyLivery(true);

            if (HighLogic.LoadedSceneIsFlight)
            {
                _seq = new EngineStartSequence();
                _seq.Configure(this, _metrics);
                // Engines on this vessel started within StartGroupWindow draw the same seed
                // through StartGroupSeed.
                _seq.StartSeed = StartGroupSeed;
                _audio = new PropellerAudio();
                _audio.Init(part);
                _audio.Configure(this, _metrics);
                _effects = new EngineEffects();
                _effects.Init(_exhaustLTr, _exhaustRTr);
                _effects.Configure(this);
                GameEvents.onGamePause.Add(OnGamePause);
                GameEvents.onGameUnpause.Add(OnGameUnpause);
                _pauseHooked = true;
                _fixedWasRunning = EngineRunning();
                // An engine already running at load skips the start sequence and has its prop RPM
                // seeded on the first AJE tick.
                if (_fixedWasRunning)
                {
                    _seq.SetRunning(0f);
                    _seedRPMPending = true;
                    return;
                }
                // A start on the ground or in water is a cold start; an airborne restart begins at
                // 0.6 warmth.
                _seq.Warmth = vessel != null && vessel.LandedOrSplashed ? 0f : 0.6f;
            }
        }

        public void OnDestroy()
        {
            if (_pauseHooked)
            {
                GameEvents.onGamePause.Remove(OnGamePause);
                GameEvents.onGameUnpause.Remove(OnGameUnpause);
                _pauseHooked = false;
            }
            if (_audio != null)
            {
                _audio.Destroy();
                _audio = null;
            }
            if (_effects != null)
            {
                _effects.Destroy();
                _effects = null;
            }
            // Owned meshes and materials were created per instance, so they are destroyed here.
            for (int i = 0; i < _ownedObjects.Count; i++)
            {
                if (_ownedObjects[i] != null)
                    UnityEngine.Object.Destroy(_ownedObjects[i]);
            }
            _ownedObjects.Clear();
        }

        private void OnGamePause()
        {
            if (_audio != null)
                _audio.SetPaused(true);
        }

        private void OnGameUnpause()
        {
            if (_audio != null)
                _audio.SetPaused(false);
        }

        public void Update()
        {
            // Nothing runs until BindModelHierarchy has found the cowling mesh.
            if (part == null || _cowlMesh == null)
                return;
            // Unscaled time keeps the material check running while the game is paused.
            _materialCheckTimer -= Time.unscaledDeltaTime;
            if (_materialCheckTimer <= 0f)
            {
                _materialCheckTimer = 0.3f;
                EnsureMaterials();
            }
            if (HighLogic.LoadedSceneIsEditor)
            {
                EditorUpdate();
                return;
            }
            if (HighLogic.LoadedSceneIsFlight)
                FlightUpdate(Time.deltaTime);
        }

        public void FixedUpdate()
        {
            // Fixed ticks use TimeWarp.fixedDeltaTime and need an engine module.
            if (HighLogic.LoadedSceneIsFlight && part != null && _eng != null)
                FlightFixedUpdate(TimeWarp.fixedDeltaTime);
        }

        #endregion

        #region Editor

        private void EditorUpdate()
        {
            // A counterpart that is being written by another module's sync skips its own checks.
            if (_isSyncing)
                return;
            _editorCheckTimer -= Time.unscaledDeltaTime;
            if (_editorCheckTimer > 0f)
                return;
            // Checks run at most every 0.1 s of real time.
            _editorCheckTimer = 0.1f;

            // Step order matters here. A preset pick is applied first and resets the trackers, so
            // the preset's own field changes are not then taken as an edit that marks it Custom.
            if (!string.Equals(selectedPreset, _lastPreset, StringComparison.OrdinalIgnoreCase))
            {
                _lastPreset = selectedPreset;
                PropellerPreset preset = ActivePreset;
                if (preset != null)
                    ApplyPreset(preset);
            }

            int arch = architectureIndex;
            if (arch != _lastArchIdx)
            {
                // Without the tech, the pick is undone by restoring the previous index.
                if (arch == 2 && !TurbopropAllowed)
                {
                    architectureIndex = _lastArchIdx;
                    ScreenMessages.PostScreenMessage("Turboprops unlock with the Mature Supersonic tech node",
                        4f, ScreenMessageStyle.UPPER_CENTER);
                }
                else
                {
                    _lastArchIdx = arch;
                    OnArchitectureChanged();
                }
            }

            string engineSig = EngineSignature();
            // Only engine-shaping fields, at the signature's rounding, turn a preset into Custom;
            // cosmetic changes leave the preset in place.
            if (!string.Equals(engineSig, _lastEngineSig, StringComparison.Ordinal))
            {
                _lastEngineSig = engineSig;
                if (ActivePreset != null)
                {
                    selectedPreset = PropellerPresets.CustomId;
                    _lastPreset = selectedPreset;
                }
            }

            string fullSig = FullSignature();
            // Any difference in the full signature triggers a rebuild, and the rebuild syncs
            // symmetry. Handedness is only enforced on a tick with no pending rebuild.
            if (!string.Equals(fullSig, _lastFullSig, StringComparison.Ordinal))
            {
                RebuildEverything(true);
                return;
            }
            if (handedPair)
                EnforceHandedness();
        }

        private void EnforceHandedness()
        {
            // Handedness needs counterparts, and only the master, the part with the lowest
            // persistentId, writes to the others.
            if (part.symmetryCounterparts == null || part.symmetryCounterparts.Count == 0)
                return;
            Part master = HandedMaster();
            if (master != part)
                return;
            for (int i = 0; i < part.symmetryCounterparts.Count; i++)
            {
                Part other = part.symmetryCounterparts[i];
                ModuleProceduralPropeller mod = other != null
                    ? other.FindModuleImplementing<ModuleProceduralPropeller>()
                    : null;
                if (mod == null)
                    continue;
                // A counterpart edited since its last rebuild is left to its own check, which
                // carries the edit over to the others.
                if (!string.Equals(mod.FullSignature(), mod._lastFullSig, StringComparison.Ordinal))
                    return;
                // Counterparts on the master's side of the symmetry plane spin like the master,
                // and the others spin the other way.
                int wanted = SameSideAsMaster(master, other) ? propRotation : 1 - propRotation;
                if (mod.propRotation == wanted && mod.handedPair)
                    continue;
                // _isSyncing stops the counterpart's own EditorUpdate from reacting while it is
                // rewritten; the finally block clears it even if the rebuild throws.
                mod._isSyncing = true;
                try
                {
                    mod.propRotation = wanted;
                    mod.handedPair = true;
                    mod.RebuildEverything(false);
                }
                finally
                {
                    mod._isSyncing = false;
                }
            }
        }

        private Part HandedMaster()
        {
            // The lowest persistentId among the part and its counterparts wins, so every
            // counterpart picks the same master.
            Part master = part;
            for (int i = 0; i < part.symmetryCounterparts.Count; i++)
            {
                Part other = part.symmetryCounterparts[i];
                if (other != null && other.persistentId < master.persistentId)
                    master = other;
            }
            return master;
        }

        private static bool SameSideAsMaster(Part master, Part p)
        {
            // The side test uses the plane halfway between the master and its first counterpart,
            // with its normal along the line joining them.
            if (p == master || master.symmetryCounterparts == null || master.symmetryCounterparts.Count == 0)
                return true;
            Vector3 masterPos = master.transform.position;
            Vector3 span = master.symmetryCounterparts[0].transform.position - masterPos;
            if (span.sqrMagnitude < 1e-06f)
                return true;
            // Worked example: a master at x = -2 and its counterpart at x = +2 give a span of +4
            // on x and a midpoint at 0. A part at x = -2 then has a negative dot product and
            // counts as the master's side.
            Vector3 mid = masterPos + 0.5f * span;
            return Vector3.Dot(p.transform.position - mid, span) < 0f;
        }

        private void OnArchitectureChanged()
        {
            isTurboprop = IsTurboprop;
            // Turboprops start unfeathered and unreversed, and an RPM below 2000 is replaced by
            // 2600.
            if (IsTurboprop)
            {
                isFeathered = false;
                isReversed = false;
                if (maxEngineRPM < 2000f)
                    maxEngineRPM = 2600f;
            }
        }

        public void ApplyPreset(PropellerPreset preset)
        {
            if (preset == null)
                return;
            // Copies the engine fields plus the looks: blades, spinner, cowl size, nacelle, livery
            // and cowl fit. Pusher is cleared and auto-cowl is turned on.
            CopyPresetEngineFields(preset);
            bladePlanformIndex = (int)preset.bladePlanform;
            spinnerStyleIndex = (int)preset.spinnerStyle;
            cowlDiameter = preset.cowlDiameter;
            cowlLength = preset.cowlLength;
            nacelleIndex = (int)preset.nacelleStyle;
            liveryName = preset.liveryName;
            isPusher = false;
            autoCowl = true;
            cowlFit = preset.cowlFit;
            // The trackers are updated before the rebuild, so the preset's own values do not read
            // as an edit.
            selectedPreset = preset.id;
            _lastPreset = selectedPreset;
            _lastArchIdx = architectureIndex;
            _lastEngineSig = EngineSignature();
            RebuildEverything(true);
        }

        private void CopyPresetEngineFields(PropellerPreset preset)
        {
            architectureIndex = (int)preset.architecture;
            subStyleIndex = preset.subStyleIndex;
            // Preset cylinder counts are resolved against the default for the architecture and
            // sub-style.
            cylindersPerRow = PropellerPhysicsEngine.ResolveCylindersPerRow(
                (int)preset.architecture, preset.subStyleIndex, preset.cylindersPerRow);
            // Volume and boost go to 0 so they are derived again from the preset's power.
            cylinderLitres = 0f;
            boostInHg = 0f;
            isTurboprop = preset.IsTurboprop;
            isContraRotating = preset.isContraRotating;
            shaftPowerHP = preset.shaftPowerHP;
            aspirationIndex = (int)preset.aspiration;
            criticalAltitudeKm = preset.CriticalAltitudeKm;
            maxEngineRPM = (float)preset.maxRPM;
            propDiameter = preset.propDiameter;
            bladeCount = preset.bladeCount;
        }

        public void RebuildEverything(bool syncSymmetry)
        {
            // Without a bound cowling mesh there is nothing to rebuild.
            if (_cowlMesh == null)
                return;
            isTurboprop = IsTurboprop;
            // Limits are enforced only for Custom designs, so preset values stay exactly as
            // listed.
            if (ActivePreset == null)
                EnforceEngineLimits();
            _metrics = PropellerPhysicsEngine.Evaluate(this);
            // Cowl sizing and prop clearance can change dimensions that feed the metrics, so the
            // metrics are evaluated a second time when either one resizes.
            bool resized = ApplyCowlSizing();
            if (EnforcePropClearance())
                resized = true;
            if (resized)
                _metrics = PropellerPhysicsEngine.Evaluate(this);

            // A rebuild draws the blades at zero pitch delta and the flaps at the stored opening.
            RebuildVisualMeshes(0f, cowlFlapPercent * 0.01f, true);
            PlaceExhaustTransforms();
            ApplyLivery(false);
            PropellerPhysicsEngine.ApplyToEngineModules(part, this, _metrics, _aje);
            // Resetting the applied values forces the next fixed tick to resend the tweaks for the
            // new metrics.
            _appliedVolE = -1f;
            _appliedCt = -1f;
            PropellerPhysicsEngine.NotifyFARRebuild(part);
            UpdateSpecDisplay();
            UpdateActionVisibility();
            // The signature is stored after every clamp and resize, so corrected values do not
            // look like new edits on the next check.
            _lastFullSig = FullSignature();

            // Counterparts are rebuilt with syncSymmetry false, which stops the copy from bouncing
            // back.
            if (syncSymmetry && HighLogic.LoadedSceneIsEditor && part.symmetryCounterparts != null)
                SyncToSymmetryCounterparts();
            // Lets the editor pick up the new mass, cost and size from the part modifiers.
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);

            // The flight helpers are reconfigured with the new metrics.
            if (_seq != null)
                _seq.Configure(this, _metrics);
            if (_audio != null)
                _audio.Configure(this, _metrics);
            if (_effects != null)
                _effects.Configure(this);
        }

        private void RebuildVisualMeshes(float pitchDelta, float flap01, bool updateNodes)
        {
            float frontHubY, rearHubY, aftNodeY, fwdNodeY;
            PropellerMeshGenerator.BuildAllProceduralMeshes(this, _cowlMesh, _coreMesh, _exhMesh, _flapMesh,
                _fSpinMesh, _fBladesMesh, _fDiscMesh, _rSpinMesh, _rBladesMesh, _rDiscMesh,
                _cowlColMesh, _spinColMesh, pitchDelta, flap01,
                out frontHubY, out rearHubY, out aftNodeY, out fwdNodeY);
            // Remembering what was built lets FlightUpdate skip rebuilds for small pitch or flap
            // changes.
            _builtPitchDelta = pitchDelta;
            _builtFlap = flap01;
            // Puts the module's meshes back on their filters in case another component swapped
            // them.
            ReclaimMeshes();

            if (_frontHubTr != null)
                _frontHubTr.localPosition = new Vector3(0f, frontHubY, 0f);
            if (_rearHubTr != null)
            {
                _rearHubTr.localPosition = new Vector3(0f, rearHubY, 0f);
                // Without contra-rotation the rear hub is shrunk to 0.0001 rather than disabled.
                _rearHubTr.localScale = isContraRotating ? Vector3.one : new Vector3(0.0001f, 0.0001f, 0.0001f);
            }
            if (_thrustTr != null)
            {
                _thrustTr.localPosition = new Vector3(0f, frontHubY, 0f);
                UpdateThrustTransformDirection();
            }
            // Colliders and attach nodes change only when asked; the prop strike and the propeller
            // replacement pass false.
            if (!updateNodes)
                return;

            if (_cowlCollider != null)
            {
                // Clearing sharedMesh first makes the collider take up the rebuilt geometry even
                // though the mesh object is the same.
                _cowlCollider.sharedMesh = null;
                _cowlCollider.sharedMesh = _cowlColMesh;
                _cowlCollider.convex = true;
            }
            if (_spinCollider != null)
            {
                _spinCollider.sharedMesh = null;
                _spinCollider.sharedMesh = _spinColMesh;
                _spinCollider.convex = true;
            }
            UpdateAttachNodes(aftNodeY, fwdNodeY);
        }

        private bool ApplyCowlSizing()
        {
            // Fit 0 is also computed separately, to give the tightest opening used by the slider
            // floors.
            cowlFit = Mathf.Clamp(cowlFit, 0, 2);
            float autoDia, autoLen;
            PropellerPhysicsEngine.AutoCowl(this, _metrics.aje, cowlFit, out autoDia, out autoLen);
            float tightDia, tightLen;
            PropellerPhysicsEngine.AutoCowl(this, _metrics.aje, 0, out tightDia, out tightLen);
            AutoCowlDiameter = autoDia;
            AutoCowlLength = autoLen;
            TightCowlDiameter = tightDia;

            float dia = cowlDiameter;
            float len = cowlLength;
            // Auto mode rounds to centimetres. Manual sizes are clamped to the floors and to at
            // most 2.6 m wide and 4 m long.
            if (autoCowl)
            {
                dia = Mathf.Round(autoDia * 100f) / 100f;
                len = Mathf.Round(autoLen * 100f) / 100f;
            }
            else
            {
                dia = Mathf.Clamp(dia, MinCowlDiameter, 2.6f);
                len = Mathf.Clamp(len, MinCowlLength, 4f);
            }
            // A change only counts beyond 0.0001, so rounding noise does not force a second
            // metrics pass.
            bool changed = Mathf.Abs(dia - cowlDiameter) > 0.0001f || Mathf.Abs(len - cowlLength) > 0.0001f;
            cowlDiameter = dia;
            cowlLength = len;
            return changed;
        }

        private void PlaceExhaustTransforms()
        {
            Vector3 leftPos, leftDir, rightPos, rightDir;
            PropellerMeshGenerator.GetExhaustPorts(this, out leftPos, out leftDir, out rightPos, out rightDir);
            if (_exhaustLTr != null)
            {
                _exhaustLTr.localPosition = leftPos;
                // Each port looks along its exhaust direction, with local back as its up vector.
                _exhaustLTr.localRotation = Quaternion.LookRotation(leftDir, Vector3.back);
            }
            if (_exhaustRTr != null)
            {
                _exhaustRTr.localPosition = rightPos;
                _exhaustRTr.localRotation = Quaternion.LookRotation(rightDir, Vector3.back);
            }
        }

        #endregion

        #region Flight

        private bool EngineRunning()
        {
            // All four conditions must hold: a module exists, is ignited, has not flamed out and
            // is operational.
            return _eng != null && _eng.EngineIgnited && !_eng.flameout && _eng.isOperational;
        }

        private void FlightFixedUpdate(float dt)
        {
            bool running = EngineRunning();
            // A wrecked propeller shuts down any ignition on each tick and repeats the reason
            // every 4 s.
            if (propDamaged && _eng.EngineIgnited)
            {
                _eng.Shutdown();
                running = false;
                _restartNagTimer -= dt;
                if (_restartNagTimer <= 0f)
                {
                    _restartNagTimer = 4f;
                    ScreenMessages.PostScreenMessage(
                        "Propeller wrecked: an engineer on EVA can replace it on the ground, or recover the craft",
                        4f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            // Auto-feather runs before _fixedWasRunning is updated, because it looks for the
            // transition from running to stopped.
            UpdateAutoFeather(running, dt);
            CheckPropStrike(dt);
            _fixedWasRunning = running;

            // The engine counts as up only once the start sequence, if there is one, reaches
            // Running.
            bool engineUp = running && (_seq == null || _seq.Phase == EnginePhase.Running);
            bool wepActive = false;
            if (wepEngaged)
            {
                // WEP is dropped when the engine has no WEP rating (a multiplier of at most 1.001)
                // or the propeller is feathered.
                if (_metrics.wepMultiplier <= 1.001f || isFeathered)
                {
                    wepEngaged = false;
                    UpdateFlightButtonLabels();
                }
                else if (wepRemainingSec > 0f)
                {
                    // The budget drains only while the engine is up; while the engine is down it
                    // is held.
                    if (engineUp)
                    {
                        wepRemainingSec = Mathf.Max(0f, wepRemainingSec - dt);
                        wepActive = true;
                    }
                }
                else
                {
                    wepEngaged = false;
                    ScreenMessages.PostScreenMessage("WEP limit reached", 3f, ScreenMessageStyle.UPPER_CENTER);
                    UpdateFlightButtonLabels();
                }
            }
            else if (wepRemainingSec < 300f)
            {
                // Refills at 0.35 s per second, capped at 300.
                wepRemainingSec = Mathf.Min(300f, wepRemainingSec + dt * 0.35f);
            }

            float volE = wepActive ? _metrics.wepMultiplier : 1f;
            AJEParameters ajeParams = _metrics.aje;
            // Reverse pitch scales the ct tweak to 45 %; with no AJE parameters the tweak is 1.
            float ct = (ajeParams != null ? ajeParams.ctTweak : 1f) * (isReversed ? 0.45f : 1f);
            if (_aje != null && _aje.Valid)
            {
                // Tweaks are sent only when they move by more than 0.0001, or after a rebuild has
                // reset the applied values.
                if (Mathf.Abs(volE - _appliedVolE) > 0.0001f || Mathf.Abs(ct - _appliedCt) > 0.0001f)
                {
                    _aje.ApplyTweaks(ct, ajeParams != null ? ajeParams.cpTweak : 1f, volE);
                    _appliedVolE = volE;
                    _appliedCt = ct;
                }
                // The feather state is sent when it changes and also whenever the frame count is a
                // multiple of 50.
                if (isFeathered != _appliedFeather || Time.frameCount % 50 == 0)
                {
                    _aje.SetFeather(isFeathered);
                    _appliedFeather = isFeathered;
                }
                _live = _aje.ReadLiveState();
                DriveAJEPropeller(running, dt);
            }
            else
            {
                if (_seq != null)
                    _seq.Tick(dt, running, _live.propRPM);
                // Fallback thrust is full in the Running phase or with no sequence, 5 % times the
                // firing level while catching, and zero in the other start phases.
                float phaseScale = _seq == null || _seq.Phase == EnginePhase.Running
                    ? 1f
                    : _seq.Phase == EnginePhase.Catching ? 0.05f * _seq.Firing : 0f;
                // Worked example: reversed with WEP off gives 1 × 0.45, which is 45 % of static
                // thrust; feathering leaves 0.1 %.
                float thrustScale = isFeathered ? 0.001f : volE * (isReversed ? 0.45f : 1f);
                // maxThrust is kept at no less than 0.001 kN.
                _eng.maxThrust = Mathf.Max(0.001f, _metrics.staticThrustKn * thrustScale * phaseScale);
                _live = FallbackLiveState(running, dt);
            }

            // Reaction torque is applied only when enabled and with the engine up.
            if (propTorque && engineUp)
                ApplyPropellerTorque();

            _telemetryTimer -= dt;
            // The telemetry strings refresh four times a second.
            if (_telemetryTimer <= 0f)
            {
                _telemetryTimer = 0.25f;
                UpdateFlightTelemetry(running, wepActive);
            }
        }

        /// <summary>
        /// Picks the start seed: engines on one vessel that start within 1.5 s of each other share
        /// it.
        /// </summary>
        private int StartGroupSeed()
        {
            // Without a vessel, each call gets its own random seed.
            if (vessel == null)
                return UnityEngine.Random.Range(1, int.MaxValue);
            float now = Time.time;
            KeyValuePair<float, int> group;
            // A group is reused only while its stamp is less than 1.5 s old, and a stamp in the
            // future is ignored. Otherwise a new seed opens a new group for the vessel.
            if (StartGroups.TryGetValue(vessel.id, out group)
                && now - group.Key >= 0f && now - group.Key < StartGroupWindow)
                return group.Value;
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            StartGroups[vessel.id] = new KeyValuePair<float, int>(now, seed);
            return seed;
        }

        private void DriveAJEPropeller(bool ignition, float dt)
        {
            if (_seq == null)
                return;
            bool throttleClosed = _eng.currentThrottle <= 0f;
            // A one-time seed after loading a running engine. If the prop is below idle, it jumps
            // to 95 % of maximum prop RPM when the throttle is open and the prop is unfeathered,
            // and to idle otherwise.
            if (_seedRPMPending)
            {
                _seedRPMPending = false;
                if (_live.propRPM < _seq.IdlePropRPM)
                {
                    float throttle = vessel != null ? vessel.ctrlState.mainThrottle : 0f;
                    float seed = throttle > 0f && !isFeathered ? _metrics.maxPropRPM * 0.95f : _seq.IdlePropRPM;
                    _aje.SetPropRPM(seed);
                    _live.propRPM = seed;
                    _visualRPM = seed;
                }
            }
            // A wrecked propeller ticks the sequence as shut down and holds the prop at 0 RPM.
            if (propDamaged)
            {
                _seq.Tick(dt, false, 0f);
                _aje.SetPropRPM(0f);
                _live.propRPM = 0f;
                return;
            }
            _seq.Tick(dt, ignition, _live.propRPM);

            // A value of -1 lets the AJE model keep its own RPM this tick.
            float forcedRPM = -1f;
            if (_seq.Starting)
            {
                forcedRPM = _seq.SeqPropRPM;
            }
            else if (_seq.Phase == EnginePhase.Running)
            {
                // Running but below idle and unfeathered: pistons are held at idle while the
                // throttle is closed. Turboprops get a single push to idle on the tick the
                // throttle opens from closed.
                if (!isFeathered && _live.propRPM < _seq.IdlePropRPM)
                {
                    if (throttleClosed && !IsTurboprop)
                        forcedRPM = _seq.IdlePropRPM;
                    else if (!throttleClosed && _throttleWasClosed && IsTurboprop)
                        forcedRPM = _seq.IdlePropRPM;
                }
            }
            else if (_live.propRPM > 0f)
            {
                // While shut down, the prop spins down at the sequence's deceleration for the
                // current RPM.
                forcedRPM = Mathf.Max(0f, _live.propRPM - _seq.OffDecel(_live.propRPM) * dt);
            }
            // Stored every tick for the turboprop's closed-to-open detection.
            _throttleWasClosed = throttleClosed;
            if (forcedRPM >= 0f)
            {
                _aje.SetPropRPM(forcedRPM);
                _live.propRPM = forcedRPM;
            }
        }

        private void ApplyPropellerTorque()
        {
            // No torque for contra-rotating or wrecked propellers, packed vessels or a part
            // without a rigidbody.
            if (isContraRotating || propDamaged || vessel == null || vessel.packed || part.Rigidbody == null)
                return;
            float rpm = _live.propRPM;
            float hp = _live.shaftHP;
            if (rpm < 60f || hp < 1f)
                return;
            // Worked example: 2000 hp at 1400 RPM gives omega = 1400 × 2π / 60 ≈ 146.6 rad/s and
            // 2000 × 745.7 / 146.6 ≈ 10 173 N·m, which is 10.2 kN·m and below the 80 kN·m cap.
            float omega = rpm * 0.10471976f;
            float torqueKNm = Mathf.Min(hp * 745.7f / omega * 0.001f, 80f);
            // Applied against the spin sign, about the part's up axis.
            part.AddTorque(-SpinSign * torqueKNm * part.transform.up);
        }

        private void UpdateAutoFeather(bool running, float dt)
        {
            // Auto-feather only concerns turboprops with the option on.
            if (!IsTurboprop || !autoFeather || vessel == null)
                return;
            // A running engine cancels the countdown and lifts only an automatic feather; a
            // feather set by the player stays.
            if (running)
            {
                _featherTimer = -1f;
                if (autoFeathered)
                {
                    autoFeathered = false;
                    isFeathered = false;
                    UpdateFlightButtonLabels();
                }
                return;
            }
            // Arms a 1 s countdown on the tick the engine stops, if the craft is airborne above 15
            // m/s and not already feathered.
            if (_fixedWasRunning && !isFeathered && vessel.srfSpeed > 15d && !vessel.LandedOrSplashed)
                _featherTimer = 1f;
            if (_featherTimer > 0f)
            {
                _featherTimer -= dt;
                if (_featherTimer <= 0f)
                {
                    // When the countdown expires the propeller feathers, reverse is cleared and
                    // the thrust transform is re-aimed.
                    _featherTimer = -1f;
                    isFeathered = true;
                    autoFeathered = true;
                    isReversed = false;
                    UpdateThrustTransformDirection();
                    UpdateFlightButtonLabels();
                    ScreenMessages.PostScreenMessage("Engine out: propeller auto-feathered", 3f,
                        ScreenMessageStyle.UPPER_CENTER);
                }
            }
        }

        private void CheckPropStrike(float dt)
        {
            // Checks need strikes enabled, an intact propeller, an unpacked vessel and a bound
            // hub.
            if (!propStrikes || propDamaged || vessel == null || vessel.packed || _frontHubTr == null)
                return;
            // Below 60 visual RPM the propeller cannot strike.
            if (_visualRPM < 60f)
                return;
            _strikeTimer -= dt;
            if (_strikeTimer > 0f)
                return;
            // Polling rate by radar altitude. With a 4.01 m prop the check runs every tick below
            // 8.01 m and every 0.06 s up to 29.01 m; above that only the altitude is rechecked,
            // every 0.5 s.
            _strikeTimer = vessel.radarAltitude < propDiameter + 4d ? 0f : 0.06f;
            if (vessel.radarAltitude > propDiameter + 25d)
            {
                _strikeTimer = 0.5f;
                return;
            }

            Vector3 axis = part.transform.up;
            // Any vector perpendicular to the spin axis works. If forward lies along the axis the
            // cross product collapses to zero, and right is used instead.
            Vector3 radial = Vector3.Cross(axis, part.transform.forward).normalized;
            if (radial.sqrMagnitude < 0.5f)
                radial = Vector3.Cross(axis, part.transform.right).normalized;
            // Rays reach 96 % of the blade radius: 0.5 × 4.01 × 0.96 ≈ 1.92 m.
            float tipRadius = 0.5f * propDiameter * 0.96f;
            Vector3 hub = _frontHubTr.position;
            bool hit = false;
            bool water = false;
            RaycastHit rayHit = default(RaycastHit);
            // Twelve rays 30° apart sweep the disc plane, and the sweep stops at the first hit.
            for (int i = 0; i < 12 && !hit; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * 30f, axis) * radial;
                hit = Physics.Raycast(hub, dir, out rayHit, tipRadius, GroundLayerMask,
                    QueryTriggerInteraction.Ignore);
            }
            Vector3 point = hit ? rayHit.point : hub;
            // Water is tested geometrically only when no ray hit, the body has an ocean, and the
            // craft is splashed or over terrain below sea level.
            if (!hit && vessel.mainBody != null && vessel.mainBody.ocean)
            {
                if (vessel.Splashed || vessel.terrainAltitude < 0d)
                {
                    double hubAltitude = FlightGlobals.getAltitudeAtPos((Vector3d)hub, vessel.mainBody);
                    // A hub closer to sea level than 85 % of the ray reach counts as a water
                    // strike; for a 4.01 m prop that is about 1.64 m. The strike point is dropped
                    // straight down to sea level, and stays at the hub when the hub is below it.
                    hit = water = hubAltitude < tipRadius * 0.85;
                    Vector3 up = (Vector3)((Vector3d)hub - vessel.mainBody.position).normalized;
                    point = hub - up * (float)Math.Max(0d, hubAltitude);
                }
            }
            if (!hit)
                return;

            // Paved surfaces are recognised by substrings in the collider name, or by a landed-at
            // name containing Runway; they select the runway effect.
            bool paved = false;
            if (!water && rayHit.collider != null)
            {
                string surface = rayHit.collider.gameObject.name.ToLowerInvariant();
                paved = surface.Contains("runway") || surface.Contains("pad") || surface.Contains("ksc")
                    || surface.Contains("concrete")
                    || (vessel.landedAt != null
                        && vessel.landedAt.IndexOf("Runway", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            ApplyPropStrike(hub, point, water, paved);
        }

        private void ApplyPropStrike(Vector3 hub, Vector3 point, bool water, bool paved)
        {
            // Captured before the RPM is zeroed, for the log line.
            float rpmAtStrike = _visualRPM;
            propDamaged = true;
            // A fresh seed for each strike, so separate wrecks bend differently.
            propDamageSeed = UnityEngine.Random.Range(1, int.MaxValue);
            isFeathered = false;
            wepEngaged = false;
            if (_eng != null && _eng.EngineIgnited)
                _eng.Shutdown();
            _visualRPM = 0f;
            _live.propRPM = 0f;
            if (_aje != null && _aje.Valid)
                _aje.SetPropRPM(0f);

            // The blades are rebuilt at the current visual pitch, with colliders and nodes left
            // alone.
            RebuildVisualMeshes(_visualPitchDelta, cowlFlapPercent * 0.01f, false);
            // The bent blades are shown at once; EnsureMaterials then swaps in the damaged
            // material.
            SetRendererEnabled(_fBladesRenderer, true);
            SetRendererEnabled(_rBladesRenderer, isContraRotating);
            EnsureMaterials();
            if (_effects != null)
                _effects.PropStrike(hub, point, water, paved, bladeCount * (isContraRotating ? 2 : 1));
            if (_audio != null)
                _audio.PropStrike(water);

            Debug.Log(string.Format(
                "[ROPlanesPlus] PROP STRIKE ({0}) at {1:F0} prop rpm, {2:F0} m/s: blades rebuilt bent (seed {3}, {4} vertices), damaged-blade texture {5}, strike sound {6}",
                water ? "water" : paved ? "runway" : "ground",
                rpmAtStrike,
                vessel != null ? vessel.srfSpeed : 0d,
                propDamageSeed,
                _fBladesMesh != null ? _fBladesMesh.vertexCount : -1,
                _damagedBladeMat != null && _damagedBladeMat.mainTexture != null ? _damagedBladeMat.mainTexture.name : "MISSING",
                _audio != null ? _audio.StrikeClipName(water) : "no audio"));
            ScreenMessages.PostScreenMessage(
                water ? "PROP STRIKE! The propeller hit the water and is wrecked"
                      : "PROP STRIKE! The propeller hit the ground and is wrecked",
                5f, ScreenMessageStyle.UPPER_CENTER);
            // Shows the replace action and hides the debug strike.
            UpdateActionVisibility();
        }

        private PropellerLiveState FallbackLiveState(bool running, float dt)
        {
            // Starts from the previous state, so RPM changes are smoothed across ticks.
            PropellerLiveState state = _live;
            float throttle = running ? _eng.currentThrottle : 0f;
            bool engineUp = running && (_seq == null || _seq.Phase == EnginePhase.Running);
            if (propDamaged)
            {
                state.propRPM = 0f;
            }
            else if (_seq != null && _seq.Starting)
            {
                state.propRPM = _seq.SeqPropRPM;
            }
            else if (engineUp)
            {
                // Idle comes from the sequence, or is 55 % of the minimum prop RPM when there is
                // no sequence.
                float idle = _seq != null ? _seq.IdlePropRPM : _metrics.minPropRPM * 0.55f;
                float target = isFeathered ? 0f : Mathf.Lerp(idle, _metrics.maxPropRPM, throttle);
                // An exponential approach at a rate of 1.8 per second, so each e-fold of the gap
                // takes about 0.56 s.
                state.propRPM = Mathf.Lerp(state.propRPM, target, 1f - Mathf.Exp(-1.8f * dt));
            }
            else
            {
                // Without power, an unfeathered prop windmills at 4 RPM per m/s of airspeed, up to
                // half the minimum prop RPM; 50 m/s gives at most 200 RPM.
                float windmill = !isFeathered && vessel != null
                    ? Mathf.Min(_metrics.minPropRPM * 0.5f, (float)vessel.srfSpeed * 4f)
                    : 0f;
                // Above the windmill speed the prop decelerates linearly, by 45 + 0.35 × RPM per
                // second when there is no sequence; below it, the prop eases up toward it.
                float decel = _seq != null ? _seq.OffDecel(state.propRPM) : 45f + 0.35f * state.propRPM;
                if (state.propRPM > windmill)
                    state.propRPM = Mathf.Max(windmill, state.propRPM - decel * dt);
                else
                    state.propRPM = Mathf.Lerp(state.propRPM, windmill, 1f - Mathf.Exp(-0.5f * dt));
            }
            // Fallback pitch is 86° when feathered and -15° when reversed; otherwise it runs from
            // 18° at zero throttle to 40° at full.
            state.bladePitchDeg = isFeathered ? 86f : isReversed ? -15f : 18f + 22f * throttle;
            // Power is at least 8 % of rated while the engine is up, and the manifold runs from 18
            // to 50 inHg with throttle.
            state.shaftHP = engineUp ? _metrics.shaftPowerHP * Mathf.Max(0.08f, throttle) : 0f;
            state.manifoldInHg = engineUp ? Mathf.Lerp(18f, 50f, throttle) : 0f;
            // hasData false marks these values as modelled rather than read from AJE.
            state.hasData = false;
            return state;
        }

        private void FlightUpdate(float dt)
        {
            bool running = EngineRunning();
            bool starting = _seq != null && _seq.Starting;
            bool engineUp = running && (_seq == null || _seq.Phase == EnginePhase.Running);
            // The exhaust counts as firing when the engine is up, or when it is catching with a
            // firing level above 0.35.
            bool firing = engineUp
                || (running && _seq != null && _seq.Phase == EnginePhase.Catching && _seq.Firing > 0.35f);
            float powerFrac = engineUp && _metrics.shaftPowerHP > 1f
                ? Mathf.Clamp01(_live.shaftHP / _metrics.shaftPowerHP)
                : 0f;
            // During start-up the load follows a tenth of the firing level.
            if (starting)
                powerFrac = 0.1f * _seq.Firing;

            if (_seq != null)
            {
                int events = _seq.TakeEvents();
                if (events != 0)
                    OnSequenceEvents(events);
            }

            bool flameout = _eng != null && _eng.flameout;
            // Backfire effects fire once, on the edge into flameout.
            if (flameout && !_wasFlameout)
            {
                if (_effects != null)
                    _effects.Backfire();
                if (_audio != null)
                    _audio.Backfire();
            }
            _wasFlameout = flameout;

            float targetRPM;
            if (starting)
            {
                targetRPM = _seq.SeqPropRPM;
            }
            else
            {
                targetRPM = isFeathered ? 0f : Mathf.Max(0f, _live.propRPM);
                // An idling turboprop with its throttle closed still shows at least idle RPM.
                if (engineUp && _seq != null && IsTurboprop && !isFeathered && _eng.currentThrottle <= 0f)
                    targetRPM = Mathf.Max(targetRPM, _seq.IdlePropRPM);
            }
            if (propDamaged)
                targetRPM = 0f;
            // Visual RPM follows the target at a rate of 8 per second, and a wrecked propeller
            // stops instantly.
            _visualRPM = propDamaged ? 0f : Mathf.Lerp(_visualRPM, targetRPM, 1f - Mathf.Exp(-8f * dt));

            // Degrees per second; slow piston cranking stutters over the compression strokes.
            float degPerSec = _visualRPM * 6f;
            // Only pistons with a sequence stutter, and the stutter fades out by three times the
            // crank RPM.
            if (!IsTurboprop && _seq != null && _visualRPM > 0.5f)
            {
                float slowness = 1f - Mathf.Clamp01(_visualRPM / (_seq.CrankPropRPM * 3f));
                if (slowness > 0f)
                {
                    // Worked example: 18 cylinders at a gear ratio of 0.5 give 18 × 0.5 / 0.5 = 18
                    // compression strokes per prop turn. The speed then swings by up to ±55 %
                    // scaled by slowness.
                    float strokesPerRev = _seq.Cylinders * 0.5f / Mathf.Max(0.05f, _seq.GearRatio);
                    _compPhase = Mathf.Repeat(_compPhase + degPerSec * dt / 360f * strokesPerRev, 1f);
                    degPerSec *= 1f + 0.55f * slowness * Mathf.Sin(_compPhase * 2f * Mathf.PI);
                }
            }

            float sign = SpinSign;
            // Front and rear angles integrate in opposite senses, and SpinSign sets which one goes
            // which way.
            _frontAngle = Mathf.Repeat(_frontAngle + sign * degPerSec * dt, 360f);
            _rearAngle = Mathf.Repeat(_rearAngle - sign * degPerSec * dt, 360f);
            if (_frontHubTr != null)
                _frontHubTr.localRotation = Quaternion.Euler(0f, _frontAngle, 0f);
            if (_rearHubTr != null && isContraRotating)
                _rearHubTr.localRotation = Quaternion.Euler(0f, _rearAngle, 0f);

            // A smoothstep of the blur fraction gives the disc alpha: a blur of 0.5 yields 0.5,
            // and a blur of 0.25 yields about 0.156.
            float blur = Mathf.Clamp01((_visualRPM - BlurStartRPM) / (BlurFullRPM - BlurStartRPM));
            float discAlpha = blur * blur * (3f - 2f * blur);
            bool bladesVisible = blur < 0.6f;
            SetRendererEnabled(_fBladesRenderer, bladesVisible);
            SetRendererEnabled(_rBladesRenderer, bladesVisible && isContraRotating);
            // The front disc must be updated first, because only its call advances the shared
            // drift angle.
            UpdateDisc(_frontDiscTr, _fDiscRenderer, _fDiscMat, discAlpha, -_frontAngle, true, dt);
            UpdateDisc(_rearDiscTr, _rDiscRenderer, _rDiscMat, isContraRotating ? discAlpha : 0f, -_rearAngle, false, dt);

            // Visual pitch targets are a 65° delta when feathered and -36° when reversed;
            // otherwise the live pitch minus 21.25°. With no data and the engine stopped, the
            // target rests at 0.
            float pitchTarget = isFeathered ? 65f : isReversed ? -36f : _live.bladePitchDeg - BladePitchRef;
            if (!_live.hasData && !running && !isFeathered)
                pitchTarget = 0f;
            // Clamped to the range -40 to 70 and slewed at 45° per second.
            _visualPitchDelta = Mathf.MoveTowards(_visualPitchDelta, Mathf.Clamp(pitchTarget, -40f, 70f), 45f * dt);

            float flapTarget = 0.1f;
            if (!IsTurboprop && engineUp)
            {
                // slowAir falls from 1 at rest to 0 at 90 m/s. At rest on full power the flaps
                // target 0.15 + 0.45 + 0.25 = 0.85, which is 85 %.
                float slowAir = 1f - Mathf.Clamp01(vessel != null ? (float)vessel.srfSpeed / 90f : 1f);
                flapTarget = Mathf.Clamp01(0.15f + 0.45f * powerFrac * slowAir + 0.25f * slowAir
                                           + (wepEngaged ? 0.35f : 0f));
            }
            // The flaps move 12 % per second, and the flap mesh is rebuilt only once it drifts 4
            // points from the built state.
            cowlFlapPercent = Mathf.MoveTowards(cowlFlapPercent, flapTarget * 100f, 12f * dt);
            if (Mathf.Abs(cowlFlapPercent * 0.01f - _builtFlap) > 0.04f)
            {
                PropellerMeshGenerator.BuildFlapsOnly(this, _flapMesh, cowlFlapPercent * 0.01f);
                _builtFlap = cowlFlapPercent * 0.01f;
            }
            // Blades are rebuilt only while visible and intact, and only once the pitch drifts
            // 1.5° from the built mesh.
            if (bladesVisible && !propDamaged && Mathf.Abs(_visualPitchDelta - _builtPitchDelta) > 1.5f)
            {
                PropellerMeshGenerator.BuildBladesOnly(this, _fBladesMesh, _rBladesMesh, _visualPitchDelta);
                _builtPitchDelta = _visualPitchDelta;
            }

            // The glow target runs from 0.3 to 1.0 with load for pistons and from 0.25 to 0.6 for
            // turboprops. It rises at 0.5 per second and fades at 0.08 per second.
            float glowTarget = firing ? (IsTurboprop ? 0.25f + 0.35f * powerFrac : 0.3f + 0.7f * powerFrac) : 0f;
            _exhaustGlow = Mathf.MoveTowards(_exhaustGlow, glowTarget, (firing ? 0.5f : 0.08f) * dt);
            if (_exhaustMat != null)
            {
                float glow = _exhaustGlow * (wepEngaged ? 1.2f : 1f);
                // WEP brightens the glow by 20 %, while the red, green and blue ratio of 1 : 0.42
                // : 0.12 keeps its colour.
                _exhaustMat.SetColor("_EmissiveColor", new Color(glow * 1f, glow * 0.42f, glow * 0.12f, 1f));
            }

            // Static pressure as a 0–1 fraction of 101.325 kPa.
            float pressure = vessel != null ? Mathf.Clamp01((float)(vessel.staticPressurekPa / 101.325)) : 1f;
            if (_effects != null)
            {
                bool packed = vessel == null || vessel.packed;
                float speed = vessel != null ? (float)vessel.srfSpeed : 0f;
                _effects.Tick(dt, firing, packed, powerFrac, wepEngaged && engineUp, speed, pressure);
            }
            if (_audio != null && _seq != null)
            {
                // Pops reported by the audio are mirrored as visual pops.
                _audio.Tick(dt, BuildSoundInput(engineUp, powerFrac, pressure));
                if (_audio.TakePops() > 0 && _effects != null)
                    _effects.Pop();
            }
        }

        private bool IsWindOwner()
        {
            // Re-evaluated once a second, with the cached answer returned in between.
            _windOwnerCheckTimer -= Time.deltaTime;
            if (_windOwnerCheckTimer > 0f)
                return _windOwner;
            _windOwnerCheckTimer = 1f;
            _windOwner = false;
            // Only the active vessel produces wind noise.
            if (vessel == null || vessel != FlightGlobals.ActiveVessel || vessel.parts == null)
                return false;
            // The first part in the vessel's list that carries this module owns the wind.
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part p = vessel.parts[i];
                if (p != null && p.FindModuleImplementing<ModuleProceduralPropeller>() != null)
                {
                    _windOwner = p == part;
                    break;
                }
            }
            return _windOwner;
        }

        private void OnSequenceEvents(int ev)
        {
            // The shutdown and prop-stopped events are removed for a wrecked prop before the events
            // go to audio and effects.
            if (propDamaged)
                ev &= ~(EngineStartSequence.EvShutdown | EngineStartSequence.EvPropStopped);
            // Nothing is forwarded once the filtering has cleared every bit.
            if (ev == 0)
                return;
            if (_audio != null)
                _audio.OnSequenceEvents(ev);
            if (_effects == null)
                return;
            // Each event bit triggers its own effect, and a single tick can carry several bits.
            if ((ev & EngineStartSequence.EvCough) != 0)
                _effects.Cough();
            if ((ev & EngineStartSequence.EvCatch) != 0)
                _effects.StartBurst();
            if ((ev & EngineStartSequence.EvLightOff) != 0)
                _effects.LightOff();
            if ((ev & EngineStartSequence.EvMisfire) != 0)
                _effects.Pop();
        }

        private EngineSoundInput BuildSoundInput(bool engineUp, float powerFrac, float pressure)
        {
            EngineSoundInput input = default(EngineSoundInput);
            input.phase = _seq.Phase;
            input.propRPM = _visualRPM;
            // Piston engine RPM is the prop RPM divided by the gear ratio; turboprops report 0.
            input.engineRPM = IsTurboprop ? 0f : _visualRPM / Mathf.Max(0.05f, _seq.GearRatio);
            input.coreN = _seq.CoreN;
            input.firing = _seq.Firing;
            input.starter = _seq.Starter;
            input.starterEngaged = _seq.StarterEngaged;
            input.igniters = _seq.Igniters;
            input.load = powerFrac;
            input.roughness = _seq.Roughness;
            input.pressure = pressure;
            input.feathered = isFeathered;
            input.reversed = isReversed;
            input.wep = wepEngaged && engineUp;

            float airspeed = vessel != null ? (float)vessel.srfSpeed : 0f;
            float soundSpeed = vessel != null && vessel.speedOfSound > 1d ? (float)vessel.speedOfSound : 340f;
            // Only the wind owner passes its airspeed on for wind noise.
            input.windSpeed = IsWindOwner() ? airspeed : 0f;
            // Worked example: a 4.01 m prop at 1400 RPM has a tip speed of π × 4.01 × 1400 / 60 ≈
            // 294 m/s. With 100 m/s airspeed and a 340 m/s speed of sound, tipMach ≈ 310.5 / 340 ≈
            // 0.91.
            float tipSpeed = Mathf.PI * propDiameter * _visualRPM / 60f;
            input.tipMach = Mathf.Sqrt(tipSpeed * tipSpeed + airspeed * airspeed) / soundSpeed;
            input.boostPitch = 1f;

            // Boost sound is produced only by boosted piston engines that are up.
            if (!IsTurboprop && engineUp && aspirationIndex != 0)
            {
                // Ambient pressure is 29.92 inHg times the pressure fraction, at least 1. Without
                // live data, the manifold is modelled from 0.6 to 1.6 times ambient with load.
                float ambientInHg = Mathf.Max(1f, pressure * 29.92f);
                float manifold = _live.hasData
                    ? _live.manifoldInHg
                    : Mathf.Lerp(ambientInHg * 0.6f, ambientInHg * 1.6f, powerFrac);
                // A manifold-to-ambient ratio of 1.5 gives (1.5 - 0.8) / 1.4 = 0.5.
                input.boost = Mathf.Clamp01((manifold / ambientInHg - 0.8f) / 1.4f);
                // Aspirations 4 and 5 pitch with load and altitude, clamped to 0.4–1.4; otherwise
                // a nonzero boostMode raises the pitch to 1.24.
                bool turbocharged = aspirationIndex == 4 || aspirationIndex == 5;
                if (turbocharged)
                    input.boostPitch = Mathf.Clamp(0.55f + 0.5f * powerFrac + 0.35f * (1f - pressure), 0.4f, 1.4f);
                else if (_live.boostMode > 0)
                    input.boostPitch = 1.24f;
            }
            return input;
        }

        private void UpdateDisc(Transform tr, Renderer r, Material mat, float alpha, float counterAngle,
                                bool front, float dt)
        {
            if (tr == null)
                return;
            // Discs below 1 % alpha are shrunk to 0.0001 and disabled.
            bool visible = alpha > 0.01f;
            tr.localScale = visible ? Vector3.one : new Vector3(0.0001f, 0.0001f, 0.0001f);
            SetRendererEnabled(r, visible);
            if (!visible)
                return;

            if (front)
                _discSlowAngle = Mathf.Repeat(_discSlowAngle + 50f * dt, 360f);
            // The disc is set to the negated hub angle plus a slow 50° per second drift, whose
            // sense follows SpinSign and is mirrored for the rear disc.
            float drift = (front ? _discSlowAngle : -_discSlowAngle) * SpinSign;
            tr.localRotation = Quaternion.Euler(0f, counterAngle + drift, 0f);
            if (mat == null)
                return;
            // Alpha is written to whichever of the three colour properties the shader exposes,
            // with the tint alpha halved.
            if (mat.HasProperty("_Color"))
            {
                Color color = mat.GetColor("_Color");
                color.a = alpha;
                mat.SetColor("_Color", color);
            }
            if (mat.HasProperty("_TintColor"))
            {
                Color tint = mat.GetColor("_TintColor");
                tint.a = alpha * 0.5f;
                mat.SetColor("_TintColor", tint);
            }
            if (mat.HasProperty("_Opacity"))
                mat.SetFloat("_Opacity", alpha);
        }

        private static void SetRendererEnabled(Renderer r, bool enabled)
        {
            // Writes only when the state actually changes.
            if (r != null && r.enabled != enabled)
                r.enabled = enabled;
        }

        private void UpdateFlightTelemetry(bool running, bool wepActive)
        {
            // Readout priority: wrecked, then starting, stopped, idle, and finally power with a
            // WEP or REV suffix.
            if (propDamaged)
            {
                powerDisplay = "Propeller broken";
            }
            else if (running && _seq != null && _seq.Starting)
            {
                if (IsTurboprop)
                    powerDisplay = string.Format("Starting · {0:F0} % rpm", _seq.CoreN * 100f);
                else
                    powerDisplay = _seq.Phase == EnginePhase.Cranking ? "Starting · cranking" : "Starting · catching";
            }
            else if (!running && _live.propRPM < 5f)
            {
                // The engine reads as stopped only once the prop is below 5 RPM, so a prop that is
                // spinning down still shows power.
                powerDisplay = isFeathered ? "Shut down (feathered)" : "Shut down";
            }
            else if (running && _eng.currentThrottle <= 0f)
            {
                powerDisplay = "Idle";
            }
            else
            {
                string suffix = wepActive ? "  WEP" : isReversed ? "  REV" : "";
                powerDisplay = string.Format("{0:N0} hp{1}", _live.shaftHP, suffix);
            }

            // Manifold pressure is added for pistons reading above 1 inHg.
            string manifold = !IsTurboprop && _live.manifoldInHg > 1f
                ? string.Format(" · {0:F0} inHg", _live.manifoldInHg)
                : "";
            propDisplay = string.Format("{0:N0} rpm · {1:F0}°{2}", _live.propRPM,
                isFeathered ? 86f : _live.bladePitchDeg, manifold);

            // The WEP button shows the remaining seconds while engaged, or once any use has left
            // less than 299 s.
            if (wepEngaged || wepRemainingSec < 299f)
            {
                BaseEvent wepEvent = Events["ToggleWEPEvent"];
                if (wepEvent != null)
                    wepEvent.guiName = string.Format("{0} WEP ({1:F0} s)", wepEngaged ? "Stop" : "Engage", wepRemainingSec);
            }
        }

        #endregion

        #region Events and actions

        [KSPEvent(guiActiveEditor = false, guiActive = false, guiName = "Engine Workshop")]
        public void ToggleStudioWindowEvent()
        {
            EngineWorkshopWindow.Toggle(this);
        }

        [KSPEvent(guiActiveEditor = false, guiActive = true, guiName = "Engage WEP")]
        public void ToggleWEPEvent()
        {
            // Does nothing for engines without WEP; engaging WEP unfeathers the propeller.
            if (_metrics.wepMultiplier <= 1.001f)
                return;
            wepEngaged = !wepEngaged;
            if (wepEngaged)
                isFeathered = false;
            UpdateFlightButtonLabels();
        }

        [KSPEvent(guiActive = false, guiActiveEditor = false, guiName = "Debug: Prop Strike")]
        public void DebugPropStrikeEvent()
        {
            // Simulates a ground strike at half a prop diameter toward the body's centre.
            if (propDamaged || _frontHubTr == null)
                return;
            Vector3 hub = _frontHubTr.position;
            Vector3 down = Vector3.down;
            if (vessel != null && vessel.mainBody != null)
                down = ((Vector3)vessel.mainBody.position - hub).normalized;
            ApplyPropStrike(hub, hub + down * 0.5f * propDiameter, false, false);
        }

        [KSPEvent(guiActive = false, guiActiveEditor = false, guiActiveUnfocused = false,
            externalToEVAOnly = true, unfocusedRange = 5f, guiName = "Replace Wrecked Propeller")]
        public void ReplacePropellerEvent()
        {
            if (!propDamaged)
                return;
            Vessel kerbal = FlightGlobals.ActiveVessel;
            // The active vessel must be a kerbal on EVA whose first crew member has the Engineer
            // trait.
            if (kerbal == null || !kerbal.isEVA)
                return;
            List<ProtoCrewMember> crew = kerbal.GetVesselCrew();
            ProtoCrewMember member = crew != null && crew.Count > 0 ? crew[0] : null;
            if (member == null || member.experienceTrait == null || member.experienceTrait.TypeName != "Engineer")
            {
                ScreenMessages.PostScreenMessage("Only an engineer can replace a propeller", 4f,
                    ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // The craft must be landed or splashed.
            if (vessel == null || !vessel.LandedOrSplashed)
            {
                ScreenMessages.PostScreenMessage(
                    "The aircraft must be on the ground (or on the water) to change the propeller", 4f,
                    ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            propDamaged = false;
            propDamageSeed = 0;
            // The blades are rebuilt straight at zero pitch delta, and EnsureMaterials puts the
            // body material back on them.
            RebuildVisualMeshes(0f, cowlFlapPercent * 0.01f, false);
            EnsureMaterials();
            UpdateActionVisibility();
            ScreenMessages.PostScreenMessage(member.name + " fitted a new propeller", 4f,
                ScreenMessageStyle.UPPER_CENTER);
        }

        [KSPAction("Toggle WEP")]
        public void ToggleWEPAction(KSPActionParam param)
        {
            ToggleWEPEvent();
        }

        [KSPEvent(guiActiveEditor = false, guiActive = true, guiName = "Feather Propeller")]
        public void ToggleFeatherEvent()
        {
            // Feathering cancels WEP and reverse. A press makes the feather the player's, so a
            // restart leaves it.
            isFeathered = !isFeathered;
            autoFeathered = false;
            if (isFeathered)
            {
                wepEngaged = false;
                isReversed = false;
            }
            // The thrust transform is re-aimed for the new pitch state.
            UpdateThrustTransformDirection();
            UpdateFlightButtonLabels();
        }

        [KSPAction("Toggle Feather")]
        public void ToggleFeatherAction(KSPActionParam param)
        {
            ToggleFeatherEvent();
        }

        [KSPEvent(guiActiveEditor = false, guiActive = true, guiName = "Reverse Pitch")]
        public void ToggleReverseEvent()
        {
            // Reverse is turboprop-only, and reversing clears feather and WEP.
            if (!IsTurboprop)
                return;
            isReversed = !isReversed;
            if (isReversed)
            {
                isFeathered = false;
                wepEngaged = false;
            }
            UpdateThrustTransformDirection();
            UpdateFlightButtonLabels();
        }

        [KSPAction("Toggle Reverse Pitch")]
        public void ToggleReverseAction(KSPActionParam param)
        {
            ToggleReverseEvent();
        }

        private void UpdateActionVisibility()
        {
            // Engines with a WEP multiplier above 1.001 get the WEP button and action, and
            // turboprops get reverse.
            bool hasWep = _metrics.wepMultiplier > 1.001f;
            BaseEvent evt = Events["ToggleWEPEvent"];
            if (evt != null)
                evt.guiActive = hasWep;
            evt = Events["ToggleReverseEvent"];
            if (evt != null)
                evt.guiActive = IsTurboprop;
            BaseAction action = Actions["ToggleWEPAction"];
            if (action != null)
                action.active = hasWep;
            action = Actions["ToggleReverseAction"];
            if (action != null)
                action.active = IsTurboprop;
            evt = Events["ReplacePropellerEvent"];
            if (evt != null)
                evt.guiActiveUnfocused = propDamaged && HighLogic.LoadedSceneIsFlight;
            evt = Events["DebugPropStrikeEvent"];
            // The debug strike needs a ROPLANESPLUS_DEBUG config node in the game database.
            if (evt != null)
                evt.guiActive = DebugTools && !propDamaged && HighLogic.LoadedSceneIsFlight;
            UpdateFlightButtonLabels();
        }

        private void UpdateFlightButtonLabels()
        {
            if (Events == null)
                return;
            BaseEvent wepEvent = Events["ToggleWEPEvent"];
            if (wepEvent != null)
                wepEvent.guiName = wepEngaged ? "Stop WEP" : "Engage WEP";
            BaseEvent featherEvent = Events["ToggleFeatherEvent"];
            if (featherEvent != null)
                featherEvent.guiName = isFeathered ? "Unfeather Propeller" : "Feather Propeller";
            BaseEvent reverseEvent = Events["ToggleReverseEvent"];
            if (reverseEvent != null)
                reverseEvent.guiName = isReversed ? "Normal Pitch" : "Reverse Pitch";
        }

        private void UpdateThrustTransformDirection()
        {
            if (_thrustTr == null)
                return;
            // Normal thrust acts along local down; reversed thrust acts along local up.
            Vector3 dir = isReversed ? Vector3.up : Vector3.down;
            _thrustTr.localRotation = Quaternion.LookRotation(dir, Vector3.back);
        }

        private void UpdateSpecDisplay()
        {
            float power = _metrics.shaftPowerHP;
            // WEP power is shown in brackets when the multiplier exceeds 1.001, and the mass is
            // shown in kilograms.
            string wep = _metrics.wepMultiplier > 1.001f
                ? string.Format(" ({0:N0} WEP)", power * _metrics.wepMultiplier)
                : "";
            specDisplay = string.Format("{0:N0} {1}{2} | {3:N0} kg", power, IsTurboprop ? "shp" : "hp", wep,
                _metrics.dryMassTons * 1000f);
            engineNameDisplay = DisplayName;
        }

        #endregion

        #region Debug tools

        private static bool DebugTools
        {
            get
            {
                // Looked up once, when the game database exists, and the result is cached for
                // every instance.
                if (_debugTools < 0 && GameDatabase.Instance != null)
                    _debugTools = GameDatabase.Instance.GetConfigNodes(
                        "ROPLANESPLUS_DEBUG").Length > 0 ? 1 : 0;
                return _debugTools == 1;
            }
        }

        #endregion

        #region Designs

        public ConfigNode SaveDesign()
        {
            ConfigNode node = new ConfigNode("DESIGN");
            // Field values are stored as their string forms under the listed names, and fields
            // that are missing are skipped.
            for (int i = 0; i < DesignFieldNames.Length; i++)
            {
                BaseField field = Fields[DesignFieldNames[i]];
                if (field != null)
                    node.AddValue(DesignFieldNames[i], field.GetStringValue(this, false));
            }
            return node;
        }

        public void LoadDesign(ConfigNode n)
        {
            if (n == null)
                return;
            for (int i = 0; i < DesignFieldNames.Length; i++)
            {
                BaseField field = Fields[DesignFieldNames[i]];
                string value = n.GetValue(DesignFieldNames[i]);
                // Values absent from the node keep the current field value.
                if (field != null && value != null)
                    field.Read(value, this);
            }
            // The trackers are reset so the loaded fields are not seen as edits, and then the
            // rebuild syncs symmetry.
            _lastPreset = selectedPreset;
            _lastArchIdx = architectureIndex;
            _lastEngineSig = EngineSignature();
            RebuildEverything(true);
        }

        public void MarkCustom()
        {
            // Also updates _lastPreset, so EditorUpdate does not treat the switch as a preset
            // pick.
            selectedPreset = PropellerPresets.CustomId;
            _lastPreset = selectedPreset;
        }

        private void NormalizeLegacyValues()
        {
            // Unknown preset ids become Custom, and names are parsed and written back as canonical
            // option text.
            PropellerPreset preset = PropellerPresets.GetPreset(selectedPreset);
            selectedPreset = preset != null ? preset.id : PropellerPresets.CustomId;
            architectureName = PropellerPresets.ArchitectureOptions[PropellerPresets.ParseArchitecture(architectureName)];
            subStyleName = PropellerPresets.SubStyleOptions[PropellerPresets.ParseSubStyle(subStyleName)];
            liveryName = PropellerPresets.LiveryOptions[PropellerPresets.ParseLivery(liveryName)];
            isTurboprop = IsTurboprop;
            // Reverse is cleared on any engine that is not a turboprop.
            if (!IsTurboprop)
                isReversed = false;
        }

        #endregion

        #region Model and materials

        private void BindModelHierarchy()
        {
            // Transforms are looked up by fixed names, and any of them can be missing.
            _frontHubTr = part.FindModelTransform("FrontPropHub");
            _rearHubTr = part.FindModelTransform("RearPropHub");
            _frontDiscTr = part.FindModelTransform("FrontRotorDisc");
            _rearDiscTr = part.FindModelTransform("RearRotorDisc");
            _thrustTr = part.FindModelTransform("thrustTransform");
            _exhaustLTr = part.FindModelTransform("exhaustPortL");
            _exhaustRTr = part.FindModelTransform("exhaustPortR");

            Renderer r;
            // Each visual mesh becomes a cleared runtime mesh. Body renderers go on the shared
            // body list, while the exhaust and disc renderers are kept separately for their own
            // materials.
            _cowlMesh = DuplicateMeshFilter("CowlingMesh", out r);
            AddBody(r);
            _coreMesh = DuplicateMeshFilter("EngineCoreDetailsMesh", out r);
            AddBody(r);
            _exhMesh = DuplicateMeshFilter("ExhaustAndRadiatorMesh", out _exhaustRenderer);
            _flapMesh = DuplicateMeshFilter("CowlFlapsMesh", out r);
            AddBody(r);
            _fSpinMesh = DuplicateMeshFilter("SpinnerMesh", out r);
            AddBody(r);
            _fBladesMesh = DuplicateMeshFilter("FrontBladesMesh", out _fBladesRenderer);
            AddBody(_fBladesRenderer);
            _fDiscMesh = DuplicateMeshFilter("FrontRotorDisc", out _fDiscRenderer);
            _rSpinMesh = DuplicateMeshFilter("RearSpinnerMesh", out r);
            AddBody(r);
            _rBladesMesh = DuplicateMeshFilter("RearBladesMesh", out _rBladesRenderer);
            AddBody(_rBladesRenderer);
            _rDiscMesh = DuplicateMeshFilter("RearRotorDisc", out _rDiscRenderer);
            // Collider meshes are filled by the mesh generator and attached in
            // RebuildVisualMeshes.
            _cowlCollider = BindCollider("cowlingCollider", out _cowlColMesh);
            _spinCollider = BindCollider("spinnerCollider", out _spinColMesh);
        }

        private void AddBody(Renderer r)
        {
            if (r != null)
                _bodyRenderers.Add(r);
        }

        private MeshCollider BindCollider(string name, out Mesh mesh)
        {
            mesh = null;
            Transform tr = part.FindModelTransform(name);
            if (tr == null)
                return null;
            // Adds a MeshCollider when the transform has none.
            MeshCollider collider = tr.GetComponent<MeshCollider>();
            if (collider == null)
                collider = tr.gameObject.AddComponent<MeshCollider>();
            mesh = new Mesh();
            mesh.name = "ROPP_" + name;
            _ownedObjects.Add(mesh);
            return collider;
        }

        private Mesh DuplicateMeshFilter(string transformName, out Renderer outRenderer)
        {
            outRenderer = null;
            Transform tr = part.FindModelTransform(transformName);
            // A missing transform yields a null mesh and a null renderer.
            if (tr == null)
                return null;
            outRenderer = tr.GetComponent<Renderer>();
            MeshFilter filter = tr.GetComponent<MeshFilter>();
            if (filter == null)
                filter = tr.gameObject.AddComponent<MeshFilter>();
            // MeshFilter.mesh returns an instance for this filter, which is cleared and marked
            // dynamic for repeated rebuilds.
            Mesh mesh = filter.mesh;
            mesh.Clear();
            mesh.name = "Runtime_" + transformName;
            mesh.MarkDynamic();
            _ownedObjects.Add(mesh);
            _ownedFilters.Add(filter);
            _ownedFilterMeshes.Add(mesh);
            return mesh;
        }

        private bool ReclaimMeshes()
        {
            bool reclaimed = false;
            for (int i = 0; i < _ownedFilters.Count; i++)
            {
                MeshFilter filter = _ownedFilters[i];
                Mesh mesh = _ownedFilterMeshes[i];
                // Skipped when either side is gone or the filter still shows the module's own
                // mesh.
                if (filter == null || mesh == null || filter.sharedMesh == mesh)
                    continue;
                if (!_meshSwapLogged)
                {
                    _meshSwapLogged = true;
                    Debug.Log("[ROPlanesPlus] another mod replaced the engine mesh on " + filter.name + " ("
                              + (filter.sharedMesh != null ? filter.sharedMesh.name : "null")
                              + "); putting the live mesh back");
                }
                filter.sharedMesh = mesh;
                reclaimed = true;
            }
            return reclaimed;
        }

        private void SetupMaterials()
        {
            Material source = null;
            // The first body renderer that has a material supplies the prefab body material.
            for (int i = 0; i < _bodyRenderers.Count && source == null; i++)
                source = _bodyRenderers[i].sharedMaterial;
            if (source != null)
            {
                _prefabBodyMat = source;
                _bodyMat = NewOwnedMaterial(source);
                for (int i = 0; i < _bodyRenderers.Count; i++)
                    _bodyRenderers[i].sharedMaterial = _bodyMat;
                if (_exhaustRenderer != null)
                {
                    // The exhaust copy starts with black emission, so any glow comes from
                    // FlightUpdate.
                    _exhaustMat = NewOwnedMaterial(source);
                    _exhaustMat.SetColor("_EmissiveColor", Color.black);
                    _exhaustRenderer.sharedMaterial = _exhaustMat;
                }
            }
            if (_fDiscRenderer != null)
                _prefabDiscMat = _fDiscRenderer.sharedMaterial;
            _fDiscMat = CloneDiscMaterial(_fDiscRenderer);
            _rDiscMat = CloneDiscMaterial(_rDiscRenderer);
            RefreshHighlighter();
        }

        private Material NewOwnedMaterial(Material source)
        {
            Material mat = new Material(source);
            _ownedObjects.Add(mat);
            _ourMaterials.Add(mat);
            return mat;
        }

        private void EnsureMaterials()
        {
            // Runs every 0.3 s from Update, and after livery, damage or replacement changes.
            bool changed = ReclaimMeshes();
            for (int i = 0; i < _bodyRenderers.Count; i++)
            {
                Renderer r = _bodyRenderers[i];
                // Wrecked blades get the damaged material instead of the body material.
                if (propDamaged && r != null && (r == _fBladesRenderer || r == _rBladesRenderer))
                {
                    changed |= EnforceDamagedBlade(r);
                    continue;
                }
                changed |= Enforce(r, ref _bodyMat, _prefabBodyMat, true);
            }
            changed |= Enforce(_exhaustRenderer, ref _exhaustMat, _prefabBodyMat, true);
            changed |= Enforce(_fDiscRenderer, ref _fDiscMat, _prefabDiscMat, false);
            changed |= Enforce(_rDiscRenderer, ref _rDiscMat, _prefabDiscMat, false);
            // The highlighter is refreshed only when something was swapped.
            if (changed)
                RefreshHighlighter();
        }

        private bool EnforceDamagedBlade(Renderer r)
        {
            if (_bodyMat == null)
                return false;
            // Built on the first wrecked pass from the body material; without the damaged texture
            // it keeps the body texture.
            if (_damagedBladeMat == null)
            {
                _damagedBladeMat = NewOwnedMaterial(_bodyMat);
                Texture2D tex = GameDatabase.Instance != null
                    ? GameDatabase.Instance.GetTexture(DamagedBladeTexPath, false)
                    : null;
                if (tex != null)
                    _damagedBladeMat.mainTexture = tex;
            }
            if (r.sharedMaterial == _damagedBladeMat)
                return false;
            r.sharedMaterial = _damagedBladeMat;
            return true;
        }

        private bool Enforce(Renderer r, ref Material ours, Material prefab, bool applyLivery)
        {
            if (r == null || ours == null)
                return false;
            bool changed = false;
            Material current = r.sharedMaterial;
            if (current != ours)
            {
                // An empty material, the prefab or one of the module's own copies is simply
                // replaced by ours.
                if (current == null || current == prefab || _ourMaterials.Contains(current))
                {
                    r.sharedMaterial = ours;
                }
                else if (_adoptCount < 16)
                {
                    // A foreign material is copied and adopted, keeping its shader, at most 16
                    // times per module; after that it is used directly as ours.
                    _adoptCount++;
                    if (!_adoptLogged)
                    {
                        _adoptLogged = true;
                        Debug.Log("[ROPlanesPlus] another mod replaced the engine material (shader "
                                  + (current.shader != null ? current.shader.name : "?")
                                  + "); adopting a private copy so the livery still applies");
                    }
                    ours = NewOwnedMaterial(current);
                    r.sharedMaterial = ours;
                }
                else
                {
                    ours = current;
                }
                changed = true;
            }
            // The livery texture is re-asserted on the body materials, including adopted ones.
            if (applyLivery && _liveryTex != null && ours.mainTexture != _liveryTex)
            {
                ours.mainTexture = _liveryTex;
                changed = true;
            }
            return changed;
        }

        private void RefreshHighlighter()
        {
            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Both methods are looked up by reflection and are optional, and any failure only
                // logs a warning.
                MethodInfo refresh = typeof(Part).GetMethod("RefreshHighlighter", flags, null, Type.EmptyTypes, null);
                if (refresh != null)
                    refresh.Invoke(part, null);
                PropertyInfo highlighterProp = typeof(Part).GetProperty("highlighter", flags);
                object highlighter = highlighterProp != null ? highlighterProp.GetValue(part, null) : null;
                if (highlighter != null)
                {
                    MethodInfo reinit = highlighter.GetType().GetMethod("ReinitMaterials", flags, null,
                        Type.EmptyTypes, null);
                    if (reinit != null)
                        reinit.Invoke(highlighter, null);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ROPlanesPlus] highlighter refresh failed: " + ex.Message);
            }
        }

        private Material CloneDiscMaterial(Renderer r)
        {
            if (r == null || r.sharedMaterial == null)
                return null;
            Material mat = NewOwnedMaterial(r.sharedMaterial);
            r.sharedMaterial = mat;
            return mat;
        }

        /// <summary>
        /// The livery name plus the custom paint values; a change in any of them re-textures the
        /// part.
        /// </summary>
        private string LiveryKey => liveryName + "|" + paintCowl + paintNose + paintSpinner + paintFinish;

        private void ApplyLivery(bool force)
        {
            string key = LiveryKey;
            // Unforced calls do nothing when the key is unchanged.
            if (!force && string.Equals(key, _lastLiveryApplied, StringComparison.Ordinal))
                return;
            _lastLiveryApplied = key;
            if (GameDatabase.Instance == null)
                return;

            int livery = PropellerPresets.ParseLivery(liveryName);
            Texture2D tex;
            // Custom livery: the colours fall back to palette entries 6 and 0, and a failed paint
            // texture falls back to livery key 0.
            if (livery == PropellerPresets.CustomLiveryIndex)
            {
                tex = CustomPaint.GetTexture(
                    CustomPaint.ParseColor(paintCowl, PropellerPresets.PaintColors[6]),
                    CustomPaint.ParseColor(paintNose, PropellerPresets.PaintColors[0]),
                    CustomPaint.ParseColor(paintSpinner, PropellerPresets.PaintColors[0]),
                    paintFinish);
                if (tex == null)
                    tex = GameDatabase.Instance.GetTexture(LiveryPath + PropellerPresets.LiveryKeys[0], false);
            }
            else
            {
                tex = GameDatabase.Instance.GetTexture(LiveryPath + PropellerPresets.LiveryKeys[livery], false);
            }
            // With no texture found, the previous livery stays on the materials.
            if (tex == null)
            {
                Debug.LogWarning("[ROPlanesPlus] livery texture not found for " + liveryName);
                return;
            }
            _liveryTex = tex;
            if (_bodyMat != null)
                _bodyMat.mainTexture = tex;
            if (_exhaustMat != null)
                _exhaustMat.mainTexture = tex;
            // Pushes the texture onto every renderer through the enforcement pass.
            EnsureMaterials();
            RefreshHighlighter();
        }

        private void UpdateAttachNodes(float aftNodeY, float fwdNodeY)
        {
            if (part.attachNodes == null)
                return;
            // The node size is the cowl diameter rounded and clamped to 1–3: 1.34 m gives 1, and
            // 2.6 m gives 3.
            int nodeSize = Mathf.Clamp(Mathf.RoundToInt(cowlDiameter), 1, 3);
            for (int i = 0; i < part.attachNodes.Count; i++)
            {
                AttachNode node = part.attachNodes[i];
                if (node == null)
                    continue;
                // Only the nodes named bottom and top move, aft and forward along the part's axis.
                if (string.Equals(node.id, "bottom", StringComparison.OrdinalIgnoreCase))
                {
                    node.position = new Vector3(0f, aftNodeY, 0f);
                    node.orientation = new Vector3(0f, -1f, 0f);
                    node.size = nodeSize;
                }
                else if (string.Equals(node.id, "top", StringComparison.OrdinalIgnoreCase))
                {
                    node.position = new Vector3(0f, fwdNodeY, 0f);
                    node.orientation = new Vector3(0f, 1f, 0f);
                    node.size = nodeSize;
                }
            }
            if (part.srfAttachNode != null)
            {
                // The surface node sits on the cowl skin, half a diameter out along z.
                part.srfAttachNode.position = new Vector3(0f, 0f, 0.5f * cowlDiameter);
                part.srfAttachNode.orientation = new Vector3(0f, 0f, -1f);
            }
        }

        #endregion

        #region Symmetry and signatures

        private void SyncToSymmetryCounterparts()
        {
            for (int i = 0; i < part.symmetryCounterparts.Count; i++)
            {
                Part other = part.symmetryCounterparts[i];
                if (other == null)
                    continue;
                ModuleProceduralPropeller mod = other.FindModuleImplementing<ModuleProceduralPropeller>();
                if (mod == null)
                    continue;
                // _isSyncing stops the counterpart's EditorUpdate from acting on half-copied
                // fields.
                mod._isSyncing = true;
                try
                {
                    mod.selectedPreset = selectedPreset;
                    mod.liveryName = liveryName;
                    mod.architectureName = architectureName;
                    mod.subStyleName = subStyleName;
                    mod.isContraRotating = isContraRotating;
                    mod.isPusher = isPusher;
                    mod.cowlDiameter = cowlDiameter;
                    mod.cowlLength = cowlLength;
                    mod.propDiameter = propDiameter;
                    mod.bladeCountFloat = bladeCountFloat;
                    mod.bladePlanformName = bladePlanformName;
                    mod.spinnerStyleName = spinnerStyleName;
                    mod.nacelleName = nacelleName;
                    mod.shaftPowerHP = shaftPowerHP;
                    mod.aspirationName = aspirationName;
                    mod.criticalAltitudeKm = criticalAltitudeKm;
                    mod.maxEngineRPM = maxEngineRPM;
                    mod.autoCowl = autoCowl;
                    mod.propStrikes = propStrikes;
                    mod.autoFeather = autoFeather;
                    mod.paintCowl = paintCowl;
                    mod.paintNose = paintNose;
                    mod.paintSpinner = paintSpinner;
                    mod.paintFinish = paintFinish;
                    mod.cylindersPerRow = cylindersPerRow;
                    mod.cylinderLitres = cylinderLitres;
                    mod.cowlFit = cowlFit;
                    mod.boostInHg = boostInHg;
                    mod.propTorque = propTorque;
                    mod.handedPair = handedPair;
                    // Rotation is the only field not copied verbatim; RotationFor mirrors it for
                    // handed pairs.
                    mod.propRotation = RotationFor(other);
                    // The trackers are set so the counterpart does not see the copy as its own
                    // edit, and it is then rebuilt without further syncing.
                    mod._lastPreset = selectedPreset;
                    mod._lastArchIdx = architectureIndex;
                    mod._lastEngineSig = mod.EngineSignature();
                    mod.RebuildEverything(false);
                }
                finally
                {
                    mod._isSyncing = false;
                }
            }
        }

        private int RotationFor(Part other)
        {
            // Symmetry mode copies the same rotation to every counterpart.
            if (!handedPair)
                return propRotation;
            Part master = HandedMaster();
            // The master's rotation is first recovered from this part's side, and then mirrored
            // for the other part.
            int masterRotation = SameSideAsMaster(master, part) ? propRotation : 1 - propRotation;
            return SameSideAsMaster(master, other) ? masterRotation : 1 - masterRotation;
        }

        private string EngineSignature()
        {
            // The rounded formats set the edit resolution. 2100.3 hp and 2100 hp give the same
            // text, so changes below a whole hp, 0.01 m or 0.1 km do not count.
            return string.Format("{0}|{1}|{2}|{3:F0}|{4:F2}|{5}|{6}|{7:F1}|{8:F0}|{9}|{10:F2}|{11:F1}",
                architectureIndex, subStyleIndex, isContraRotating, shaftPowerHP, propDiameter, bladeCount,
                aspirationIndex, criticalAltitudeKm, maxEngineRPM, cylindersPerRow, cylinderLitres, boostInHg);
        }

        private string FullSignature()
        {
            // Adds the looks, the livery and the options to the engine signature.
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5:F2}|{6:F2}|{7}|{8}",
                EngineSignature(), selectedPreset, bladePlanformName, spinnerStyleName, nacelleName,
                cowlDiameter, cowlLength, isPusher,
                LiveryKey + autoCowl + propStrikes + autoFeather + cowlFit + propTorque + propRotation + handedPair);
        }

        private static int MatchOptionIndex(string[] options, string current, int fallback)
        {
            // A case-insensitive match; null or empty text, or no match, gives the fallback.
            if (options == null || string.IsNullOrEmpty(current))
                return fallback;
            for (int i = 0; i < options.Length; i++)
            {
                if (string.Equals(options[i], current, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return fallback;
        }

        #endregion

        #region Part modifiers

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            // Returns the difference from the default. Until the metrics give a mass above 0.01 t,
            // the difference is 0.
            float mass = _metrics.dryMassTons > 0.01f ? _metrics.dryMassTons : defaultMass;
            return mass - defaultMass;
        }

        public ModifierChangeWhen GetModuleMassChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            // Cost uses the same scheme and applies once the metrics cost exceeds 1.
            float cost = _metrics.partCostFunds > 1f ? _metrics.partCostFunds : defaultCost;
            return cost - defaultCost;
        }

        public ModifierChangeWhen GetModuleCostChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        public Vector3 GetModuleSize(Vector3 defaultSize, ModifierStagingSituation sit)
        {
            // The size is the cowl's bounding box: diameter by length by diameter.
            return new Vector3(cowlDiameter, cowlLength, cowlDiameter) - defaultSize;
        }

        public ModifierChangeWhen GetModuleSizeChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        #endregion
    }
}
