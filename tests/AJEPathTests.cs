/*
 * Tests, with xUnit, how the procedural propeller drives a ModuleEnginesAJEPropeller through
 * AJEBridge. Most tests build the part in a KspHost with WithAJE set, start it and advance frames,
 * then compare the module, its solverProp and that solver's propJSB against the design metrics and
 * the live state the mod reads back. The rest use a built but unstarted module wrapped in a fresh
 * AJEBridge. They check how Set and GetFloat pick fields by kind, and what reaches the solver
 * before and after an engine exists.
 */
using System;
using System.Reflection;
using ROPlanesPlusExample;
using Xunit;

namespace ROPlanesPlus.Tests
{
    /// <summary>Job 9: the AJE path (ModuleEnginesAJEPropeller on the part, driven through AJEBridge).</summary>
    public class AJEPathTests
    {
        /// <summary>
        /// The part's engine module is found as ModuleEngines and cast to the AJE subclass, so a
        /// part whose engine is another ModuleEngines type throws InvalidCastException here.
        /// </summary>
        private static ModuleEnginesAJEPropeller Engine(Part part) =>
            (ModuleEnginesAJEPropeller)part.FindModuleImplementing<ModuleEngines>();

        private static void RunUntil(KspHost host, Func<bool> done)
        {
            // Advances at most 2000 frames and stops as soon as the condition holds. The closing
            // assert turns a condition that never comes true into a test failure instead of an
            // endless loop.
            for (int i = 0; i < 2000 && !done(); i++)
                host.Frame();
            Assert.True(done());
        }

        private static void AssertRpmEverywhere(ModuleEnginesAJEPropeller a, float rpm)
        {
            // The RPM must match, to three decimals, in the module, the solver propeller and its
            // propJSB object, so a write that reaches only one of them fails here.
            Assert.Equal(rpm, a.propRPM, 3);
            Assert.Equal(rpm, a.solverProp.propRPM, 3);
            Assert.Equal(rpm, a.solverProp.propJSB.RPM, 3);
        }

        [Fact]
        public void EditorRebuildWritesTheDesignIntoAJEAndCreatesTheEngine()
        {
            using var host = new KspHost(true) { WithAJE = true };
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            var prop = part.FindModuleImplementing<ModuleProceduralPropeller>();
            var a = Engine(part);
            // Read before StartParts, so the last assert compares against the value from the part
            // config.
            float cfgThrust = a.maxThrust;
            host.StartParts();
            host.Frame();
            // The preset is changed only after the first frame, and 0.2 s of frames are then run
            // so the editor rebuild picks it up.
            prop.selectedPreset = "Merlin66";
            host.Run(0.2f);

            AJEParameters p = prop.CurrentMetrics.aje;
            Assert.Equal(1975.0, a.power, 3);
            // The two arrays are compared element by element, so the order pairs each
            // AJEParameters field with its module field (gearRatio with gearratio, bsfc with
            // BSFC).
            Assert.Equal(new[] { p.power, p.displacement, p.gearRatio, p.bsfc, p.boost0, p.rated0, p.boost1, p.rated1, p.propDiam },
                new[] { a.power, a.displacement, a.gearratio, a.BSFC, a.boost0, a.rated0, a.boost1, a.rated1, a.propDiam });
            Assert.Equal(p.propName, a.propName);
            Assert.Equal(p.ctTweak, a.CtTweak);
            Assert.Equal(p.cpTweak, a.CpTweak);
            Assert.True(a.useOxygen && a.useHP && a.useInHg);
            // These counts are exact, so one rebuild more or fewer than the current flow changes
            // them.
            Assert.Equal(2, a.createEngineCalls);
            Assert.Equal(2, a.setUnitsCalls);
            Assert.NotNull(a.solverProp);
            // With AJE driving thrust the stock thrust figure is left as configured.
            Assert.Equal(cfgThrust, a.maxThrust);
        }

