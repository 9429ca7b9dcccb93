/*
 * Calls the public static calculators of the propeller mod directly and checks them against fixed
 * numbers. PerformanceModel covers atmosphere, power lapse, thrust, swirl, tip Mach, fuel and
 * half-power altitude. PropellerPresets covers lookups, option parsing, names and the chooser
 * list. PropellerPhysicsEngine covers power limits, cowl sizing, cylinder size and full
 * evaluation, and CustomPaint covers colour parsing. Parts come from KspHost, and only the design
 * round trip starts them and ticks frames, so that the module's applied state is what gets saved.
 */
using System.Linq;
using ROPlanesPlusExample;
using UnityEngine;
using Xunit;

namespace ROPlanesPlus.Tests
{
    public class EnginePublicCallsTests
    {
        /// <summary>
        /// Part name the host builds for every engine in this class.
        /// </summary>
        private const string Engine = "ROPP_ProceduralPropeller";

        /// <summary>
        /// Builds an engine part and sets its layout by name. The part is left unstarted, so
        /// callers pass the module straight to the static PropellerPhysicsEngine calls with only
        /// the fields they set.
        /// </summary>
        private static ModuleProceduralPropeller NewEngine(KspHost host, string arch = "Radial", string sub = "A")
        {
            var m = host.BuildPart(Engine).FindModuleImplementing<ModuleProceduralPropeller>();
            m.architectureName = arch;
            m.subStyleName = sub;
            return m;
        }

        // ---------------------------------------------------------------- Job 18: PerformanceModel

        // ISA: lapse-rate troposphere, isothermal exponential stratosphere above 11 km, sea level below 0.
        [Theory]
        [InlineData(-500f, 1.2250f, 340.29f)]
        [InlineData(5000f, 0.7361f, 320.53f)]
        [InlineData(11000f, 0.3639f, 295.07f)]
        [InlineData(20000f, 0.0880f, 295.07f)]
        public void AtmosphereFollowsIsa(float alt, float rho, float a)
        {
            // At 5000 m the density 0.7361 gives sigma 0.7361 / 1.225 ≈ 0.6009. The 20000 m row
            // keeps the 11 km speed of sound because temperature stops falling there.
            PerformanceModel.Atmosphere(alt, out float r, out float c, out float sigma);

            Assert.Equal(rho, r, 0.0001);
            Assert.Equal(a, c, 0.01);
            // Sigma must equal density over the 1.225 sea-level value, at a tighter tolerance than
            // density itself.
            Assert.Equal(r / 1.225f, sigma, 0.00001);
        }

        // Turboprop sigma^0.75; naturally aspirated sigma^1.1; supercharged stages hold rated power to
        // their altitude, then lapse from it; a second stage wins where it gives more.
        [Theory]
        [InlineData(true, false, 0, 0, 0, 0, 6000f, 628.65f)]
        [InlineData(false, false, 0, 0, 0, 0, 5000f, 571.08f)]
        [InlineData(false, true, 46, 2000, 0, 0, 1500f, 1000f)]
        [InlineData(false, true, 46, 2000, 0, 0, 5000f, 708.84f)]
        [InlineData(false, false, 50, 1200, 4280, 255, 3000f, 1720f)]
        [InlineData(false, false, 50, 1200, 4280, 255, 1000f, 1975f)]
        public void PowerLapsesWithAltitude(bool turboprop, bool turbo, double boost0, double rated0, double rated1,
            double cost1, float alt, float hp)
        {
            // Rows with a second-stage rating model a 1975 hp engine and the rest a 1000 hp one.
            // Naturally aspirated at 5000 m gives 1000 × 0.6009^1.1 ≈ 571.08. The turbo row at
            // 1500 m keeps the full 1000 hp because it is below its 2000 m rating. The two-stage
            // engine holds 1975 hp at 1000 m, below 1200, and gives 1975 − 255 = 1720 at 3000 m.
            double power = rated1 > 0 ? 1975 : 1000;
            var a = new AJEParameters { power = power, turbo = turbo, boost0 = boost0, rated0 = rated0, rated1 = rated1, cost1 = cost1 };

            // Power must match to within 0.05 hp; the last argument is 1 in every row.
            Assert.Equal(hp, PerformanceModel.PowerHP(a, turboprop, alt, 1f), 0.05);
        }

