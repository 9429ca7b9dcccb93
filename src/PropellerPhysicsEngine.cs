/*
 * Turns the settings of a ModuleProceduralPropeller into engine and propeller figures and pushes
 * them onto the part's engine module. Evaluate is the main path: it copies a preset's parameters
 * or derives custom ones in DeriveCustom, fills in blade-count tweaks, and computes thrust, mass,
 * cost, fuel type and nacelle tank size into a PropellerPerformanceMetrics. ApplyToEngineModules
 * takes those metrics, swaps the engine's fuel propellant and resizes the nacelle tank. It then
 * either writes the parameters into a valid AJE bridge or sets stock ModuleEngines thrust, Isp and
 * fuel flow. The cylinder, boost and displacement helpers share one relation, hp = 5.2e-6 × inHg ×
 * rpm × total cubic inches, so power, litres and displacement convert both ways.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ROPlanesPlus
{
    public static class PropellerPhysicsEngine
    {
        /// <summary>
        /// Watts per mechanical horsepower; converts shaft power for the stock Isp, fuel flow and
        /// the lb/hp/hr figure.
        /// </summary>
        private const float HPToWatts = 745.6999f;
        /// <summary>
        /// Sea-level speed of sound in m/s, used only to turn static tip speed into a Mach number.
        /// </summary>
        private const float SeaLevelSpeedOfSound = 340.29f;
        /// <summary>
        /// Standard gravity in m/s², the factor linking thrust, mass flow and Isp.
        /// </summary>
        private const float G0 = 9.80665f;

        /// <summary>
        /// Per-cylinder displacement bounds in litres; GetPowerLimits runs them through
        /// PowerFromLitres to get the piston power range.
        /// </summary>
        public const float MinCylinderLitres = 0.8f;
        public const float MaxCylinderLitres = 5.0f;
        public const float MaxPistonHP = 6000f;
        /// <summary>
        /// Displacement in AJEParameters is total cubic inches; this converts it to and from
        /// litres.
        /// </summary>
        private const float CuInPerLitre = 61.0237f;
        /// <summary>
        /// Stroke is 1.08 × bore in BoreStroke, which fixes cylinder shape from volume alone.
        /// </summary>
        private const float StrokeToBore = 1.08f;
        /// <summary>
        /// Flow mode that MakeFuelPropellant forces on every fuel propellant;
        /// UpdateEnginePropellant rebuilds any fuel entry whose mode differs.
        /// </summary>
        private const ResourceFlowMode FuelFlowMode = ResourceFlowMode.STACK_PRIORITY_SEARCH;

        private static bool _checkedMods = false;
        private static bool _hasAJE = false;
        private static bool _hasFAR = false;

        /// <summary>
        /// Reading either property runs the assembly scan on first use, so callers need no separate
        /// setup step.
        /// </summary>
        public static bool HasAJE { get { EnsureChecked(); return _hasAJE; } }
        public static bool HasFAR { get { EnsureChecked(); return _hasFAR; } }

        /// <summary>
        /// Labels for the fit index that AutoCowl clamps to 0..2, from least to most clearance.
        /// </summary>
        public static readonly string[] CowlFitNames = { "Tight", "Standard", "Roomy" };

        public static void EnsureChecked()
        {
            // If the loader's list is still null, this returns without marking the check done, so
            // a later call scans again.
            if (_checkedMods || AssemblyLoader.loadedAssemblies == null) return;
            
            for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
            {
                AssemblyLoader.LoadedAssembly lasm = AssemblyLoader.loadedAssemblies[i];
                if (lasm == null || string.IsNullOrEmpty(lasm.name)) continue;
                
                // Names compare ignoring case; a flag stays false when its assembly isn't loaded.
                if (string.Equals(lasm.name, "AJE", StringComparison.OrdinalIgnoreCase))
                    _hasAJE = true;
                else if (string.Equals(lasm.name, "FerramAerospaceResearch", StringComparison.OrdinalIgnoreCase))
                    _hasFAR = true;
            }
            _checkedMods = true;
        }

        /// <summary>
        /// Blade count each propeller table was built for; any unlisted name, null included, falls
        /// to the default of 4. Evaluate divides the real blade count by this to scale the table's
        /// coefficients.
        /// </summary>
        private static int TableBlades(string propName)
        {
            switch (propName)
            {
                case "81in2CS": return 2;
                case "RotolRX5": case "RotolRX5HiSpd": case "VISh-105V-4":
                case "JSBJug": case "Curtiss12-2x3": return 3;
                case "GriffonProp": case "4mHighAltx5": return 5;
                default: return 4;
            }
        }

        /// <summary>
        /// Picks a table for custom designs: 2 or fewer, 3, 4, and anything from 5 up share the
        /// 5-blade table, so a 6-blade contra set uses it too.
        /// </summary>
        private static string TableForBlades(int totalBlades)
        {
            if (totalBlades <= 2) return "81in2CS";
            if (totalBlades == 3) return "RotolRX5";
            if (totalBlades == 4) return "HS6501A-0x4";
            return "4mHighAltx5";
        }

        /// <summary>
        /// Default boost in inches of mercury; 29.92 for naturally aspirated means no boost above
        /// standard sea-level pressure. Any aspiration not listed gets 59.5.
        /// </summary>
        public static float DefaultBoostInHg(AspirationType asp)
        {
            switch (asp)
            {
                case AspirationType.NaturallyAspirated: return 29.92f;
                case AspirationType.SingleStage1Speed: return 46f;
                case AspirationType.SingleStage2Speed: return 52f;
                case AspirationType.TwoStageIntercooled: return 61f;
                case AspirationType.Turbosupercharged: return 56f;
                default: return 59.5f;
            }
        }

        /// <summary>
        /// Allowed boost window per aspiration; naturally aspirated collapses to the single value
        /// 29.92, so it can't be adjusted.
        /// </summary>
        public static void BoostRange(AspirationType asp, out float min, out float max)
        {
            switch (asp)
            {
                case AspirationType.NaturallyAspirated: min = max = 29.92f; break;
                case AspirationType.SingleStage1Speed: min = 36f; max = 56f; break;
                case AspirationType.SingleStage2Speed: min = 40f; max = 66f; break;
                case AspirationType.TwoStageIntercooled: min = 48f; max = 90f; break;
                case AspirationType.Turbosupercharged: min = 40f; max = 75f; break;
                default: min = 45f; max = 75f; break;
            }
        }

        public static float EffectiveBoostInHg(ModuleProceduralPropeller m)
        {
            // The index is clamped to 0..5 before the cast. Naturally aspirated, or a stored boost
            // of zero or less, gives the default; anything else is clamped into the range.
            // Example: SingleStage2Speed with 70 stored gives 66, with 0 stored gives 52.
            AspirationType asp = (AspirationType)Mathf.Clamp(m.aspirationIndex, 0, 5);
            if (asp == AspirationType.NaturallyAspirated || m.boostInHg <= 0f) return DefaultBoostInHg(asp);
            float min, max;
            BoostRange(asp, out min, out max);
            return Mathf.Clamp(m.boostInHg, min, max);
        }

        /// <summary>
        /// Architecture 0 gives 4, 1 or 2 rows by sub-style and architecture 1 gives 4 or 2. Any
        /// other architecture returns 0, which makes CylinderCount zero downstream.
        /// </summary>
        public static int CylinderRows(int arch, int subStyle)
        {
            if (arch == 0)
            {
                switch (subStyle) { case 2: return 4; case 1: return 1; default: return 2; }
            }
            if (arch == 1) return subStyle == 2 ? 4 : 2;
            return 0;
        }

        /// <summary>
        /// Other architectures get an empty array, so ResolveCylindersPerRow falls through to a
        /// default of 0.
        /// </summary>
        public static int[] CylinderOptions(int arch)
        {
            if (arch == 0) return new int[] { 5, 7, 9 };
            if (arch == 1) return new int[] { 4, 6, 8 };
            return new int[0];
        }

        public static int DefaultCylindersPerRow(int arch, int subStyle)
        {
            if (arch == 0) return (subStyle == 2) ? 7 : 9;
            if (arch == 1) return 6;
            return 0;
        }

        /// <summary>
        /// Keeps the stored count only if it is a listed option; e.g. architecture 1 with 5 stored
        /// resolves to the default 6.
        /// </summary>
        public static int ResolveCylindersPerRow(int arch, int subStyle, int stored)
        {
            foreach (int c in CylinderOptions(arch)) if (c == stored) return stored;
            return DefaultCylindersPerRow(arch, subStyle);
        }

        public static int CylindersPerRow(ModuleProceduralPropeller m)
        {
            return ResolveCylindersPerRow(m.architectureIndex, m.subStyleIndex, m.cylindersPerRow);
        }

        public static int CylinderCount(ModuleProceduralPropeller m)
        {
            return CylinderRows(m.architectureIndex, m.subStyleIndex) * CylindersPerRow(m);
        }

        public static float PowerFromLitres(ModuleProceduralPropeller m, float litresPerCylinder)
        {
            float boost = EffectiveBoostInHg(m);
            float rpm = Mathf.Clamp(m.maxEngineRPM, 1800f, 3400f);
            // Clamps rpm to 1800..3400 and multiplies out the shared relation. Example: 18
            // cylinders of 2.5 L at 52 inHg and 2800 rpm is 2746 cu in × 0.757 ≈ 2079 hp.
            return 5.2e-06f * boost * rpm * CylinderCount(m) * litresPerCylinder * CuInPerLitre;
        }

        public static float LitresFromPower(ModuleProceduralPropeller m, float hp)
        {
            // Power is linear in litres, so the power at 1 L per cylinder is the divisor. If that
            // probe is 1 hp or less, as with zero cylinders, the fallback is 2 L.
            float probe = PowerFromLitres(m, 1f);
            return probe > 1f ? hp / probe : 2f;
        }

        /// <summary>
        /// Priority: an AJE displacement above 1 cubic inch split across the cylinders, then the
        /// stored per-cylinder value, then a back-calculation from shaft power. Zero cylinders
        /// gives 0.
        /// </summary>
        public static float CylinderLitres(ModuleProceduralPropeller m, AJEParameters aje)
        {
            int cyl = CylinderCount(m);
            if (cyl <= 0) return 0f;
            if (aje != null && aje.displacement > 1.0)
                return (float)aje.displacement / CuInPerLitre / cyl;
            if (m.cylinderLitres > 0f) return m.cylinderLitres;
            return LitresFromPower(m, m.shaftPowerHP);
        }

        public static float PistonSpeedLimitRPM(float litres)
        {
            float bore, stroke;
            BoreStroke(litres, out bore, out stroke);
            // Highest rpm that keeps mean piston speed (2 × stroke × rpm / 60) at 17 m/s, rounded
            // down to a multiple of 50 and clamped to 1800..3400. Example: 2.5 L gives stroke ≈
            // 0.155 m, 1020 / 0.310 ≈ 3293, floored to 3250.
            return Mathf.Clamp(Mathf.Floor(1020.0f / (2f * stroke) / 50f) * 50f, 1800f, 3400f);
        }

        public static void BoreStroke(float litres, out float bore, out float stroke)
        {
            // Inputs below 0.1 L are raised to 0.1 so the root stays positive.
            float disp = Mathf.Max(0.1f, litres);
            // Solves V = π/4 × bore² × 1.08 × bore, where 3.3929203 is 1.08π. Litres in gives
            // decimetres out, so the next line scales to metres. Example: 2.5 L gives bore 0.143 m
            // and stroke 0.155 m.
            float boreIn = Mathf.Pow(4f * disp / 3.3929203f, 1f / 3f);
            bore = boreIn * 0.1f;
            stroke = bore * StrokeToBore;
        }

        public static float EngineWidth(ModuleProceduralPropeller m, AJEParameters aje)
        {
            int arch = m.architectureIndex;
            float bore, stroke;
            BoreStroke(CylinderLitres(m, aje), out bore, out stroke);
            // Architecture 0 width grows with stroke, shrunk to 88% for 5 or fewer per row and 96%
            // for up to 7.
            if (arch == 0)
            {
                int cpr = CylindersPerRow(m);
                float scale = cpr <= 5 ? 0.88f : (cpr <= 7 ? 0.96f : 1.0f);
                return (0.24f + 6.3f * stroke) * scale;
            }
            // Other architectures use a bank span plus one bore and a 0.10 margin; sub-style 2
            // widens the span by 1.414.
            float bankSpan = 2.9f * stroke + 0.5f * bore;
            float xScale = (m.subStyleIndex == 2) ? 1.414f : 1.0f;
            return xScale * bankSpan + bore + 0.10f;
        }

        public static void AutoCowl(ModuleProceduralPropeller m, AJEParameters aje, int fit, out float dia, out float len)
        {
            int arch = m.architectureIndex;
            int subStyle = m.subStyleIndex;
            // Fit is clamped to the three CowlFitNames entries; 0 is tightest.
            fit = Mathf.Clamp(fit, 0, 2);

            // Architecture 2, or a call with no AJE data, sizes from the square root of power.
            // Example: 1000 hp gives root 3.16, dia 0.715 and len 1.645 before the fit factor.
            if (arch == 2 || aje == null)
            {
                float root = Mathf.Sqrt(Mathf.Max(1f, m.shaftPowerHP) / 100f);
                dia = 0.50f + 0.068f * root;
                len = 1.25f + 0.125f * root;
                if (subStyle == 2) dia *= 0.92f;
                dia *= fit == 2 ? 1.10f : (fit == 0 ? 0.92f : 1.00f);
            }
            else
            {
                float bore, stroke;
                BoreStroke(CylinderLitres(m, aje), out bore, out stroke);
                float width = EngineWidth(m, aje);
                int rows = CylinderRows(arch, subStyle);
                int cpr = CylindersPerRow(m);
                // Diameter is EngineWidth plus a fit clearance; length grows with rows for
                // architecture 0 and with cylinders per row otherwise.
                if (arch == 0)
                {
                    dia = width + (fit == 1 ? 0.07f : (fit == 0 ? 0.02f : 0.16f));
                    len = 1.05f + rows * stroke * 1.65f;
                }
                else
                {
                    dia = width + (fit == 1 ? 0.25f : (fit == 0 ? 0.13f : 0.40f));
                    len = 0.75f + cpr * stroke * 1.30f + (subStyle == 2 ? 0.35f : 0f);
                }
            }
            // Contra-rotation adds 0.15 to length on every path before the final clamps.
            if (m.isContraRotating) len += 0.15f;

            dia = Mathf.Clamp(dia, 0.5f, 2.6f);
            len = Mathf.Clamp(len, 0.6f, 4.0f);
        }

        /// <summary>
        /// Engine mass depends on architecture, plus a supercharger surcharge for piston engines,
        /// propeller mass from blades and diameter, and a gearbox term for contra-rotation.
        /// </summary>
        public static float CustomMassTons(ModuleProceduralPropeller m, float hp, float propD, int totalBlades)
        {
            int arch = m.architectureIndex;
            float engineTons;
            if (arch == 2)
            {
                engineTons = 0.020f + 0.000175f * hp;
            }
            else
            {
                // Passes null for AJE data, so litres come from the stored per-cylinder value or
                // from hp, never from a displacement.
                float litres = CylinderLitres(m, null) * CylinderCount(m);
                engineTons = (arch == 0 ? 0.02f : 0.07f) + 0.018f * litres + 0.00012f * hp;
            }
            if (arch != 2)
            {
                AspirationType asp = (AspirationType)Mathf.Clamp(m.aspirationIndex, 0, 5);
                // Turbo variants add 30 kg per 1000 hp and two-stage intercooled adds 15.
                if (asp == AspirationType.Turbosupercharged || asp == AspirationType.TurboCompound) engineTons += 0.030f * hp / 1000f;
                else if (asp == AspirationType.TwoStageIntercooled) engineTons += 0.015f * hp / 1000f;
            }
            int hubCount = m.isContraRotating ? 2 : 1;
            // Each blade scales with (D/4)^2.4 and each hub with (D/4)^2. Example: 4 blades, 3.4
            // m, one hub gives 0.108 + 0.029 ≈ 0.137 t.
            float propMass = 0.040f * totalBlades * Mathf.Pow(propD / 4f, 2.4f) + 0.040f * hubCount * Mathf.Pow(propD / 4f, 2f);
            // Only contra sets carry a gearbox; 2000 hp gives 0.060 t.
            float gearbox = m.isContraRotating ? 0.060f * Mathf.Pow(hp / 2000f, 0.7f) : 0f;
            return engineTons + propMass + gearbox;
        }

        public static void GetPowerLimits(ModuleProceduralPropeller m, out float minHP, out float maxHP, out string reason)
        {
            int arch = m.architectureIndex;
            int subStyle = m.subStyleIndex;
            // Architecture 2 takes fixed power classes by sub-style and returns before any
            // cylinder maths.
            if (arch == 2)
            {
                if (subStyle == 2) { minHP = 300f; maxHP = 2000f; reason = "small free-turbine class"; return; }
                if (subStyle == 1) { minHP = 2000f; maxHP = 15000f; reason = "large axial turboprop class"; return; }
                minHP = 1000f; maxHP = 8000f; reason = "medium axial turboprop class"; return;
            }
            int cyl = CylinderCount(m);
            AspirationType asp = (AspirationType)Mathf.Clamp(m.aspirationIndex, 0, 5);
            float boost = EffectiveBoostInHg(m);
            float rpm = Mathf.Clamp(m.maxEngineRPM, 1800f, 3400f);
            // Bounds come from the per-cylinder litre limits at the current boost and rpm, with
            // max capped at 6000 and min floored at 100.
            minHP = Mathf.Max(100f, PowerFromLitres(m, MinCylinderLitres));
            maxHP = Mathf.Min(MaxPistonHP, PowerFromLitres(m, MaxCylinderLitres));
            // Lowering min to half of max keeps the range from inverting when max falls below 200.
            minHP = Mathf.Min(minHP, maxHP * 0.5f);
            reason = string.Format("{0} cylinders of {1:F1}-{2:F1} L at {3:N0} rpm, {4}",
                cyl, MinCylinderLitres, MaxCylinderLitres, rpm,
                asp == AspirationType.NaturallyAspirated ? "no supercharger" : string.Format("{0:F0} inHg boost", boost));
        }

        public static float OptimalPropDiameter(float shaftHP, int totalBlades)
        {
            // Disc loading is 120 kW/m² at 4 blades, scaled by (blades/4)^0.7, with at least 2
            // blades. Example: 2000 hp on 4 blades gives 1491 kW / 120 = 12.4 m², so D ≈ 3.98 m.
            float discLoadingKW = 120.0f * Mathf.Pow(Mathf.Max(2, totalBlades) / 4f, 0.7f);
            float discArea = shaftHP * 0.7457f / discLoadingKW;
            return Mathf.Clamp(Mathf.Sqrt(4.0f * discArea / Mathf.PI), 1.2f, 6.2f);
        }

        public static PropellerPerformanceMetrics Evaluate(ModuleProceduralPropeller m)
        {
            PropellerPerformanceMetrics res = new PropellerPerformanceMetrics();
            PropellerPreset preset = m.ActivePreset;
            bool turboprop = m.IsTurboprop;
            bool contra = m.isContraRotating;
            // Contra counts the blades on both discs.
            int totalBlades = contra ? m.bladeCount * 2 : m.bladeCount;

            float propD = Mathf.Clamp(m.propDiameter, 1.1f, 6.5f);
            float shaftHP = Mathf.Clamp(m.shaftPowerHP, 100f, 16000f);

            // A preset's engine parameters are copied field by field. Custom designs are built by
            // DeriveCustom, with a WEP multiplier of 1.1 for pistons and 1.0 for turboprops.
            AJEParameters aje = new AJEParameters();
            if (preset != null)
            {
                aje.power = preset.shaftPowerHP;
                aje.displacement = preset.displacement;
                aje.compression = preset.compression;
                aje.minRPM = preset.minRPM;
                aje.maxRPM = preset.maxRPM;
                aje.gearRatio = preset.gearRatio;
                aje.bsfc = preset.bsfc;
                aje.coolerEffic = preset.coolerEffic;
                aje.coolerMin = preset.coolerMin;
                aje.ramAir = preset.ramAir;
                aje.exhaustThrust = preset.exhaustThrust;
                aje.meredithEffect = preset.meredithEffect;
                aje.boost0 = preset.boost0;
                aje.rated0 = preset.rated0;
                aje.boost1 = preset.boost1;
                aje.rated1 = preset.rated1;
                aje.cost1 = preset.cost1;
                aje.switchAlt = preset.switchAlt;
                aje.turbo = preset.turbo;
                aje.wastegateMP = preset.wastegateMP;
                aje.propName = preset.propName;
                aje.ctTweak = preset.ctTweak;
                aje.cpTweak = preset.cpTweak;
                res.wepMultiplier = preset.wepMultiplier;
                res.criticalAltitudeKm = preset.CriticalAltitudeKm;
            }
            else
            {
                DeriveCustom(m, shaftHP, propD, turboprop, contra, aje);
                res.wepMultiplier = turboprop ? 1.0f : 1.1f;
                res.criticalAltitudeKm = turboprop ? 0f : m.criticalAltitudeKm;
            }

            // Even presets get the clamped diameter from the module, not a stored one.
            aje.propDiam = propD;

            // Custom designs always land here because DeriveCustom zeroes both tweaks. Example: 6
            // contra blades on the 5-blade table gives (6/5)^0.9 ≈ 1.18 for power, and thrust also
            // gets the contra gain.
            if (aje.ctTweak <= 0f || aje.cpTweak <= 0f)
            {
                float mult = Mathf.Pow(totalBlades / (float)TableBlades(aje.propName), 0.9f);
                aje.cpTweak = mult;
                aje.ctTweak = mult * (contra ? PerformanceModel.ContraThrustGain(shaftHP, propD) : 1.0f);
            }
            res.aje = aje;

            res.shaftPowerHP = (float)aje.power;
            res.effectiveGearRatio = (float)aje.gearRatio;
            // Prop rpm is engine rpm times gear ratio.
            res.maxPropRPM = (float)(aje.maxRPM * aje.gearRatio);
            res.minPropRPM = (float)(aje.minRPM * aje.gearRatio);

            // Tip speed is revolutions per second × π × D with no forward speed.
            float tipSpeed = (res.maxPropRPM / 60.0f * Mathf.PI) * propD;
            res.staticTipMach = tipSpeed / SeaLevelSpeedOfSound;
            // BSFC is held in kg per joule; 1.1e-7 converts to ≈ 0.651 lb/hp/hr.
            res.sfcLbPerHpHr = (float)aje.bsfc * HPToWatts * 3600f * 2.20462f;
            res.residualJetThrustKn = turboprop ? res.shaftPowerHP * 0.00065f * (float)aje.exhaustThrust : 0f;
            // Static thrust, with both trailing arguments zero.
            res.staticThrustKn = PerformanceModel.ThrustKN(
                res.shaftPowerHP, propD, contra, turboprop, aje.exhaustThrust,
                res.maxPropRPM, 0f, 0f);

            float massTons;
            if (preset != null)
            {
                massTons = preset.massTons;
            }
            else
            {
                massTons = CustomMassTons(m, shaftHP, propD, totalBlades);
            }

            // Nacelle styles 1 and 2 add mass proportional to cowl diameter × length, style 2 at
            // double rate.
            if (m.nacelleIndex == 1) massTons += 0.035f * m.cowlDiameter * m.cowlLength;
            else if (m.nacelleIndex == 2) massTons += 0.070f * m.cowlDiameter * m.cowlLength;
            
            // Mass never goes below 0.08 t.
            res.dryMassTons = Mathf.Max(0.08f, massTons);
            float cost = turboprop ? (4f + res.shaftPowerHP * 0.0267f) : (8f + res.shaftPowerHP * 0.0085f);
            // Contra adds 20% only for piston engines.
            if (contra && !turboprop) cost *= 1.20f;
            res.partCostFunds = Mathf.Round(cost);

            string fuel = turboprop ? "Kerosene" : "AvGas";
            // If the library lacks the preferred fuel but has LiquidFuel, that is used. With no
            // library loaded, the preferred name stays.
            if (PartResourceLibrary.Instance != null && PartResourceLibrary.Instance.GetDefinition(fuel) == null && PartResourceLibrary.Instance.GetDefinition("LiquidFuel") != null)
                fuel = "LiquidFuel";
            res.fuelResourceName = fuel;

            // Cowl cross-section is π/4 × D². Example: style 2, 1.4 m × 2.5 m gives 1.539 × 2.5 ×
            // 0.55 × 500 ≈ 1058 L.
            float cowlArea = 0.7853982f * m.cowlDiameter * m.cowlDiameter;
            if (m.nacelleIndex == 2) res.integratedFuelLiters = Mathf.Round(cowlArea * m.cowlLength * 0.55f * 500f);
            else if (m.nacelleIndex == 1) res.integratedFuelLiters = Mathf.Round(cowlArea * m.cowlLength * 0.25f * 350f);
            else res.integratedFuelLiters = 0f;

            return res;
        }

        private static void DeriveCustom(ModuleProceduralPropeller m, float hp, float propD, bool turboprop, bool contra, AJEParameters p)
        {
            // This rpm clamp, 1500..3500, is wider than the 1800..3400 used by the power helpers.
            float rpm = Mathf.Clamp(m.maxEngineRPM, 1500f, 3500f);
            int totalBlades = contra ? m.bladeCount * 2 : m.bladeCount;

            p.power = hp;
            p.maxRPM = rpm;
            p.propName = TableForBlades(totalBlades);
            p.ctTweak = 0f; p.cpTweak = 0f;

            float tipCap = turboprop ? 235f : (contra ? 240f : 250f);
            // Gear ratio is the prop rpm at the tip-speed cap divided by engine rpm. Example:
            // piston, single, D 3.4 m, 2800 rpm gives 15000 / 10.68 / 2800 ≈ 0.502, clamped to
            // 0.22..0.85 and rounded to 3 places.
            float seed = tipCap * 60f / (Mathf.PI * propD) / rpm;
            p.gearRatio = System.Math.Round(Mathf.Clamp(seed, 0.22f, 0.85f), 3);

            if (turboprop)
            {
                p.displacement = 2.4 * hp;
                p.compression = 6.0;
                p.minRPM = 0.77 * rpm;
                // BSFC falls linearly from 9.5e-8 kg/J at 600 hp or less to 6.8e-8 at 12000 hp or
                // more.
                p.bsfc = Mathf.Lerp(0.000000095f, 0.000000068f, Mathf.InverseLerp(600f, 12000f, hp));
                p.coolerEffic = 0.0; p.coolerMin = -200.0; p.ramAir = 1.0;
                p.exhaustThrust = 0.8; p.meredithEffect = 0.001;
                p.boost0 = 0; p.rated0 = 0; p.boost1 = 0; p.rated1 = 0; p.cost1 = 0;
                p.switchAlt = -1; p.turbo = false;
                p.wastegateMP = 52.5;
                return;
            }

            AspirationType asp = (AspirationType)Mathf.Clamp(m.aspirationIndex, 0, 5);
            double boost = EffectiveBoostInHg(m);
            // Critical altitude converts from km to metres; negatives become 0.
            double critical = Math.Max(0.0, m.criticalAltitudeKm * 1000.0);

            // Inverts the shared relation to total cubic inches; 2000 hp at 52 inHg and 2800 rpm
            // gives ≈ 2642.
            p.displacement = System.Math.Round(hp / (0.0000052 * boost * rpm));
            p.compression = 6.7;
            p.minRPM = System.Math.Round(0.68 * rpm);
            p.bsfc = (asp == AspirationType.TurboCompound) ? 0.000000070 : ((asp == AspirationType.NaturallyAspirated) ? 0.000000110 : 0.000000115);
            // BSFC rises 0.4% per inHg above the aspiration's default. Example: two-speed at 60
            // inHg, default 52, gives 1.15e-7 × 1.032.
            p.bsfc *= 1.0 + 0.004 * Math.Max(0.0, boost - DefaultBoostInHg(asp));

            bool isInline = (m.architectureIndex == 1);
            p.ramAir = 0.5;
            p.exhaustThrust = isInline ? 1.0 : 0.3;
            p.meredithEffect = isInline ? 0.010 : 0.004;
            p.coolerEffic = 0.30; p.coolerMin = 20.0;
            // Wastegate tracks boost except for naturally aspirated, which the switch resets to
            // 29.92.
            p.wastegateMP = boost;
            p.switchAlt = -1; p.turbo = false;
            p.boost0 = 0; p.rated0 = 0; p.boost1 = 0; p.rated1 = 0; p.cost1 = 0;

            // Rated altitudes are in metres, each with a floor, so a zero critical altitude still
            // yields positive values.
            switch (asp)
            {
                case AspirationType.NaturallyAspirated:
                    p.wastegateMP = 29.92;
                    break;
                case AspirationType.SingleStage1Speed:
                    p.boost0 = boost; p.rated0 = Math.Max(500.0, critical);
                    break;
                case AspirationType.SingleStage2Speed:
                    p.boost0 = boost; p.rated0 = Math.Max(500.0, critical * 0.4);
                    p.boost1 = boost; p.rated1 = Math.Max(2000.0, critical);
                    p.cost1 = hp * 0.08;
                    break;
                case AspirationType.TwoStageIntercooled:
                    p.boost0 = boost; p.rated0 = Math.Max(800.0, critical * 0.45);
                    p.boost1 = boost; p.rated1 = Math.Max(3000.0, critical);
                    p.cost1 = hp * 0.12;
                    p.coolerEffic = 0.60; p.coolerMin = -15.0;
                    break;
                // Any other aspiration, including Turbosupercharged and TurboCompound, is modelled
                // as a turbo with a second entry at 70% boost.
                default:
                    p.turbo = true;
                    p.boost0 = boost; p.rated0 = Math.Max(2000.0, critical);
                    p.boost1 = boost * 0.70; p.rated1 = 0.0;
                    p.switchAlt = 40000.0;
                    break;
            }
        }
        
        /// <summary>
        /// Builds the propellant through a ConfigNode so Propellant.Load parses it. The ratio uses
        /// round-trip formatting so it is kept exactly.
        /// </summary>
        private static Propellant MakeFuelPropellant(string resourceName, float ratio)
        {
            ConfigNode node = new ConfigNode("PROPELLANT");
            node.AddValue("name", resourceName);
            node.AddValue("ratio", ratio.ToString("R"));
            node.AddValue("DrawGauge", "True");
            node.AddValue("resourceFlowMode", FuelFlowMode.ToString());
            Propellant result = new Propellant();
            result.Load(node);
            // If loading didn't set the wanted flow mode, the field is set by reflection; a
            // failure there is swallowed and the propellant is returned as loaded.
            if (result.GetFlowMode() != FuelFlowMode && _propFlowModeField != null)
            {
                try { _propFlowModeField.SetValue(result, FuelFlowMode); }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Null if Propellant has no such field, in which case MakeFuelPropellant skips the
        /// reflection step.
        /// </summary>
        private static readonly FieldInfo _propFlowModeField = typeof(Propellant).GetField("flowMode",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static void ApplyToEngineModules(Part part, ModuleProceduralPropeller m, PropellerPerformanceMetrics metrics, AJEBridge aje)
        {
            // With no part or no ModuleEngines, nothing is touched, fuel included.
            if (part == null) return;
            ModuleEngines eng = part.FindModuleImplementing<ModuleEngines>();
            if (eng == null) return;

            // Propellant and nacelle tank are synced on both paths, before the AJE-or-stock
            // choice.
            UpdateEnginePropellant(eng, metrics.fuelResourceName);
            SyncIntegratedNacelleFuel(part, metrics.fuelResourceName, metrics.integratedFuelLiters);

            // The AJE path returns whether it succeeds or fails, so stock thrust fields are never
            // written when a valid bridge exists. Rebuild comes after every Set.
            if (aje != null && aje.Valid)
            {
                try
                {
                    AJEParameters p = metrics.aje;
                    aje.Set("useOxygen", true); aje.Set("useHP", true); aje.Set("useInHg", true);
                    aje.Set("power", p.power); aje.Set("displacement", p.displacement);
                    aje.Set("compression", p.compression); aje.Set("minRPM", p.minRPM);
                    aje.Set("maxRPM", p.maxRPM); aje.Set("gearratio", p.gearRatio);
                    aje.Set("BSFC", p.bsfc);
                    aje.Set("coolerEffic", p.coolerEffic); aje.Set("coolerMin", p.coolerMin);
                    aje.Set("ramAir", p.ramAir);
                    aje.Set("exhaustThrust", p.exhaustThrust); aje.Set("meredithEffect", p.meredithEffect);
                    aje.Set("boost0", p.boost0); aje.Set("rated0", p.rated0);
                    aje.Set("boost1", p.boost1); aje.Set("rated1", p.rated1); aje.Set("cost1", p.cost1);
                    aje.Set("switchAlt", p.switchAlt); aje.Set("turbo", p.turbo);
                    aje.Set("wastegateMP", p.wastegateMP); aje.Set("propName", p.propName);
                    aje.Set("propDiam", p.propDiam);
                    aje.Set("CtTweak", p.ctTweak); aje.Set("CpTweak", p.cpTweak);
                    aje.Set("VolETweak", 1.0);
                    aje.Rebuild();
                }
                catch (Exception ex) { Debug.LogWarning("[ROPlanesPlus] AJE sync failed: " + ex.Message); }
                return;
            }

            // Stock path: thrust is floored at 0.5 kN. Fuel mass flow is BSFC (kg/J) × watts, and
            // Isp = F / (g0 × mdot).
            float f = Mathf.Max(0.5f, metrics.staticThrustKn);
            float fuelKgPerSec = (float)metrics.aje.bsfc * metrics.shaftPowerHP * HPToWatts;
            // Example: 10 kN with 1.1e-7 kg/J at 2000 hp gives 0.164 kg/s and Isp ≈ 6216 s, inside
            // the 2000..40000 clamp.
            float isp = Mathf.Clamp(f * 1000f / (G0 * Mathf.Max(0.001f, fuelKgPerSec)), 2000f, 40000f);
            FloatCurve ispCurve = new FloatCurve(); ispCurve.Add(0f, isp); ispCurve.Add(1f, isp);
            eng.atmosphereCurve = ispCurve;
            eng.maxThrust = f; eng.minThrust = 0f;
            // Fuel flow comes from the clamped Isp, so it stays consistent with the constant Isp
            // curve even when the clamp applies.
            eng.maxFuelFlow = f / (isp * G0); eng.minFuelFlow = 0f;
        }

        private static void UpdateEnginePropellant(ModuleEngines eng, string resourceName)
        {
            // Does nothing unless the target resource is defined in the library.
            if (eng == null || eng.propellants == null || string.IsNullOrEmpty(resourceName)) return;
            if (PartResourceLibrary.Instance == null || PartResourceLibrary.Instance.GetDefinition(resourceName) == null) return;
            bool changed = false;
            bool haveFuel = false;
            for (int i = 0; i < eng.propellants.Count; i++)
            {
                Propellant p = eng.propellants[i];
                if (p == null) continue;
                // IntakeAir is left in place. Every other entry counts as fuel and is rebuilt if
                // its name or flow mode differs, keeping its ratio.
                if (string.Equals(p.name, "IntakeAir", StringComparison.OrdinalIgnoreCase)) continue;
                haveFuel = true;
                if (!string.Equals(p.name, resourceName, StringComparison.OrdinalIgnoreCase))
                {
                    eng.propellants[i] = MakeFuelPropellant(resourceName, p.ratio);
                    changed = true;
                    continue;
                }
                if (p.GetFlowMode() != FuelFlowMode)
                {
                    eng.propellants[i] = MakeFuelPropellant(resourceName, p.ratio);
                    changed = true;
                }
            }
            // With no fuel entry at all, one is inserted at the front with ratio 1.
            if (!haveFuel)
            {
                eng.propellants.Insert(0, MakeFuelPropellant(resourceName, 1f));
                changed = true;
            }
            // SetupPropellant runs only when the list changed.
            if (changed) eng.SetupPropellant();
        }

        private static void SyncIntegratedNacelleFuel(Part part, string fuelName, float liters)
        {
            if (part == null || part.Resources == null || PartResourceLibrary.Instance == null) return;

            // The two fuel kinds not in use are removed from the part.
            string[] fuelKinds = new string[] { "AvGas", "Kerosene", "LiquidFuel" };
            for (int i = 0; i < fuelKinds.Length; i++)
            {
                if (string.Equals(fuelKinds[i], fuelName, StringComparison.OrdinalIgnoreCase)) continue;
                PartResource other = part.Resources[fuelKinds[i]];
                if (other != null) part.Resources.Remove(other);
            }

            PartResource cur = part.Resources[fuelName];
            // A volume of 0.5 L or less removes any tank of the chosen fuel.
            if (liters <= 0.5f)
            {
                if (cur != null) part.Resources.Remove(cur);
                return;
            }

            if (PartResourceLibrary.Instance.GetDefinition(fuelName) == null) return;
            double newAmount = System.Math.Round(liters, 1);

            // A new tank starts full at the rounded volume.
            if (cur == null)
            {
                ConfigNode node = new ConfigNode("RESOURCE");
                node.AddValue("name", fuelName);
                node.AddValue("amount", newAmount.ToString("F1"));
                node.AddValue("maxAmount", newAmount.ToString("F1"));
                part.AddResource(node);
                return;
            }

            // Changes of 0.5 L or less are ignored. On resize, the tank refills in the editor or
            // if it was at least 98% full, and contents above the new maximum are cut down.
            if (System.Math.Abs(cur.maxAmount - newAmount) > 0.5)
            {
                bool wasFull = cur.amount >= cur.maxAmount * 0.98;
                cur.maxAmount = newAmount;
                if (HighLogic.LoadedSceneIsEditor || wasFull || cur.amount > newAmount) cur.amount = newAmount;
            }
        }

        public static void NotifyFARRebuild(Part part)
        {
            // Runs only when FAR is loaded. DontRequireReceiver keeps parts without a matching
            // handler silent.
            if (part == null || !HasFAR) return;
            try { part.SendMessage("GeometryPartModuleRebuildMeshData", SendMessageOptions.DontRequireReceiver); }
            catch (Exception ex) { Debug.LogWarning("[ROPlanesPlus] FAR voxel rebuild warning: " + ex.Message); }
        }
    }
}
