/*
 * Wraps one engine module whose runtime type is named ModuleEnginesAJEPropeller and reads, writes
 * and invokes its members by reflection, without referencing that type directly. The constructor
 * resolves the module's fixed members once, and named field lookups are cached per bridge. Solver
 * lazily resolves the live solver object and its inner propeller object, caching both. It
 * re-resolves whenever the module's solverProp reference changes. Rebuild recreates the engine and
 * then drops those caches, so later tweak, feather and RPM calls reach the new objects.
 * ReadLiveState gathers current readings into a PropellerLiveState snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ROPlanesPlus
{
    /// <summary>
    /// Talks to the Adjustable Jet Engine (AJE) mod's ModuleEnginesAJEPropeller
    /// through cached reflection.
    /// </summary>
    public class AJEBridge
    {
        /// <summary>
        /// Non-public members are included so private fields and methods are reachable; static
        /// members are not searched.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.Instance;

        private readonly ModuleEngines _eng;
        private readonly Type _type;
        private readonly MethodInfo _createEngine;
        private readonly MethodInfo _setUnits;
        private readonly FieldInfo _solverPropField;    // EnginePropeller solverProp
        private readonly FieldInfo _pistonField;        // ModuleEnginesAJEPropeller pistonEngine
        private object _cachedSolver;
        private object _cachedJsb;
        private MethodInfo _solverSetTweaks;
        private MethodInfo _jsbSetFeather;
        private FieldInfo _jsbFeathered, _jsbRPM, _solverPropRPM;
        private FieldInfo _boostModeField;              // resolved lazily

        public bool Valid => _eng != null && _type != null;

        public static bool IsAJEPropeller(ModuleEngines eng)
        {
            // The match uses only the simple type name, compared ordinally, so the namespace is
            // ignored and a subclass with another name does not match.
            return eng != null && string.Equals(eng.GetType().Name, "ModuleEnginesAJEPropeller",
                                                StringComparison.Ordinal);
        }

        public AJEBridge(ModuleEngines eng)
        {
            // For any other engine every member stays null and Valid reports false.
            if (!IsAJEPropeller(eng)) return;
            _eng = eng;
            _type = eng.GetType();
            // Only parameterless overloads are matched; if none exists the field stays null and
            // Rebuild skips that call.
            _createEngine = _type.GetMethod("CreateEngine", Flags, null, Type.EmptyTypes, null);
            _setUnits = _type.GetMethod("SetUnits", Flags, null, Type.EmptyTypes, null);
            _solverPropField = _type.GetField("solverProp", Flags);
            _pistonField = _type.GetField("pistonEngine", Flags);
        }

        private readonly Dictionary<string, FieldInfo> _fields = new Dictionary<string, FieldInfo>();

        private FieldInfo Field(string name)
        {
            FieldInfo f;
            // Misses are cached too, since a null FieldInfo is stored, so an absent field is
            // looked up only once.
            if (!_fields.TryGetValue(name, out f))
            {
                f = _type.GetField(name, Flags);
                _fields[name] = f;
            }
            return f;
        }

        public void Set(string name, double value)
        {
            var f = Field(name);
            if (f == null) return;
            // The double is converted to the field's type. For int, Math.Round uses banker's
            // rounding, so 2.5 becomes 2 and 3.5 becomes 4; fields of any other type are left
            // unchanged.
            if (f.FieldType == typeof(double)) f.SetValue(_eng, value);
            else if (f.FieldType == typeof(float)) f.SetValue(_eng, (float)value);
            else if (f.FieldType == typeof(int)) f.SetValue(_eng, (int)Math.Round(value));
        }

        public void Set(string name, bool value)
        {
            var f = Field(name);
            if (f != null && f.FieldType == typeof(bool)) f.SetValue(_eng, value);
        }

        public void Set(string name, string value)
        {
            var f = Field(name);
            if (f != null && f.FieldType == typeof(string)) f.SetValue(_eng, value);
        }

        public float GetFloat(string name)
        {
            var f = Field(name);
            if (f == null) return 0f;
            var v = f.GetValue(_eng);
            // Only boxed float or double values are read; a missing field or any other type yields
            // 0.
            if (v is float) return (float)v;
            if (v is double) return (float)(double)v;
            return 0f;
        }

        /// <summary>setUnits + CreateEngine: rebuilds the engine/prop with current tuning.</summary>
        public void Rebuild()
        {
            // SetUnits runs before CreateEngine. Clearing the caches afterwards forces Solver to
            // re-resolve even if the solver reference happens to be unchanged.
            if (_setUnits != null) _setUnits.Invoke(_eng, null);
            if (_createEngine != null) _createEngine.Invoke(_eng, null);
            _cachedSolver = null;
            _cachedJsb = null;
        }

        private object Solver()
        {
            if (_solverPropField == null) return null;
            var s = _solverPropField.GetValue(_eng);
            // Reference comparison detects a replaced solver. Member infos from the old object's
            // type are cleared before being resolved again.
            if (s != _cachedSolver)
            {
                _cachedSolver = s;
                _cachedJsb = null;
                _solverSetTweaks = null;
                _solverPropRPM = null;
                _jsbRPM = null;
                if (s != null)
                {
                    var st = s.GetType();
                    _solverSetTweaks = st.GetMethod("SetTweaks", Flags);
                    _solverPropRPM = st.GetField("propRPM", Flags);
                    var jf = st.GetField("propJSB", Flags);
                    _cachedJsb = jf != null ? jf.GetValue(s) : null;
                    if (_cachedJsb != null)
                    {
                        var jt = _cachedJsb.GetType();
                        _jsbSetFeather = jt.GetMethod("SetFeather", Flags);
                        _jsbFeathered = jt.GetField("Feathered", Flags);
                        _jsbRPM = jt.GetField("RPM", Flags);
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Sets the Ct/Cp/VolE tweak scale factors and pushes them into the live
        /// propeller solver (SetTweaks).
        /// </summary>
        public void ApplyTweaks(float ctTweak, float cpTweak, float volETweak)
        {
            Set("CtTweak", ctTweak);
            Set("CpTweak", cpTweak);
            Set("VolETweak", volETweak);
            var solver = Solver();
            if (solver != null && _solverSetTweaks != null)
            {
                float mach = GetFloat("MachPowTweak");
                // A missing or non-positive MachPowTweak reads as 0 or less and falls back to 1.
                if (mach <= 0f) mach = 1f;
                // Arguments are widened to double in the order ct, cp, volE, mach. Any invocation
                // failure is swallowed, so the module fields set above keep their new values
                // either way.
                try { _solverSetTweaks.Invoke(solver, new object[] { (double)ctTweak, (double)cpTweak, (double)volETweak, (double)mach }); }
                catch (Exception) { }
            }
        }

        public void SetFeather(bool feathered)
        {
            // Called only to refresh the cached inner propeller object and its members.
            Solver();
            if (_cachedJsb == null || _jsbSetFeather == null) return;
            if (_jsbFeathered != null)
            {
                var cur = _jsbFeathered.GetValue(_cachedJsb);
                // The call is skipped when the object is already in the requested state. If
                // Feathered is missing or not a bool, SetFeather is always invoked.
                if (cur is bool && (bool)cur == feathered) return;
            }
            _jsbSetFeather.Invoke(_cachedJsb, new object[] { feathered });
        }

        /// <summary>
        /// Drives the propeller directly in physical RPM.
        /// </summary>
        public void SetPropRPM(float rpm)
        {
            var solver = Solver();
            if (solver == null) return;
            // Negative input is clamped, so -50 becomes 0.
            double rev = Math.Max(0.0, rpm);
            // The same value goes to up to three places: the inner object's RPM, the solver's
            // propRPM and the module's propRPM. The first two are written only when the field is a
            // double.
            if (_jsbRPM != null && _cachedJsb != null && _jsbRPM.FieldType == typeof(double))
                _jsbRPM.SetValue(_cachedJsb, rev);
            if (_solverPropRPM != null && _solverPropRPM.FieldType == typeof(double))
                _solverPropRPM.SetValue(solver, rev);
            Set("propRPM", rev);
        }

        private int BoostMode()
        {
            if (_pistonField == null) return 0;
            var piston = _pistonField.GetValue(_eng);
            if (piston == null) return 0;
            // The field is resolved again when the piston object's type differs from the one it
            // was found on, for example after a rebuild swaps the piston object.
            if (_boostModeField == null || _boostModeField.DeclaringType != piston.GetType())
                _boostModeField = piston.GetType().GetField("_boostMode", Flags);
            var v = _boostModeField != null ? _boostModeField.GetValue(piston) : null;
            return v is int ? (int)v : 0;
        }

        public PropellerLiveState ReadLiveState()
        {
            // hasData is set to true unconditionally, even when fields are missing and read as 0.
            return new PropellerLiveState
            {
                propRPM = GetFloat("propRPM"),
                bladePitchDeg = GetFloat("propPitch"),
                shaftHP = GetFloat("brakeShaftPower"),
                manifoldInHg = GetFloat("manifoldPressure"),
                boostMode = BoostMode(),
                hasData = true
            };
        }
    }
}