        // Momentum-theory thrust with swirl loss, the speed-blended efficiency, tip-Mach loss (floored at
        // 0.35), contra-rotation, turboprop exhaust thrust and altitude; nothing from a disc of 0.1 m or less.
        [Theory]
        [InlineData(1000f, 3f, false, false, 1000f, 0f, 0f, 15.5097f)]
        [InlineData(1000f, 3f, false, false, 1000f, 70f, 0f, 8.2973f)]
        [InlineData(1000f, 3f, false, false, 2500f, 0f, 0f, 7.9657f)]
        [InlineData(1000f, 3f, false, false, 3000f, 0f, 0f, 5.4284f)]
        [InlineData(1000f, 3f, true, false, 1000f, 0f, 0f, 16.0051f)]
        [InlineData(1000f, 3f, false, true, 1000f, 300f, 0f, 1.9427f)]
        [InlineData(1000f, 3f, false, false, 1000f, 0f, 20000f, 6.4483f)]
        [InlineData(1000f, 0.1f, false, false, 1000f, 0f, 0f, 0f)]
        public void ThrustFromMomentumTheory(float hp, float d, bool contra, bool turboprop, float rpm, float v, float alt, float kn)
        {
            // Each row varies one input from a 1000 hp, 3 m, 1000 rpm static sea-level base of
            // 15.51 kN. Flying at 70 m/s cuts it to 8.30, and 2500 or 3000 rpm cut it to 7.97 or
            // 5.43 through tip-Mach loss. Contra-rotation lifts it to 16.01, 20000 m drops it to
            // 6.45, and a 0.1 m disc gives zero.
            Assert.Equal(kn, PerformanceModel.ThrustKN(hp, d, contra, turboprop, 1.0, rpm, v, alt), 0.002);
        }

        /// <summary>
        /// The 0 hp row gives the 0.02 floor, and 5000 hp on a 1 m disc gives 0.15, the largest
        /// loss in these rows.
        /// </summary>
        [Theory]
        [InlineData(0f, 4f, 0.02f)]
        [InlineData(2000f, 4f, 0.061539f)]
        [InlineData(100f, 0.5f, 0.072199f)] // disc area floored at 0.5 m2
        [InlineData(5000f, 1f, 0.15f)]
        public void SwirlLossAndContraGain(float hp, float d, float loss)
        {
            Assert.Equal(loss, PerformanceModel.SwirlLoss(hp, d), 0.00001);
            // The contra gain recovers four fifths of the swirl loss. A 0.15 loss gives (1 − 0.03)
            // / 0.85 ≈ 1.141, and a 0.02 loss gives 0.996 / 0.98 ≈ 1.016.
            Assert.Equal((1f - 0.2f * loss) / (1f - loss), PerformanceModel.ContraThrustGain(hp, d), 0.0001);
        }

        [Theory]
        [InlineData(0f, 0f, 0.4616f)]
        [InlineData(100f, 11000f, 0.6311f)]
        public void HelicalTipMach(float speed, float alt, float mach)
        {
            // With 3 m at 1000 rpm, the tip moves π × 3 × 1000 / 60 ≈ 157.08 m/s, so static at sea
            // level 157.08 / 340.29 ≈ 0.4616. Adding 100 m/s at 11 km gives √(157.08² + 100²) ≈
            // 186.21, and 186.21 / 295.07 ≈ 0.6311.
            Assert.Equal(mach, PerformanceModel.HelicalTipMach(3f, 1000f, speed, alt), 0.0001);
        }

        [Theory]
        [InlineData(null, 372.85f)]
        [InlineData("kerosene", 335.57f)]
        public void FuelBurnUsesFuelDensity(string fuel, float litres)
        {
            // The same burn gives fewer litres of kerosene than of the default fuel, a ratio of
            // 372.85 / 335.57 ≈ 1.111, so kerosene is taken as denser.
            Assert.Equal(litres, PerformanceModel.FuelLitresPerHour(1e-7, 1000f, fuel), 0.01);
        }

        [Theory]
        [InlineData(true, false, 1000, 0, 8700f)]
        [InlineData(false, false, 1000, 0, 6200f)]
        [InlineData(false, true, 1000, 2000, 7900f)]
        [InlineData(false, false, 0, 0, 16000f)]
        public void HalfPowerAltitude(bool turboprop, bool turbo, double power, double rated0, float alt)
        {
            var a = new AJEParameters { power = power, turbo = turbo, rated0 = rated0 };

            // The check is exact, so the results land on whole values such as 8700 m, and a
            // zero-power engine gives 16000 m.
            Assert.Equal(alt, PerformanceModel.HalfPowerAltitude(a, turboprop));
        }

        // ---------------------------------------------------------------- Job 19: PropellerPresets