        [Fact]
        public void FlightPushesRpmTweaksAndFeatherIntoAJEAndReadsTheLiveState()
        {
            using var host = new KspHost(false) { WithAJE = true };
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            var prop = part.FindModuleImplementing<ModuleProceduralPropeller>();
            var a = Engine(part);
            host.StartParts();
            KspHost.PressEvent(part, "Activate");

            // The start sequence turns the propeller in the propeller object, the solver and the module.
            RunUntil(host, () => prop.LivePhase == EnginePhase.Catching);
            Assert.True(a.propRPM > 0f);
            AssertRpmEverywhere(a, a.propRPM);
            RunUntil(host, () => prop.LivePhase == EnginePhase.Running);
            // A separate sequence configured from the same metrics gives the expected idle RPM for
            // the floor check below.
            var seq = new EngineStartSequence();
            seq.Configure(prop, prop.CurrentMetrics);

            // The solver reports its own state; the mod reads it back.
            a.propRPM = 1200f; a.propPitch = 31f; a.brakeShaftPower = 1500f; a.manifoldPressure = 44f;
            // Boost mode is read from the piston engine object, not from a module field.
            a.pistonEngine._boostMode = 1;
            host.Frame();
            PropellerLiveState live = prop.CurrentLiveState;
            Assert.Equal(new[] { 1200f, 31f, 1500f, 44f }, new[] { live.propRPM, live.bladePitchDeg, live.shaftHP, live.manifoldInHg });
            Assert.Equal(1, live.boostMode);

            // Idle floor: a prop the solver lets sag at closed throttle is held at idle.
            a.propRPM = 50f;
            host.Frame();
            AssertRpmEverywhere(a, seq.IdlePropRPM);

            AJEParameters p = prop.CurrentMetrics.aje;
            // Slot 2 is 1.0 until WEP is toggled and then carries the WEP multiplier. Feathering
            // puts it back to 1.0 even with WEP still toggled on.
            Assert.Equal(new double[] { p.ctTweak, p.cpTweak, 1.0, 1.0 }, a.solverProp.tweaks);
            KspHost.PressEvent(part, "ToggleWEPEvent");
            host.Frame();
            Assert.Equal(prop.CurrentMetrics.wepMultiplier, a.solverProp.tweaks[2], 5);

            KspHost.PressEvent(part, "ToggleFeatherEvent");
            host.Frame();
            Assert.True(a.solverProp.propJSB.Feathered);
            Assert.Equal(1.0, a.solverProp.tweaks[2]);
        }

        /// <summary>An AJE module on a built, unstarted part: the design not written, no engine created.</summary>
        private static ModuleEnginesAJEPropeller Bare(KspHost host, out AJEBridge bridge)
        {
            var a = Engine(host.BuildPart("ROPP_ProceduralPropeller"));
            bridge = new AJEBridge(a);
            return a;
        }

        /// <summary>
        /// GetField with one argument finds only public fields. An unknown name gives null, and the
        /// ?. calls below then compare against null or skip the write.
        /// </summary>
        private static FieldInfo ModuleField(string name) => typeof(ModuleEnginesAJEPropeller).GetField(name);

        /// <summary>
        /// Each case pairs a value's runtime type with a field's type. A double into a float field
        /// is converted (0.1 becomes 0.1f). A double into a string field, a bool into a double
        /// field and a string into a bool field write nothing, so the field keeps its default
        /// (null, 0.0, false).
        /// </summary>
        [Theory]
        [InlineData("power", 0.1, 0.1)]
        [InlineData("propRPM", 0.1, 0.1f)]
        [InlineData("turbo", true, true)]
        [InlineData("propName", "HS", "HS")]
        [InlineData("propName", 2.0, null)]
        [InlineData("power", true, 0.0)]
        [InlineData("turbo", "yes", false)]
        [InlineData("noSuchField", 1.0, null)]
        public void SetWritesOnlyAFieldOfTheMatchingKind(string name, object value, object expected)
        {
            using var host = new KspHost(true) { WithAJE = true };
            var a = Bare(host, out AJEBridge bridge);

            // The runtime type of the InlineData value picks which Set overload is called.
            if (value is bool b) bridge.Set(name, b);
            else if (value is string s) bridge.Set(name, s);
            else bridge.Set(name, (double)value);

            Assert.Equal(expected, ModuleField(name)?.GetValue(a));
        }

        /// <summary>
        /// Float fields come back as they are and double fields are narrowed (1500.5 is exact in
        /// both). A string, a bool or a missing field gives 0.
        /// </summary>
        [Theory]
        [InlineData("brakeShaftPower", 1500.5f, 1500.5f)]
        [InlineData("power", 1500.5, 1500.5f)]
        [InlineData("propName", "1500", 0f)]
        [InlineData("turbo", true, 0f)]
        [InlineData("noSuchField", null, 0f)]
        public void GetFloatReadsFloatAndDoubleFieldsAndZeroOtherwise(string name, object stored, float expected)
        {
            using var host = new KspHost(true) { WithAJE = true };
            var a = Bare(host, out AJEBridge bridge);
            ModuleField(name)?.SetValue(a, stored);

            Assert.Equal(expected, bridge.GetFloat(name));
        }

