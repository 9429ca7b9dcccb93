/*
 * Tests the propeller engine module in a simulated flight host. The tests step frames or seconds
 * forward and check its phases, thrust, displays, model transforms, particle counts and audio
 * sources. Each test builds its own host with a using declaration and makes one engine through the
 * Engine helper. It then changes vessel state, presses part events or invokes actions, and
 * advances time with Frame or Run. Small helpers find named model transforms and read their
 * components, gather the flame systems under both exhaust ports, check the one-shot audio slots,
 * and search posted screen messages for a text fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Experience;
using ROPlanesPlusExample;
using UnityEngine;
using Xunit;

namespace ROPlanesPlus.Tests
{
    /// <summary>The engine part in flight without AJE: start, run, WEP, feather, torque, strikes, effects, sound.</summary>
    public class EngineFlightTests
    {
        /// <summary>
        /// Prefix of every clip name the assertions expect, so the module's clip names carry this
        /// folder path in front of the file name.
        /// </summary>
        private const string Sounds = "ROPlanesPlus/Sounds/";

        /// <summary>Builds and starts one engine on the host's vessel; running = loaded already running.</summary>
        private static ModuleProceduralPropeller Engine(KspHost host, string preset = "R2800", bool running = false,
            Action<ModuleProceduralPropeller> setup = null)
        {
            Part part = host.BuildPart("ROPP_ProceduralPropeller");
            var m = part.FindModuleImplementing<ModuleProceduralPropeller>();
            // The preset is set before the setup callback runs, so a callback can still override
            // fields the preset would otherwise decide.
            m.selectedPreset = preset;
            setup?.Invoke(m);
            // Ignition is set before StartParts so the module starts up already running when
            // asked, instead of going through the crank-and-catch sequence.
            part.FindModuleImplementing<ModuleEngines>().EngineIgnited = running;
            // Parts start only after preset, setup and ignition are all in place, so start-up sees
            // the final configuration.
            host.StartParts();
            // One frame runs before returning so the first update has happened and CurrentMetrics
            // and the live state hold values the tests can read.
            host.Frame();
            return m;
        }

        private static ModuleEngines Eng(ModuleProceduralPropeller m) => m.part.FindModuleImplementing<ModuleEngines>();

        /// <summary>
        /// Finds a model transform by name and returns its component of type T; the tests use it
        /// for renderers, mesh filters, particle systems and audio sources.
        /// </summary>
        private static T Find<T>(ModuleProceduralPropeller m, string transform) where T : class =>
            m.part.FindModelTransform(transform).GetComponent<T>();

        /// <summary>
        /// Enumerating a Transform yields its direct children, so this collects every child named
        /// ROPP_Flame under both exhaust ports; an empty array means the preset built no flames.
        /// </summary>
        private static ParticleSystem[] Flames(ModuleProceduralPropeller m) =>
            new[] { "exhaustPortL", "exhaustPortR" }.SelectMany(p => m.part.FindModelTransform(p).Cast<Transform>())
                .Where(t => t.name == "ROPP_Flame").Select(t => t.GetComponent<ParticleSystem>()).ToArray();

        /// <summary>
        /// One-shot sounds can land in any of the four slots ROPP_Shot0 to ROPP_Shot3, so a shot
        /// counts if any slot is playing that clip.
        /// </summary>
        private static bool ShotPlayed(ModuleProceduralPropeller m, string clip) =>
            Enumerable.Range(0, 4).Select(i => Find<AudioSource>(m, "ROPP_Shot" + i))
                .Any(s => s.isPlaying && s.clip != null && s.clip.name == Sounds + clip);

        /// <summary>
        /// Matches a substring, so tests need only a distinctive fragment of a message rather than
        /// its full text.
        /// </summary>
        private static bool Posted(string text) => ScreenMessages.Posted.Any(p => p.message.Contains(text));

        // ---------------------------------------------------------------- job 4: start and run

        [Fact]
        public void IgnitionCranksCatchesAndRunsWithThrustHeldBackUntilRunning()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host);
            // Full static thrust, read before starting, is the reference for both the catch-phase
            // ceiling and the final running thrust.
            float full = m.CurrentMetrics.staticThrustKn;
            host.Vessel.ctrlState.mainThrottle = 1f;
            // Throttle is already at full when Activate is pressed, so any thrust let through
            // before Running would show in the per-phase maxima.
            KspHost.PressEvent(m.part, "Activate");
            var phases = new List<EnginePhase>();
            var maxThrust = new Dictionary<EnginePhase, float>();
            // The 1500-frame cap turns a start that never finishes into a failed assertion instead
            // of a hung test; the loop stops on the first Running frame.
            for (int i = 0; i < 1500 && m.LivePhase != EnginePhase.Running; i++)
            {
                host.Frame();
                EnginePhase p = m.LivePhase;
                // A phase is added only when it differs from the last one recorded, so the list
                // holds the sequence of distinct phases, not one entry per frame.
                if (phases.Count == 0 || phases[phases.Count - 1] != p) phases.Add(p);
                maxThrust[p] = Math.Max(maxThrust.GetValueOrDefault(p), m.LiveThrustKN);
            }
            // One more second at full throttle lets thrust settle after Running begins before it
            // is compared with full static thrust.
            host.Run(1f);

            Assert.Equal(new[] { EnginePhase.Cranking, EnginePhase.Catching, EnginePhase.Running }, phases);
            Assert.True(maxThrust[EnginePhase.Cranking] <= 0.001f);
            // The catch phase must give some thrust, at least 0.002 kN, but never more than 5
            // percent of full static thrust.
            Assert.InRange(maxThrust[EnginePhase.Catching], 0.002f, 0.05f * full);
            Assert.Equal(full, m.LiveThrustKN, 2);
        }

        [Fact]
        public void RunningEngineDrivesRpmPowerTextsHubBlurFlapsAndGlowFromThrottle()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host);
            Transform hub = m.part.FindModelTransform("FrontPropHub");
            Renderer blades = Find<Renderer>(m, "FrontBladesMesh"), disc = Find<Renderer>(m, "FrontRotorDisc");
            Material exhaust = Find<Renderer>(m, "ExhaustAndRadiatorMesh").sharedMaterial;
            // At rest the solid blade mesh shows and the blurred rotor disc is hidden; at speed
            // the two swap.
            Assert.True(blades.enabled);
            Assert.False(disc.enabled);

            KspHost.PressEvent(m.part, "Activate");
            // Twelve seconds at zero throttle let the start finish; the next ten seconds at full
            // throttle let RPM, power and flaps settle.
            host.Run(12f);
            host.Vessel.ctrlState.mainThrottle = 1f;
            host.Run(10f);
            PropellerPerformanceMetrics mt = m.CurrentMetrics;
            PropellerLiveState live = m.CurrentLiveState;
            // The hub rotation is captured before one more frame so the assertion below shows the
            // hub still turns at speed.
            Quaternion before = hub.localRotation;
            host.Frame();

            // At full throttle the prop runs at the preset's maximum RPM, checked to whole rpm,
            // with 40 degrees of blade pitch and 50 inHg manifold pressure.
            Assert.Equal(mt.maxPropRPM, live.propRPM, 0);
            Assert.Equal(40f, live.bladePitchDeg);
            Assert.Equal(mt.shaftPowerHP, live.shaftHP);
            Assert.Equal(50f, live.manifoldInHg);
            Assert.Equal(string.Format("{0:N0} hp", mt.shaftPowerHP), m.powerDisplay);
            // The prop text starts with RPM and pitch, so anything the module appends after them
            // does not break the check.
            Assert.StartsWith(string.Format("{0:N0} rpm · 40°", live.propRPM), m.propDisplay);
            Assert.NotEqual(before, hub.localRotation);
            Assert.False(blades.enabled);
            Assert.True(disc.enabled);
            Assert.Equal(Vector3.one, disc.transform.localScale);
            // Cowl flaps open to 85 percent at full power, and the exhaust's emissive red channel
            // passes 0.95, which is the hot glow.
            Assert.Equal(85f, m.cowlFlapPercent, 1);
            Assert.True(exhaust.GetColor("_EmissiveColor").r > 0.95f);

            // After 8 s at zero throttle, power shows "Idle", RPM falls below half its maximum and
            // the flaps close below 50 percent.
            host.Vessel.ctrlState.mainThrottle = 0f;
            host.Run(8f);
            Assert.Equal("Idle", m.powerDisplay);
            Assert.True(m.CurrentLiveState.propRPM < 0.5f * mt.maxPropRPM);
            Assert.True(m.cowlFlapPercent < 50f);
        }

        [Theory]
        [InlineData("Griffon88", true)]
        [InlineData("R2800", false)]
        public void RearHubCounterRotatesOnlyOnContraProps(string preset, bool contra)
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, preset, running: true);
            host.Run(0.5f);
            Transform front = m.part.FindModelTransform("FrontPropHub"), rear = m.part.FindModelTransform("RearPropHub");

            // Turning the forward axis by each hub's local rotation exposes the spin angle in its
            // x and z parts.
            Vector3 f = front.localRotation * Vector3.forward, r = rear.localRotation * Vector3.forward;
            // A squared x part above 0.01 means the front hub has turned by a clear angle, not
            // just a rounding error.
            Assert.True(f.x * f.x > 0.01f);
            // On a contra preset the rear vector has x negated and z kept, which is the same angle
            // in the opposite sense; on a single prop the rear hub stays put, giving x 0 and z 1.
            Assert.Equal(contra ? -f.x : 0f, r.x, 3);
            Assert.Equal(contra ? f.z : 1f, r.z, 3);
        }

        [Fact]
        public void EngineLoadedRunningSkipsStartAndGivesFullThrustAtOnce()
        {
            using var host = new KspHost(false);
            host.Vessel.ctrlState.mainThrottle = 1f;
            ModuleProceduralPropeller m = Engine(host, running: true);
            var phases = new HashSet<EnginePhase>();
            // Five frames all reporting Running show that no start phase is ever entered when the
            // engine is loaded already running.
            for (int i = 0; i < 5; i++)
            {
                host.Frame();
                phases.Add(m.LivePhase);
            }

            Assert.Equal(new[] { EnginePhase.Running }, phases);
            Assert.Equal(m.CurrentMetrics.staticThrustKn, m.LiveThrustKN, 2);
            // Skipping the start also skips the starter sound.
            Assert.False(ShotPlayed(m, "starter_engage"));
        }

        // ---------------------------------------------------------------- job 5: WEP

        [Fact]
        public void WepToggledByEventAndActionDrainsOnlyWhileUpAndRefillsWhenOff()
        {
            using var host = new KspHost(false);
            host.Vessel.ctrlState.mainThrottle = 1f;
            ModuleProceduralPropeller m = Engine(host, running: true);
            ModuleEngines eng = Eng(m);

            KspHost.PressEvent(m.part, "ToggleWEPEvent");
            // Two seconds engaged leave 298 s of WEP, and the engine's max thrust becomes static
            // thrust times the preset's WEP multiplier.
            host.Run(2f);
            Assert.True(m.wepEngaged);
            Assert.Equal(298f, m.wepRemainingSec, 1);
            Assert.Equal(m.CurrentMetrics.staticThrustKn * m.CurrentMetrics.wepMultiplier, eng.maxThrust, 2);
            Assert.EndsWith("WEP", m.powerDisplay);

            // With WEP still engaged but the engine shut down, the timer holds at 298, so it
            // drains only while the engine runs.
            eng.Shutdown();
            host.Run(2f);
            Assert.Equal(298f, m.wepRemainingSec, 1);

            // The action toggles WEP off just as the event does. Two seconds off bring 298 back to
            // 298.7, a refill of 0.35 s per second, slower than the drain.
            m.Actions["ToggleWEPAction"].Invoke(new KSPActionParam());
            host.Run(2f);
            Assert.False(m.wepEngaged);
            Assert.Equal(298.7f, m.wepRemainingSec, 1);
        }

        [Theory]
        [InlineData("R2800", "limit")]
        [InlineData("R2800", "feather")]
        [InlineData("Merlin66", "none")]
        public void WepDropsAtLimitWithMessageOnFeatherAndOnEnginesWithoutIt(string preset, string cause)
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, preset, running: true);
            KspHost.PressEvent(m.part, "ToggleWEPEvent");
            // Leaving 0.03 s means the 0.1 s run below uses it up, which drops WEP and posts the
            // limit message.
            if (cause == "limit") m.wepRemainingSec = 0.03f;
            // Feathering drops WEP as well but posts no limit message.
            if (cause == "feather") KspHost.PressEvent(m.part, "ToggleFeatherEvent");
            host.Run(0.1f);

            Assert.False(m.wepEngaged);
            Assert.Equal(cause == "limit", Posted("WEP limit reached"));
            // The WEP event stays visible on the R2800 after it drops, but it is hidden on the
            // Merlin66, a preset without WEP, where the toggle never engages.
            Assert.Equal(cause != "none", m.Events["ToggleWEPEvent"].guiActive);
        }

        // ---------------------------------------------------------------- job 6: feather, reverse, auto-feather

        [Fact]
        public void FeatherEventAndActionToggleFeatherCuttingThrustAndPitch()
        {
            using var host = new KspHost(false);
            host.Vessel.ctrlState.mainThrottle = 1f;
            ModuleProceduralPropeller m = Engine(host, running: true);
            host.Run(3f);

            KspHost.PressEvent(m.part, "ToggleFeatherEvent");
            host.Run(3f);
            Assert.True(m.isFeathered);
            // Feathered, max thrust falls to 0.1 percent of static thrust and blade pitch goes to
            // 86 degrees. The event label flips to offer unfeathering.
            Assert.Equal(m.CurrentMetrics.staticThrustKn * 0.001f, Eng(m).maxThrust, 3);
            Assert.Equal(86f, m.CurrentLiveState.bladePitchDeg);
            Assert.Equal("Unfeather Propeller", m.Events["ToggleFeatherEvent"].guiName);

            // The action unfeathers at once: a single frame restores full static thrust.
            m.Actions["ToggleFeatherAction"].Invoke(new KSPActionParam());
            host.Frame();
            Assert.False(m.isFeathered);
            Assert.Equal(m.CurrentMetrics.staticThrustKn, Eng(m).maxThrust, 2);
        }

        [Theory]
        [InlineData("T56", true)]
        [InlineData("R2800", false)]
        public void ReversePitchOnlyOnTurbopropsTurnsThrustTransform(string preset, bool reverses)
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, preset, running: true);
            KspHost.PressEvent(m.part, "ToggleReverseEvent");
            host.Frame();

            Assert.Equal(reverses, m.isReversed);
            // The thrust transform points down y normally and is turned to point up y when
            // reversed.
            Assert.Equal(reverses ? 1f : -1f, m.part.FindModelTransform("thrustTransform").forward.y, 3);
            // Reverse gives 45 percent of static thrust at -15 degrees of pitch; a preset that
            // cannot reverse ignores the event and stays at 18 degrees.
            Assert.Equal(m.CurrentMetrics.staticThrustKn * (reverses ? 0.45f : 1f), Eng(m).maxThrust, 2);
            Assert.Equal(reverses ? -15f : 18f, m.CurrentLiveState.bladePitchDeg);
        }

        [Fact]
        public void TurbopropQuittingInFlightAutoFeathersAfterOneSecondAndRestartClearsIt()
        {
            using var host = new KspHost(false);
            // Airborne, at 60 m/s and 1000 m above the ground are the conditions under which a
            // turboprop auto-feathers; the cases below vary one of them at a time.
            host.Vessel.Landed = false;
            host.Vessel.srfSpeed = 60.0;
            host.Vessel.radarAltitude = 1000.0;
            ModuleProceduralPropeller m = Engine(host, "T56", running: true);
            // Reverse is set first so the test can show that auto-feathering also clears reverse.
            KspHost.PressEvent(m.part, "ToggleReverseEvent");
            host.Run(0.5f);

            Eng(m).Shutdown();
            // At 0.9 s after shutdown there is no feather yet; at 1.1 s there is, so the delay is
            // one second.
            host.Run(0.9f);
            Assert.False(m.isFeathered);
            host.Run(0.2f);
            Assert.True(m.isFeathered && m.autoFeathered);
            Assert.False(m.isReversed);
            Assert.True(Posted("auto-feathered"));

            // Restarting clears both the feather and the auto-feather flag.
            KspHost.PressEvent(m.part, "Activate");
            host.Frame();
            Assert.False(m.isFeathered || m.autoFeathered);

            // A feather the player sets again after an automatic one stays through a restart.
            host.Run(0.5f);
            // The engine quits again and is auto-feathered after 1.1 s. The first feather press
            // then unfeathers it, and the second feathers it by hand, which is why the feather
            // survives the restart.
            Eng(m).Shutdown();
            host.Run(1.1f);
            KspHost.PressEvent(m.part, "ToggleFeatherEvent");
            KspHost.PressEvent(m.part, "ToggleFeatherEvent");
            KspHost.PressEvent(m.part, "Activate");
            host.Frame();
            Assert.True(m.isFeathered);
        }

        [Theory]
        [InlineData("R2800", false, 60.0, true)]
        [InlineData("T56", true, 60.0, true)]
        [InlineData("T56", false, 10.0, true)]
        [InlineData("T56", false, 60.0, false)]
        public void NoAutoFeatherForPistonsOnTheGroundWhenSlowOrSwitchedOff(string preset, bool landed, double speed,
            bool option)
        {
            // Cases, in order: a piston airborne, a turboprop on the ground, a turboprop at 10
            // m/s, and a turboprop with the option off. In each, two seconds pass, well beyond the
            // one-second delay, without a feather.
            using var host = new KspHost(false);
            host.Vessel.Landed = landed;
            host.Vessel.srfSpeed = speed;
            host.Vessel.radarAltitude = 1000.0;
            ModuleProceduralPropeller m = Engine(host, preset, running: true, setup: e => e.autoFeather = option);
            host.Run(0.5f);
            Eng(m).Shutdown();
            host.Run(2f);

            Assert.False(m.isFeathered);
        }

        // ---------------------------------------------------------------- job 7: torque

        [Theory]
        [InlineData(0, 1f)]
        [InlineData(1, -1f)]
        public void RunningSinglePropAppliesReactionTorqueAgainstItsSpin(int rotation, float sense)
        {
            using var host = new KspHost(false);
            host.Vessel.ctrlState.mainThrottle = 1f;
            ModuleProceduralPropeller m = Engine(host, running: true, setup: e =>
            {
                e.propTorque = true;
                e.propRotation = rotation;
            });
            host.Run(5f);

            PropellerLiveState live = m.CurrentLiveState;
            // Torque is shaft power in watts (745.7 W per hp) over angular speed in rad/s (rpm
            // times pi/30), in kN·m. For example, 2000 hp at 2700 rpm gives 1,491,400 W / 282.74
            // rad/s, about 5274.8 N·m, so 5.27.
            float expected = live.shaftHP * 745.7f / (live.propRPM * 0.10471976f) * 0.001f;
            // The last entry is the torque applied most recently.
            Vector3d t = m.part.torques[m.part.torques.Count - 1];
            // Rotation 0 pushes along +y and rotation 1 along -y, always against the spin; no x
            // part is allowed.
            Assert.Equal(sense * expected, t.y, 3);
            Assert.Equal(0.0, t.x, 6);
        }

        [Theory]
        [InlineData("Griffon88", "contra")]
        [InlineData("R2800", "wreck")]
        [InlineData("R2800", "packed")]
        [InlineData("R2800", "option off")]
        public void NoTorqueForContraWreckPackedVesselOrOptionOff(string preset, string cause)
        {
            using var host = new KspHost(false);
            host.Vessel.ctrlState.mainThrottle = 1f;
            // Packed is set before the engine is built, so the vessel is packed from the first
            // frame.
            host.Vessel.packed = cause == "packed";
            ModuleProceduralPropeller m = Engine(host, preset, running: true, setup: e =>
            {
                e.propTorque = cause != "option off";
                e.propDamaged = cause == "wreck";
            });
            host.Run(3f);

            // Three seconds of running must add no torque entry at all, not even a zero one.
            Assert.Empty(m.part.torques);
        }

        // ---------------------------------------------------------------- job 8: prop strike and repair

        private static void Eva(string name, string trait)
        {
            // Makes an EVA vessel with one crew member of the given trait the active vessel; the
            // replace event decides from that crew member's trait.
            FlightGlobals.ActiveVessel = new Vessel { isEVA = true };
            FlightGlobals.ActiveVessel.crew.Add(new ProtoCrewMember { name = name, experienceTrait = new ExperienceTrait { TypeName = trait } });
        }

        /// <summary>A ground box on a layer, its near face 1.5 m out from the hub in the disc plane.</summary>
        private static void Ground(ModuleProceduralPropeller m, string name, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = m.part.FindModelTransform("FrontPropHub").position + new Vector3(2f, 0f, 0f);
            // The box is 1 m deep along x and 10 m long along z.
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 10f);
        }

        [Fact]
        public void SpinningPropHittingGroundIsWreckedUntilAnEngineerReplacesIt()
        {
            using var host = new KspHost(false);
            host.Vessel.ctrlState.mainThrottle = 1f;
            ModuleProceduralPropeller m = Engine(host, running: true);
            Renderer blades = Find<Renderer>(m, "FrontBladesMesh");
            Material body = blades.sharedMaterial;
            // The intact vertex count is the baseline for both the wrecked mesh and the
            // replacement mesh.
            int intact = Find<MeshFilter>(m, "FrontBladesMesh").sharedMesh.vertexCount;
            host.Run(1f);

            // Layer 15 is one the strike check hits.
            Ground(m, "Grass", 15);
            host.Frame();
            // A strike wrecks the prop and shuts the engine down. It swaps in a blade mesh with
            // more vertices and the damaged texture, and emits debris and the strike sound.
            Assert.True(m.propDamaged);
            Assert.False(Eng(m).EngineIgnited);
            Assert.True(Find<MeshFilter>(m, "FrontBladesMesh").sharedMesh.vertexCount > intact);
            // The blade mesh stays shown after the strike, while the engine is shut down.
            Assert.True(blades.enabled);
            Assert.Equal("ROPlanesPlus/Parts/PropShared/ropp_blades_damaged", blades.sharedMaterial.mainTexture.name);
            Assert.True(Find<ParticleSystem>(m, "ROPP_StrikeDebris").emitted > 0);
            AudioSource strike = Find<AudioSource>(m, "ROPP_Strike");
            Assert.True(strike.isPlaying);
            Assert.Equal(Sounds + "prop_strike", strike.clip.name);
            Assert.True(Posted("hit the ground and is wrecked"));

            // Activate is refused while the prop is wrecked, with a message, and the power text
            // reads "Propeller broken".
            KspHost.PressEvent(m.part, "Activate");
            host.Frame();
            Assert.False(Eng(m).EngineIgnited);
            Assert.True(Posted("Propeller wrecked"));
            Assert.Equal("Propeller broken", m.powerDisplay);

            // An engineer on EVA makes the replace event available from outside the vessel.
            Eva("Bill Kerman", "Engineer");
            Assert.True(m.Events["ReplacePropellerEvent"].guiActiveUnfocused);
            KspHost.PressEvent(m.part, "ReplacePropellerEvent");
            Assert.False(m.propDamaged);
            // Replacement brings back the intact vertex count and the very same material instance
            // that was in use before the strike.
            Assert.Equal(intact, Find<MeshFilter>(m, "FrontBladesMesh").sharedMesh.vertexCount);
            Assert.Same(body, blades.sharedMaterial);
            Assert.True(Posted("Bill Kerman fitted a new propeller"));
        }

        /// <summary>
        /// Layers 15 and 28 are hit and layer 0 is not, and a hit layer does nothing when strikes
        /// are switched off.
        /// </summary>
        [Theory]
        [InlineData(15, true, true)]
        [InlineData(28, true, true)]
        [InlineData(0, true, false)]
        [InlineData(15, false, false)]
        public void StrikeRaycastHitsOnlyMaskedLayersWithStrikesOn(int layer, bool strikes, bool wrecked)
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, running: true, setup: e => e.propStrikes = strikes);
            host.Run(1f);
            Ground(m, "Grass", layer);
            host.Run(0.2f);

            Assert.Equal(wrecked, m.propDamaged);
        }

        /// <summary>
        /// Soft ground throws 90 dirt and 40 sparks; runway throws 25 dirt and 140 sparks; water
        /// throws 160 spray and only 4 debris, and plays its own strike clip.
        /// </summary>
        [Theory]
        [InlineData("soft", 90, 40, 0, 12, "prop_strike")]
        [InlineData("runway", 25, 140, 0, 12, "prop_strike")]
        [InlineData("water", 0, 0, 160, 4, "prop_strike_water")]
        public void StrikeEffectsAndSoundFollowTheSurface(string surface, int dirt, int sparks, int spray, int debris,
            string clip)
        {
            using var host = new KspHost(false);
            host.Vessel.landedAt = "";
            ModuleProceduralPropeller m = Engine(host, running: true);
            host.Run(1f);
            // Water needs no collider: setting the vessel Splashed is enough to give a water
            // strike.
            if (surface == "water") host.Vessel.Splashed = true;
            else Ground(m, surface == "runway" ? "KSC Runway" : "Grass", 15);
            host.Frame();

            Assert.True(m.propDamaged);
            Assert.Equal(dirt, Find<ParticleSystem>(m, "ROPP_StrikeDirt").emitted);
            Assert.Equal(sparks, Find<ParticleSystem>(m, "ROPP_Sparks").emitted);
            Assert.Equal(spray, Find<ParticleSystem>(m, "ROPP_StrikeSpray").emitted);
            Assert.Equal(debris, Find<ParticleSystem>(m, "ROPP_StrikeDebris").emitted);
            Assert.Equal(Sounds + clip, Find<AudioSource>(m, "ROPP_Strike").clip.name);
            Assert.True(Posted(surface == "water" ? "hit the water" : "hit the ground"));
        }

        /// <summary>
        /// A pilot on the ground is refused because only an engineer may replace the prop; an
        /// engineer is refused while the vessel is in the air. The prop stays wrecked in both
        /// cases.
        /// </summary>
        [Theory]
        [InlineData("Pilot", true, "Only an engineer")]
        [InlineData("Engineer", false, "must be on the ground")]
        public void ReplacementRefusedToNonEngineersAndInTheAir(string trait, bool landed, string message)
        {
            using var host = new KspHost(false);
            host.Vessel.Landed = landed;
            // The prop is wrecked from the start, so the engine never runs and only the replace
            // rules are tested.
            ModuleProceduralPropeller m = Engine(host, setup: e => e.propDamaged = true);
            Eva("Jeb", trait);
            KspHost.PressEvent(m.part, "ReplacePropellerEvent");

            Assert.True(m.propDamaged);
            Assert.True(Posted(message));
        }

        [Fact]
        public void DebugStrikeEventHiddenWithoutDebugNode()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host);

            // Guard that no debug node is loaded, so a hidden event proves the event depends on
            // that node.
            Assert.Empty(GameDatabase.Instance.GetConfigNodes("ROPLANESPLUS_DEBUG"));
            Assert.False(m.Events["DebugPropStrikeEvent"].guiActive);
        }

        // ---------------------------------------------------------------- job 10: exhaust effects

        [Fact]
        public void PistonStartPuffsAndPopsFlamesThenFlameRateFollowsPower()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host);
            ParticleSystem[] flames = Flames(m);
            ParticleSystem puff = Find<ParticleSystem>(m, "ROPP_PuffL"), smoke = Find<ParticleSystem>(m, "ROPP_SmokeL");
            Assert.NotEmpty(flames);
            // Before the start no flame emits anything.
            Assert.All(flames, f => Assert.Equal(0f, f.emission.rateOverTime.constantMax));

            KspHost.PressEvent(m.part, "Activate");
            host.Run(12f);
            Assert.Equal(EnginePhase.Running, m.LivePhase);
            // A piston start gives each puff system at least 24 particles and each flame at least
            // 10.
            Assert.True(puff.emitted >= 18 + 6);
            Assert.All(flames, f => Assert.True(f.emitted >= 6 + 4));

            host.Vessel.ctrlState.mainThrottle = 1f;
            host.Run(3f);
            // At full throttle each flame's rate reaches 270 per second and smoke rises above 18.
            Assert.All(flames, f => Assert.Equal(270f, f.emission.rateOverTime.constantMax, 1));
            Assert.True(smoke.emission.rateOverTime.constantMax > 18f);

            // A single frame after shutdown sets the flame and smoke rates back to zero.
            Eng(m).Shutdown();
            host.Frame();
            Assert.All(flames, f => Assert.Equal(0f, f.emission.rateOverTime.constantMax));
            Assert.Equal(0f, smoke.emission.rateOverTime.constantMax);
        }

        [Fact]
        public void FlameoutBackfiresWithFlamesSparksAndSound()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, running: true);
            host.Run(1f);
            ParticleSystem sparks = Find<ParticleSystem>(m, "ROPP_Sparks");
            int[] before = Flames(m).Select(f => f.emitted).ToArray();

            // The flameout flag is set directly; the next frame reacts to it with a backfire.
            Eng(m).flameout = true;
            host.Frame();

            // A backfire gives exactly 30 sparks and 14 more particles on every flame.
            Assert.Equal(30, sparks.emitted);
            Assert.Equal(before.Select(n => n + 14), Flames(m).Select(f => f.emitted));
            Assert.True(ShotPlayed(m, "backfire"));
        }

        [Fact]
        public void TurbopropHasNoFlamesAndLightsOffWithPuffsAndItsSound()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, "T56");
            KspHost.PressEvent(m.part, "Activate");
            host.Run(20f);

            Assert.Equal(EnginePhase.Running, m.LivePhase);
            // A turboprop builds no flame systems; light-off gives exactly 7 puffs per side and
            // plays the light-off sound.
            Assert.Empty(Flames(m));
            Assert.Equal(7, Find<ParticleSystem>(m, "ROPP_PuffL").emitted);
            Assert.Equal(7, Find<ParticleSystem>(m, "ROPP_PuffR").emitted);
            Assert.True(ShotPlayed(m, "turbine_lightoff"));
        }

        // ---------------------------------------------------------------- job 11: sound

        [Theory]
        [InlineData("R2800", "ROPP_idle", "radial_idle", "ROPP_whine")]
        [InlineData("Merlin66", "ROPP_idle", "vinline_idle", "ROPP_whine")]
        [InlineData("T56", "ROPP_whine", "turbine_whine", "ROPP_idle")]
        public void RunningEnginePlaysTheLoopsOfItsKind(string preset, string layer, string clip, string silent)
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, preset, running: true);
            host.Run(1f);

            // Piston presets play their idle loop on ROPP_idle while ROPP_whine is silent; the
            // turboprop does the reverse, using turbine_whine on ROPP_whine.
            AudioSource src = Find<AudioSource>(m, layer);
            Assert.True(src.isPlaying);
            Assert.Equal(Sounds + clip, src.clip.name);
            Assert.False(Find<AudioSource>(m, silent).isPlaying);
        }

        [Fact]
        public void PistonStartPlaysStarterAndCrankThenShutdownPlaysStop()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host);
            KspHost.PressEvent(m.part, "Activate");
            // By 1.5 s the starter shot has fired and the starter loop plays; by 2 s the crank
            // loop has begun.
            host.Run(1.5f);
            Assert.True(ShotPlayed(m, "starter_engage"));
            Assert.True(Find<AudioSource>(m, "ROPP_starter").isPlaying);
            host.Run(0.5f);
            Assert.True(Find<AudioSource>(m, "ROPP_crank").isPlaying);

            // Twelve more seconds finish the start; 8 s after shutdown the stop shot has played
            // and the idle loop is off.
            host.Run(12f);
            Eng(m).Shutdown();
            host.Run(8f);
            Assert.True(ShotPlayed(m, "prop_stop"));
            Assert.False(Find<AudioSource>(m, "ROPP_idle").isPlaying);
        }

        [Fact]
        public void GamePausePausesEverySourceAndUnpauseResumesThem()
        {
            using var host = new KspHost(false);
            ModuleProceduralPropeller m = Engine(host, running: true);
            host.Run(1f);
            AudioSource idle = Find<AudioSource>(m, "ROPP_idle");

            GameEvents.onGamePause.Fire();
            host.Run(0.5f);
            Assert.False(idle.isPlaying);
            Assert.True(idle.isPaused);
            // FindObjectsOfTypeAll covers every loaded source, so this checks that no audio at all
            // keeps playing while paused.
            Assert.DoesNotContain(UnityEngine.Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.isPlaying);

            GameEvents.onGameUnpause.Fire();
            // Unpausing resumes the source at once, without a frame in between.
            Assert.True(idle.isPlaying);
        }
    }
}