        [Theory]
        [InlineData("r2800", "R2800")]
        [InlineData("R2800_DoubleWasp", "R2800")]
        [InlineData("T56_A15", "T56")]
        [InlineData("r2800_doublewasp", null)] // legacy ids match by exact case only
        [InlineData("Custom", null)]
        [InlineData(null, null)]
        public void PresetLookup(string id, string want)
        {
            // A short id matches in any case, a longer id only in exact case. Custom, null and
            // unknown ids give null through the ?. access.
            Assert.Equal(want, PropellerPresets.GetPreset(id)?.id);
        }

        [Theory]
        [InlineData("sub", "style c", 2)]
        [InlineData("sub", "Style ", 0)]
        [InlineData("sub", "b", 1)]
        [InlineData("arch", "Turbo V-prop", 2)]
        [InlineData("arch", "inline six", 1)]
        [InlineData("arch", "", 0)]
        [InlineData("livery", "trainer yellow", 11)]
        [InlineData("livery", "Royal Navy", 3)]
        [InlineData("livery", "unknown", 0)]
        public void OptionParsing(string kind, string text, int want)
        {
            // Each parser ignores case and returns 0 for text it does not know, as the "Style ",
            // empty and "unknown" rows show.
            int got = kind == "sub" ? PropellerPresets.ParseSubStyle(text)
                : kind == "arch" ? PropellerPresets.ParseArchitecture(text)
                : PropellerPresets.ParseLivery(text);

            Assert.Equal(want, got);
        }

        [Theory]
        [InlineData(0, 2, 28, "28-cyl radial")]
        [InlineData(1, 0, 12, "V-12")]
        [InlineData(1, 1, 12, "inverted V-12")]
        [InlineData(1, 2, 24, "X-24")]
        [InlineData(2, 1, 0, "annular intake turboprop")]
        [InlineData(2, 7, 0, "free turbine turboprop")]
        public void EngineTypeNames(int arch, int sub, int cylinders, string name)
        {
            // Piston names come from the cylinder count plus sub-style (V, inverted V, X).
            // Turboprop names ignore the zero count and depend on sub-style alone.
            Assert.Equal(name, PropellerPresets.EngineTypeName(arch, sub, cylinders));
        }

        [Theory]
        [InlineData(true, false, true, "", "Merlin66,Griffon88,DB605,Jumo213E,V3420,R1820,R2800,R3350TC,R4360,ASh82FN,Custom")]
        [InlineData(false, true, true, "", "Custom")]
        [InlineData(false, true, true, "highSpeedFlight", "NK12,PT6A,Custom")]
        [InlineData(false, true, false, "", "DoubleMamba,T56,NK12,PT6A,Custom")]
        public void ChooserOptionsByFamilyAndTech(bool piston, bool turboprop, bool career, string tech, string want)
        {
            using var host = new KspHost(true);
            // The game mode decides whether research gates the list. Sandbox turboprops get all
            // four presets, and career turboprops only get those whose technology is researched.
            HighLogic.CurrentGame = new Game { Mode = career ? Game.Modes.CAREER : Game.Modes.SANDBOX };
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
            // Every row adds one entry. Here only highSpeedFlight unlocks turboprop presets, NK12
            // and PT6A, while the career piston row still lists every piston preset.
            ResearchAndDevelopment.Instance.researched.Add(tech);

            PropellerPresets.GetChooserOptions(piston, turboprop, out string[] ids, out string[] labels);

            // Custom ends every list.
            Assert.Equal(want, string.Join(",", ids));
            // Labels run parallel to ids, and Custom has no preset, so its label is the literal
            // "Custom".
            Assert.Equal(ids.Select(i => PropellerPresets.GetPreset(i)?.displayName ?? "Custom"), labels);
        }

        // ---------------------------------------------------------------- Job 20: Designs

