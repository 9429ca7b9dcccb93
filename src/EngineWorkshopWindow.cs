/*
 * An immediate-mode GUI window edits one propeller engine module in the editor and shows its live
 * state in flight. A single instance is reached through the static Toggle. Show snapshots the
 * design and its measured performance so the panel can compare against them and "Undo all" can
 * restore them. Most edits call BeginChange before writing to the module; Update later sees the
 * rebuilt metrics and turns the before/after measurements into the "last change" text. Update also
 * refreshes the craft's engine list every half second, applies engine switches queued during
 * drawing and runs the sound preview. OnGUI builds the styles once, locks game input while the
 * mouse is over the window and draws it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    // ============================================================================
    // The engine workshop window.
    //
    // In the editor every engine option of the selected part is changed here, and
    // the performance panel shows what each change did.  In flight the window shows
    // live gauges, the engine controls and what the engine is.
    // ============================================================================
    public class EngineWorkshopWindow : MonoBehaviour
    {
        /// <summary>
        /// MainW is what is left for the tab column after the side panel and 38 px of padding and
        /// spacing: 900 - 300 - 38 = 562 px.
        /// </summary>
        private const float WinW = 900f, WinH = 640f, SideW = 300f, MainW = WinW - SideW - 38f;
        /// <summary>
        /// The same id is used to set and remove the control lock, so SetLock(false) removes
        /// exactly the lock SetLock(true) added.
        /// </summary>
        private const string LockId = "ROPP_EngineWorkshop";

        /// <summary>
        /// The one window reached by Toggle. Awake sets it, and OnDestroy clears it only if it
        /// still points at this object.
        /// </summary>
        private static EngineWorkshopWindow _instance;
        /// <summary>
        /// Seconds left before the engine list is rebuilt. It counts down with unscaled time, so
        /// the game's time scale does not affect it.
        /// </summary>
        private float _enginesTimer;
        /// <summary>
        /// One module per symmetry group, as built by ShipEngines; the header's arrows step through
        /// it.
        /// </summary>
        private List<ModuleProceduralPropeller> _engines = new List<ModuleProceduralPropeller>();
        /// <summary>
        /// Set while the header is drawn and consumed in Update, so the target is switched between
        /// frames rather than in the middle of a draw.
        /// </summary>
        private ModuleProceduralPropeller _switchTo;       // picked from the engine list
        /// <summary>
        /// A null target, or one whose part is gone, makes Update hide the window and OnGUI skip
        /// drawing.
        /// </summary>
        private ModuleProceduralPropeller _target;
        private bool _visible;
        private Rect _rect;
        private bool _locked;
        /// <summary>
        /// Index into the current scene's tab set: five tabs in the editor, two in flight. DrawTabs
        /// resets it to 0 when it is out of range.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Preset filter of the Engines tab: 0 all, 1 radial, 2 inline (VInline), 3 turboprop.
        /// </summary>
        private int _filter;
        /// <summary>
        /// One scroll position shared by all tabs; it is reset to zero whenever the tab changes.
        /// </summary>
        private Vector2 _scroll;

        /// <summary>
        /// Saved by Show; "Undo all" loads it back into the module.
        /// </summary>
        private ConfigNode _startDesign;
        /// <summary>
        /// Measurements taken when the window was opened. The performance panel compares the
        /// current numbers against these.
        /// </summary>
        private Aspects _start;
        /// <summary>
        /// True from BeginChange until Update sees new metrics and writes _changeText.
        /// </summary>
        private bool _pending;
        /// <summary>
        /// Measurements from before the current change, or from before the first step of a burst of
        /// repeated changes.
        /// </summary>
        private Aspects _before;
        /// <summary>
        /// Compared by reference in Update: a different aje object than this one means the metrics
        /// were rebuilt after the change.
        /// </summary>
        private AJEParameters _beforeAje;
        private string _pendingLabel = "";
        private string _lastLabel = "";
        /// <summary>
        /// Starts far in the past, so the first change can never fall inside the 1.5 s repeat
        /// window.
        /// </summary>
        private float _lastChangeTime = -10f;
        /// <summary>
        /// Rich text shown under LAST CHANGE, built by Describe.
        /// </summary>
        private string _changeText = "";

        // Sound preview.
        private PropellerAudio _previewAudio;
        /// <summary>
        /// A start/stop sequence simulated only for the preview, separate from the engine's own
        /// sequence.
        /// </summary>
        private EngineStartSequence _previewSeq;
        /// <summary>
        /// Seconds since the preview started. A negative value means no preview is playing, and the
        /// header button shows "Listen".
        /// </summary>
        private float _previewTime = -1f;
        /// <summary>
        /// Seconds since the preview sequence first reached Running. It stays -1 until then and
        /// drives the throttle script in UpdatePreview.
        /// </summary>
        private float _previewRunTime;
        /// <summary>
        /// Seconds since the preview cut the ignition. It stays -1 until then.
        /// </summary>
        private float _previewOffTime;
        /// <summary>
        /// Simulated propeller rpm, load (0 to 1) and ignition switch fed into the preview audio
        /// each frame.
        /// </summary>
        private float _previewRPM;
        private float _previewLoad;
        private bool _previewIgnition;

        // Styles and textures.
        private bool _stylesReady;
        /// <summary>
        /// All styles are built once by InitStyles on the first OnGUI.
        /// </summary>
        private GUIStyle _sWindow, _sTitle, _sSubtitle, _sSection, _sLabel, _sSmall, _sHint, _sValue;
        private GUIStyle _sCard, _sCardSel, _sBtn, _sBtnOn, _sTab, _sTabOn, _sPanel, _sHeaderBar, _sBox, _sRow;
        private Texture2D _tBg, _tPanel, _tCard, _tCardHover, _tCardSel, _tAccent, _tBarBg, _tBtn, _tBtnHover, _tBtnOn;
        private Texture2D _tHeader, _tWhite, _tCyan, _tGreen, _tRed, _tBox;
        /// <summary>
        /// Every texture made by Tex is listed here, and OnDestroy destroys each of them.
        /// </summary>
        private readonly List<Texture2D> _ownedTex = new List<Texture2D>();

        /// <summary>
        /// The eight performance aspects. Index i means the same thing in Get, Format,
        /// HigherIsBetter, UpWords and DownWords, so all these arrays must keep the same length and
        /// order.
        /// </summary>
        private static readonly string[] AspectNames = new string[] { "Power", "Takeoff pull", "Pull at 500 km/h", "Power at 6 km", "Weight", "Power-to-weight", "Fuel use", "Cost" };
        /// <summary>
        /// Sets the colour of a change. Weight (index 4) is false, so an increase is shown in red
        /// and a decrease in green.
        /// </summary>
        private static readonly bool[] HigherIsBetter = new bool[] { true, true, true, true, false, true, false, false };
        /// <summary>
        /// Words used when an aspect goes up; DownWords holds the matching words for going down.
        /// </summary>
        private static readonly string[] UpWords = new string[] { "more power", "stronger takeoff", "more pull at speed", "better at altitude", "heavier", "better power-to-weight", "more fuel use", "more expensive" };
        private static readonly string[] DownWords = new string[] { "less power", "weaker takeoff", "less pull at speed", "worse at altitude", "lighter", "worse power-to-weight", "less fuel use", "cheaper" };
        /// <summary>
        /// Orange used for the title text and the accent texture that frames selections.
        /// </summary>
        private static readonly Color Accent = new Color(1f, 0.62f, 0.2f);

        /// <summary>
        /// One set of measured numbers for an engine, with units as filled in by Measure.
        /// </summary>
        private struct Aspects
        {
            /// <summary>
            /// False when the metrics had no engine simulation yet. Describe and the panel then
            /// show no comparison.
            /// </summary>
            public bool valid;
            public float power;
            public float takeoff;
            public float speed;
            public float altitude;
            /// <summary>
            /// Dry mass in kilograms.
            /// </summary>
            public float mass;
            /// <summary>
            /// Power per kilogram, in hp/kg or shp/kg.
            /// </summary>
            public float ptw;
            public float fuel;
            public float cost;
        }

        /// <summary>
        /// Closes the window when it is already showing this module; otherwise opens it on the
        /// module with the tab reset to 0. It does nothing before Awake has run or for a null
        /// module.
        /// </summary>
        public static void Toggle(ModuleProceduralPropeller m)
        {
            if (_instance == null || m == null)
            {
                return;
            }
            if (_instance._visible && _instance._target == m)
            {
                _instance.Hide();
                return;
            }
            _instance.Show(m, false);
        }

        /// <summary>
        /// Registers the instance. The window is centred horizontally and placed at 35% of the free
        /// height, but no higher than 40 px: on a 1080 px screen it sits at (1080 - 640) * 0.35 =
        /// 154.
        /// </summary>
        protected virtual void Awake()
        {
            _instance = this;
            _rect = new Rect((Screen.width - WinW) * 0.5f, Mathf.Max(40f, (Screen.height - WinH) * 0.35f), WinW, WinH);
        }

        /// <summary>
        /// Releases the input lock, the preview audio and every owned texture.
        /// </summary>
        protected virtual void OnDestroy()
        {
            SetLock(false);
            StopPreview();
            if (_previewAudio != null)
            {
                _previewAudio.Destroy();
                _previewAudio = null;
            }
            for (int i = 0; i < _ownedTex.Count; i++)
            {
                if (_ownedTex[i] != null)
                {
                    Destroy(_ownedTex[i]);
                }
            }
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Opens the window on a module. keepTab is true only for an engine switch, so the user
        /// stays on the same tab. The design and measurements taken here become the baseline for
        /// "Undo all" and the performance panel.
        /// </summary>
        private void Show(ModuleProceduralPropeller m, bool keepTab)
        {
            _target = m;
            _visible = true;
            if (!keepTab)
            {
                _tab = 0;
            }
            _startDesign = m.SaveDesign();
            _start = Measure(m);
            // Any half-finished change description from the previous target is dropped.
            _pending = false;
            _changeText = "";
            _lastLabel = "";
            // The engine list is rebuilt at once and the next refresh is scheduled half a second
            // later.
            _engines = ShipEngines();
            _enginesTimer = 0.5f;
        }

        /// <summary>
        /// Closing also releases the input lock at once and silences the preview.
        /// </summary>
        private void Hide()
        {
            _visible = false;
            SetLock(false);
            StopPreview();
        }

        // The other motors of this craft.  symmetryCounterparts is the part itself plus
        // the engines it is mirrored with: 6 twins are 6 parts but one motor.
        private static List<ModuleProceduralPropeller> ShipEngines()
        {
            // The editor uses the ship under construction and flight uses the active vessel; any
            // other case returns an empty list.
            List<ModuleProceduralPropeller> list = new List<ModuleProceduralPropeller>();
            List<Part> parts = null;
            if (HighLogic.LoadedSceneIsEditor)
            {
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                {
                    parts = EditorLogic.fetch.ship.parts;
                }
            }
            else if (FlightGlobals.ActiveVessel != null)
            {
                parts = FlightGlobals.ActiveVessel.parts;
            }
            if (parts == null)
            {
                return list;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p == null)
                {
                    continue;
                }
                // Only the first module implementing the type on each part is considered.
                ModuleProceduralPropeller m = p.FindModuleImplementing<ModuleProceduralPropeller>();
                if (m == null)
                {
                    continue;
                }
                // A part is skipped when any of its counterparts' modules is already listed, so
                // the first part of each symmetry group in part order stands for the whole group.
                bool dup = false;
                if (p.symmetryCounterparts != null)
                {
                    // The search ends at the first counterpart found in the list.
                    for (int j = 0; j < p.symmetryCounterparts.Count && !dup; j++)
                    {
                        Part q = p.symmetryCounterparts[j];
                        if (q == null)
                        {
                            continue;
                        }
                        ModuleProceduralPropeller o = q.FindModuleImplementing<ModuleProceduralPropeller>();
                        dup = (o != null && list.Contains(o));
                    }
                }
                if (!dup)
                {
                    list.Add(m);
                }
            }
            return list;
        }

        /// <summary>
        /// The lock manager is called only when the state actually flips. OnGUI calls this on every
        /// GUI event.
        /// </summary>
        private void SetLock(bool on)
        {
            if (on == _locked)
            {
                return;
            }
            _locked = on;
            if (on)
            {
                // A different set of control types is locked in the editor than in flight.
                InputLockManager.SetControlLock((ControlTypes)(HighLogic.LoadedSceneIsEditor ? 57040923788288UL : 1024UL), LockId);
            }
            else
            {
                InputLockManager.RemoveControlLock(LockId);
            }
        }

        /// <summary>
        /// The order matters: hide if the target is gone, apply a queued engine switch, refresh the
        /// engine list, finish a pending change description, then advance the sound preview.
        /// </summary>
        protected virtual void Update()
        {
            if (_visible && (_target == null || _target.part == null))
            {
                Hide();
            }
            if (_switchTo != null)
            {
                ModuleProceduralPropeller next = _switchTo;
                _switchTo = null;
                // A queued switch is dropped if the window was closed or the chosen engine's part
                // disappeared in the meantime.
                if (_visible && next.part != null)
                {
                    // The preview belongs to the old engine, so it is stopped before retargeting.
                    StopPreview();
                    Show(next, true);
                }
            }
            if (_visible)
            {
                _enginesTimer -= Time.unscaledDeltaTime;
                if (_enginesTimer <= 0f)
                {
                    _enginesTimer = 0.5f;
                    _engines = ShipEngines();
                }
            }
            // The description waits until CurrentMetrics.aje is a different object from the one
            // seen at BeginChange, that is, until the metrics have been rebuilt. Until then
            // _pending stays true and the old text remains.
            if (_visible && _pending && _target != null && _target.CurrentMetrics.aje != _beforeAje)
            {
                _pending = false;
                _changeText = Describe(_pendingLabel, _before, Measure(_target));
            }
            UpdatePreview(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Draws only while visible with a live target; otherwise it makes sure the lock is
        /// released.
        /// </summary>
        protected virtual void OnGUI()
        {
            if (!_visible || _target == null || _target.part == null)
            {
                SetLock(false);
                return;
            }
            InitStyles();
            // The lock follows the mouse, so input is blocked only while the pointer is over the
            // window.
            SetLock(_rect.Contains(Event.current.mousePosition));
            // The window id is offset from this component's instance id. GUILayout.Window returns
            // the rect after any dragging, which is stored for the next frame.
            _rect = GUILayout.Window(GetInstanceID() + 51723, _rect, DrawWindow, "", _sWindow,
                GUILayout.Width(WinW), GUILayout.Height(WinH));
        }

        // ---------- measured numbers ----------

        private static Aspects Measure(ModuleProceduralPropeller t)
        {
            // Returns a default, invalid Aspects when the engine simulation is not ready.
            // Otherwise it reads the current metrics and asks PerformanceModel for the derived
            // numbers.
            Aspects a = new Aspects();
            PropellerPerformanceMetrics m = t.CurrentMetrics;
            if (m.aje == null)
            {
                return a;
            }
            bool turbine = t.IsTurboprop;
            a.valid = true;
            a.power = m.shaftPowerHP;
            a.takeoff = m.staticThrustKn;
            // Pull at 500 km/h: the speed is converted to m/s (500 / 3.6 = 138.9) before it is
            // passed in.
            a.speed = PerformanceModel.ThrustKN(m.shaftPowerHP, t.propDiameter, t.isContraRotating, turbine, m.aje.exhaustThrust,
                m.maxPropRPM, 500f / 3.6f, 0f);
            // Power at 6 km: available power at 6000 m altitude.
            a.altitude = PerformanceModel.PowerHP(m.aje, turbine, 6000f, 1f);
            a.mass = m.dryMassTons * 1000f;
            // Mass is floored at 1 kg to avoid dividing by zero. 1500 hp on 900 kg gives 1.67
            // hp/kg.
            a.ptw = a.power / Mathf.Max(1f, a.mass);
            a.fuel = PerformanceModel.FuelLitresPerHour(m.aje.bsfc, m.shaftPowerHP, m.fuelResourceName);
            a.cost = m.partCostFunds;
            return a;
        }

        /// <summary>
        /// Maps an aspect index to its field; any index of 7 or more returns cost.
        /// </summary>
        private static float Get(Aspects a, int i)
        {
            switch (i)
            {
                case 0: return a.power;
                case 1: return a.takeoff;
                case 2: return a.speed;
                case 3: return a.altitude;
                case 4: return a.mass;
                case 5: return a.ptw;
                case 6: return a.fuel;
                default: return a.cost;
            }
        }

        /// <summary>
        /// Formats one aspect with its unit. The power unit is chosen from the current target (shp
        /// for turboprops, hp otherwise), not from the aspects passed in.
        /// </summary>
        private string Format(int i, float v)
        {
            string pwr = _target != null && _target.IsTurboprop ? "shp" : "hp";
            switch (i)
            {
                case 0: return string.Format("{0:N0} {1}", v, pwr);
                case 1: return string.Format("{0:F1} kN", v);
                case 2: return string.Format("{0:F1} kN", v);
                case 3: return string.Format("{0:N0} {1}", v, pwr);
                case 4: return string.Format("{0:N0} kg", v);
                case 5: return string.Format("{0:F2} {1}/kg", v, pwr);
                case 6: return string.Format("{0:N0} L/h", v);
                default: return string.Format("{0:N0}", v);
            }
        }

        // Words for one numeric value, written as what it does to the engine.
        private static string ChangeWords(int i, float before, float after)
        {
            // There is no percentage against a zero baseline, so nothing is reported.
            if (Mathf.Abs(before) < 0.0001f)
            {
                return null;
            }
            // Example: power 1000 to 1120 gives +12% and "12% more power" in green. Weight 800 to
            // 760 gives -5%, and because lower weight is better it reads "5% lighter" in green.
            float pct = (after - before) / Mathf.Abs(before) * 100f;
            // Changes under 1% count as no change.
            if (Mathf.Abs(pct) < 1f)
            {
                return null;
            }
            bool good = (pct > 0f) == HigherIsBetter[i];
            return string.Format("<color={0}>{1:F0}% {2}</color>", good ? "#7fe08a" : "#ff8a7a", Mathf.Abs(pct),
                pct > 0f ? UpWords[i] : DownWords[i]);
        }

        // What the last change did to the engine: up to five effects, biggest first.
        private static string Describe(string label, Aspects before, Aspects after)
        {
            // Without valid measurements on both sides only the label is shown.
            if (!before.valid || !after.valid)
            {
                return "<b>" + label + "</b>";
            }
            List<KeyValuePair<float, string>> list = new List<KeyValuePair<float, string>>();
            for (int i = 0; i < AspectNames.Length; i++)
            {
                // Power-to-weight (index 5) is derived from power and weight, which are already in
                // the list, so it is left out.
                if (i == 5)
                {
                    continue;
                }
                float b = Get(before, i);
                float a = Get(after, i);
                string words = ChangeWords(i, b, a);
                if (words != null)
                {
                    // The sort key is the relative size of the change, e.g. 0.12 for a 12% change.
                    // The divisor floor matches ChangeWords' zero check.
                    list.Add(new KeyValuePair<float, string>(Mathf.Abs((a - b) / Mathf.Max(0.0001f, Mathf.Abs(b))), words));
                }
            }
            if (list.Count == 0)
            {
                // Reached when every aspect moved less than 1%, as with the paint or blade-shape
                // options.
                return "<b>" + label + "</b>\nNo effect on performance (looks only).";
            }
            // Largest relative change first, so the cap of five keeps the biggest effects.
            list.Sort(delegate(KeyValuePair<float, string> x, KeyValuePair<float, string> y) { return y.Key.CompareTo(x.Key); });
            List<string> shown = new List<string>();
            for (int i = 0; i < list.Count && i < 5; i++)
            {
                shown.Add(list[i].Value);
            }
            return "<b>" + label + "</b>\n" + string.Join(", ", shown.ToArray());
        }

        // Repeated changes of the same control within a short time count as one change.
        private void BeginChange(string label)
        {
            // Call this before writing to the module. Steps with the same label less than 1.5 s
            // apart keep the first _before, so a slider drag over many frames is described as one
            // change from its start. Each call moves _lastChangeTime forward, so a continuous drag
            // extends the window.
            float now = Time.realtimeSinceStartup;
            // A stale or invalid _before is never reused; a fresh measurement is taken instead.
            bool same = label == _lastLabel && now - _lastChangeTime < 1.5f && _before.valid;
            if (!same)
            {
                _before = Measure(_target);
            }
            _lastLabel = label;
            _lastChangeTime = now;
            _pending = true;
            _pendingLabel = label;
            // Captured on every call, so Update waits for a rebuild that follows the latest step.
            _beforeAje = _target.CurrentMetrics.aje;
        }

        // ---------- window ----------

        private void DrawWindow(int id)
        {
            // While the simulation has not produced metrics the whole window is draggable and only
            // a message is shown. The tabs need CurrentMetrics.aje, so they are skipped.
            bool editor = HighLogic.LoadedSceneIsEditor;
            if (_target.CurrentMetrics.aje == null)
            {
                GUILayout.Label("The engine is still starting up...", _sLabel);
                GUI.DragWindow();
                return;
            }
            DrawHeader(editor);
            GUILayout.Space(4f);
            DrawTabs(editor);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(_sPanel, GUILayout.Width(MainW), GUILayout.ExpandHeight(true));
            // The scroll view sits inside the fixed-width main panel; the side panel stays outside
            // it.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, HighLogic.Skin.verticalScrollbar);
            // The editor tabs are 0 Engines, 1 Engine, 2 Propeller, 3 Paint, and anything else is
            // Options. In flight, 0 is Cockpit and anything else is Engine info.
            if (editor)
            {
                switch (_tab)
                {
                    case 0: DrawEnginesTab(); break;
                    case 1: DrawEngineTab(); break;
                    case 2: DrawPropellerTab(); break;
                    case 3: DrawPaintTab(); break;
                    default: DrawOptionsTab(); break;
                }
            }
            else if (_tab == 0)
            {
                DrawCockpitTab();
            }
            else
            {
                DrawInfoTab();
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            DrawPerformancePanel(editor);
            GUILayout.EndHorizontal();
            // GUI.tooltip holds the tooltip of the control under the mouse in this window; it
            // replaces the default hint line.
            string tip = GUI.tooltip;
            GUILayout.Label(string.IsNullOrEmpty(tip)
                ? (editor
                    ? "Tip: hover over any option to see what it does. Changes show on the part immediately."
                    : "Live values come from the engine simulation (AJE).")
                : tip, _sHint);
            // Only the top 44 px, the header bar's height, start a window drag, so sliders and
            // buttons below keep working.
            GUI.DragWindow(new Rect(0f, 0f, WinW, 44f));
        }

        /// <summary>
        /// Title, origin line, engine switcher and the action buttons. The preview and Undo buttons
        /// appear only in the editor.
        /// </summary>
        private void DrawHeader(bool editor)
        {
            GUILayout.BeginHorizontal(_sHeaderBar, GUILayout.Height(44f));
            GUILayout.BeginVertical(GUILayout.Width(420f));
            GUILayout.Label(_target.DisplayName, _sTitle);
            PropellerPreset preset = _target.ActivePreset;
            GUILayout.Label(preset != null ? "Historical engine  ·  " + preset.historicalAircraft : "Your own design", _sSubtitle);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // The switcher appears only when the craft has more than one engine group and the
            // target is one of them.
            int index = _engines.IndexOf(_target);
            if (_engines.Count > 1 && index >= 0)
            {
                int pick = index;
                if (GUILayout.Button(new GUIContent("<", "Previous engine on this craft."), _sBtn, GUILayout.Width(28f), GUILayout.Height(30f)))
                {
                    // Wraps around: with 4 engines, "<" on the first (index 0) picks (0 + 4 - 1) %
                    // 4 = 3, the last one.
                    pick = (index + _engines.Count - 1) % _engines.Count;
                }
                GUILayout.Label(new GUIContent(string.Format("Engine {0}/{1}", index + 1, _engines.Count),
                    "This craft has several engines (symmetry twins count as one). Use the arrows to switch."),
                    _sSmall, GUILayout.Width(66f), GUILayout.Height(30f));
                if (GUILayout.Button(new GUIContent(">", "Next engine on this craft."), _sBtn, GUILayout.Width(28f), GUILayout.Height(30f)))
                {
                    pick = (index + 1) % _engines.Count;
                }
                if (pick != index)
                {
                    // Applied in the next Update.
                    _switchTo = _engines[pick];
                }
                GUILayout.Space(6f);
            }
            if (editor)
            {
                if (GUILayout.Button(new GUIContent(_previewTime >= 0f ? "Stop sound" : "Listen",
                    "Play this engine starting from cold, idling, running up to full power, throttling back and shutting down."),
                    _sBtn, GUILayout.Width(96f), GUILayout.Height(30f)))
                {
                    if (_previewTime >= 0f)
                    {
                        StopPreview();
                    }
                    else
                    {
                        StartPreview();
                    }
                }
                if (GUILayout.Button(new GUIContent("Undo all", "Put the engine back the way it was when you opened the workshop."),
                    _sBtn, GUILayout.Width(86f), GUILayout.Height(30f)))
                {
                    // BeginChange runs before the load, so LAST CHANGE describes the whole revert.
                    BeginChange("Undo all changes");
                    _target.LoadDesign(_startDesign);
                }
            }
            if (GUILayout.Button(new GUIContent("Close", "Close the workshop."), _sBtn, GUILayout.Width(66f), GUILayout.Height(30f)))
            {
                Hide();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the tab buttons for the current scene and switches tabs.
        /// </summary>
        private void DrawTabs(bool editor)
        {
            string[] names = editor
                ? new string[] { "Engines", "Engine", "Propeller", "Paint", "Options" }
                : new string[] { "Cockpit", "Engine info" };
            string[] tips = editor
                ? new string[]
                {
                    "Pick a real historical engine.",
                    "Engine type, cylinders, power and supercharger.",
                    "Propeller size, blades and contra-rotation.",
                    "Paint schemes and your own colours.",
                    "Cowling size, nacelle, mounting and realism options."
                }
                : new string[] { "Live gauges and engine controls.", "What this engine is and how it performs." };
            // Guards against a tab index kept from a larger tab set.
            if (_tab >= names.Length)
            {
                _tab = 0;
            }
            GUILayout.BeginHorizontal();
            for (int i = 0; i < names.Length; i++)
            {
                if (GUILayout.Button(new GUIContent(names[i], tips[i]), _tab == i ? _sTabOn : _sTab,
                    GUILayout.Height(30f), GUILayout.Width(editor ? 112f : 150f)))
                {
                    _tab = i;
                    _scroll = Vector2.zero;
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Readable names for three tech ids; any other id is shown as it is.
        /// </summary>
        private static string TechLabel(string tech)
        {
            switch (tech)
            {
                case "supersonicFlightRP0": return "Supersonic Flight (1950)";
                case "matureSupersonic": return "Mature Supersonic (1952-58)";
                case "highSpeedFlight": return "High Speed Flight (1959)";
                default: return tech;
            }
        }

        /// <summary>
        /// Short engine kind for a preset: "turboprop", or a piston type name built from
        /// architecture, layout and cylinder count, with ", contra-prop" added when it applies.
        /// </summary>
        private static string KindLabel(PropellerPreset p)
        {
            string kind = p.architecture == EngineArchitecture.Turboprop
                ? "turboprop"
                : PropellerPresets.EngineTypeName((int)p.architecture, p.subStyleIndex, PropellerPresets.PresetCylinders(p));
            if (p.isContraRotating)
            {
                kind += ", contra-prop";
            }
            return kind;
        }

        // ---------- editor tabs ----------

        private void DrawEnginesTab()
        {
            // The filter row, a card that turns the engine into a custom design, then the preset
            // cards filtered by architecture.
            GUILayout.Label("Pick a real engine, or build your own. Every value of a historical engine comes from real data.", _sSmall);
            string[] filters = new string[] { "All", "Radial", "Inline", "Turboprop" };
            GUILayout.BeginHorizontal();
            for (int i = 0; i < filters.Length; i++)
            {
                if (GUILayout.Button(filters[i], _filter == i ? _sBtnOn : _sBtn, GUILayout.Height(26f)))
                {
                    _filter = i;
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            bool custom = _target.ActivePreset == null;
            if (GUILayout.Button(new GUIContent(
                "<b>Build your own engine</b>\n<size=11><color=#9fb2c4>Keep the current engine as a starting point and change anything you like.</color></size>",
                "Turns this into a custom engine and opens the Engine tab."), custom ? _sCardSel : _sCard, GUILayout.Height(46f)))
            {
                // Only a preset engine needs converting. The Engine tab is opened whether or not a
                // conversion took place.
                if (!custom)
                {
                    BeginChange("Custom engine");
                    // FreezeDisplacement runs before MarkCustom, the same order used for the
                    // cylinder edits in the Engine tab.
                    _target.FreezeDisplacement();
                    _target.MarkCustom();
                }
                _tab = 1;
                _scroll = Vector2.zero;
            }
            List<PropellerPreset> shown = new List<PropellerPreset>();
            List<PropellerPreset> all = PropellerPresets.AllPresets;
            for (int i = 0; i < all.Count; i++)
            {
                PropellerPreset p = all[i];
                if (_filter == 1 && p.architecture != EngineArchitecture.Radial)
                {
                    continue;
                }
                if (_filter == 2 && p.architecture != EngineArchitecture.VInline)
                {
                    continue;
                }
                if (_filter == 3 && p.architecture != EngineArchitecture.Turboprop)
                {
                    continue;
                }
                shown.Add(p);
            }
            float cardW = 261f;
            // Two cards per row: 5 presets give rows starting at 0, 2 and 4, the last row holding
            // one card.
            for (int row = 0; row < shown.Count; row += 2)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < row + 2 && i < shown.Count; i++)
                {
                    PropellerPreset p = shown[i];
                    bool available = PropellerPresets.IsTechAvailable(p.techRequired);
                    bool selected = _target.ActivePreset == p;
                    string pwr = p.IsTurboprop ? "shp" : "hp";
                    // A locked preset shows what unlocks it instead of its numbers.
                    string line = available
                        ? string.Format("{0:N0} {1} · {2:N0} kg · {3}", p.shaftPowerHP, pwr, p.massTons * 1000f, p.historicalAircraft)
                        : "<color=#ff8a7a>Unlocks with " + TechLabel(p.techRequired) + "</color>";
                    string text = string.Format("<b>{0}</b>\n<size=11><color=#9fb2c4>{1}</color></size>\n<size=11>{2}</size>",
                        p.displayName, KindLabel(p), line);
                    // Locked presets are drawn disabled. GUI.enabled is restored after each card
                    // so the controls that follow stay usable.
                    GUI.enabled = available;
                    // Clicking the card already in use does nothing.
                    if (GUILayout.Button(new GUIContent(text, p.description), selected ? _sCardSel : _sCard,
                        GUILayout.Width(cardW), GUILayout.Height(66f)) && !selected)
                    {
                        BeginChange("Loaded " + p.displayName);
                        _target.ApplyPreset(p);
                    }
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Edits the type, layout, cylinders or power, supercharger and engine speed. Every edit
        /// marks the design custom, and the cylinder-related ones call FreezeDisplacement first.
        /// </summary>
        private void DrawEngineTab()
        {
            ModuleProceduralPropeller t = _target;
            if (t.ActivePreset != null)
            {
                GUILayout.Label("This is a historical engine. Changing anything here turns it into your own custom design.", _sBox);
            }
            Section("ENGINE TYPE");
            string[] types = new string[] { "Radial", "Inline", "Turboprop" };
            string[] typeNotes = new string[] { "air-cooled, rugged, wide", "liquid-cooled, slim, fast", "turbine: light and powerful" };
            string[] typeTips = new string[]
            {
                "Air-cooled cylinders arranged in a star. Tough and simple, but a wide, draggy nose.",
                "Liquid-cooled cylinders in a V. Slim and streamlined for fast fighters.",
                "A gas turbine driving the propeller. About 2.5x the power for the same weight, burns kerosene."
            };
            int arch = t.architectureIndex;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < 3; i++)
            {
                // The turboprop button is locked when turboprops are not allowed, unless the
                // engine already is one, so the current choice stays selectable.
                bool locked = i == 2 && !ModuleProceduralPropeller.TurbopropAllowed && arch != 2;
                GUI.enabled = !locked;
                string text = "<b>" + types[i] + "</b>\n<size=10>" + (locked ? "unlocks with Mature Supersonic" : typeNotes[i]) + "</size>";
                // Clicking the type already in use does nothing.
                if (GUILayout.Button(new GUIContent(text, typeTips[i]), arch == i ? _sBtnOn : _sBtn, GUILayout.Height(44f)) && arch != i)
                {
                    BeginChange("Engine type: " + types[i]);
                    t.ChangeArchitecture(i);
                }
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            if (arch == 2)
            {
                Hint("Switching type keeps the engine's weight, so a turboprop gets about 2.5x the power of the piston engine it replaces.");
            }

            // The heading and tooltips for the layout row depend on the architecture; the button
            // labels come from PropellerPresets.
            string layoutTitle;
            string[] layoutTips;
            switch (arch)
            {
                case 0:
                    layoutTitle = "ROWS OF CYLINDERS";
                    layoutTips = new string[]
                    {
                        "Two rows, one behind the other (R-2800, BMW 801, ASh-82): the classic fighter radial.",
                        "One row (R-1820, Bristol Mercury): small, light and simple.",
                        "Four rows (R-4360): huge power, long engine."
                    };
                    break;
                case 1:
                    layoutTitle = "CYLINDER BANKS";
                    layoutTips = new string[]
                    {
                        "Two banks in an upright V (Merlin, Griffon, Allison V-1710).",
                        "Two banks hanging under the crankshaft (DB 605, Jumo 213): good view over the nose, slim nose with a tight cowling.",
                        "Four banks in an X: twice the cylinders on one crankshaft (Rolls-Royce Vulture)."
                    };
                    break;
                default:
                    layoutTitle = "LAYOUT";
                    layoutTips = new string[]
                    {
                        "Medium turboprop with a chin air intake (T56).",
                        "Big turboprop with a ring-shaped intake (NK-12).",
                        "Small free-turbine turboprop (PT6)."
                    };
                    break;
            }
            Section(layoutTitle);
            string[] layouts = PropellerPresets.GetSubStyleLabels(arch);
            int sub = t.subStyleIndex;
            int newSub = ButtonRow(layouts, layoutTips, sub, 30f);
            // ButtonRow returns the old index unless a button was clicked.
            if (newSub != sub)
            {
                BeginChange("Layout: " + layouts[newSub]);
                t.FreezeDisplacement();
                t.subStyleIndex = newSub;
                t.MarkCustom();
            }

            float minHP, maxHP;
            string limitReason;
            // Fills in the power range for this engine and a reason text, which the turboprop hint
            // shows.
            PropellerPhysicsEngine.GetPowerLimits(t, out minHP, out maxHP, out limitReason);
            string pwr = arch == 2 ? "shp" : "hp";
            // Piston engines get their power from the cylinder controls; turboprops set power
            // directly.
            if (arch != 2)
            {
                DrawCylinderControls(t, arch, minHP, maxHP);
            }
            else
            {
                Section("POWER");
                float hp = Slider(t.shaftPowerHP, minHP, maxHP, 25f, "{0:N0} " + pwr,
                    "Maximum shaft power. More power gives more pull but a bigger, heavier, thirstier engine.");
                if (hp != t.shaftPowerHP)
                {
                    BeginChange("Power");
                    t.shaftPowerHP = hp;
                    t.MarkCustom();
                }
                Hint(string.Format("Possible for this layout: {0:N0} - {1:N0} {2} ({3}).", minHP, maxHP, pwr, limitReason));
            }

            // Turboprops stop here: they have no supercharger or engine-speed sections.
            if (arch == 2)
            {
                Hint("Turboprops need no supercharger: they lose power gradually as the air thins and gain some back from ram air at speed.");
                return;
            }

            Section("SUPERCHARGER");
            Hint("Air gets thinner as you climb. A supercharger squeezes it so the engine keeps its power higher up.");
            string[] chargers = new string[] { "None", "Single stage", "Two-speed", "Two-stage + intercooler", "Turbocharger", "Turbo-compound" };
            string[] chargerNotes = new string[]
            {
                "simple and light, loses power from take-off",
                "full power up to a moderate altitude",
                "two gears: strong low and at medium altitude",
                "the best high-altitude fighters (Merlin 66)",
                "exhaust turbine: full power very high (bombers)",
                "exhaust turbines geared to the crankshaft: ~40% less fuel"
            };
            int asp = t.aspirationIndex;
            for (int i = 0; i < chargers.Length; i++)
            {
                string text = "<b>" + chargers[i] + "</b>  <size=11><color=#9fb2c4>" + chargerNotes[i] + "</color></size>";
                // Clicking the supercharger already in use does nothing.
                if (GUILayout.Button(text, asp == i ? _sCardSel : _sRow, GUILayout.Height(26f)) && asp != i)
                {
                    BeginChange("Supercharger: " + chargers[i]);
                    t.FreezeDisplacement();
                    t.aspirationIndex = i;
                    // Boost is reset to 0 on every supercharger change. The slider then shows what
                    // EffectiveBoostInHg returns for the new type.
                    t.boostInHg = 0f;
                    t.MarkCustom();
                }
            }
            // The boost and full-power-altitude controls exist only when a supercharger is fitted.
            if (t.aspirationIndex != 0)
            {
                GUILayout.Space(4f);
                float boostMin, boostMax;
                PropellerPhysicsEngine.BoostRange((AspirationType)t.aspirationIndex, out boostMin, out boostMax);
                float boost = PropellerPhysicsEngine.EffectiveBoostInHg(t);
                GUILayout.Label("Boost (manifold pressure at full power)", _sLabel);
                float newBoost = Slider(boost, boostMin, boostMax, 0.5f, "{0:F1} inHg",
                    "How hard the supercharger may push. More boost: more power from the same cylinders, but the engine runs hotter and needs high-octane fuel.");
                if (newBoost != boost)
                {
                    BeginChange("Boost");
                    t.FreezeDisplacement();
                    t.boostInHg = newBoost;
                    t.MarkCustom();
                }
                // Converts the boost to gauge pressure and atmospheres: 81 inHg gives (81 - 29.92)
                // * 0.4912 = +25.1 lb/sq in and 81 / 28.96 = 2.80 ata.
                Hint(string.Format("{0:+0.0;-0.0} lb/sq in ({1:F2} ata). Merlin 66: 81 inHg (+25 lb), R-2800: 52-58, DB 605A: 42.",
                    (boost - 29.92f) * 0.4912f, boost / 28.96f));
                GUILayout.Label("Full power up to", _sLabel);
                float alt = Slider(t.criticalAltitudeKm, 0.5f, 12f, 0.1f, "{0:F1} km",
                    "Altitude where the supercharger runs out of breath and power starts to drop.");
                if (alt != t.criticalAltitudeKm)
                {
                    BeginChange("Full-power altitude");
                    t.criticalAltitudeKm = alt;
                    t.MarkCustom();
                }
            }

            Section("ENGINE SPEED");
            // The top of the rpm slider depends on cylinder size. The stored rpm is clamped into
            // 1800 to that limit for display, and it is written back only if the user moves the
            // slider.
            float rpmLimit = PropellerPhysicsEngine.PistonSpeedLimitRPM(PropellerPhysicsEngine.CylinderLitres(t, t.CurrentMetrics.aje));
            float rpm = Mathf.Clamp(t.maxEngineRPM, 1800f, rpmLimit);
            float newRpm = Slider(rpm, 1800f, rpmLimit, 50f, "{0:N0} rpm", "Faster-revving engines make more power from the same cylinders.");
            if (newRpm != rpm)
            {
                BeginChange("Engine speed");
                t.FreezeDisplacement();
                t.maxEngineRPM = newRpm;
                t.MarkCustom();
            }
            Hint(string.Format("Power grows with engine speed, but the pistons can't go faster than ~17 m/s: cylinders this size top out at {0:N0} rpm (smaller cylinders rev higher). The propeller gearbox keeps the blade tips below the speed of sound.", rpmLimit));
        }

        /// <summary>
        /// Cylinder count and size, and the piston power slider, which changes power by resizing
        /// the cylinders.
        /// </summary>
        private void DrawCylinderControls(ModuleProceduralPropeller t, int arch, float minHP, float maxHP)
        {
            PropellerPerformanceMetrics m = t.CurrentMetrics;
            // Rows come from the architecture and layout, so a total of 2 rows x 9 gives 18
            // cylinders in the type names.
            int rows = PropellerPhysicsEngine.CylinderRows(arch, t.subStyleIndex);
            int perRow = t.CylindersPerRowResolved;
            int[] counts = PropellerPhysicsEngine.CylinderOptions(arch);
            Section(arch == 0 ? "CYLINDERS PER ROW" : "CYLINDERS PER BANK");
            string[] options = new string[counts.Length];
            string[] tips = new string[counts.Length];
            // Stays 0 when the current count per row is not among the options.
            int selected = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                options[i] = counts[i] + "  (" + PropellerPresets.EngineTypeName(arch, t.subStyleIndex, counts[i] * rows) + ")";
                if (counts[i] == perRow)
                {
                    selected = i;
                }
            }
            // One tooltip slot is filled for each of the first three options.
            if (arch == 0)
            {
                tips[0] = "Five per row: small, light radials (Kinner, Warner, early trainers).";
                tips[1] = "Seven per row: R-1830 Twin Wasp, BMW 801, ASh-82, Bristol Hercules, R-4360.";
                tips[2] = "Nine per row: R-1820 Cyclone, R-2800 Double Wasp, R-3350. The most a row can hold.";
            }
            else
            {
                tips[0] = "Four per bank: V-8 / X-16. Short and light, but rougher-running.";
                tips[1] = "Six per bank: the classic V-12 (Merlin, DB 605, Allison) or X-24.";
                tips[2] = "Eight per bank: V-16 / X-32. Very long crankshaft, lots of power from a slim engine.";
            }
            int pick = ButtonRow(options, tips, selected, 28f);
            if (pick != selected)
            {
                BeginChange(counts[pick] + " cylinders per " + (arch == 0 ? "row" : "bank"));
                t.FreezeDisplacement();
                t.cylindersPerRow = counts[pick];
                t.MarkCustom();
            }

            Section("CYLINDER SIZE");
            float litres = PropellerPhysicsEngine.CylinderLitres(t, m.aje);
            // The stored size is clamped to the slider range for display, and the change test
            // compares against the clamped value.
            float shownLitres = Mathf.Clamp(litres, PropellerPhysicsEngine.MinCylinderLitres, PropellerPhysicsEngine.MaxCylinderLitres);
            float newLitres = Slider(shownLitres, PropellerPhysicsEngine.MinCylinderLitres, PropellerPhysicsEngine.MaxCylinderLitres, 0.05f, "{0:F2} L each",
                "Swept volume of one cylinder. Bigger cylinders make more power but make a radial wider and an inline longer and taller.");
            // Only a move larger than 0.004 L counts, so a slider that was not touched writes
            // nothing.
            if (Mathf.Abs(newLitres - shownLitres) > 0.004f)
            {
                BeginChange("Cylinder size");
                t.FreezeDisplacement();
                t.cylinderLitres = newLitres;
                t.MarkCustom();
            }
            float bore, stroke;
            // Bore and stroke come back in metres and are shown in mm. The total also appears in
            // cubic inches: 12 cylinders of 2.25 L make 27.0 L, about 1648 cu in.
            PropellerPhysicsEngine.BoreStroke(litres, out bore, out stroke);
            int total = rows * perRow;
            Hint(string.Format("{0} cylinders of {1:F0} x {2:F0} mm bore x stroke: {3:F1} L ({4:N0} cu in) in total. The bare engine is {5:F2} m wide.",
                total, bore * 1000f, stroke * 1000f, litres * total, litres * total * 61.0237f, PropellerPhysicsEngine.EngineWidth(t, m.aje)));

            Section("POWER");
            float hp = Mathf.Clamp(t.shaftPowerHP, minHP, maxHP);
            float newHp = Slider(hp, minHP, maxHP, 25f, "{0:N0} hp",
                "Take-off power. Comes from cylinders x size x engine speed x boost; dragging this resizes the cylinders.");
            // Power changes under half a horsepower are ignored.
            if (Mathf.Abs(newHp - hp) > 0.5f)
            {
                BeginChange("Power");
                t.FreezeDisplacement();
                t.SetPowerViaCylinders(newHp);
                t.MarkCustom();
            }
            // Specific power. The litre total is floored at 0.1 to avoid dividing by zero.
            Hint(string.Format("{0:N0} hp per litre. Change the cylinders, engine speed or boost and the power follows; this slider resizes the cylinders instead.",
                t.shaftPowerHP / Mathf.Max(0.1f, litres * total)));
        }

        /// <summary>
        /// Propeller size, blade count, rotation and the look-only blade and spinner options.
        /// </summary>
        private void DrawPropellerTab()
        {
            ModuleProceduralPropeller t = _target;
            PropellerPerformanceMetrics m = t.CurrentMetrics;
            // A contra-rotating pair counts both propellers' blades; this is the count used for
            // the best diameter.
            int blades = t.isContraRotating ? t.bladeCount * 2 : t.bladeCount;
            Section("SIZE");
            GUILayout.BeginHorizontal();
            float dia = Slider(t.propDiameter, t.MinPropDiameter, 6.2f, 0.05f, "{0:F2} m",
                "A bigger propeller moves more air: more pull, especially at take-off, but heavier and its tips spin faster.");
            if (GUILayout.Button(new GUIContent("Best size", "Size the propeller for this engine's power and blade count."), _sBtn,
                GUILayout.Width(84f), GUILayout.Height(24f)))
            {
                BeginChange("Best propeller size");
                // Rounded to the nearest 0.05 m and kept above the minimum: an optimum of 3.43 m
                // gives round(68.6) / 20 = 3.45 m.
                t.propDiameter = Mathf.Max(t.MinPropDiameter, Mathf.Round(PropellerPhysicsEngine.OptimalPropDiameter(m.shaftPowerHP, blades) * 20f) / 20f);
                t.MarkCustom();
            }
            else if (dia != t.propDiameter)
            {
                BeginChange("Propeller size");
                t.propDiameter = dia;
                t.MarkCustom();
            }
            GUILayout.EndHorizontal();
            // Tip Mach bands: under 0.85 good, under 0.92 a warning, otherwise red. The 0.92 limit
            // matches Warnings.
            string tipWords = m.staticTipMach < 0.85f
                ? "<color=#7fe08a>good</color>"
                : m.staticTipMach < 0.92f
                    ? "<color=#ffd966>getting close to the speed of sound: some loss at high speed</color>"
                    : "<color=#ff8a7a>supersonic tips: big losses, use a smaller propeller</color>";
            Hint(string.Format("Blade tips move at Mach {0:F2} on the ground: {1}. Propeller turns at {2:N0} rpm.", m.staticTipMach, tipWords, m.maxPropRPM));

            Section(t.isContraRotating ? "BLADES PER PROPELLER" : "BLADES");
            string[] bladeOptions = new string[] { "2", "3", "4", "5", "6", "7", "8" };
            // Maps blade counts 2 to 8 onto button indices 0 to 6.
            int bladeSel = t.bladeCount - 2;
            int bladePick = ButtonRow(bladeOptions, null, bladeSel, 26f);
            if (bladePick != bladeSel)
            {
                BeginChange((bladePick + 2) + " blades");
                t.bladeCount = bladePick + 2;
                t.MarkCustom();
            }
            Hint("More blades let the propeller absorb more power without growing bigger. Each blade adds weight.");

            Section("ROTATION");
            int contra = t.isContraRotating ? 1 : 0;
            string[] rotOptions = new string[] { "Single propeller", "Contra-rotating pair" };
            string[] rotTips = new string[]
            {
                "One propeller.",
                "Two propellers on one shaft spinning opposite ways: no torque, and the rear one recovers the swirl of the front one."
            };
            int contraPick = ButtonRow(rotOptions, rotTips, contra, 30f);
            if (contraPick != contra)
            {
                BeginChange(contraPick == 1 ? "Contra-rotating on" : "Contra-rotating off");
                t.isContraRotating = contraPick == 1;
                t.MarkCustom();
            }
            // ContraThrustGain returns a multiplier, shown as a percentage: 1.08 reads "+8%". The
            // value is worked out for this engine even while the single propeller is chosen.
            float gain = (PerformanceModel.ContraThrustGain(m.shaftPowerHP, t.propDiameter) - 1f) * 100f;
            Hint(string.Format("A contra-rotating pair recovers the slipstream swirl a single propeller wastes: about +{0:F0}% pull for this engine (more for very powerful engines on small propellers). The two torques cancel. Heavier and more expensive.", gain));

            // Look-only options still call BeginChange, so LAST CHANGE reports them as having no
            // effect on performance.
            Section("BLADE SHAPE (looks)");
            int planform = ButtonRow(new string[] { "Elliptical", "Paddle", "Scimitar" }, null, t.bladePlanformIndex, 26f);
            if (planform != t.bladePlanformIndex)
            {
                BeginChange("Blade shape");
                t.bladePlanformIndex = planform;
            }
            Section("SPINNER (looks)");
            int spinner = ButtonRow(new string[] { "Pointed", "Dome", "Cannon", "Bare hub" }, null, t.spinnerStyleIndex, 26f);
            if (spinner != t.spinnerStyleIndex)
            {
                BeginChange("Spinner style");
                t.spinnerStyleIndex = spinner;
            }
        }

        /// <summary>
        /// Livery swatches three to a row, and the cowling, nose ring, spinner and finish pickers
        /// for the custom livery.
        /// </summary>
        private void DrawPaintTab()
        {
            ModuleProceduralPropeller t = _target;
            Section("PAINT SCHEME");
            int current = PropellerPresets.ParseLivery(t.liveryName);
            int perRow = 3;
            // Each cell is 512 / 3, about 170.7 px wide. The swatch inside it is 6 px narrower.
            float cellW = 512f / perRow;
            for (int row = 0; row < PropellerPresets.LiveryOptions.Length; row += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < row + perRow && i < PropellerPresets.LiveryOptions.Length; i++)
                {
                    GUILayout.BeginVertical(GUILayout.Width(cellW));
                    Rect r = GUILayoutUtility.GetRect(cellW - 6f, 34f, GUILayout.Width(cellW - 6f), GUILayout.Height(34f));
                    // The selected livery gets an accent frame 3 px larger on each side, drawn
                    // under the swatch.
                    if (i == current)
                    {
                        GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), _tAccent);
                    }
                    // The top 55% of the swatch shows one livery colour and the bottom 45% the
                    // other.
                    DrawSwatch(new Rect(r.x, r.y, r.width, r.height * 0.55f), PropellerPresets.LiveryTop[i]);
                    DrawSwatch(new Rect(r.x, r.y + r.height * 0.55f, r.width, r.height * 0.45f), PropellerPresets.LiveryBottom[i]);
                    // The custom livery's cell shows the user's own cowling colour over 70% and
                    // spinner colour over 30%, falling back to palette entries when these do not
                    // parse.
                    if (i == PropellerPresets.CustomLiveryIndex)
                    {
                        Color32 cowl = CustomPaint.ParseColor(t.paintCowl, PropellerPresets.PaintColors[6]);
                        Color32 spin = CustomPaint.ParseColor(t.paintSpinner, PropellerPresets.PaintColors[0]);
                        DrawSwatch(new Rect(r.x, r.y, r.width * 0.7f, r.height), cowl);
                        DrawSwatch(new Rect(r.x + r.width * 0.7f, r.y, r.width * 0.3f, r.height), spin);
                    }
                    // An invisible button over the swatch carries the livery name as its tooltip.
                    // Clicking the current livery does nothing.
                    if (GUI.Button(r, new GUIContent("", PropellerPresets.LiveryOptions[i]), GUIStyle.none) && i != current)
                    {
                        BeginChange("Paint: " + PropellerPresets.LiveryOptions[i]);
                        t.liveryName = PropellerPresets.LiveryOptions[i];
                    }
                    GUILayout.Label(PropellerPresets.LiveryOptions[i], i == current ? _sLabel : _sSmall);
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(4f);
            }
            // `current` was read at the start of this draw, so after picking the custom livery the
            // colour pickers appear on the next frame.
            if (current == PropellerPresets.CustomLiveryIndex)
            {
                string picked = PaintPicker("COWLING COLOUR", t.paintCowl);
                if (picked != t.paintCowl)
                {
                    BeginChange("Cowling colour");
                    t.paintCowl = picked;
                }
                picked = PaintPicker("NOSE RING COLOUR", t.paintNose);
                if (picked != t.paintNose)
                {
                    BeginChange("Nose ring colour");
                    t.paintNose = picked;
                }
                picked = PaintPicker("SPINNER COLOUR", t.paintSpinner);
                if (picked != t.paintSpinner)
                {
                    BeginChange("Spinner colour");
                    t.paintSpinner = picked;
                }
                Section("FINISH");
                // The stored finish is clamped to 0 to 2 for highlighting.
                int finish = ButtonRow(PropellerPresets.FinishNames, null, Mathf.Clamp(t.paintFinish, 0, 2), 26f);
                if (finish != t.paintFinish)
                {
                    BeginChange("Paint finish");
                    t.paintFinish = finish;
                }
            }
            else
            {
                Hint("Pick \"Custom Paint\" to choose your own cowling, nose ring and spinner colours.");
            }
        }

        /// <summary>
        /// Draws one row of palette swatches, 11 per row. It returns the current string unchanged
        /// unless a swatch is clicked, in which case it returns that colour as hex.
        /// </summary>
        private string PaintPicker(string title, string current)
        {
            Section(title);
            // Text that does not parse falls back to the first palette colour for highlighting.
            Color32 now = CustomPaint.ParseColor(current, PropellerPresets.PaintColors[0]);
            string result = current;
            int perRow = 11;
            for (int row = 0; row < PropellerPresets.PaintColors.Length; row += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < row + perRow && i < PropellerPresets.PaintColors.Length; i++)
                {
                    Color32 c = PropellerPresets.PaintColors[i];
                    Rect r = GUILayoutUtility.GetRect(36f, 24f, GUILayout.Width(36f), GUILayout.Height(24f));
                    // Colours are matched on RGB only; alpha is ignored.
                    bool selected = c.r == now.r && c.g == now.g && c.b == now.b;
                    if (selected)
                    {
                        GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), _tAccent);
                    }
                    DrawSwatch(r, c);
                    if (GUI.Button(r, new GUIContent("", PropellerPresets.PaintNames[i]), GUIStyle.none))
                    {
                        result = CustomPaint.ToHex(c);
                    }
                }
                GUILayout.EndHorizontal();
            }
            return result;
        }

        /// <summary>
        /// Tints the white texture with GUI.color and then restores the previous colour, so later
        /// controls are not tinted.
        /// </summary>
        private void DrawSwatch(Rect r, Color32 c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _tWhite);
            GUI.color = old;
        }

        /// <summary>
        /// Cowling, nacelle, mounting, realism and rotation options.
        /// </summary>
        private void DrawOptionsTab()
        {
            ModuleProceduralPropeller t = _target;
            int cylinders = t.TotalCylinders;
            Section("COWLING");
            int cowlMode = t.autoCowl ? 0 : 1;
            string[] cowlOptions = new string[] { "Fit to the engine", "Choose my own size" };
            int cowlPick = ButtonRow(cowlOptions, new string[]
            {
                "The cowling is sized around the cylinders automatically (recommended).",
                "Set the diameter yourself, e.g. to match a fuselage ring."
            }, cowlMode, 28f);
            // Switching between automatic and manual cowling size is a change; the size itself is
            // recomputed by the module.
            if (cowlPick != cowlMode)
            {
                BeginChange(cowlPick == 0 ? "Cowling fitted to engine" : "Manual cowling size");
                t.autoCowl = cowlPick == 0;
            }
            if (t.autoCowl)
            {
                int fit = ButtonRow(PropellerPhysicsEngine.CowlFitNames, new string[]
                {
                    "Cowling hugging the engine, like the Bf 109, Spitfire or Fw 190: the slimmest nose and the least drag.",
                    "Normal clearance around the engine.",
                    "Extra room for oil coolers, ducts and accessories: a fatter nose."
                }, Mathf.Clamp(t.cowlFit, 0, 2), 26f);
                if (fit != t.cowlFit)
                {
                    BeginChange("Cowling fit: " + PropellerPhysicsEngine.CowlFitNames[fit]);
                    t.cowlFit = fit;
                }
            }
            // A zero cylinder count means a turbine, described as "turbine core".
            string inside = cylinders > 0
                ? string.Format("{0} ({1} x {2:F1} L)", PropellerPresets.EngineTypeName(t.architectureIndex, t.subStyleIndex, cylinders), cylinders,
                    PropellerPhysicsEngine.CylinderLitres(t, t.CurrentMetrics.aje))
                : "turbine core";
            Hint(string.Format("Now {0:F2} m across. The engine inside, a {1}, needs at least {2:F2} m (tight fit) and {3:F2} m length. Smaller cylinders or an inline engine give a slimmer nose.",
                t.cowlDiameter, inside, t.MinCowlDiameter, t.MinCowlLength));
            if (!t.autoCowl)
            {
                GUILayout.Label("Diameter", _sLabel);
                // The slider never shows less than the engine's minimum diameter, and it is
                // compared with that same clamped value, so a stored smaller size is not
                // overwritten unless the slider moves. The slider ends at 2.6 m.
                float dia = Slider(Mathf.Max(t.cowlDiameter, t.MinCowlDiameter), t.MinCowlDiameter, 2.6f, 0.02f, "{0:F2} m",
                    "Cowling diameter. It can't be smaller than the engine.");
                if (dia != Mathf.Max(t.cowlDiameter, t.MinCowlDiameter))
                {
                    BeginChange("Cowling diameter");
                    t.cowlDiameter = dia;
                }
                // Standard fuselage diameters in metres.
                float[] rings = new float[] { 0.9375f, 1.25f, 1.5f, 1.875f };
                GUILayout.BeginHorizontal();
                GUILayout.Label("Match a ring:", _sSmall, GUILayout.Width(90f));
                for (int i = 0; i < rings.Length; i++)
                {
                    // A ring is offered only when the engine fits inside it, with 1 mm of
                    // tolerance. It is highlighted when the cowling is within 5 mm of it.
                    bool fits = rings[i] >= t.MinCowlDiameter - 0.001f;
                    GUI.enabled = fits;
                    if (GUILayout.Button(new GUIContent(rings[i].ToString("0.###") + " m",
                        fits ? "Set the cowling to this standard fuselage diameter."
                             : "The engine is too big for this ring: use smaller cylinders, fewer per row, or an inline engine."),
                        Mathf.Abs(t.cowlDiameter - rings[i]) < 0.005f ? _sBtnOn : _sBtn, GUILayout.Height(22f)))
                    {
                        BeginChange("Cowling diameter " + rings[i].ToString("0.###") + " m");
                        t.cowlDiameter = rings[i];
                    }
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("Length", _sLabel);
                float len = Slider(t.cowlLength, t.MinCowlLength, 4f, 0.05f, "{0:F2} m", "Cowling length. It can't be shorter than the engine.");
                if (len != t.cowlLength)
                {
                    BeginChange("Cowling length");
                    t.cowlLength = len;
                }
            }

            Section("NACELLE");
            string[] nacelles = new string[] { "Firewall", "Wing nacelle", "Tank nacelle" };
            int nacelle = ButtonRow(nacelles, new string[]
            {
                "Just the engine, to bolt onto a fuselage nose or firewall.",
                "Engine with a short fairing behind it for mounting on a wing (small fuel tank).",
                "Long streamlined nacelle with a built-in fuel tank."
            }, t.nacelleIndex, 28f);
            if (nacelle != t.nacelleIndex)
            {
                BeginChange("Nacelle");
                t.nacelleIndex = nacelle;
            }
            // The fuel line appears only when the nacelle holds more than 1 L.
            if (t.CurrentMetrics.integratedFuelLiters > 1f)
            {
                Hint(string.Format("Carries {0:N0} L of {1}.", t.CurrentMetrics.integratedFuelLiters, t.CurrentMetrics.fuelResourceName));
            }

            Section("MOUNTING");
            int pusher = t.isPusher ? 1 : 0;
            int pusherPick = ButtonRow(new string[] { "Tractor (propeller in front)", "Pusher (propeller behind)" }, null, pusher, 28f);
            if (pusherPick != pusher)
            {
                BeginChange(pusherPick == 1 ? "Pusher mounting" : "Tractor mounting");
                t.isPusher = pusherPick == 1;
            }

            Section("REALISM");
            int strikes = t.propStrikes ? 0 : 1;
            string[] strikeOptions = new string[] { "Propeller strikes on", "off" };
            int strikesPick = ButtonRow(strikeOptions, new string[]
            {
                "A spinning propeller that touches the ground or water is wrecked and the engine stops dead. An engineer on EVA can fit a new one on the ground, or recover the craft.",
                "Propellers never break."
            }, strikes, 26f);
            // This toggle writes without BeginChange, so LAST CHANGE does not mention it.
            if (strikesPick != strikes)
            {
                t.propStrikes = strikesPick == 0;
            }
            Hint("Keep the propeller tips clear of the runway: watch out on tail-draggers and belly landings.");
            int torque = t.propTorque ? 0 : 1;
            string[] torqueOptions = new string[] { "Propeller torque on", "off" };
            int torquePick = ButtonRow(torqueOptions, new string[]
            {
                "The engine twists the airframe the opposite way to the propeller: the aircraft wants to roll and to swing on take-off, so you need rudder and aileron (like the real thing). No effect with contra-rotating propellers.",
                "No reaction torque (the propeller only pulls)."
            }, torque, 26f);
            if (torquePick != torque)
            {
                BeginChange(torquePick == 0 ? "Propeller torque on" : "Propeller torque off");
                t.propTorque = torquePick == 0;
            }

            Section("PROPELLER ROTATION");
            // 0 is clockwise and rolls the aircraft left; 1 is counter-clockwise and rolls it
            // right.
            int rotation = Mathf.Clamp(t.propRotation, 0, 1);
            string[] rotationOptions = new string[] { "Clockwise", "Counter-clockwise" };
            int rotationPick = ButtonRow(rotationOptions, new string[]
            {
                "Seen from behind, looking forward (the pilot's view). Most engines turn this way, e.g. the Merlin and the R-2800: the torque rolls the aircraft to the left.",
                "Seen from behind, looking forward. E.g. the Griffon, or the left engine of the P-38: the torque rolls the aircraft to the right."
            }, rotation, 26f);
            if (rotationPick != rotation)
            {
                BeginChange(rotationPick == 0 ? "Propeller turns clockwise" : "Propeller turns counter-clockwise");
                t.propRotation = rotationPick;
            }
            // The part has at least one mirror twin, so the handed-propeller choice applies.
            bool symmetric = t.part != null && t.part.symmetryCounterparts != null && t.part.symmetryCounterparts.Count > 0;
            if (symmetric)
            {
                int handed = t.handedPair ? 1 : 0;
                string[] handedOptions = new string[] { "Same way on all engines", "Opposite on the other side" };
                int handedPick = ButtonRow(handedOptions, new string[]
                {
                    "Every engine of this symmetry group turns the same way, as on most real twins: their torques add up.",
                    "Engines on the other side of the aircraft turn the other way (handed propellers, like the P-38 Lightning or DH Hornet): on a twin their torques cancel."
                }, handed, 26f);
                if (handedPick != handed)
                {
                    BeginChange(handedPick == 1 ? "Handed propellers" : "Propellers all turn the same way");
                    t.handedPair = handedPick == 1;
                }
            }
            if (t.isContraRotating)
            {
                Hint("Contra-rotating: this sets the front propeller; the rear one turns the other way, so there is no torque either way.");
            }
            else
            {
                string side = t.propRotation == 1 ? "right" : "left";
                // Torque = power / angular speed: hp x 745.7 gives watts, and rpm x 2π / 60 gives
                // rad/s. 2000 hp at 1500 propeller rpm gives 1,491,400 / 157.1 = 9.5 kN·m. The
                // angular speed is floored at 1.
                float torqueKNm = t.CurrentMetrics.shaftPowerHP * 745.7f / Mathf.Max(1f, t.CurrentMetrics.maxPropRPM * 2f * Mathf.PI / 60f) / 1000f;
                string text = t.propTorque
                    ? string.Format("At full power about {0:N1} kN·m of torque rolls the aircraft to the {1}", torqueKNm, side)
                    : "With propeller torque on, the aircraft would roll to the " + side;
                if (symmetric && t.handedPair)
                {
                    Hint(text + " on this engine; the engines on the other side turn the other way, so a balanced pair cancels out.");
                }
                else if (symmetric)
                {
                    Hint(text + ", and every engine in this group adds to it. Choose \"Opposite on the other side\" to balance it.");
                }
                else
                {
                    Hint(text + ". To balance it, give another engine the opposite rotation.");
                }
            }
            if (t.IsTurboprop)
            {
                int feather = t.autoFeather ? 0 : 1;
                string[] featherOptions = new string[] { "Auto-feather on", "off" };
                int featherPick = ButtonRow(featherOptions, new string[]
                {
                    "If the engine stops in flight, the propeller turns its blades edge-on after a second to cut drag.",
                    "You feather the propeller yourself."
                }, feather, 26f);
                if (featherPick != feather)
                {
                    // Like the strike toggle, this writes without BeginChange.
                    t.autoFeather = featherPick == 0;
                }
            }
        }

        // ---------- flight tabs ----------

        private void DrawCockpitTab()
        {
            // Live gauges and the in-flight controls. The status line is checked in order: broken
            // propeller, then feathered, then cranking, then catching or spooling, then running or
            // shut down. WEP and reverse pitch are added to it.
            ModuleProceduralPropeller t = _target;
            PropellerPerformanceMetrics m = t.CurrentMetrics;
            PropellerLiveState live = t.CurrentLiveState;
            string status;
            if (t.propDamaged)
            {
                status = "<color=#ff8a7a>PROPELLER BROKEN</color>";
            }
            else if (t.isFeathered)
            {
                status = "<color=#ffd966>FEATHERED</color>";
            }
            else if (t.LiveRunning && t.LivePhase == EnginePhase.Cranking)
            {
                status = "<color=#ffd966>STARTING · CRANKING</color>";
            }
            else if (t.LiveRunning && t.LivePhase == EnginePhase.Catching)
            {
                status = t.IsTurboprop ? "<color=#ffd966>STARTING · SPOOLING UP</color>" : "<color=#ffd966>STARTING · CATCHING</color>";
            }
            else
            {
                status = t.LiveRunning ? "<color=#7fe08a>RUNNING</color>" : "<color=#9aa6b2>SHUT DOWN</color>";
            }
            if (t.wepEngaged)
            {
                status += "   <color=#ff8a4a>WEP</color>";
            }
            if (t.isReversed)
            {
                status += "   <color=#66ccff>REVERSE PITCH</color>";
            }
            GUILayout.Label(status, _sTitle);
            GUILayout.Space(6f);
            string pwr = t.IsTurboprop ? "shp" : "hp";
            // The bar's full scale includes WEP power so it still fits, while the percentage is
            // against normal maximum power and can go past 100% with WEP engaged.
            float maxPower = Mathf.Max(1f, m.shaftPowerHP * Mathf.Max(1f, m.wepMultiplier));
            Gauge("Power", live.shaftHP, maxPower,
                string.Format("{0:N0} {1}  ({2:F0}%)", live.shaftHP, pwr, 100f * live.shaftHP / Mathf.Max(1f, m.shaftPowerHP)), _tAccent);
            // The rpm bar's full scale is 5% above maximum propeller rpm.
            Gauge("Propeller", live.propRPM, Mathf.Max(1f, m.maxPropRPM * 1.05f), string.Format("{0:N0} rpm", live.propRPM), _tCyan);
            // The bar uses live pitch clamped to 0 to 90°. When feathered, the text reads 86°
            // whatever the live value is.
            Gauge("Blade pitch", Mathf.Clamp(live.bladePitchDeg, 0f, 90f), 90f,
                string.Format("{0:F0}°", t.isFeathered ? 86f : live.bladePitchDeg), _tCyan);
            if (!t.IsTurboprop)
            {
                // Manifold pressure is shown for piston engines only. Full scale is 110% of the
                // wastegate pressure, but at least 30 inHg.
                Gauge("Boost", live.manifoldInHg, Mathf.Max(30f, (float)m.aje.wastegateMP * 1.1f), string.Format("{0:F1} inHg", live.manifoldInHg), _tCyan);
            }
            Gauge("Thrust", t.LiveThrustKN, Mathf.Max(1f, m.staticThrustKn * 1.1f), string.Format("{0:F1} kN", t.LiveThrustKN), _tGreen);
            if (m.wepMultiplier > 1.001f)
            {
                // Full scale is 300 s, the five minutes of WEP. The bar turns red while WEP is in
                // use.
                Gauge("WEP left", t.wepRemainingSec, 300f, string.Format("{0:F0} s", t.wepRemainingSec), t.wepEngaged ? _tRed : _tAccent);
            }
            if (t.vessel != null)
            {
                // srfSpeed is in m/s, so x 3.6 gives km/h. Available power is worked out at the
                // vessel's current altitude.
                Hint(string.Format("Altitude {0:N0} m   ·   Airspeed {1:N0} km/h   ·   Full power available here: {2:N0} {3}",
                    t.vessel.altitude, t.vessel.srfSpeed * 3.6, PerformanceModel.PowerHP(m.aje, t.IsTurboprop, (float)t.vessel.altitude, 1f), pwr));
            }
            Section("CONTROLS");
            GUILayout.BeginHorizontal();
            if (m.wepMultiplier > 1.001f)
            {
                if (GUILayout.Button(new GUIContent(t.wepEngaged ? "Stop WEP" : "Engage WEP", "War Emergency Power: extra power for up to 5 minutes."),
                    t.wepEngaged ? _sBtnOn : _sBtn, GUILayout.Height(36f)))
                {
                    t.ToggleWEPEvent();
                }
            }
            if (GUILayout.Button(new GUIContent(t.isFeathered ? "Unfeather" : "Feather", "Turn the blades edge-on to stop a dead engine's propeller dragging."),
                t.isFeathered ? _sBtnOn : _sBtn, GUILayout.Height(36f)))
            {
                t.ToggleFeatherEvent();
            }
            if (t.IsTurboprop)
            {
                if (GUILayout.Button(new GUIContent(t.isReversed ? "Normal pitch" : "Reverse pitch", "Reverse the blades to brake after landing."),
                    t.isReversed ? _sBtnOn : _sBtn, GUILayout.Height(36f)))
                {
                    t.ToggleReverseEvent();
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A summary of the engine, propeller, fuel and WEP. Text about historical use appears only
        /// for presets.
        /// </summary>
        private void DrawInfoTab()
        {
            ModuleProceduralPropeller t = _target;
            PropellerPreset preset = t.ActivePreset;
            PropellerPerformanceMetrics m = t.CurrentMetrics;
            Section("ENGINE");
            if (preset != null)
            {
                GUILayout.Label("<b>" + preset.displayName + "</b>  ·  " + KindLabel(preset), _sLabel);
                Hint("Flew in: " + preset.historicalAircraft + ". " + preset.description);
            }
            else
            {
                GUILayout.Label("<b>" + t.DisplayName + "</b>", _sLabel);
            }
            Section("PROPELLER");
            // A contra pair reads "2 x 4 blades": bladeCount is the count per propeller.
            GUILayout.Label(string.Format("{0}{1} blades, {2:F2} m, {3:N0} rpm{4}",
                t.isContraRotating ? "2 x " : "", t.bladeCount, t.propDiameter, m.maxPropRPM,
                t.isContraRotating ? ", contra-rotating (no torque)" : ""), _sLabel);
            Section("FUEL");
            GUILayout.Label(string.Format("{0}, about {1:N0} L/h at full power", m.fuelResourceName,
                PerformanceModel.FuelLitresPerHour(m.aje.bsfc, m.shaftPowerHP, m.fuelResourceName)), _sLabel);
            if (m.wepMultiplier > 1.001f)
            {
                Section("WAR EMERGENCY POWER");
                GUILayout.Label(string.Format("+{0:F0}% power for up to 5 minutes", (m.wepMultiplier - 1f) * 100f), _sLabel);
            }
        }

        /// <summary>
        /// The right-hand panel is measured fresh on every draw. In the editor each row also
        /// compares against the numbers taken when the window opened.
        /// </summary>
        private void DrawPerformancePanel(bool editor)
        {
            Aspects now = Measure(_target);
            GUILayout.BeginVertical(_sPanel, GUILayout.Width(SideW), GUILayout.ExpandHeight(true));
            GUILayout.Label("PERFORMANCE", _sSection);
            if (editor)
            {
                GUILayout.Label("Changes since you opened the workshop", _sSmall);
            }
            for (int i = 0; i < AspectNames.Length; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(AspectNames[i], _sLabel, GUILayout.Width(128f));
                GUILayout.Label(Format(i, Get(now, i)), _sValue);
                GUILayout.EndHorizontal();
                if (editor)
                {
                    // When the opening measurement was invalid, every row reads "no change".
                    string words = _start.valid ? ChangeWords(i, Get(_start, i), Get(now, i)) : null;
                    GUILayout.Label(words ?? "<color=#5d6874>no change</color>", _sSmall);
                }
                GUILayout.Space(1f);
            }
            if (editor)
            {
                GUILayout.Space(6f);
                GUILayout.Label("LAST CHANGE", _sSection);
                GUILayout.Label(string.IsNullOrEmpty(_changeText) ? "Change something to see what it does to the engine." : _changeText, _sBox);
            }
            // Warnings are listed in both scenes.
            List<string> warnings = Warnings();
            if (warnings.Count > 0)
            {
                GUILayout.Space(4f);
                for (int i = 0; i < warnings.Count; i++)
                {
                    GUILayout.Label(warnings[i], _sSmall);
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Warnings about the current design or state.
        /// </summary>
        private List<string> Warnings()
        {
            List<string> list = new List<string>();
            PropellerPerformanceMetrics m = _target.CurrentMetrics;
            if (m.staticTipMach > 0.92f)
            {
                list.Add("<color=#ff8a7a>Propeller tips are supersonic: use a smaller propeller or more blades.</color>");
            }
            // Disc area = π/4 x D²; a 3.4 m propeller sweeps 9.08 m².
            float discArea = Mathf.PI * 0.25f * _target.propDiameter * _target.propDiameter;
            // Disc loading in kW/m² (hp x 0.7457). Above 220 the propeller counts as overloaded
            // unless it is contra-rotating: 2000 hp (1491 kW) on 2.8 m (6.16 m²) is 242, a
            // warning, while on 3.4 m it is 164, no warning. The area is floored at 0.5 m².
            if (m.shaftPowerHP * 0.7457f / Mathf.Max(0.5f, discArea) > 220f && !_target.isContraRotating)
            {
                list.Add("<color=#ffd966>The propeller is very heavily loaded: a bigger one, more blades or contra-rotation would pull harder.</color>");
            }
            if (_target.propDamaged)
            {
                list.Add("<color=#ff8a7a>The propeller is broken from a ground strike.</color>");
            }
            return list;
        }

        // ---------- controls ----------

        private void Section(string title)
        {
            // Spacing and a heading label used to start each block of options.
            GUILayout.Space(6f);
            GUILayout.Label(title, _sSection);
        }

        private void Hint(string text)
        {
            // Small grey text used for explanations under the controls.
            GUILayout.Label(text, _sSmall);
        }

        /// <summary>
        /// A slider with - and + buttons. It returns `value` exactly when nothing was touched, so
        /// callers can use != to detect an edit. When something was touched, the result is snapped
        /// to a multiple of `step` and clamped: 2.13 with step 0.05 and "+" gives 2.18, snapped to
        /// 2.20.
        /// </summary>
        private float Slider(float value, float min, float max, float step, string fmt, string tooltip)
        {
            GUILayout.BeginHorizontal();
            float v = value;
            bool changed = false;
            if (GUILayout.Button(new GUIContent("-", tooltip), _sBtn, GUILayout.Width(26f), GUILayout.Height(22f)))
            {
                v -= step;
                changed = true;
            }
            float slid = GUILayout.HorizontalSlider(v, min, max, HighLogic.Skin.horizontalSlider, HighLogic.Skin.horizontalSliderThumb,
                GUILayout.ExpandWidth(true), GUILayout.Height(22f));
            // Tiny differences between the slider's return and the input are not counted as a
            // drag.
            if (Mathf.Abs(slid - v) > 1e-05f)
            {
                v = slid;
                changed = true;
            }
            if (GUILayout.Button(new GUIContent("+", tooltip), _sBtn, GUILayout.Width(26f), GUILayout.Height(22f)))
            {
                v += step;
                changed = true;
            }
            if (changed)
            {
                v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
            }
            // The readout shows the new value on the frame it changes.
            GUILayout.Label(new GUIContent(string.Format(fmt, changed ? v : value), tooltip), _sValue, GUILayout.Width(92f));
            GUILayout.EndHorizontal();
            return changed ? v : value;
        }

        /// <summary>
        /// Returns the index of the clicked button, or `selected` when none was clicked. Tooltips
        /// may be null or shorter than the options; missing entries become empty.
        /// </summary>
        private int ButtonRow(string[] options, string[] tooltips, int selected, float height)
        {
            GUILayout.BeginHorizontal();
            int result = selected;
            for (int i = 0; i < options.Length; i++)
            {
                GUIContent content = new GUIContent(options[i], tooltips != null && i < tooltips.Length ? tooltips[i] : "");
                if (GUILayout.Button(content, i == selected ? _sBtnOn : _sBtn, GUILayout.Height(height)))
                {
                    result = i;
                }
            }
            GUILayout.EndHorizontal();
            return result;
        }

        /// <summary>
        /// A labelled horizontal bar. The fill is value / max clamped to 0 to 1, so 1200 of 2000
        /// fills 60%. max is floored at 0.001.
        /// </summary>
        private void Gauge(string label, float value, float max, string text, Texture2D fill)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _sLabel, GUILayout.Width(96f));
            Rect r = GUILayoutUtility.GetRect(120f, 22f, GUILayout.ExpandWidth(true), GUILayout.Height(22f));
            GUI.DrawTexture(r, _tBarBg);
            // The fill is drawn over the background with the given texture, and the text over
            // both.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(value / Mathf.Max(0.001f, max)), r.height), fill);
            GUI.Label(new Rect(r.x + 6f, r.y, r.width - 6f, r.height), text, _sLabel);
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);
        }

        // ---------- sound preview ----------

        private void StartPreview()
        {
            // Starts the sound preview from cold. It needs the game database and a target.
            if (GameDatabase.Instance == null || _target == null)
            {
                return;
            }
            // Any running preview is stopped first so its sounds do not overlap the new one.
            StopPreview();
            ModuleProceduralPropeller t = _target;
            // The audio object is created once and reused by later previews. Each preview gets a
            // fresh start sequence.
            if (_previewAudio == null)
            {
                _previewAudio = new PropellerAudio();
                _previewAudio.InitPreview(transform);
            }
            _previewAudio.Configure(t, t.CurrentMetrics);
            _previewSeq = new EngineStartSequence();
            _previewSeq.Configure(t, t.CurrentMetrics);
            // Warmth 0 makes the sequence a cold start.
            _previewSeq.Warmth = 0f;
            _previewTime = 0f;
            _previewRunTime = -1f;
            _previewOffTime = -1f;
            _previewRPM = 0f;
            _previewLoad = 0f;
            // Ignition stays on until the throttle script turns it off.
            _previewIgnition = true;
        }

        // Start from cold, idle, run up to full power, hold it, throttle back and shut down.
        private void UpdatePreview(float dt)
        {
            // Nothing happens while no preview is playing. A missing target stops it, and a
            // zero-length frame is skipped.
            if (_previewTime < 0f || _previewAudio == null || _previewSeq == null)
            {
                return;
            }
            if (_target == null || dt <= 0f)
            {
                if (_target == null)
                {
                    StopPreview();
                }
                return;
            }
            // Frames are capped at 0.1 s so a long frame cannot jump the script ahead.
            dt = Mathf.Min(dt, 0.1f);
            _previewTime += dt;
            ModuleProceduralPropeller t = _target;
            PropellerPerformanceMetrics m = t.CurrentMetrics;
            bool turbine = t.IsTurboprop;
            // The script clock starts when the engine first reaches Running and then keeps
            // counting.
            if (_previewSeq.Phase == EnginePhase.Running && _previewRunTime < 0f)
            {
                _previewRunTime = 0f;
            }
            if (_previewRunTime >= 0f)
            {
                _previewRunTime += dt;
            }
            // While run is still -1 the throttle stays 0. Once running: idle for 3 s, a ramp to
            // full from 3 to 5 s, full from 5 to 9 s, back to idle, and the ignition is cut at 13
            // s.
            float run = _previewRunTime;
            float throttle = 0f;
            if (run >= 3f && run < 5f)
            {
                throttle = (run - 3f) / 2f;
            }
            else if (run >= 5f && run < 9f)
            {
                throttle = 1f;
            }
            if (run >= 13f && _previewIgnition)
            {
                _previewIgnition = false;
                _previewOffTime = 0f;
            }
            // The sequence advances with the ignition switch and the current preview rpm.
            _previewSeq.Tick(dt, _previewIgnition, _previewRPM);
            float maxRpm = Mathf.Max(200f, m.maxPropRPM);
            // While starting, the sequence sets the rpm itself.
            if (_previewSeq.Starting)
            {
                _previewRPM = _previewSeq.SeqPropRPM;
            }
            else if (_previewSeq.Phase == EnginePhase.Running)
            {
                // throttle x 1.5 reaches maximum rpm at throttle 0.67. At throttle 0.5 the target
                // is 75% of the way from idle to maximum.
                float targetRpm = Mathf.Lerp(_previewSeq.IdlePropRPM, maxRpm, Mathf.Clamp01(throttle * 1.5f));
                // Exponential approach with a time constant of 1.6 s for turbines and 0.9 s for
                // pistons. A 0.02 s frame with 0.9 s closes about 2.2% of the gap.
                _previewRPM += (targetRpm - _previewRPM) * (1f - Mathf.Exp(-dt / (turbine ? 1.6f : 0.9f)));
            }
            else
            {
                // When not running, rpm falls by the sequence's deceleration plus, for pistons,
                // friction of 15% of rpm per second, never below zero.
                float friction = turbine ? 0f : 0.15f * _previewRPM;
                _previewRPM = Mathf.Max(0f, _previewRPM - (_previewSeq.OffDecel(_previewRPM) + friction) * dt);
            }
            // Load follows the throttle only while running, faster for pistons (0.25 s) than for
            // turbines (1 s).
            float targetLoad = _previewSeq.Phase == EnginePhase.Running ? throttle : 0f;
            _previewLoad += (targetLoad - _previewLoad) * (1f - Mathf.Exp(-dt / (turbine ? 1f : 0.25f)));
            _previewAudio.OnSequenceEvents(_previewSeq.TakeEvents());
            EngineSoundInput input = default(EngineSoundInput);
            input.phase = _previewSeq.Phase;
            input.propRPM = _previewRPM;
            // Crankshaft rpm is propeller rpm divided by the gear ratio, which is floored at 0.05.
            // Turbines send 0.
            input.engineRPM = turbine ? 0f : _previewRPM / Mathf.Max(0.05f, _previewSeq.GearRatio);
            input.coreN = _previewSeq.CoreN;
            input.firing = _previewSeq.Firing;
            input.starter = _previewSeq.Starter;
            input.starterEngaged = _previewSeq.StarterEngaged;
            input.igniters = _previewSeq.Igniters;
            // During the start the load is 10% of the firing value.
            input.load = _previewSeq.Starting ? 0.1f * _previewSeq.Firing : _previewLoad;
            input.roughness = _previewSeq.Roughness;
            input.pressure = 1f;
            // Tip Mach = π x D x rpm / 60 / 340 m/s. A 3.4 m propeller at 1400 rpm gives 249 m/s,
            // Mach 0.73.
            input.tipMach = Mathf.PI * t.propDiameter * _previewRPM / 60f / 340f;
            bool charged = !turbine && t.aspirationIndex != 0;
            // Supercharger sound only for piston engines with a supercharger while running, rising
            // from 0.15 to 0.75 with load.
            input.boost = charged && _previewSeq.Phase == EnginePhase.Running ? Mathf.Clamp01(0.15f + 0.6f * _previewLoad) : 0f;
            input.boostPitch = 1f;
            _previewAudio.Tick(dt, input);
            _previewAudio.TakePops();
            if (_previewOffTime >= 0f)
            {
                _previewOffTime += dt;
                // The preview ends 10 s (turbine) or 5 s (piston) after the ignition is cut.
                if (_previewOffTime > (turbine ? 10f : 5f))
                {
                    StopPreview();
                }
            }
        }

        private void StopPreview()
        {
            // _previewTime below zero marks the preview as stopped. The audio object is kept so a
            // later preview can reuse it; OnDestroy releases it.
            _previewTime = -1f;
            // StopAll is called on every stop, including when no preview was playing.
            if (_previewAudio != null)
            {
                _previewAudio.StopAll();
            }
        }

        // ---------- styles ----------

        private Texture2D Tex(float r, float g, float b, float a)
        {
            // A 1x1 texture of one colour, stretched as a background. It is recorded in _ownedTex
            // so OnDestroy destroys it.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, new Color(r, g, b, a));
            tex.Apply();
            _ownedTex.Add(tex);
            return tex;
        }

        /// <summary>
        /// A button style copied from the game skin. The normal texture is used at rest and when
        /// focused, the hover texture when hovered or pressed, and the same pair for the "on"
        /// states. Rich text and word wrap are on so labels with &lt;b&gt;, &lt;color&gt; and line
        /// breaks render.
        /// </summary>
        private GUIStyle ButtonStyle(Texture2D normal, Texture2D hover, Color text, bool bold, int fontSize)
        {
            GUIStyle s = new GUIStyle(HighLogic.Skin.button);
            s.normal.background = normal;
            s.hover.background = hover;
            s.active.background = hover;
            s.focused.background = normal;
            s.onNormal.background = normal;
            s.onHover.background = hover;
            s.onActive.background = hover;
            s.normal.textColor = text;
            s.hover.textColor = text;
            s.active.textColor = text;
            s.fontSize = fontSize;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.border = new RectOffset(0, 0, 0, 0);
            s.margin = new RectOffset(2, 2, 2, 2);
            s.padding = new RectOffset(8, 8, 4, 4);
            s.richText = true;
            s.wordWrap = true;
            return s;
        }

        /// <summary>
        /// Builds every texture and style once. Derived styles copy their base, so the order
        /// matters: _sLabel must exist before _sSmall, _sHint, _sValue and _sBox, and _sCard before
        /// _sCardSel and _sRow.
        /// </summary>
        private void InitStyles()
        {
            if (_stylesReady)
            {
                return;
            }
            _stylesReady = true;
            _tBg = Tex(0.065f, 0.078f, 0.098f, 0.97f);
            _tPanel = Tex(0.095f, 0.112f, 0.138f, 1f);
            _tCard = Tex(0.13f, 0.152f, 0.185f, 1f);
            _tCardHover = Tex(0.17f, 0.2f, 0.245f, 1f);
            _tCardSel = Tex(0.36f, 0.22f, 0.07f, 1f);
            _tAccent = Tex(Accent.r, Accent.g, Accent.b, 1f);
            _tBarBg = Tex(0.17f, 0.2f, 0.24f, 1f);
            _tBtn = Tex(0.16f, 0.19f, 0.23f, 1f);
            _tBtnHover = Tex(0.23f, 0.27f, 0.32f, 1f);
            _tBtnOn = Tex(0.88f, 0.52f, 0.14f, 1f);
            _tHeader = Tex(0.045f, 0.055f, 0.07f, 1f);
            _tWhite = Tex(1f, 1f, 1f, 1f);
            _tCyan = Tex(0.3f, 0.62f, 0.8f, 1f);
            _tGreen = Tex(0.35f, 0.7f, 0.42f, 1f);
            _tRed = Tex(0.85f, 0.32f, 0.28f, 1f);
            _tBox = Tex(0.12f, 0.16f, 0.2f, 1f);

            // The window style drops the skin's border and uses the near-opaque dark background.
            _sWindow = new GUIStyle(HighLogic.Skin.window);
            _sWindow.normal.background = _tBg;
            _sWindow.onNormal.background = _tBg;
            _sWindow.border = new RectOffset(0, 0, 0, 0);
            _sWindow.padding = new RectOffset(12, 12, 10, 8);

            _sHeaderBar = new GUIStyle();
            _sHeaderBar.normal.background = _tHeader;
            _sHeaderBar.padding = new RectOffset(12, 8, 4, 4);

            _sTitle = new GUIStyle(HighLogic.Skin.label);
            _sTitle.fontSize = 18;
            _sTitle.fontStyle = FontStyle.Bold;
            _sTitle.normal.textColor = Accent;
            _sTitle.richText = true;

            _sSubtitle = new GUIStyle(HighLogic.Skin.label);
            _sSubtitle.fontSize = 12;
            _sSubtitle.normal.textColor = new Color(0.62f, 0.7f, 0.78f);

            _sSection = new GUIStyle(HighLogic.Skin.label);
            _sSection.fontSize = 12;
            _sSection.fontStyle = FontStyle.Bold;
            _sSection.normal.textColor = new Color(0.55f, 0.68f, 0.82f);
            _sSection.margin = new RectOffset(2, 2, 6, 2);

            _sLabel = new GUIStyle(HighLogic.Skin.label);
            _sLabel.fontSize = 13;
            _sLabel.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
            _sLabel.richText = true;
            _sLabel.wordWrap = true;

            _sSmall = new GUIStyle(_sLabel);
            _sSmall.fontSize = 11;
            _sSmall.normal.textColor = new Color(0.64f, 0.7f, 0.77f);

            _sHint = new GUIStyle(_sSmall);
            _sHint.fontStyle = FontStyle.Italic;
            _sHint.normal.textColor = new Color(0.75f, 0.8f, 0.86f);
            // The bottom hint line does not wrap, so it keeps a single line.
            _sHint.wordWrap = false;

            _sValue = new GUIStyle(_sLabel);
            _sValue.fontStyle = FontStyle.Bold;
            _sValue.alignment = TextAnchor.MiddleRight;
            _sValue.wordWrap = false;

            _sPanel = new GUIStyle();
            _sPanel.normal.background = _tPanel;
            _sPanel.padding = new RectOffset(10, 10, 8, 10);

            _sBox = new GUIStyle(_sLabel);
            _sBox.normal.background = _tBox;
            _sBox.padding = new RectOffset(8, 8, 6, 6);
            _sBox.fontSize = 12;

            _sCard = ButtonStyle(_tCard, _tCardHover, new Color(0.92f, 0.94f, 0.96f), false, 13);
            _sCard.alignment = TextAnchor.UpperLeft;
            _sCard.padding = new RectOffset(10, 8, 6, 6);
            _sCard.margin = new RectOffset(0, 6, 0, 6);

            // The selected card keeps its orange-brown background even when hovered.
            _sCardSel = new GUIStyle(_sCard);
            _sCardSel.normal.background = _tCardSel;
            _sCardSel.hover.background = _tCardSel;

            _sRow = new GUIStyle(_sCard);
            _sRow.alignment = TextAnchor.MiddleLeft;
            _sRow.margin = new RectOffset(0, 0, 0, 3);
            _sRow.padding = new RectOffset(10, 8, 3, 3);

            _sBtn = ButtonStyle(_tBtn, _tBtnHover, new Color(0.9f, 0.92f, 0.95f), false, 12);
            // The "on" button and tab styles use dark text on orange and the same texture when
            // hovered.
            _sBtnOn = ButtonStyle(_tBtnOn, _tBtnOn, new Color(0.08f, 0.06f, 0.03f), true, 12);
            _sTab = ButtonStyle(_tBtn, _tBtnHover, new Color(0.8f, 0.84f, 0.9f), true, 13);
            _sTabOn = ButtonStyle(_tAccent, _tAccent, new Color(0.08f, 0.06f, 0.03f), true, 13);
        }
    }
}
