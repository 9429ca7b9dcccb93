/*
 * Drives EngineStartSequence by hand at a fixed tick and checks its phases, event bits and speeds
 * against start and shutdown rules for pistons and turboprops. The helpers feed the sequence's own
 * RPM back as the live RPM and drain events after every tick, so each bit is seen on the tick it
 * fires. The last test instead runs whole engine parts through KspHost, to check that engines
 * activated close together share their start.
 */
using System.Collections.Generic;
using ROPlanesPlusExample;
using UnityEngine;
using Xunit;

namespace ROPlanesPlus.Tests
{
    /// <summary>The start/shutdown rules of EngineStartSequence and the start-group seed engines share.</summary>
    public class EngineStartSequenceTests
    {
        /// <summary>
        /// Tick of 0.02 s, fifty ticks per simulated second.
        /// </summary>
        private const float Dt = 0.02f;

        /// <summary>Ticks with the ignition on, feeding the sequence's own RPM back as the live RPM, as the
        /// fallback model does while starting; returns the time each event bit first fired.</summary>
        private static Dictionary<int, float> Start(EngineStartSequence seq, float seconds, List<EnginePhase> phases = null)
        {
            var first = new Dictionary<int, float>();
            for (float t = 0f; t < seconds; t += Dt)
            {
                // Ignition stays on for every tick.
                seq.Tick(Dt, true, seq.SeqPropRPM);
                int ev = seq.TakeEvents();
                // Scans the seven bits 1 to 64 and keeps only each bit's first firing time; higher
                // bits go unseen.
                for (int bit = 1; bit <= 64; bit <<= 1)
                    if ((ev & bit) != 0 && !first.ContainsKey(bit)) first[bit] = t;
                // A phase is appended only when it differs from the last, so the list is the order
                // of changes.
                if (phases != null && (phases.Count == 0 || phases[phases.Count - 1] != seq.Phase)) phases.Add(seq.Phase);
            }
            return first;
        }

        private static float TimeToCatching(float warmth)
        {
            // A fixed seed makes the runs repeatable, so warmth is the only difference between the
            // compared calls.
            var seq = new EngineStartSequence { StartSeed = () => 11, Warmth = warmth };
            float t = 0f;
            // The first tick starts from a stopped rotor. The loop then counts the ticks spent
            // cranking, not counting that first one.
            seq.Tick(Dt, true, 0f);
            while (seq.Phase == EnginePhase.Cranking)
            {
                seq.Tick(Dt, true, seq.SeqPropRPM);
                t += Dt;
            }
            return t;
        }

        [Fact]
        public void PistonColdStartEngagesStarterAfterSpinUpThenCoughsCatchesAndRuns()
        {
            // Seed 3, fully cold, and 20 s of ticks to reach Running.
            var seq = new EngineStartSequence { StartSeed = () => 3, Warmth = 0f };
            var phases = new List<EnginePhase>();
            Dictionary<int, float> ev = Start(seq, 20f, phases);

            Assert.Equal(new[] { EnginePhase.Cranking, EnginePhase.Catching, EnginePhase.Running }, phases);
            // The starter engages only after about 1.1 s of spin-up, some 55 ticks.
            Assert.InRange(ev[EngineStartSequence.EvStarterEngage], 1.08f, 1.12f);
            Assert.True(ev[EngineStartSequence.EvCough] > ev[EngineStartSequence.EvStarterEngage]);
            Assert.True(ev[EngineStartSequence.EvCatch] > ev[EngineStartSequence.EvCough]);
            Assert.False(ev.ContainsKey(EngineStartSequence.EvLightOff));
            // Once running, firing is near full and the starter has let go.
            Assert.True(seq.Firing > 0.97f);
            Assert.False(seq.StarterEngaged);
        }

        [Fact]
        public void ColdPistonCranksLongerThanWarmForTheSameSeed()
        {
            // Both times drop the 1.1 s spin-up, so the ratio compares cranking alone. Cold should
            // take 1.25 / 0.55 ≈ 2.27 times as long, checked to one decimal.
            float cold = TimeToCatching(0f) - 1.1f, warm = TimeToCatching(1f) - 1.1f;

            Assert.Equal(1.25f / 0.55f, cold / warm, 1);
        }

        [Theory]
        [InlineData("R2800", 700f)]
        [InlineData("Merlin66", 620f)]
        public void PistonIdlesAtItsLayoutsCrankshaftSpeed(string preset, float crankIdle)
        {
            using var host = new KspHost(false);
            var m = host.BuildPart("ROPP_ProceduralPropeller").FindModuleImplementing<ModuleProceduralPropeller>();
            m.selectedPreset = preset;
            host.StartParts();
            var seq = new EngineStartSequence();
            // Configure reads the layout from the started module and its metrics.
            seq.Configure(m, m.CurrentMetrics);

            // Propeller idle divided by gear ratio gives crankshaft idle: 700 rpm for the radial
            // preset and 620 for the V-12.
            Assert.Equal(crankIdle, seq.IdlePropRPM / seq.GearRatio, 1);
        }