        [Fact]
        public void SaveAndLoadDesignRoundTripsEveryField()
        {
            using var host = new KspHost(true);
            Part a = host.BuildPart(Engine), b = host.BuildPart(Engine);
            ModuleProceduralPropeller ma = a.FindModuleImplementing<ModuleProceduralPropeller>();
            ModuleProceduralPropeller mb = b.FindModuleImplementing<ModuleProceduralPropeller>();
            // These values are what the round trip must carry; a field that fails to travel shows
            // up as a named mismatch below.
            ma.selectedPreset = "Custom";
            ma.liveryName = "Custom Paint";
            ma.architectureName = "V-Inline";
            ma.subStyleName = "B";
            ma.shaftPowerHP = 1500f;
            ma.aspirationName = "2-Stage Intercooled";
            ma.criticalAltitudeKm = 9f;
            ma.maxEngineRPM = 3000f;
            ma.propDiameter = 3.5f;
            ma.bladeCountFloat = 5f;
            ma.isContraRotating = ma.isPusher = ma.propTorque = ma.handedPair = true;
            ma.autoCowl = ma.propStrikes = ma.autoFeather = false;
            ma.bladePlanformName = "Scimitar Swept";
            ma.spinnerStyleName = "Hollow Cannon Hub";
            ma.cowlDiameter = 1.3f;
            ma.cowlLength = 2.9f;
            ma.nacelleName = "Short Wing Nacelle";
            ma.paintCowl = "123456";
            ma.paintNose = "654321";
            ma.paintSpinner = "ABCDEF";
            ma.paintFinish = 0;
            ma.cylindersPerRow = 8;
            ma.cowlFit = 2;
            ma.boostInHg = 70f;
            ma.propRotation = 1;
            // Parts are started and one frame run before saving, so the design reflects the module
            // after it applied these fields.
            host.StartParts();
            host.Frame();

            ConfigNode design = ma.SaveDesign();
            mb.LoadDesign(design);
            // The frames let mb apply the loaded design before its own save and metrics are read.
            host.Frame(6);

            // The design holds exactly one value per listed field name.
            Assert.Equal(ModuleProceduralPropeller.DesignFieldNames.Length, design.values.Count);
            ConfigNode loaded = mb.SaveDesign();
            // Saving mb again and comparing as strings proves the load set each listed field; the
            // message names the field and both values.
            foreach (string field in ModuleProceduralPropeller.DesignFieldNames)
                Assert.True(design.GetValue(field) == loaded.GetValue(field), field + ": " + design.GetValue(field) + " -> " + loaded.GetValue(field));
            // Equal dry mass shows mb recomputed its metrics from the loaded fields rather than
            // only storing them.
            Assert.Equal(ma.CurrentMetrics.dryMassTons, mb.CurrentMetrics.dryMassTons);
        }

        // ---------------------------------------------------------------- rules under the jobs

        // Power limits per layout: turboprop classes, and the piston range from 0.8-5 L cylinders capped at 6000 hp.
        [Theory]
        [InlineData("Turboprop", "A", "1-Stage 2-Speed", 2800f, 1000f, 8000f)]
        [InlineData("Turboprop", "B", "1-Stage 2-Speed", 2800f, 2000f, 15000f)]
        [InlineData("Turboprop", "C", "1-Stage 2-Speed", 2800f, 300f, 2000f)]
        [InlineData("Radial", "A", "1-Stage 2-Speed", 2800f, 665.31f, 4158.20f)]
        [InlineData("Radial", "B", "Naturally Aspirated", 2800f, 191.41f, 1196.28f)]
        [InlineData("Radial", "C", "2-Stage Intercooled", 3400f, 1474.21f, 6000f)]
        public void PowerLimitsPerLayout(string arch, string sub, string asp, float rpm, float min, float max)
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = NewEngine(host, arch, sub);
            m.aspirationName = asp;
            m.maxEngineRPM = rpm;

            // Piston limits follow cylinder size. 4158.20 / 665.31 = 6.25 = 5 L / 0.8 L, and
            // 1196.28 / 191.41 gives the same. The two-stage row would reach 1474.21 × 6.25 ≈ 9214
            // but is capped at 6000. The out string is not checked.
            PropellerPhysicsEngine.GetPowerLimits(m, out float lo, out float hi, out string _);

            Assert.Equal(min, lo, 0.02);
            Assert.Equal(max, hi, 0.02);
        }

        // Cowl fits: turbines from power (fit, free-turbine and contra factors, 0.5 m floor); pistons from
        // the cylinder size (radial close fit, V margins).
        [Theory]
        [InlineData("Turboprop", "A", 1600f, 0.0, 1, false, 0.772f, 1.75f)]
        [InlineData("Turboprop", "C", 1600f, 0.0, 0, false, 0.6534f, 1.75f)]
        [InlineData("Turboprop", "A", 1600f, 0.0, 2, true, 0.8492f, 1.9f)]
        [InlineData("Turboprop", "C", 100f, 0.0, 0, false, 0.5f, 1.375f)]
        [InlineData("Radial", "A", 2100f, 2804.5, 1, false, 1.2924f, 1.5646f)]
        [InlineData("V-Inline", "A", 1975f, 1647.0, 1, false, 0.9911f, 1.9160f)]
        public void AutoCowlFitsAndClamps(string arch, string sub, float hp, double displacement, int fit, bool contra,
            float dia, float len)
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = NewEngine(host, arch, sub);
            m.shaftPowerHP = hp;
            m.isContraRotating = contra;