        [Fact]
        public void WithoutAnEngineNothingReachesTheSolverAndBoostReadsZero()
        {
            using var host = new KspHost(true) { WithAJE = true };
            var a = Bare(host, out AJEBridge bridge);

            // With no Rebuild there is no engine yet, so the RPM and feather calls must be no-ops.
            // The tweak values still land on the module's own fields, and the live state is
            // reported as having data with boost mode 0.
            bridge.SetPropRPM(500f);
            bridge.SetFeather(true);
            bridge.ApplyTweaks(0.9f, 1.1f, 1.2f);
            PropellerLiveState live = bridge.ReadLiveState();

            Assert.Equal(0f, a.propRPM);
            Assert.Equal(new[] { 0.9f, 1.1f, 1.2f }, new[] { a.CtTweak, a.CpTweak, a.VolETweak });
            Assert.Equal(0, live.boostMode);
            Assert.True(live.hasData);
        }

        [Theory]
        [InlineData(0f, 1f)]
        [InlineData(0.8f, 0.8f)]
        public void ApplyTweaksPassesMachPowTweakOrOneWhenNotPositive(float machPow, float expected)
        {
            using var host = new KspHost(true) { WithAJE = true };
            var a = Bare(host, out AJEBridge bridge);
            // Rebuild creates the solver first, and MachPowTweak is set afterwards, so the bridge
            // must read it at the time ApplyTweaks is called.
            bridge.Rebuild();
            a.MachPowTweak = machPow;

            bridge.ApplyTweaks(0.9f, 1.1f, 1.2f);

            // The expected doubles are widened from floats, so the bridge is expected to pass the
            // float values as they are. A MachPowTweak of 0 becomes 1, while 0.8 passes unchanged.
            Assert.Equal(new double[] { 0.9f, 1.1f, 1.2f, expected }, a.solverProp.tweaks);
        }

        [Fact]
        public void BridgeFollowsASolverTheEngineSwapsInAndClampsNegativeRpm()
        {
            using var host = new KspHost(true) { WithAJE = true };
            var a = Bare(host, out AJEBridge bridge);
            bridge.Rebuild();
            bridge.SetPropRPM(100f);

            // CreateEngine replaces the solver after Rebuild, so later bridge calls must reach the
            // solver that is current at call time, not the one seen at Rebuild.
            a.CreateEngine();
            bridge.SetPropRPM(200f);
            bridge.SetFeather(true);
            AssertRpmEverywhere(a, 200f);
            Assert.True(a.solverProp.propJSB.Feathered);

            // A negative RPM is stored as 0 in all three places.
            bridge.SetPropRPM(-50f);
            AssertRpmEverywhere(a, 0f);
        }

        [Fact]
        public void FeatherIsPushedOnlyWhenAJEDisagrees()
        {
            using var host = new KspHost(false) { WithAJE = true };
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            var a = Engine(part);
            host.StartParts();

            // The 50-frame resync finds AJE in step and does not call SetFeather.
            host.Frame(60);
            Assert.Equal(0, a.solverProp.propJSB.featherCalls);

            // AJE's feather state is flipped behind the mod. The next resync within 50 frames sets
            // it back with exactly one SetFeather call.
            a.solverProp.propJSB.Feathered = true;
            host.Frame(50);
            Assert.False(a.solverProp.propJSB.Feathered);
            Assert.Equal(1, a.solverProp.propJSB.featherCalls);
        }

        [Fact]
        public void ReversePitchCutsTheThrustTweakPushedToAJE()
        {
            using var host = new KspHost(false) { WithAJE = true };
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            var prop = part.FindModuleImplementing<ModuleProceduralPropeller>();
            var a = Engine(part);
            prop.selectedPreset = "T56";
            host.StartParts();
            host.Frame();
            // The thrust tweak is read before reversing, so a design ctTweak of 1.0 should become
            // 0.45 after the toggle.
            double ct = a.solverProp.tweaks[0];

            KspHost.PressEvent(part, "ToggleReverseEvent");
            host.Frame();

            Assert.Equal(prop.CurrentMetrics.aje.ctTweak, ct, 5);
            Assert.Equal(ct * 0.45, a.solverProp.tweaks[0], 5);
        }

        [Fact]
        public void EngineLoadedRunningSeedsAJEPropellerRpmAndAStrikePinsItAtZero()
        {
            using var host = new KspHost(false) { WithAJE = true };
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            var prop = part.FindModuleImplementing<ModuleProceduralPropeller>();
            var a = Engine(part);
            // Ignition and full throttle are set before StartParts, as for a vessel loaded while
            // running. The first frame must then seed 95% of maxPropRPM, so 1000 would seed 950.
            a.EngineIgnited = true;
            host.Vessel.ctrlState.mainThrottle = 1f;
            host.StartParts();
            host.Frame();
            AssertRpmEverywhere(a, prop.CurrentMetrics.maxPropRPM * 0.95f);

            prop.DebugPropStrikeEvent();
            // The solver's own RPM write after the strike is overridden on the next frame.
            a.propRPM = 900f;
            host.Frame();
            AssertRpmEverywhere(a, 0f);
        }
    }
}