        [Theory]
        [InlineData(1.7f, EnginePhase.Cranking)]
        [InlineData(1.9f, EnginePhase.Catching)]
        public void WindmillingPistonAboveCrankSpeedSkipsCranking(float crankMultiple, EnginePhase phase)
        {
            var seq = new EngineStartSequence();
            // The skip threshold lies between 1.7 and 1.9 times cranking speed.
            float rpm = seq.CrankPropRPM * crankMultiple;
            // One ignition-off tick gives the sequence the live speed before the two ignition
            // ticks.
            seq.Tick(Dt, false, rpm);
            seq.Tick(Dt, true, rpm);
            seq.Tick(Dt, true, rpm);

            Assert.Equal(phase, seq.Phase);
            // When cranking is skipped, the sequence's speed starts at no less than the
            // windmilling speed.
            if (phase == EnginePhase.Catching) Assert.True(seq.SeqPropRPM >= rpm);
        }

        [Theory]
        [InlineData(0f, true)]
        [InlineData(0.3f, false)]
        public void TurbopropLightsOffAtThirteenPercentOrStraightFromAWarmRotor(float coreN, bool cranks)
        {
            var seq = new EngineStartSequence { Turboprop = true, StartSeed = () => 5 };
            // Core speed is given as a fraction of maximum propeller RPM.
            seq.Tick(Dt, false, coreN * seq.MaxPropRPM);
            seq.Tick(Dt, true, coreN * seq.MaxPropRPM);
            bool litAtOnce = (seq.TakeEvents() & EngineStartSequence.EvLightOff) != 0;
            Assert.Equal(cranks, seq.Phase == EnginePhase.Cranking);
            Assert.Equal(!cranks, litAtOnce);
            if (cranks)
            {
                while (seq.Phase == EnginePhase.Cranking) seq.Tick(Dt, true, seq.SeqPropRPM);
                Assert.NotEqual(0, seq.TakeEvents() & EngineStartSequence.EvLightOff);
                // Light-off happens at 13 % core speed.
                Assert.Equal(0.13f, seq.CoreN, 2);
            }
            Start(seq, 20f);

            Assert.Equal(EnginePhase.Running, seq.Phase);
            // Running settles at idle core speed with no roughness.
            Assert.Equal(seq.IdleN, seq.CoreN, 2);
            Assert.Equal(0f, seq.Roughness);
        }

        [Theory]
        [InlineData(false, 300f, true)]
        [InlineData(false, 20f, false)]
        [InlineData(true, 300f, false)]
        public void ShutdownSignalsOnceAndPistonsCallTheStopWhenTheyWindDown(bool turboprop, float rpm, bool stopCall)
        {
            var seq = new EngineStartSequence { Turboprop = turboprop };
            // SetRunning puts the sequence straight into Running at the given speed.
            seq.SetRunning(rpm);
            seq.Tick(Dt, false, rpm);
            int atShutdown = seq.TakeEvents();
            // A second ignition-off tick must add nothing, since shutdown signals once.
            seq.Tick(Dt, false, rpm);
            Assert.Equal(0, seq.TakeEvents());
            // When speed reaches zero, only the 300 rpm piston emits EvPropStopped; the 20 rpm
            // piston and the turboprop emit nothing.
            seq.Tick(Dt, false, 0f);

            Assert.Equal(EngineStartSequence.EvShutdown, atShutdown);
            Assert.Equal(stopCall ? EngineStartSequence.EvPropStopped : 0, seq.TakeEvents());
            Assert.Equal(EnginePhase.Off, seq.Phase);
        }

        // ---------------------------------------------------------------- start-group seed

        [Theory]
        [InlineData(0f, true)]
        [InlineData(1f, true)]
        [InlineData(2f, false)]
        public void EnginesStartedWithinTheGroupWindowShareTheirStart(float delay, bool same)
        {
            // A fixed random state makes the start seeds repeatable.
            UnityEngine.Random.InitState(1234);
            using var host = new KspHost(false);
            var engines = new List<ModuleProceduralPropeller>();
            for (int i = 0; i < 2; i++)
                engines.Add(host.BuildPart("ROPP_ProceduralPropeller").FindModuleImplementing<ModuleProceduralPropeller>());
            host.StartParts();
            host.Frame();

            // Delay in frames: 0, 50 or 100.
            int lag = Mathf.RoundToInt(delay / Dt);
            var frames = new int[2];
            KspHost.PressEvent(engines[0].part, "Activate");
            // Stops once engine 1 runs, or after 2000 frames.
            for (int f = 1; f < 2000 && frames[1] == 0; f++)
            {
                // Engine 1 is activated lag frames after engine 0; with no delay, both are pressed
                // before the first frame.
                if (f == lag + 1) KspHost.PressEvent(engines[1].part, "Activate");
                host.Frame();
                for (int i = 0; i < 2; i++)
                    if (frames[i] == 0 && engines[i].LivePhase == EnginePhase.Running) frames[i] = f;
            }

            Assert.True(frames[0] > 0 && frames[1] > 0);
            // A shared start means engine 1 reaches Running exactly lag frames after engine 0. The
            // group window covers 1 s but not 2 s.
            Assert.Equal(same, frames[1] - lag == frames[0]);
        }
    }
}