            // Only pistons use the displacement. Turboprop rows pass 0 and size from power, fit
            // index and contra flag, and the 100 hp row shows the 0.5 m floor.
            PropellerPhysicsEngine.AutoCowl(m, new AJEParameters { displacement = displacement }, fit, out float d, out float l);

            Assert.Equal(dia, d, 0.0005);
            Assert.Equal(len, l, 0.0005);
        }

        // Cylinder size: engine displacement when stated (> 1 cu in), else the stored litres, else from power.
        [Theory]
        [InlineData("Radial", 2804.5, 0f, 2.5532f)]
        [InlineData("Radial", 1.0, 3.1f, 3.1f)]
        [InlineData("Radial", -1.0, 0f, 2.4049f)]
        [InlineData("Turboprop", 2804.5, 3f, 0f)]
        public void CylinderLitresSources(string arch, double displacement, float stored, float litres)
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = NewEngine(host, arch);
            m.cylinderLitres = stored;
            m.shaftPowerHP = 2000f;
            // A row with negative displacement passes null engine data.
            AJEParameters aje = displacement < 0 ? null : new AJEParameters { displacement = displacement };

            // 2804.5 cu in × 0.016387 ≈ 45.96 L, which 2.5532 L per cylinder matches for 18
            // cylinders. 1.0 is not above 1, so the stored 3.1 L wins. With null data and nothing
            // stored, 2000 hp gives 2.4049 L, and a turboprop gives 0 regardless.
            Assert.Equal(litres, PropellerPhysicsEngine.CylinderLitres(m, aje), 0.0005);
        }

        [Fact]
        public void EvaluateCustomTurbopropDerivesItsEngine()
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = NewEngine(host, "Turboprop");
            m.selectedPreset = "Custom";
            m.shaftPowerHP = 3000f;
            m.maxEngineRPM = 2600f;
            m.propDiameter = 4f;
            m.bladeCountFloat = 6f;

            // With Custom selected, no preset supplies engine data, so Evaluate must derive
            // gearing, displacement, burn, thrust tweak and mass from the four fields above.
            PropellerPerformanceMetrics r = PropellerPhysicsEngine.Evaluate(m);

            Assert.Equal(0.432, r.aje.gearRatio); // 235 m/s tip at 2600 rpm on a 4 m prop
            Assert.Equal(7200.0, r.aje.displacement);
            Assert.Equal(8.9316e-8, r.aje.bsfc, 11);
            Assert.Equal(1.1783f, r.aje.ctTweak, 3); // (6 blades / 5-blade table)^0.9
            Assert.Equal(1.56f, r.residualJetThrustKn, 3);
            // A turboprop gets no war-emergency boost and no critical altitude.
            Assert.Equal(1f, r.wepMultiplier);
            Assert.Equal(0f, r.criticalAltitudeKm);
            Assert.Equal(0.825f, r.dryMassTons, 3);
            Assert.Equal(84f, r.partCostFunds);
            Assert.Equal("Kerosene", r.fuelResourceName);
        }

        // The preferred fuel falls back to LiquidFuel only when it is not defined and LiquidFuel is.
        [Theory]
        [InlineData("LiquidFuel,IntakeAir", "Turboprop", "LiquidFuel")]
        [InlineData("AvGas,Kerosene,LiquidFuel", "Turboprop", "Kerosene")]
        [InlineData("IntakeAir", "Radial", "AvGas")]
        public void FuelFallsBackToLiquidFuel(string resources, string arch, string fuel)
        {
            // The host defines only the listed resources.
            using var host = new KspHost(true, resources.Split(','));

            // In the third row a radial prefers AvGas, and since LiquidFuel is not defined either,
            // AvGas stays.
            Assert.Equal(fuel, PropellerPhysicsEngine.Evaluate(NewEngine(host, arch)).fuelResourceName);
        }

        [Theory]
        [InlineData("#FF8000", 255, 128, 0)]
        [InlineData("##0a0B0c", 10, 11, 12)]
        [InlineData(" 102030 ", 16, 32, 48)]
        [InlineData("FF80", 1, 2, 3)]
        [InlineData("GG0000", 1, 2, 3)]
        [InlineData(null, 1, 2, 3)]
        public void ParseColor(string hex, byte r, byte g, byte b)
        {
            // Leading # signs (two in one row) and surrounding spaces are dropped and hex case is
            // ignored, so "##0a0B0c" gives 10, 11, 12. Too few digits, a non-hex character or null
            // return the fallback, and alpha is 255 in every case.
            Assert.Equal(new Color32(r, g, b, 255), CustomPaint.ParseColor(hex, new Color32(1, 2, 3, 255)));
        }
    }
}
