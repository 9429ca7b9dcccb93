/*
 * Builds a tree of Unity audio sources for one propeller engine and drives them from per-frame
 * engine state. Init or InitPreview must run first to create the sources. Configure then picks the
 * clip family and scaling references, and Tick, fed an EngineSoundInput each frame, smooths load,
 * drift and misfire state and pushes volume, pitch and cutoff into each loop layer through Set,
 * which starts or stops that layer's source. Flight instances share a static registry that lets
 * engines on one vessel spread their loop start points, follow one engine's pitch drift, stagger
 * one-shots and split audio priority.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    // Engine + propeller sound for one module, all loops on their own game objects under one root so
    // it works both in flight and in the editor preview. Piston engines crossfade idle/mid/high loops
    // with on-load and off-load variants, plus crank rattle and blower whine; turboprops use whine,
    // roar and igniter loops. The prop adds a main tone, a tip rasp and a slow swish, over a shared
    // wind bed. Recorded one-shots (cough, pop, backfire, starter engage, light-off, stop) play
    // through a small round-robin of sources, a separate source plays the prop strike. Everything is
    // scaled by the game's ship volume, muffled with distance and Doppler-shifted against the active
    // vessel.
    public class PropellerAudio
    {
        /// <summary>
        /// Registry of flight instances in registration order: Init adds, Destroy removes, the
        /// preview is never added. That order decides the pitch leader and each engine's one-shot
        /// slot.
        /// </summary>
        static readonly List<PropellerAudio> Instances = new List<PropellerAudio>();
        /// <summary>
        /// Shared scratch list of loop positions (0..1 of the clip) of other engines on the vessel,
        /// refilled by each CollectPeerPositions call.
        /// </summary>
        static readonly List<float> PeerPositions = new List<float>();
        /// <summary>
        /// Cached scene listener; when it is missing or disabled, ListenerTransform searches for it
        /// again at most once every 2 s of unscaled time.
        /// </summary>
        static AudioListener listener;
        static float listenerCheck;

        const string SoundPath = "ROPlanesPlus/Sounds/";
        /// <summary>
        /// Piston loop pitch is crankHz divided by the layer's reference, so crankHz 1600 plays the
        /// mid loops at pitch 1.0 and the high loops at about 0.62.
        /// </summary>
        const float IdleRef = 800f, MidRef = 1600f, HighRef = 2600f;
        /// <summary>
        /// Divisor for cylinder count: crankHz = rpm * cylinders / refCylinders, so a 9-cylinder
        /// radial at 2000 rpm gives 2000 * 9 / 18 = 1000.
        /// </summary>
        const float RadialRefCylinders = 18f, InlineRefCylinders = 12f;
        /// <summary>
        /// Wind pitch is 0.55 + 0.45 * speed / 120, which is 1.0 at 120; crank pitch is impulses
        /// per second / 20; blower pitch is rpm / 2600 times the boost pitch.
        /// </summary>
        const float WindRefSpeed = 120f, CrankRefHz = 20f, SuperRefRPM = 2600f;
        const float PropRefBPF = 80f, SwishRefBPF = 8f;   // blade-passing-frequency scaling references
        const float HalfPi = Mathf.PI * 0.5f;

        /// <summary>
        /// One looping sound: its source, its low-pass filter, and a volume ramped by Set before
        /// the per-frame multipliers are applied.
        /// </summary>
        class Layer
        {
            public AudioSource src;
            public AudioLowPassFilter lpf;
            /// <summary>
            /// Ramped level 0..1 that moves toward the target at a fixed rate; the source volume is
            /// this times instantMul and master.
            /// </summary>
            public float vol;
            public int alignDivisions;   // > 0: a fresh loop start must also be multiples of 1/this along the loop
        }

        GameObject root;
        Part part;
        bool preview, paused;

        Layer eIdle, eMid, eMidOff, eHigh, eHighOff, crank, starter;
        Layer super, tWhine, tRoar, igniter;
        Layer pMain, pRasp, pSwish;
        Layer wind;
        Layer[] all;
        /// <summary>
        /// Four reusable one-shot sources used in turn; nextShot is the next one to take, so a
        /// fifth shot cuts off the oldest.
        /// </summary>
        AudioSource[] shots;
        AudioLowPassFilter[] shotLpf;
        int nextShot;
        AudioClip coughClip, popClip, backfireClip, engageClip, stopClip, strikeClip, strikeWaterClip, lightClip;

        int bladesTotal = 4, cylinders = 18;
        bool turboprop, supercharged;
        float refCylinders = RadialRefCylinders;
        float maxEngineRPM = 2700f;

        // random drift, misfire and pop state
        float driftGain, driftGainTarget, driftPitch, driftPitchTarget, driftProp, driftPropTarget, driftTimer;
        /// <summary>
        /// load follows the input with a 0.2 s time constant and loadSlow follows load with 1.2 s;
        /// a throttle chop shows as loadSlow well above load.
        /// </summary>
        float load, loadSlow;
        /// <summary>
        /// dip is the current misfire volume cut, held for dipTime seconds at dipDepth; wobble is a
        /// random walk in -1..1 that bends piston pitch.
        /// </summary>
        float overrun, dip, dipTime, dipDepth, wobble;
        /// <summary>
        /// Seconds left in the afterfire pop window, set to 2.5 s and counted down in TickPiston.
        /// </summary>
        float afterfire;
        /// <summary>
        /// Exhaust pops from afterfire, overrun and shutdown since the last TakePops.
        /// </summary>
        int pops;
        /// <summary>
        /// Pops still pending after a piston shutdown, and the delay before the next one.
        /// </summary>
        int shutdownPops;
        float shutdownTimer;
        /// <summary>
        /// Output level: ship volume at Build so early one-shots are audible, then recomputed every
        /// Tick from ship volume, air pressure and view.
        /// </summary>
        float master;

        // smoothed Doppler factor
        float doppler = 1f;
        float cutoff = 22000f;               // current shared muffling cutoff (for the shot one-shots)

        /// <summary>
        /// Flight setup; registering here is what lets this engine see, and be seen by, the others
        /// on its vessel.
        /// </summary>
        public void Init(Part part)
        {
            this.part = part;
            Build(part.transform, false);
            Instances.Add(this);
        }

        /// <summary>
        /// Editor setup: unregistered and 2D, so peer offsets, leader and slot all resolve to this
        /// instance alone.
        /// </summary>
        public void InitPreview(Transform parent)
        {
            Build(parent, true);
        }

        /// <summary>
        /// preview must be stored before any MakeSource call reads it, and root must exist before
        /// the layers are parented to it.
        /// </summary>
        void Build(Transform parent, bool preview)
        {
            this.preview = preview;
            master = GameSettings.SHIP_VOLUME;
            root = new GameObject("ROPP_EngineAudio");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;

            // The piston loops start without a clip; Set skips clipless layers, so they stay
            // silent until Configure assigns one.
            eIdle = MakeLayer("idle", null);
            eMid = MakeLayer("mid", null);
            eMidOff = MakeLayer("midOff", null);
            eHigh = MakeLayer("high", null);
            eHighOff = MakeLayer("highOff", null);
            wind = MakeLayer("wind", "wind");
            crank = MakeLayer("crank", "piston_crank");
            starter = MakeLayer("starter", "starter_whine");
            super = MakeLayer("blower", "supercharger_whine");
            // With one division the only candidate is the first playing copy's own position, so a
            // second blower on the vessel starts exactly in step with it.
            super.alignDivisions = 1;

            tWhine = MakeLayer("whine", "turbine_whine");
            tRoar = MakeLayer("roar", "turbine_roar");
            igniter = MakeLayer("igniter", "turbine_igniter");

            pMain = MakeLayer("prop", "prop_loop");
            pRasp = MakeLayer("rasp", "prop_rasp");
            pSwish = MakeLayer("swish", "prop_swish");

            // Order of this array is the order for stopping, pausing, priority changes and the
            // peer scan; wind is included here but skipped by PropStrike.
            all = new Layer[] { eIdle, eMid, eMidOff, eHigh, eHighOff, crank, starter, super,
                                tWhine, tRoar, igniter, pMain, pRasp, pSwish, wind };

            shots = new AudioSource[4];
            shotLpf = new AudioLowPassFilter[4];
            for (int i = 0; i < shots.Length; i++)
            {
                GameObject go = new GameObject("ROPP_Shot" + i);
                go.transform.SetParent(root.transform, false);
                shots[i] = MakeSource(go, false);
                shots[i].priority = 80;   // one-shots rank just below the loop layers
                shotLpf[i] = go.AddComponent<AudioLowPassFilter>();
                shotLpf[i].cutoffFrequency = 22000f;
            }

            GameObject strikeGo = new GameObject("ROPP_Strike");
            strikeGo.transform.SetParent(root.transform, false);
            strikeSrc = MakeSource(strikeGo, false);
            // Priority 0 is Unity's highest, and this source is outside all and shots, so neither
            // Configure nor UpdatePriority changes its settings.
            strikeSrc.priority = 0;
            // A minDistance of 30 keeps the strike at full level further out than the engine
            // loops, which Configure sets to 6 to 14.
            strikeSrc.minDistance = 30f;

            coughClip = Clip("piston_cough");
            popClip = Clip("exhaust_pop");
            backfireClip = Clip("backfire");
            engageClip = Clip("starter_engage");
            stopClip = Clip("prop_stop");
            strikeClip = Clip("prop_strike");
            strikeWaterClip = Clip("prop_strike_water");
            lightClip = Clip("turbine_lightoff");
        }

        /// <summary>
        /// Every layer gets its own child object so its source and low-pass filter apply to that
        /// sound only.
        /// </summary>
        Layer MakeLayer(string name, string clip)
        {
            GameObject go = new GameObject("ROPP_" + name);
            go.transform.SetParent(root.transform, false);
            Layer l = new Layer();
            l.src = MakeSource(go, true);
            l.lpf = go.AddComponent<AudioLowPassFilter>();
            l.lpf.cutoffFrequency = 22000f;
            if (clip != null)
                l.src.clip = Clip(clip);
            return l;
        }

        /// <summary>
        /// Preview sources are 2D (spatialBlend 0), flight sources are 3D with logarithmic rolloff
        /// from 8 to 3000 m; all start silent and stopped.
        /// </summary>
        AudioSource MakeSource(GameObject go, bool loop)
        {
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            src.spatialBlend = preview ? 0f : 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 8f;
            src.maxDistance = 3000f;
            src.dopplerLevel = 0f;                       // Doppler applied as an explicit pitch factor
            src.volume = 0f;
            src.priority = 64;
            return src;
        }

        /// <summary>
        /// A missing database returns null; every caller treats a null clip as absent sound (Set
        /// and PlayShot simply return).
        /// </summary>
        static AudioClip Clip(string name)
        {
            if (GameDatabase.Instance == null) return null;
            return GameDatabase.Instance.GetAudioClip(SoundPath + name);
        }

        /// <summary>
        /// A null or unchanged clip keeps the current one; a playing layer is restarted on the new
        /// clip through StartLoop, so it gets a fresh peer-aware start point.
        /// </summary>
        void SetClip(Layer l, string name)
        {
            AudioClip c = Clip(name);
            if (c == null || l.src.clip == c) return;
            bool wasPlaying = l.src.isPlaying;
            l.src.clip = c;
            if (wasPlaying)
                StartLoop(l);
        }

        // every loop layer starts at a random point, picked to lie as far as possible from the
        // positions of the same clip already playing on the vessel's other engines, so they never
        // run sample-aligned.
        // a layer with alignDivisions > 0 (the blower) instead starts a multiple of 1/N along its loop
        // away from a playing copy, so the copies stay in step
        void StartLoop(Layer l)
        {
            // Play is called before the start point is set; clips of one sample or none keep the
            // default position. For free layers, 24 random candidates are scored by their circular
            // distance to the nearest peer position and the best kept: with peers at 0.1 and 0.6,
            // candidate 0.35 scores 0.25, candidate 0.9 scores 0.2.
            AudioSource src = l.src;
            src.Play();
            if (src.clip == null || src.clip.samples <= 1) return;
            int n = src.clip.samples;
            float pos = Random.value;
            CollectPeerPositions(src.clip);
            if (PeerPositions.Count > 0)
            {
                bool aligned = l.alignDivisions > 0;
                // Aligned layers try at most min(N, 64) offsets, all stepped from the first peer
                // found, not from every peer.
                int tries = aligned ? Mathf.Min(l.alignDivisions, 64) : 24;
                float best = -1f;
                for (int i = 0; i < tries; i++)
                {
                    float cand = aligned
                        ? Mathf.Repeat(PeerPositions[0] + (float)Random.Range(0, l.alignDivisions) / l.alignDivisions, 1f)
                        : Random.value;
                    float score = 1f;
                    for (int p = 0; p < PeerPositions.Count; p++)
                    {
                        float d = Mathf.Abs(cand - PeerPositions[p]);
                        score = Mathf.Min(score, Mathf.Min(d, 1f - d));
                    }
                    if (score > best) { best = score; pos = cand; }
                }
            }
            // Random.value can reach 1, so the sample index is clamped to n - 1 to stay inside the
            // clip.
            src.timeSamples = Mathf.Clamp((int)(pos * n), 0, n - 1);
        }

        /// <summary>
        /// Only other registered engines on the same vessel count, and only their sources that are
        /// playing the very same clip object; the preview or a vessel-less part gets an empty list,
        /// which leaves StartLoop with its plain random point.
        /// </summary>
        void CollectPeerPositions(AudioClip clip)
        {
            PeerPositions.Clear();
            if (preview || part == null || part.vessel == null) return;
            for (int e = 0; e < Instances.Count; e++)
            {
                PropellerAudio other = Instances[e];
                if (other == this || other.all == null || other.part == null) continue;
                if (other.part.vessel != part.vessel) continue;
                for (int k = 0; k < other.all.Length; k++)
                {
                    AudioSource s = other.all[k].src;
                    if (s != null && s.clip == clip && s.isPlaying)
                        PeerPositions.Add((float)s.timeSamples / clip.samples);
                }
            }
        }

        // the first registered engine on the vessel leads; the preview or an instance without a
        // vessel leads itself
        PropellerAudio PitchLeader()
        {
            // Destroyed instances leave the registry, and the root check also skips any entry
            // without a built source tree.
            if (preview || part == null || part.vessel == null) return this;
            for (int e = 0; e < Instances.Count; e++)
            {
                PropellerAudio c = Instances[e];
                if (c.root != null && c.part != null && c.part.vessel == part.vessel)
                    return c;
            }
            return this;
        }

        #region commands

        /// <summary>
        /// Does nothing before Build or after Destroy. Contra-rotating sets count both rows of
        /// blades, a piston engine has at least 4 cylinders and a turboprop 0. Max rpm comes from
        /// the AJE data when it is above 100, otherwise from the module with a floor of 1500.
        /// </summary>
        public void Configure(ModuleProceduralPropeller m, PropellerPerformanceMetrics metrics)
        {
            if (root == null) return;
            turboprop = m.IsTurboprop;
            bladesTotal = m.isContraRotating ? m.bladeCount * 2 : m.bladeCount;
            cylinders = turboprop ? 0 : Mathf.Max(4, PropellerPhysicsEngine.CylinderCount(m));
            maxEngineRPM = metrics.aje != null && metrics.aje.maxRPM > 100.0
                ? (float)metrics.aje.maxRPM : Mathf.Max(1500f, m.maxEngineRPM);
            // Any aspiration index other than 0 counts as supercharged, and turboprops never are.
            supercharged = !turboprop && m.aspirationIndex != 0;

            // Architecture 0 selects the radial clips and an 18-cylinder reference; every other
            // value uses the inline clips and 12.
            bool radial = m.architectureIndex == 0;
            refCylinders = radial ? RadialRefCylinders : InlineRefCylinders;
            string fam = radial ? "radial" : "vinline";
            SetClip(eIdle, fam + "_idle");
            SetClip(eMid, fam + "_mid");
            SetClip(eMidOff, fam + "_mid_off");
            SetClip(eHigh, fam + "_high");
            SetClip(eHighOff, fam + "_high_off");

            // larger engines are heard at full level from further away
            float lg = Mathf.Clamp01(Mathf.Log10(Mathf.Max(100f, metrics.shaftPowerHP) / 400f) / 1.6f);
            float minDist = 6f + 8f * lg;
            for (int i = 0; i < all.Length; i++)
                all[i].src.minDistance = minDist;
            for (int i = 0; i < shots.Length; i++)
                shots[i].minDistance = minDist;
        }

        /// <summary>
        /// ev is a bit mask, so one call can fire several one-shots, each taking the next
        /// round-robin source. A piston shutdown only schedules 1 to 3 pops (the int upper bound is
        /// exclusive), which TickShutdownPops plays later.
        /// </summary>
        public void OnSequenceEvents(int ev)
        {
            if ((ev & EngineStartSequence.EvStarterEngage) != 0)
                PlayShot(engageClip, 0.75f, Random.Range(0.95f, 1.05f));
            if ((ev & EngineStartSequence.EvCough) != 0)
                PlayShot(coughClip, Random.Range(0.65f, 1.0f), Random.Range(0.85f, 1.15f));
            if ((ev & EngineStartSequence.EvLightOff) != 0)
                PlayShot(lightClip, 0.9f, Random.Range(0.95f, 1.05f));
            if ((ev & EngineStartSequence.EvMisfire) != 0)
                PlayShot(popClip, Random.Range(0.3f, 0.6f), Random.Range(0.9f, 1.2f));
            if ((ev & EngineStartSequence.EvShutdown) != 0 && !turboprop)
            {
                shutdownPops = Random.Range(1, 4);
                shutdownTimer = Random.Range(0.05f, 0.15f);
            }
            if ((ev & EngineStartSequence.EvPropStopped) != 0)
                PlayShot(stopClip, 0.7f, Random.Range(0.9f, 1.1f));
        }

        public void Backfire()
        {
            PlayShot(backfireClip, 1f, Random.Range(0.92f, 1.08f));
        }

        // name and length of the strike clip, or MISSING when it is not installed
        public string StrikeClipName(bool water)
        {
            AudioClip c = water ? strikeWaterClip : strikeClip;
            return c == null ? "MISSING" : c.name + " (" + c.length.ToString("F1") + " s)";
        }

        // prop strike: silences every loop layer but the wind and plays the strike one-shot on its
        // own audio source
        public void PropStrike(bool water)
        {
            if (all != null)
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != wind)
                    {
                        all[i].vol = 0f;
                        all[i].src.volume = 0f;
                        all[i].src.Stop();
                    }
            shutdownPops = 0;
            afterfire = 0f;
            overrun = 0f;
            AudioClip clip = water ? strikeWaterClip : strikeClip;
            if (strikeSrc == null || clip == null || paused) return;
            strikeSrc.Stop();
            strikeSrc.clip = clip;
            strikeSrc.pitch = Random.Range(0.94f, 1.06f);
            // Taking the larger of master and half the ship volume keeps the strike audible when
            // master is low or 0, as in thin air or high time warp.
            strikeSrc.volume = Mathf.Clamp01(Mathf.Max(master, 0.5f * GameSettings.SHIP_VOLUME));
            strikeSrc.Play();
        }

        // exhaust-pop count since the last call
        public int TakePops()
        {
            int n = pops;
            pops = 0;
            return n;
        }

        AudioSource strikeSrc;

        /// <summary>
        /// The source taken is stopped and reused, and the pitch includes the current Doppler
        /// factor. Engines are staggered by slot: slot 2 waits 0.14 s plus up to 0.04 s, slots
        /// above 6 share the 0.42 s delay, and a delay under 0.001 s plays at once.
        /// </summary>
        void PlayShot(AudioClip clip, float vol, float pitch)
        {
            if (shots == null || clip == null || paused) return;
            int idx = nextShot;
            nextShot = (nextShot + 1) % shots.Length;
            AudioSource src = shots[idx];
            src.Stop();
            src.clip = clip;
            src.pitch = Mathf.Clamp(pitch * doppler, 0.1f, 3f);
            src.volume = Mathf.Clamp01(vol * master);
            shotLpf[idx].cutoffFrequency = cutoff;
            int slot = Mathf.Min(VesselSlot(), 6);
            float delay = slot * 0.07f + Random.Range(0f, 0.04f);
            if (delay > 0.001f) src.PlayDelayed(delay);
            else src.Play();
        }

        // the leading engine of a vessel (and the preview) keeps the higher audio priority
        void UpdatePriority(bool lead)
        {
            // Lower numbers win in Unity: the lead uses 64 for loops and 80 for shots, followers
            // 160 and 170. The strike source is left untouched.
            int state = preview || lead ? 1 : 2;
            if (state == priorityState || all == null) return;
            priorityState = state;
            int loopP = state == 1 ? 64 : 160;
            int shotP = state == 1 ? 80 : 170;
            for (int i = 0; i < all.Length; i++)
                if (all[i].src != null) all[i].src.priority = loopP;
            for (int i = 0; i < shots.Length; i++)
                if (shots[i] != null) shots[i].priority = shotP;
        }

        /// <summary>
        /// 0 until the first UpdatePriority call, so that call always applies; then 1 for lead or
        /// preview, 2 for followers.
        /// </summary>
        int priorityState;

        // index of this engine among the vessel's propeller engines, used to stagger one-shots so
        // several engines do not fire them at the same instant
        int VesselSlot()
        {
            // Counts built same-vessel engines registered before this one, so the pitch leader
            // gets slot 0.
            if (preview || part == null || part.vessel == null) return 0;
            int slot = 0;
            for (int i = 0; i < Instances.Count; i++)
            {
                PropellerAudio c = Instances[i];
                if (c == this) return slot;
                if (c.root != null && c.part != null && c.part.vessel == part.vessel) slot++;
            }
            return slot;
        }

        public void SetPaused(bool paused)
        {
            // Pause keeps each source's playback position for UnPause; the stored flag also makes
            // Tick, PlayShot and PropStrike return early.
            this.paused = paused;
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
                PauseSource(all[i].src, paused);
            for (int i = 0; i < shots.Length; i++)
                PauseSource(shots[i], paused);
            PauseSource(strikeSrc, paused);
        }

        static void PauseSource(AudioSource s, bool paused)
        {
            if (s == null) return;
            if (paused) s.Pause();
            else s.UnPause();
        }

        public void StopAll()
        {
            // Unlike PropStrike this also stops the wind and resets load, so the next Tick ramps
            // every layer up from silence.
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                all[i].vol = 0f;
                all[i].src.volume = 0f;
                all[i].src.Stop();
            }
            for (int i = 0; i < shots.Length; i++)
                shots[i].Stop();
            if (strikeSrc != null) strikeSrc.Stop();
            shutdownPops = 0;
            afterfire = 0f;
            overrun = 0f;
            load = loadSlow = 0f;
        }

        public void Destroy()
        {
            // Leaving the registry first stops other engines from using this one as peer, leader
            // or slot; the nulled fields make later Tick, Configure, SetPaused and StopAll calls
            // return at once.
            Instances.Remove(this);
            if (root != null)
                Object.Destroy(root);
            root = null;
            all = null;
            shots = null;
        }

        #endregion

        #region per-frame

        public void Tick(float dt, EngineSoundInput s)
        {
            // Steps run in a fixed order: view and geometry, master level, muffling, load
            // smoothing, misfire and drift, leader sync, then the layers, which read all of that
            // state.
            if (root == null || paused || dt <= 0f) return;

            bool driverView = false, muted = false;
            float cosA = 0.3f, dist = 12f, targetDoppler = 1f;
            if (!preview)
            {
                // Sound is muted only during high-mode time warp faster than 1x.
                muted = TimeWarp.CurrentRate > 1f && TimeWarp.WarpMode == TimeWarp.Modes.HIGH;
                driverView = CameraManager.Instance != null && (
                    CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA ||
                    CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.Internal);
                Geometry(out cosA, out dist, out targetDoppler);
            }
            // Doppler eases toward its target with a 0.15 s time constant: at dt 0.02 it covers 1
            // - e^-0.133 ≈ 12.5% of the gap per frame.
            this.doppler += (targetDoppler - this.doppler) * (1f - Mathf.Exp(-dt / 0.15f));
            float sinA = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));
            // off-axis listening: side and rear positions hear more, forward is the quietest angle
            float wProp = 0.62f + 0.38f * sinA + 0.15f * Mathf.Max(0f, -cosA); // prop
            float wExh = 0.72f + 0.22f * sinA + 0.22f * Mathf.Max(0f, -cosA);  // piston exhaust
            float wFront = 0.55f + 0.55f * Mathf.Max(0f, cosA);                // blower and turbine whine
            float wRear = 0.6f + 0.5f * Mathf.Max(0f, -cosA);                  // turbine roar
            // Inside the cockpit the angle terms are replaced by fixed weights.
            if (driverView)
            {
                wProp = 0.85f;
                wExh = 1f;
                wFront = 0.7f;
                wRear = 0.8f;
            }

            // Pressure enters as a square root, so a quarter of sea-level pressure still gives
            // half level; cockpit views scale by 0.7 and the preview by 0.85.
            master = GameSettings.SHIP_VOLUME * Mathf.Sqrt(Mathf.Clamp01(s.pressure))
                     * (driverView ? 0.7f : 1f) * (preview ? 0.85f : 1f);
            if (muted) master = 0f;

            // Cutoff falls by a factor of e every 700 m: about 8100 Hz at 700 m, with the 1200 Hz
            // floor reached near 2040 m; cockpit views use a fixed 2400 Hz.
            cutoff = driverView ? 2400f
                : Mathf.Clamp(22000f * Mathf.Exp(-dist / 700f), 1200f, 22000f);

            load += (Mathf.Clamp01(s.load) - load) * (1f - Mathf.Exp(-dt / 0.2f));
            loadSlow += (load - loadSlow) * (1f - Mathf.Exp(-dt / 1.2f));

            // Misfire and drift update before the leader sync, so a follower's own driftPitch and
            // wobble are overwritten by the leader's values.
            UpdateMisfire(dt, s.roughness);
            UpdateDrift(dt);

            // every engine on a vessel follows the leading engine's pitch drift and wobble
            PropellerAudio lead = PitchLeader();
            if (lead != this)
            {
                driftPitch = lead.driftPitch;
                wobble = lead.wobble;
            }
            UpdatePriority(lead == this);

            // wind bed: grows with airspeed, a little louder from the cockpit
            float ws = Mathf.Max(0f, s.windSpeed);
            // Wind level grows as the 1.4 power of speed over 220: 0.75 at 220, about 0.28 at 110.
            // Its pitch is not Doppler-shifted, and it ramps at 2 per second.
            float wTgt = 0.75f * Mathf.Pow(Mathf.Clamp01(ws / 220f), 1.4f) * (driverView ? 1.4f : 1f);
            Set(wind, wTgt, Mathf.Clamp(0.55f + 0.45f * ws / WindRefSpeed, 0.5f, 1.9f), 22000f, dt, 1f, 2f);

            // The family not in use ramps to zero, so a switch made through Configure fades out
            // rather than cutting off.
            if (turboprop)
            {
                TickTurbine(dt, s, wFront, wRear);
                SilencePiston(dt);
            }
            else
            {
                TickPiston(dt, s, wExh, wFront);
                SilenceTurbine(dt);
            }

            // starter electric whine
            Set(starter, Mathf.Pow(Mathf.Clamp01(s.starter), 0.6f) * 0.42f,
                (0.3f + 0.75f * s.starter) * this.doppler, 22000f, dt, 1f, 8f);

            TickProp(dt, s, wProp);
            TickShutdownPops(dt);

            // keep the muffling of playing one-shots current
            for (int i = 0; i < shots.Length; i++)
                if (shots[i].isPlaying)
                    shotLpf[i].cutoffFrequency = cutoff;
        }

        /// <summary>
        /// crankHz sets both the crossfade and the loop pitch, so engines with more cylinders sound
        /// higher at the same rpm.
        /// </summary>
        void TickPiston(float dt, EngineSoundInput s, float wExh, float wFront)
        {
            float rpm = Mathf.Max(0f, s.engineRPM);
            float crankHz = rpm * cylinders / refCylinders;

            // crossfade idle -> mid -> high by firing frequency
            float idleToMid = Smooth(950f, 1350f, crankHz);
            float midToHigh = Smooth(1950f, 2350f, crankHz);
            float aIdle = Mathf.Cos(idleToMid * HalfPi);
            float aMid = Mathf.Sin(idleToMid * HalfPi) * Mathf.Cos(midToHigh * HalfPi);
            float aHigh = Mathf.Sin(idleToMid * HalfPi) * Mathf.Sin(midToHigh * HalfPi);

            float relR = Mathf.Clamp01(rpm / maxEngineRPM);

            // overrun: high rpm with the throttle closed
            float overrunTarget = s.phase == EnginePhase.Running
                ? Smooth(0.42f, 0.75f, relR) * Mathf.Clamp01(1f - load * 3f) : 0f;
            overrun += (overrunTarget - overrun) * (1f - Mathf.Exp(-dt / 0.3f));

            // on-load and off-load variants crossfaded by load
            float body = Smooth(0.1f, 0.6f, load + (s.wep ? 0.2f : 0f));
            float gBody = Mathf.Sin(body * HalfPi);
            float gAir = Mathf.Cos(body * HalfPi);

            float firingQ = Mathf.Pow(Mathf.Clamp01(s.firing), 0.7f);

            float gen = firingQ * (0.72f + 0.28f * load) * (0.75f + 0.25f * relR)
                        * (s.wep ? 1.12f : 1f) * (1f + driftGain) * wExh;
            // Filter cutoff rises with load from about 10100 Hz at load 0 to 22000 Hz at full
            // load; the off-load variants stay unfiltered apart from distance muffling.
            float bright = Mathf.Lerp(5000f, 22000f,
                Mathf.Clamp01(0.3f + 0.7f * load + (s.wep ? 0.1f : 0f)));
            // Wobble bends pitch by up to ±2.5% at roughness 1 and not at all when roughness is 0.
            float pitchMul = (1f + 0.025f * s.roughness * wobble + driftPitch) * doppler;
            // Passed as instantMul, the dip multiplies volume after the ramp, so a misfire cut is
            // heard at once instead of easing in.
            float noDip = 1f - dip;

            Set(eIdle, gen * aIdle, crankHz / IdleRef * pitchMul, bright, dt, noDip);
            Set(eMid, gen * aMid * gBody, crankHz / MidRef * pitchMul, bright, dt, noDip);
            Set(eMidOff, gen * aMid * gAir, crankHz / MidRef * pitchMul, 22000f, dt, noDip);
            Set(eHigh, gen * aHigh * gBody, crankHz / HighRef * pitchMul, bright, dt, noDip);
            Set(eHighOff, gen * aHigh * gAir, crankHz / HighRef * pitchMul, 22000f, dt, noDip);

            // crank rattle while the starter is engaged, fading as the engine catches
            float crankTarget = s.starterEngaged ? 0.85f * (1f - 0.8f * Mathf.Clamp01(s.firing)) : 0f;
            float cyclesPerSec = rpm * cylinders * 0.5f / 60f; // four-stroke firing impulses per second
            Set(crank, crankTarget, cyclesPerSec / CrankRefHz * doppler, 22000f, dt, 1f, 8f);

            float superTarget = supercharged
                ? s.boost * firingQ * (0.25f + 0.75f * load) * 0.3f * wFront : 0f;
            // Boost pitch is floored at 0.3 before it scales the rpm-based pitch.
            Set(super, superTarget, rpm / SuperRefRPM * Mathf.Max(0.3f, s.boostPitch) * doppler,
                   22000f, dt, 1f, 5f);

            // afterfire after a sudden throttle chop at high rpm
            if (s.phase == EnginePhase.Running && relR > 0.55f
                && loadSlow - load > 0.22f && afterfire <= 0f)
                afterfire = 2.5f;
            if (afterfire > 0f)
                afterfire -= dt;
            // popTarget works as pops per second, tested against one random draw per frame: 5 per
            // second at the chop, falling linearly to 0, plus 0.6 at full overrun. With 1.25 s
            // left that is 2.5 per second, a 5% chance in a 0.02 s frame.
            float popTarget = (afterfire > 0f ? 5f * afterfire / 2.5f : 0f) + 0.6f * overrun;
            if (popTarget > 0f && Random.value < popTarget * dt)
            {
                PlayShot(popClip, Random.Range(0.35f, 0.85f), Random.Range(0.85f, 1.2f));
                pops++;
            }
        }

        void TickTurbine(float dt, EngineSoundInput s, float wFront, float wRear)
        {
            // Whine pitch is the core speed fraction itself, floored at 0.08, so a core at 100%
            // plays the clip at pitch 1.
            float coreN = Mathf.Clamp(s.coreN, 0f, 1.1f); // allow a little overspeed
            // rotational whine following core speed
            float whine = Mathf.Pow(Mathf.Clamp01(coreN), 0.75f) * (0.6f + 0.4f * load) * 0.85f * wFront
                          * (1f + driftGain);
            Set(tWhine, whine, Mathf.Max(0.08f, coreN) * (1f + driftPitch) * doppler, 22000f, dt, 1f, 8f);

            // combustion roar
            float roarTarget = Mathf.Pow(Mathf.Clamp01(s.firing), 0.6f)
                * (0.45f + 0.55f * Mathf.Pow(load, 0.8f)) * (0.55f + 0.45f * Mathf.Clamp01(coreN))
                * 0.85f * wRear * (s.reversed ? 1.15f : 1f);
            Set(tRoar, roarTarget, (0.7f + 0.35f * coreN) * doppler,
                   Mathf.Lerp(6000f, 22000f, 0.35f + 0.65f * load), dt, 1f, 8f);

            // The igniter fades at a rate of 20 per second, reaching full volume in about 0.02 s.
            Set(igniter, s.igniters ? 0.45f : 0f, 1f, 22000f, dt, 1f, 20f);
        }

        void TickProp(float dt, EngineSoundInput s, float wProp)
        {
            // blade-passing frequency = total blades (both rows for a contra-rotating set) x RPM
            float bpf = bladesTotal * Mathf.Max(0f, s.propRPM) / 60f;
            float mach = s.tipMach;
            // noise grows with tip Mach
            float machNoise = Mathf.Pow(Mathf.Clamp01((mach - 0.12f) / 0.55f), 1.4f);
            // A feathered prop uses 0.08 at any load; reverse pitch raises the gain by 30%.
            float g = s.feathered ? 0.08f : (0.3f + 0.7f * load) * (s.reversed ? 1.3f : 1f);
            float pitch = Mathf.Clamp(bpf / PropRefBPF, 0.25f, 3f) * doppler;
            float turbGain = turboprop ? 0.8f : 0.5f;

            // main prop tone at blade-passing frequency, louder for a turboprop
            Set(pMain, machNoise * g * 0.8f * turbGain * wProp * (1f + driftProp), pitch, 22000f, dt, 1f, 5f);

            // rasp as the tips approach Mach 1
            float supersonic = Smooth(0.8f, 1.02f, mach);
            float rasp = supersonic * (s.feathered ? 0.1f : 0.35f + 0.65f * load) * 0.65f * wProp;
            Set(pRasp, rasp, pitch, 22000f, dt, 1f, 5f);

            // slow swish at low blade-passing frequencies
            float swish = Smooth(0.7f, 3f, bpf) * (1f - Smooth(14f, 34f, bpf)) * 0.55f * wProp;
            Set(pSwish, swish, Mathf.Clamp(bpf / SwishRefBPF, 0.1f, 3f) * doppler, 22000f, dt, 1f, 5f);
        }

        /// <summary>
        /// At 5 per second a layer at full level fades in 0.2 s; once the product drops below Set's
        /// threshold its source is stopped.
        /// </summary>
        void SilencePiston(float dt)
        {
            Set(eIdle, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(eMid, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(eHigh, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(eMidOff, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(eHighOff, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(crank, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(super, 0f, 1f, 22000f, dt, 1f, 5f);
        }

        void SilenceTurbine(float dt)
        {
            Set(tWhine, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(tRoar, 0f, 1f, 22000f, dt, 1f, 5f);
            Set(igniter, 0f, 1f, 22000f, dt, 1f, 5f);
        }

        void TickShutdownPops(float dt)
        {
            // Pops are 0.12 to 0.35 s apart, each a pop or a cough at even odds, and each is
            // counted for TakePops even if its clip is missing.
            if (shutdownPops <= 0) return;
            shutdownTimer -= dt;
            if (shutdownTimer > 0f) return;
            shutdownPops--;
            shutdownTimer = Random.Range(0.12f, 0.35f);
            PlayShot(Random.value < 0.5f ? popClip : coughClip, Random.Range(0.25f, 0.5f),
                Random.Range(0.8f, 1.05f));
            pops++;
        }

        void UpdateDrift(float dt)
        {
            // New targets are drawn every 0.3 to 1.2 s: gain ±6%, pitch ±0.3%, prop level ±5%;
            // each value eases toward its target with a 0.5 s time constant.
            driftTimer -= dt;
            if (driftTimer <= 0f)
            {
                driftTimer = Random.Range(0.3f, 1.2f);
                driftGainTarget = Random.Range(-0.06f, 0.06f);
                driftPitchTarget = Random.Range(-0.003f, 0.003f);
                driftPropTarget = Random.Range(-0.05f, 0.05f);
            }
            float k = 1f - Mathf.Exp(-dt / 0.5f);
            driftGain += (driftGainTarget - driftGain) * k;
            driftPitch += (driftPitchTarget - driftPitch) * k;
            driftProp += (driftPropTarget - driftProp) * k;
        }

        void UpdateMisfire(float dt, float roughness)
        {
            // Wobble random-walks by up to ±6 * dt per frame, clamped to ±1.
            wobble = Mathf.Clamp(wobble + (Random.value - 0.5f) * dt * 12f, -1f, 1f);
            // While a dip runs, no new one can start; dip holds dipDepth until dipTime runs out.
            if (dipTime > 0f)
            {
                dipTime -= dt;
                dip = dipDepth;
                return;
            }
            dip = 0f;
            // Dips start on average roughness * 6 times a second; roughness 0.5 gives 3 per
            // second, with depth scaled by 0.75 to 0.26 to 0.56.
            if (roughness > 0.02f && Random.value < roughness * 6f * dt)
            {
                dipTime = Random.Range(0.025f, 0.08f);
                dipDepth = Random.Range(0.35f, 0.75f) * Mathf.Clamp01(roughness * 1.5f);
            }
        }

        /// <summary>
        /// vol moves linearly toward the target, negative targets counting as 0, by rate per
        /// second: at rate 5 and dt 0.02 that is 0.1 a frame. Above the 0.0005 threshold the pitch
        /// is clamped to 0.03..3, the filter takes the lower of bright and the distance cutoff, and
        /// a stopped loop is started through StartLoop; below it a playing source is silenced and
        /// stopped.
        /// </summary>
        void Set(Layer l, float target, float pitch, float bright, float dt, float instantMul,
                 float rate = 5f)
        {
            if (l == null || l.src == null || l.src.clip == null) return;
            l.vol = Mathf.MoveTowards(l.vol, Mathf.Max(0f, target), dt * rate);
            float v = l.vol * instantMul * master;
            if (v > 0.0005f)
            {
                l.src.pitch = Mathf.Clamp(pitch, 0.03f, 3f);
                l.src.volume = Mathf.Clamp01(v);
                if (l.lpf != null) l.lpf.cutoffFrequency = Mathf.Min(bright, cutoff);
                if (!l.src.isPlaying) StartLoop(l);
            }
            else if (l.src.isPlaying)
            {
                l.src.volume = 0f;
                l.src.Stop();
            }
        }

        /// <summary>
        /// Smoothstep between the edges, clamped outside them; the edges must differ. Smooth(950,
        /// 1350, 1150) = 0.5.
        /// </summary>
        static float Smooth(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        #endregion

        #region spatial setup

        // angle between the part's axis and the direction to the listener, the listener's distance,
        // and the Doppler factor against the active vessel
        void Geometry(out float cosA, out float dist, out float doppler)
        {
            // Without a part, a listener or a usable distance, the defaults (cosA 0.3, dist 12 m,
            // no Doppler) stand.
            cosA = 0.3f;
            dist = 12f;
            doppler = 1f;
            if (part == null) return;
            Transform listener = ListenerTransform();
            if (listener == null) return;

            Vector3 toL = listener.position - root.transform.position;
            dist = toL.magnitude;
            if (dist < 0.01f) return;
            Vector3 dirToL = toL / dist;
            // cosA is measured against the part's up axis: 1 when the listener lies straight along
            // it.
            cosA = Vector3.Dot(part.transform.up, dirToL);

            // velocity-based Doppler factor toward the listener; a camera on the engine's own vessel
            // keeps the dry pitch
            Vessel ev = part.vessel;
            Vessel av = FlightGlobals.ActiveVessel;
            if (ev != null && av != null && ev != av)
            {
                Vector3 dv = (Vector3)(ev.obt_velocity - av.obt_velocity);
                float along = Vector3.Dot(dv, dirToL);
                // Relative speed is projected on the engine-to-listener line, the listener taken
                // to move with the active vessel, with 340 m/s as sound speed: approaching at 100
                // m/s gives 340 / 240 ≈ 1.42, receding at 170 m/s gives 0.67. The result is
                // clamped to 0.6..1.6.
                doppler = Mathf.Clamp(340f / Mathf.Max(60f, 340f - along), 0.6f, 1.6f);
            }
        }

        /// <summary>
        /// The scene-wide search runs at most once every 2 s while no active listener is cached;
        /// without one, the flight camera's transform is used.
        /// </summary>
        static Transform ListenerTransform()
        {
            if (listener == null || !listener.isActiveAndEnabled)
            {
                if (Time.unscaledTime >= listenerCheck)
                {
                    listenerCheck = Time.unscaledTime + 2f;
                    listener = Object.FindObjectOfType<AudioListener>();
                }
            }
            if (listener != null && listener.isActiveAndEnabled) return listener.transform;
            return FlightCamera.fetch != null ? FlightCamera.fetch.transform : null;
        }

        #endregion
    }
}
