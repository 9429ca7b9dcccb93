using System;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// Cold-start / shutdown state machine for the single combined engine.
    /// Pistons: starter cranks the engine over, mixture is too lean to catch for a while,
    /// then coughs and catches before idle. Turboprop: starter spins the HP rotor up
    /// while igniters light the combustor and N1 climbs to idle.
    /// Output is a synthetic "seq prop RPM" that the caller feeds to the existing rpm/thrust
    /// dynamics as the throttle-commanded speed.
    /// </summary>
    public class EngineStartSequence
    {
        public bool Turboprop;
        public int Cylinders = 18;
        public float GearRatio = 0.5f;
        public float MaxPropRPM = 1300f;
        public float IdlePropRPM = 300f;
        public float CrankPropRPM = 60f;  // propeller rotation while cranking (drag only)
        public float IdleN = 0.7f;        // core N1 fraction at ground idle (turboprop)

        float _crankTime = 3f, _catchTime = 2f; // base crank and catch durations
        const float StarterSpinUp = 1.1f;   // motor takes ~1.1s to spin up to full torque
        public float Warmth = 1f;           // 0 cold-soaked .. 1 hot; decays while off

        public EnginePhase Phase;
        public float PhaseTime;
        public float SeqPropRPM;

        public float CoreN;                 // turboprop core N1 fraction (0..idle)
        public float Firing;                // combustion fraction (piston ignition / turboprop burner)
        public float Starter;               // starter input 0..1 (drives the template's starter animation)
        public bool StarterEngaged;         // starter physically on the shaft
        public bool Igniters;               // turboprop igniters
        public float Roughness;             // 0 smooth .. 1 rough (misfire drives stutter)

        public const int EvStarterEngage = 1;
        public const int EvCough = 2;
        public const int EvCatch = 4;
        public const int EvLightOff = 8;
        public const int EvMisfire = 16;
        public const int EvShutdown = 32;
        public const int EvPropStopped = 64;
        int _events;

        public bool Starting { get { return Phase == EnginePhase.Cranking || Phase == EnginePhase.Catching; } }

        static readonly System.Random Seeder = new System.Random();
        /// <summary>
        /// Each instance gets its own seeded generator; the shared seeder is locked because
        /// System.Random is not thread-safe.
        /// </summary>
        System.Random _rng = NewRng();

        /// <summary>Optional seed source so each start can be reproduced or varied.</summary>
        public Func<int> StartSeed;

        static System.Random NewRng()
        {
            lock (Seeder) return new System.Random(Seeder.Next());
        }
        float _stumbleAt = -1f;
        float _crankHold, _catchDur, _nextCough;
        bool _caught;
        float _windmillRPM;

        public void Configure(ModuleProceduralPropeller m, PropellerPerformanceMetrics metrics)
        {
            Turboprop = m.IsTurboprop;
            // Turboprops report zero cylinders; pistons are floored at four.
            Cylinders = Turboprop ? 0 : Mathf.Max(4, PropellerPhysicsEngine.CylinderCount(m));
            GearRatio = metrics.effectiveGearRatio > 0.05f ? metrics.effectiveGearRatio : 0.5f;
            MaxPropRPM = Mathf.Max(200f, metrics.maxPropRPM);
            float ratedHP = Mathf.Max(100f, metrics.shaftPowerHP);
            // sizeK is 0 at 400 hp or less and reaches 1 at about 16000 hp, a 1.6-decade span,
            // scaling crank and catch times.
            float sizeK = Mathf.Clamp01(Mathf.Log10(ratedHP / 400f) / 1.6f);
            if (Turboprop)
            {
                IdleN = 0.7f;
                IdlePropRPM = IdleN * MaxPropRPM;
                CrankPropRPM = 0.13f * MaxPropRPM;
                _crankTime = 2.8f + 2.2f * sizeK;
                _catchTime = 5.5f + 8f * sizeK;
            }
            else
            {
                bool isInline = m.architectureIndex == 1;
                float idleRef = isInline ? 620f : 700f;
                float crankRef = Mathf.Lerp(190f, 110f, sizeK);
                // Idle and crank references are crankshaft speeds, converted to propeller RPM
                // through the gear ratio.
                IdlePropRPM = idleRef * GearRatio;
                CrankPropRPM = crankRef * GearRatio;
                _crankTime = 2.2f + 1.8f * sizeK;
                _catchTime = 1.6f + 1f * sizeK;
            }
        }

        public void SetRunning(float propRPM)
        {
            // PhaseTime is set to 30 so the just-settled roughness term in TickRunning starts at
            // zero.
            Phase = EnginePhase.Running; PhaseTime = 30f; Firing = 1f; Starter = 0f;
            StarterEngaged = false; Igniters = false; Warmth = 1f; Roughness = 0f;
            _caught = true;
            SeqPropRPM = propRPM;
            CoreN = Turboprop ? Mathf.Max(IdleN, propRPM / MaxPropRPM) : 0f;
        }

        public int TakeEvents() { int e = _events; _events = 0; return e; }

        /// <summary>Spin-down rate while the engine is off; turbines coast far longer than pistons.</summary>
        public float OffDecel(float propRPM) => Turboprop ? 4f + 0.035f * propRPM : 45f + 0.35f * propRPM;
        float RandomRange(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

        /// <param name="dt">seconds this frame</param>
        /// <param name="ignition">switch/cross-feed state from the caller</param>
        /// <param name="liveRPM">current propeller(+core) RPM for hand-off decisions</param>
        public void Tick(float dt, bool ignition, float liveRPM)
        {
            if (dt <= 0f) return;
            PhaseTime += dt;

            // Ignition off overrides every phase, including a start in progress.
            if (!ignition) { TickOff(dt, liveRPM); return; }

            switch (Phase)
            {
                case EnginePhase.Off:
                    // The lower of the two RPMs seeds the start so a stale sequence value cannot
                    // inflate it.
                    Begin(Mathf.Min(liveRPM, SeqPropRPM));
                    return;
                case EnginePhase.Cranking:
                    if (Turboprop) TurbineCrank(); else PistonCrank(dt);
                    return;
                case EnginePhase.Catching:
                    if (Turboprop) TurbineAccelerate(dt); else PistonCatch(dt);
                    return;
                default:
                    TickRunning(dt, liveRPM);
                    return;
            }
        }

        void TickOff(float dt, float liveRPM)
        {
            if (Phase != EnginePhase.Off) { Phase = EnginePhase.Off; PhaseTime = 0f; _events |= EvShutdown;
                // The stop callout is armed only if a piston was turning above half its cranking
                // speed when shut down.
                _stopArmed = !Turboprop && Mathf.Max(liveRPM, SeqPropRPM) > CrankPropRPM * 0.5f; }
            Starter = Mathf.MoveTowards(Starter, 0f, dt * 1.5f);
            StarterEngaged = false; Igniters = false;
            Firing = Mathf.MoveTowards(Firing, 0f, dt * (Turboprop ? 1.5f : 5f));
            Roughness = 0f;
            if (Turboprop)
            {
                float spool = CoreN / 7f + 0.002f; // N1 coast-down
                // Core N1 coasts down but never below the value implied by the actual propeller
                // RPM.
                CoreN = Mathf.Max(Mathf.Max(0f, CoreN - spool * dt), Mathf.Clamp01(liveRPM / MaxPropRPM));
            }
            SeqPropRPM = liveRPM;
            Warmth = Mathf.Max(0f, Warmth - dt / 900f); // cold-soak over ~15 min off
            // One-shot stop callout when a rotating engine has wound down. Piston only.
            if (_stopArmed && liveRPM < 8f) { _stopArmed = false; _events |= EvPropStopped; }
        }
        bool _stopArmed;

        void Begin(float liveRPM)
        {
            // A supplied seed replaces the generator for the whole start so the same seed
            // reproduces the same start.
            if (StartSeed != null) _rng = new System.Random(StartSeed());
            Phase = EnginePhase.Cranking; PhaseTime = 0f;
            _caught = false; StarterEngaged = false;
            SeqPropRPM = liveRPM;
            float cold = 1f - Warmth;
            if (Turboprop)
            {
                CoreN = Mathf.Max(CoreN, Mathf.Clamp01(liveRPM / MaxPropRPM));
                _crankHold = _crankTime * RandomRange(0.9f, 1.15f);
                _catchDur = _catchTime * RandomRange(0.9f, 1.1f);
                _lightN = 0.13f; // light-off point
                // A rotor still above 25% N1 skips cranking and lights from that speed.
                if (CoreN >= 0.25f) // warm HP rotor: straight to lightoff
                {
                    Phase = EnginePhase.Catching;
                    _lightN = CoreN;            // lights from the retained rotor speed
                    _catchDur *= 0.5f;          // warm-end light-off is quicker than a cold spool
                    Igniters = true; _events |= EvLightOff;
                }
            }
            else
            {
                float coldF = Mathf.Lerp(0.55f, 1.25f, cold);
                _crankHold = _crankTime * RandomRange(0.75f, 1.3f) * coldF;
                _catchDur = _catchTime * RandomRange(0.85f, 1.25f) * Mathf.Lerp(0.7f, 1.15f, cold);
                // Cold engines stumble more often: 15% chance when hot, 45% when fully cold, at
                // 30–60% of the catch.
                _stumbleAt = RandomRange(0f, 1f) < 0.15f + 0.3f * cold ? RandomRange(0.3f, 0.6f) : -1f;
                _nextCough = RandomRange(0.05f, 0.25f);
                Firing = 0f;
                _windmillRPM = 0f;
                // From 1.8× cranking speed a piston skips cranking and goes straight to catching.
                if (liveRPM >= CrankPropRPM * 1.8f)
                {
                    // Windmilling start: the propeller is already turning fast enough to skip cranking.
                    Phase = EnginePhase.Catching; _catchDur *= 0.45f; _stumbleAt = -1f;
                    _windmillRPM = liveRPM; // in-flight restart: rotor speed is already high
                }
            }
        }

        void PistonCrank(float dt)
        {
            if (!StarterEngaged)
            {
                Starter = Mathf.MoveTowards(Starter, 1f, dt / StarterSpinUp);
                SeqPropRPM = Mathf.MoveTowards(SeqPropRPM, 0f, dt * 40f);
                // The starter engages only after its spin-up time; until then the propeller is
                // allowed to coast down.
                if (PhaseTime >= StarterSpinUp) { StarterEngaged = true; _events |= EvStarterEngage; }
                return;
            }
            Starter = Mathf.MoveTowards(Starter, 0.72f, dt * 0.8f);
            SeqPropRPM = Mathf.MoveTowards(SeqPropRPM, CrankPropRPM, CrankPropRPM / 0.7f * dt);
            // PhaseTime keeps counting across the spin-up, so cranking lasts spin-up plus the
            // crank hold.
            if (PhaseTime >= StarterSpinUp + _crankHold) { Phase = EnginePhase.Catching; PhaseTime = 0f; }
        }

        void PistonCatch(float dt)
        {
            float t = Mathf.Clamp01(PhaseTime / Mathf.Max(0.1f, _catchDur));
            float ramp = t * t * (3f - 2f * t);
            // During a stumble the firing target drops to 35% for a quarter of the catch window.
            if (_stumbleAt > 0f && t > _stumbleAt && t < _stumbleAt + 0.25f) ramp *= 0.35f;
            Firing = Mathf.MoveTowards(Firing, ramp, dt * 2.5f);
            if (Firing > 0.65f) StarterEngaged = false; // starter lets go once hot
            Starter = StarterEngaged ? Mathf.MoveTowards(Starter, 0.72f, dt) : Mathf.MoveTowards(Starter, 0f, dt * 1.2f);
            // Coughs: ragged RPM pulses, denser as firing takes over.
            if (Firing < 0.9f)
            {
                _nextCough -= dt;
                if (_nextCough <= 0f)
                {
                    _events |= EvCough;
                    SeqPropRPM += CrankPropRPM * RandomRange(0.25f, 0.6f) * (1f - Firing);
                    // The cough interval shrinks from 0.45 s to 0.08 s as firing rises, each with
                    // ±40% jitter.
                    _nextCough = Mathf.Lerp(0.45f, 0.08f, Firing) * RandomRange(0.6f, 1.4f);
                }
            }
            if (!_caught && Firing > 0.55f) { _caught = true; _events |= EvCatch; }
            // Prop speed: starter-driven until firing is solid, then rides up to idle.
            // A windmill start holds the propeller's own speed as a floor.
            float cranked = Mathf.Max(StarterEngaged ? CrankPropRPM : 0f, _windmillRPM);
            // At full firing the target is 1.3× idle RPM, an overshoot that the running dynamics
            // pull back.
            float target = Mathf.Max(cranked, CrankPropRPM + (IdlePropRPM * 1.3f - CrankPropRPM) * Mathf.Pow(Firing, 1.5f));
            SeqPropRPM += (target - SeqPropRPM) * (1f - Mathf.Exp(-dt / 0.45f));
            Roughness = 1f - Firing;

            // Running is entered only when the window has elapsed and firing has actually reached
            // near 1, so a stumble can extend the catch.
            if (t >= 1f && Firing > 0.97f)
            {
                Phase = EnginePhase.Running; PhaseTime = 0f;
                // A fresh generator stops a seeded start from also fixing the misfire pattern
                // while running.
                _rng = NewRng();
            }
        }

        float _lightN = 0.13f;

        void TurbineCrank()
        {
            StarterEngaged = true;
            Starter = Mathf.Clamp01(PhaseTime / 0.8f);
            float t = Mathf.Clamp01(PhaseTime / Mathf.Max(0.1f, _crankHold));
            // Dividing by 0.9502 (1 − e^-3) makes CoreN reach exactly _lightN when t reaches 1.
            CoreN = Mathf.Max(CoreN, _lightN * (1f - Mathf.Exp(-3f * t)) / 0.9502f);
            Igniters = CoreN > 0.05f;
            SeqPropRPM = CoreN * MaxPropRPM;
            // The light-off speed is recorded so acceleration ramps from where cranking actually
            // ended.
            if (t >= 1f) { Phase = EnginePhase.Catching; PhaseTime = 0f; _lightN = CoreN; _events |= EvLightOff; }
        }

        void TurbineAccelerate(float dt)
        {
            float t = Mathf.Clamp01(PhaseTime / Mathf.Max(0.1f, _catchDur));
            Firing = Mathf.MoveTowards(Firing, 1f, dt * 1.2f);
            // Accel: fast early, settles onto idle.
            float ease = 1f - (1f - t) * (1f - t);
            // Max keeps CoreN from dropping if it is already above the ramp value.
            CoreN = Mathf.Max(CoreN, _lightN + (IdleN - _lightN) * ease);
            Igniters = CoreN < 0.45f; // igniters drop once burn is self-sustaining
            if (CoreN > 0.5f) { StarterEngaged = false; Starter = Mathf.MoveTowards(Starter, 0f, dt * 0.6f); }
            else Starter = Mathf.MoveTowards(Starter, 1f, dt);
            SeqPropRPM = CoreN * MaxPropRPM;
            Roughness = 0f;

            if (t >= 1f)
            {
                Phase = EnginePhase.Running; PhaseTime = 0f;
                _rng = NewRng();
            }
        }

        void TickRunning(float dt, float liveRPM)
        {
            StarterEngaged = false; Igniters = false;
            Starter = Mathf.MoveTowards(Starter, 0f, dt * 0.8f);
            Firing = Mathf.MoveTowards(Firing, 1f, dt * 2f);
            Warmth = Mathf.Min(1f, Warmth + dt / (Turboprop ? 60f : 120f));
            SeqPropRPM = liveRPM;

            if (Turboprop)
            {
                // Core speed tracks propeller load but is held between idle and 105%.
                float target = Mathf.Clamp(liveRPM / MaxPropRPM, IdleN, 1.05f);
                CoreN += (target - CoreN) * (1f - Mathf.Exp(-dt / 1.2f));
                Roughness = 0f;
                return;
            }

            float cold = 1f - Warmth;
            float load = Mathf.Clamp01(liveRPM / MaxPropRPM);
            // Rough while cold at low load, and briefly right after the engine settles.
            float coldMis = Mathf.Pow(cold, 1.5f);
            float settling = Mathf.Clamp01(1f - PhaseTime / 6f);
            // Cold roughness fades with load; the settling term adds 0.5 at entry to Running and
            // is gone after 6 s.
            Roughness = Mathf.Clamp01(0.7f * coldMis * (1f - 0.8f * load) + 0.5f * settling);

            // Occasional one-shot misfire callout, more likely the rougher the engine runs.
            if (Roughness > 0.08f && (float)_rng.NextDouble() < 1.4f * Roughness * dt)
                _events |= EvMisfire;
        }
    }
}
