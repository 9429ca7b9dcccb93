/*
 * Builds and drives procedural particle effects attached to two exhaust port transforms. Init must
 * run first: it creates the shared soft texture and the two static materials once, then the smoke,
 * puff, spark and blade-strike systems. Configure rebuilds the per-port flame emitters from the
 * propeller's geometry. Tick sets the continuous emission rates each frame, the event methods emit
 * one-off bursts, and Destroy unregisters the world-space systems and removes every GameObject
 * this instance created. All systems start with zero emission, so nothing is visible until Tick or
 * an event emits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    // Procedural particle effects for the piston engine: exhaust flames,
    // smoke, cooling puffs, start backfires, and prop-strike sparks.
    public class EngineEffects
    {
        /// <summary>
        /// One procedural texture, built on first use and shared by every instance through both
        /// materials.
        /// </summary>
        static Texture2D _softTex;
        /// <summary>
        /// Static and shared across all engines; Init retries creation while either is null, and a
        /// null material leaves that instance with no particle systems at all.
        /// </summary>
        static Material _additiveMat, _alphaMat;

        /// <summary>
        /// Flames go under both ports (the left one gets x-mirrored points); sparks and all
        /// blade-strike systems hang under the right port only.
        /// </summary>
        Transform _portL, _portR;
        readonly List<ParticleSystem> _flames = new List<ParticleSystem>();
        ParticleSystem _smokeL, _smokeR;
        ParticleSystem _puffL, _puffR;
        ParticleSystem _sparks;
        /// <summary>
        /// Size multiplier from the cowl diameter, clamped to 0.5–1.8 in Configure; it scales flame
        /// and smoke sizes.
        /// </summary>
        float _scale = 1f;
        /// <summary>
        /// Seconds since the last start or light-off. The 999 default makes Tick's post-start smoke
        /// boost 1 - 999/20, clamped to 0, until StartBurst or LightOff resets it.
        /// </summary>
        float _sinceStart = 999f;
        /// <summary>
        /// Set by Configure; when true no flames are built, and the puff and flame-pop bursts are
        /// skipped.
        /// </summary>
        bool _turboprop;
        // World-space systems registered with the floating origin. Local-space
        // systems ride their port transform and never need shifting.
        readonly List<ParticleSystem> _worldSystems = new List<ParticleSystem>();
        /// <summary>
        /// Every GameObject made through Child, so Destroy can remove them all, flames included.
        /// </summary>
        readonly List<GameObject> _objects = new List<GameObject>();

        static Texture2D SoftTexture()
        {
            // Cached after the first call, so every material shares one texture.
            if (_softTex != null) return _softTex;
            _softTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps the pixel centre into -1..1; for x = 0 this gives 0.5/64*2-1, about
                    // -0.984.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls linearly from 1 at the centre to 0 at radius 1, so the corners
                    // and the edge of the circle are fully transparent.
                    float a = Mathf.Clamp01(1f - d);
                    // Smoothstep eases the falloff: a = 0.5 stays 0.5, while a = 0.25 becomes
                    // 0.0625*2.5, about 0.156.
                    a = a * a * (3f - 2f * a);
                    // Texels are white with only alpha varying, so the colour comes from the
                    // particle and the material tint.
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            _softTex.SetPixels32(px);
            // Builds the mipmaps and drops the CPU-side copy, so the pixels cannot be rewritten
            // after this.
            _softTex.Apply(true, true);
            _softTex.wrapMode = TextureWrapMode.Clamp;
            return _softTex;
        }

        // Legacy particle shaders underlie KSP's fast SFX/HighContrast shaders
        // too. Try the exact names first, then fall back to any loaded shader
        // whose name contains "Particles" (case-insensitive) and ends with the
        // blend mode.
        static Shader FindParticleShader(bool additive)
        {
            // Candidates are tried in order, and the first shader that Shader.Find resolves wins.
            string[] exact = additive
                ? new[] { "KSP/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive" }
                : new[] { "KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended" };
            foreach (string n in exact)
            {
                Shader s = Shader.Find(n);
                if (s != null) return s;
            }
            string suffix = additive ? "Additive" : "Alpha Blended";
            // Fallback scan over every loaded shader, used only when none of the exact names
            // resolve.
            Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
            for (int i = 0; i < all.Length; i++)
            {
                string n = all[i].name;
                // The "Particles" check ignores case but the suffix check does not, and a name
                // with anything after the blend mode, such as a "Premultiply" variant, is not
                // matched.
                if (n.IndexOf("Particles", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    n.EndsWith(suffix)) return all[i];
            }
            // Null here makes MakeMaterial log a warning and return null.
            return null;
        }

        static Material MakeMaterial(bool additive)
        {
            Shader sh = FindParticleShader(additive);
            // Returning null leaves the static field null, so the next Init searches again.
            if (sh == null)
            {
                UnityEngine.Debug.LogWarning("[ROPlanesPlus] no particle shader found; exhaust effects disabled");
                return null;
            }
            Material m = new Material(sh);
            m.mainTexture = SoftTexture();
            // Guarded because a fallback shader may not expose _TintColor.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            UnityEngine.Debug.Log("[ROPlanesPlus] exhaust effects use shader " + sh.name);
            return m;
        }

        public void Init(Transform portL, Transform portR)
        {
            _portL = portL; _portR = portR;
            // Materials are built once per process and then shared by every engine.
            if (_additiveMat == null) _additiveMat = MakeMaterial(true);
            if (_alphaMat == null) _alphaMat = MakeMaterial(false);
            // Without both materials and both ports no system is built; Tick, Configure and the
            // burst methods then return early because the fields they check stay null.
            if (_additiveMat == null || _alphaMat == null || portL == null || portR == null) return;
            _smokeL = MakeSmoke(portL, "ROPP_SmokeL");
            _smokeR = MakeSmoke(portR, "ROPP_SmokeR");
            _puffL = MakePuff(portL, "ROPP_PuffL");
            _puffR = MakePuff(portR, "ROPP_PuffR");
            // Sparks and the strike systems sit on the right port, but PropStrike moves them to
            // the contact point through EmitAt when it emits.
            _sparks = MakeSparks(portR, "ROPP_Sparks");
            _dirt = MakeDirt(portR, "ROPP_StrikeDirt");
            _spray = MakeSpray(portR, "ROPP_StrikeSpray");
            _debris = MakeDebris(portR, "ROPP_StrikeDebris");
        }
        /// <summary>
        /// Assigned only in Init; each stays null when Init returns early.
        /// </summary>
        ParticleSystem _dirt, _spray;
        ParticleSystem _debris;
        // Flying prop-blade fragment: a thin sliver, 8 vertices / 12 triangles.
        static Mesh _shardMesh;

        /// <summary>
        /// World-space, alpha-blended dust cloud that PropStrike emits on land. Hemisphere
        /// emission, weak gravity (0.35), and sizeOverLifetime easing from 0.6 to 2.6 times the
        /// start size, so a 1.0 particle ends near 2.6 units.
        /// </summary>
        ParticleSystem MakeDirt(Transform port, string name)
        {
            GameObject go = Child(port, name, Vector3.zero);
            ParticleSystem ps = MakeSystem(go, _alphaMat, true, 160);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.40f, 0.32f, 0.22f, 0.85f),
                                                                new Color(0.28f, 0.25f, 0.18f, 0.9f));
            main.gravityModifier = 0.35f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.3f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha holds at 0.85 for the first 30% of life, then fades to zero.
            col.color = Fade(new Color(0.42f, 0.34f, 0.24f), new Color(0.55f, 0.5f, 0.42f), 0.85f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.6f));
            return ps;
        }

        /// <summary>
        /// World-space water spray for strikes over water: faster and heavier (gravity 0.9) than
        /// the dirt, growing linearly from 0.7 to 2.2 times its start size.
        /// </summary>
        ParticleSystem MakeSpray(Transform port, string name)
        {
            GameObject go = Child(port, name, Vector3.zero);
            ParticleSystem ps = MakeSystem(go, _alphaMat, true, 220);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 16f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 1.1f);
            main.startColor = new Color(0.88f, 0.92f, 0.96f, 0.7f);
            main.gravityModifier = 0.9f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.4f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(new Color(0.95f, 0.97f, 1f), new Color(0.85f, 0.9f, 0.95f), 0.75f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 2.2f));
            return ps;
        }

        /// <summary>
        /// World-space blade fragments drawn with ShardMesh, with a cap of 40 live particles.
        /// Per-axis start sizes scale the mesh, whose extents are about 0.07 by 0.017 by 0.26
        /// units, so a start size X of 1.2 gives a fragment about 0.084 wide. Start rotations are
        /// in radians, anywhere in a full turn on each axis.
        /// </summary>
        ParticleSystem MakeDebris(Transform port, string name)
        {
            GameObject go = Child(port, name, Vector3.zero);
            ParticleSystem ps = MakeSystem(go, _alphaMat, true, 40);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 26f);
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSizeZ = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.12f, 0.13f, 1f),
                                                                new Color(0.62f, 0.62f, 0.6f, 1f));
            main.gravityModifier = 1f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f;
            // Slivers tumble on all axes; collision makes them bounce off the
            // ground instead of sinking into it.
            var rot = ps.rotationOverLifetime;
            // Tumble rates are in radians per second, chosen between -12 and 12 on each axis.
            rot.enabled = true;
            rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-12f, 12f);
            rot.y = new ParticleSystem.MinMaxCurve(-12f, 12f);
            rot.z = new ParticleSystem.MinMaxCurve(-12f, 12f);
            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.collidesWith = (1 << 28) | (1 << 15); // terrain, scenery
            col.bounce = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            col.dampen = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            // Zero loss means bounces never shorten a fragment's 4–7 s life.
            col.lifetimeLoss = 0f;
            // Overrides the Billboard mode that MakeSystem set, so the shard mesh is drawn in
            // place of a quad.
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Mesh;
            rend.mesh = ShardMesh();
            return ps;
        }

        static Mesh ShardMesh()
        {
            // Built once and shared by every debris system.
            if (_shardMesh != null) return _shardMesh;
            // Vertices 0–3 form the lower face (negative y) and 4–7 the matching upper face, a
            // slightly uneven slab.
            Vector3[] v = {
                new Vector3(-0.035f, -0.008f, -0.12f), new Vector3( 0.035f, -0.006f, -0.13f),
                new Vector3( 0.030f, -0.007f,  0.11f), new Vector3(-0.020f, -0.008f,  0.13f),
                new Vector3(-0.035f,  0.008f, -0.12f), new Vector3( 0.035f,  0.006f, -0.13f),
                new Vector3( 0.030f,  0.009f,  0.11f), new Vector3(-0.020f,  0.007f,  0.13f) };
            // Two triangles for each of the lower and upper faces, then two for each of the four
            // sides joining matching corners.
            int[] t = {
                0,2,1, 0,3,2,  4,5,6, 4,6,7,  0,1,5, 0,5,4,
                1,2,6, 1,6,5,  2,3,7, 2,7,6,  3,0,4, 3,4,7 };
            _shardMesh = new Mesh();
            _shardMesh.name = "ROPP_BladeShard";
            _shardMesh.vertices = v;
            _shardMesh.triangles = t;
            // The eight vertices are shared between faces, so the computed normals are averaged
            // across edges and the sliver shades smoothly.
            _shardMesh.RecalculateNormals();
            _shardMesh.RecalculateBounds();
            return _shardMesh;
        }

        public void Configure(ModuleProceduralPropeller m)
        {
            // Needs a completed Init; before that, or when Init bailed out, Configure does nothing
            // and no flames exist.
            if (_portL == null || _additiveMat == null) return;
            _turboprop = m.IsTurboprop;
            // For example, a cowl diameter of 1.3 gives 1, 2.6 gives 2 (clamped to 1.8), and 0.5
            // gives about 0.38 (raised to 0.5).
            _scale = Mathf.Clamp(m.cowlDiameter / 1.3f, 0.5f, 1.8f);
            // (Re)build flames at the recorded port points.
            for (int i = 0; i < _flames.Count; i++)
                if (_flames[i] != null) UnityEngine.Object.Destroy(_flames[i].gameObject);
            // Old flames are destroyed first so repeated calls don't stack emitters. Flames are
            // local-space, so none were registered with the floating origin.
            _flames.Clear();
            // Turboprops keep an empty flame list, which turns Tick's flame loop and FlamePop into
            // no-ops.
            if (_turboprop) return;
            Vector3[] pts = PropellerMeshGenerator.GetExhaustFlamePoints(m);
            for (int i = 0; i < pts.Length; i++)
            {
                // Each recorded point yields two flames, the left one mirrored in x, so N points
                // give 2N flame systems.
                Vector3 mirrored = new Vector3(-pts[i].x, pts[i].y, pts[i].z);
                _flames.Add(MakeFlame(_portL, InPortSpace(_portL, mirrored)));
                _flames.Add(MakeFlame(_portR, InPortSpace(_portR, pts[i])));
            }
        }

        // The pts are recorded in the sibling cylinder part's frame but placed
        // under different port parents, so convert each into its own parent's.
        static Vector3 InPortSpace(Transform port, Vector3 parentSpacePoint)
        {
            // Undoes the port's local offset and then its local rotation; the port's scale is not
            // applied. Example: a port at local position (1,0,0) with identity rotation maps the
            // point (1.5,0,0) to (0.5,0,0).
            return Quaternion.Inverse(port.localRotation) * (parentSpacePoint - port.localPosition);
        }

        GameObject Child(Transform parent, string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            // Passing false keeps the new object's local values instead of its world pose; the
            // next two lines then set them explicitly.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            _objects.Add(go);
            return go;
        }

        /// <summary>
        /// Colour runs from c0 to c1 over the whole life; alpha holds at a0 until 30% of life, then
        /// runs linearly to a1. With a0 = 0.55 and a1 = 0, alpha at 65% of life is 0.275.
        /// </summary>
        static Gradient Fade(Color c0, Color c1, float a0, float a1)
        {
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) },
                      new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a0, 0.3f), new GradientAlphaKey(a1, 1f) });
            return g;
        }

        /// <summary>
        /// Common setup for every system: stop and clear, loop with zero rate, then Play, so later
        /// SetRate calls and Emit bursts act immediately. Local scaling mode uses only this
        /// object's own scale, ignoring parents. World-space systems are registered with the
        /// floating origin and remembered so Destroy can unregister them.
        /// </summary>
        ParticleSystem MakeSystem(GameObject go, Material mat, bool world, int maxParticles)
        {
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = maxParticles;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            if (world)
            {
                FloatingOrigin.RegisterParticleSystem(ps);
                _worldSystems.Add(ps);
            }
            return ps;
        }

        /// <summary>
        /// Local-space additive flame that rides its port. Lifetimes of only 0.05–0.09 s make a
        /// short, flickering jet, with start size scaled by _scale (at 1.8: 0.18–0.324). Tick
        /// rewrites the start speed every frame.
        /// </summary>
        ParticleSystem MakeFlame(Transform port, Vector3 localPos)
        {
            GameObject go = Child(port, "ROPP_Flame", localPos);
            ParticleSystem ps = MakeSystem(go, _additiveMat, false, 80);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.10f * _scale, 0.18f * _scale);
            main.startColor = new Color(1f, 0.62f, 0.25f, 1f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 6f;
            shape.radius = 0.02f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Starts bluish at 0.9 alpha and turns orange as it fades out.
            col.color = Fade(new Color(0.55f, 0.65f, 1f), new Color(1.0f, 0.45f, 0.15f), 0.9f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.lengthScale = 2.2f;
            // Stretch mode with a velocity term, so the higher flameSpeed Tick sets at more power
            // also draws longer flames.
            rend.velocityScale = 0.04f;
            return ps;
        }

        /// <summary>
        /// World-space exhaust smoke that rises slightly (negative gravity) and grows to 3.5 times
        /// its start size. Tick resets both its rate and start size every frame, so the sizes set
        /// here only hold until the first Tick.
        /// </summary>
        ParticleSystem MakeSmoke(Transform port, string name)
        {
            GameObject go = Child(port, name, Vector3.zero);
            ParticleSystem ps = MakeSystem(go, _alphaMat, true, 200);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startColor = new Color(0.55f, 0.55f, 0.55f, 0.35f);
            main.gravityModifier = -0.02f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.05f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(new Color(0.45f, 0.45f, 0.45f), new Color(0.75f, 0.75f, 0.75f), 0.55f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 3.5f));
            return ps;
        }

        /// <summary>
        /// Puffs never get a rate from SetRate; they appear only through the burst methods. A wide
        /// 35° cone and growth to 4.5 times the start size make a short, billowing cloud.
        /// </summary>
        ParticleSystem MakePuff(Transform port, string name)
        {
            GameObject go = Child(port, name, Vector3.zero);
            ParticleSystem ps = MakeSystem(go, _alphaMat, true, 120);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1f);
            main.startColor = new Color(0.62f, 0.62f, 0.64f, 0.8f);
            main.gravityModifier = -0.03f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = 0.1f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(new Color(0.35f, 0.35f, 0.36f), new Color(0.82f, 0.82f, 0.84f), 0.75f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 4.5f));
            return ps;
        }

        /// <summary>
        /// Additive, world-space sparks under full gravity, emitted only by Backfire and
        /// PropStrike. Backfire emits them at the right port; PropStrike emits them at the contact
        /// point.
        /// </summary>
        ParticleSystem MakeSparks(Transform port, string name)
        {
            GameObject go = Child(port, name, Vector3.zero);
            ParticleSystem ps = MakeSystem(go, _additiveMat, true, 150);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            main.startColor = new Color(1f, 0.75f, 0.35f, 1f);
            main.gravityModifier = 1f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(new Color(1f, 0.9f, 0.6f), new Color(1f, 0.35f, 0.1f), 1f, 0f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.lengthScale = 1f;
            rend.velocityScale = 0.06f;
            return ps;
        }

        static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null) return;
            var em = ps.emission;
            // Negative rates are clamped to zero; null systems are skipped.
            em.rateOverTime = Mathf.Max(0f, rate);
        }

        public void Tick(float dt, bool running, bool packed, float powerFrac, bool wep, float airspeed, float pressure)
        {
            // _smokeL is set only by a completed Init, so this stands in for all the Init-built
            // systems.
            if (_smokeL == null) return;
            _sinceStart += dt;
            bool on = running && !packed;
            // Square root of the clamped pressure: 0.25 gives 0.5, and anything at or above 1
            // gives 1.
            float airFactor = Mathf.Sqrt(Mathf.Clamp01(pressure));
            // Per flame system: at powerFrac 0.5 the rate is 50 + 110 = 160 per second, or 224
            // with WEP.
            float flameRate = on ? (50f + 220f * powerFrac) * (wep ? 1.4f : 1f) : 0f;
            // At powerFrac 0.5 without WEP this is 5, so flames start at 3–5 speed units; it is
            // computed even when the engine is off, when the rate is already zero.
            float flameSpeed = 2.5f + 5f * powerFrac * (wep ? 1.35f : 1f);
            for (int i = 0; i < _flames.Count; i++)
            {
                ParticleSystem fl = _flames[i];
                if (fl == null) continue;
                SetRate(fl, flameRate);
                var m = fl.main;
                m.startSpeed = new ParticleSystem.MinMaxCurve(flameSpeed * 0.6f, flameSpeed);
            }
            // Smoke: heavy right after a start, thinning as the engine warms and as airspeed rises.
            float extra = 3f * Mathf.Clamp01(1f - _sinceStart / 20f);
            // Airspeed 60 gives 0.7, and 120 or more gives the floor of 0.4.
            float cruiseThin = 1f - 0.6f * Mathf.Clamp01(airspeed / 120f);
            float smoke = 0f;
            if (on)
                smoke = _turboprop ? (2f + 6f * powerFrac) * airFactor : (4f + 14f * powerFrac) * (1f + extra) * cruiseThin * airFactor;
            SetRate(_smokeL, smoke);
            SetRate(_smokeR, smoke);
            // Start sizes are reapplied every tick; turboprop smoke is 0.7 times smaller, so a
            // piston engine with _scale 1 gets 0.25–0.45.
            float scaleMul = _scale * (_turboprop ? 0.7f : 1f);
            SetSize(_smokeL, 0.25f * scaleMul, 0.45f * scaleMul);
            SetSize(_smokeR, 0.25f * scaleMul, 0.45f * scaleMul);
        }

        static void SetSize(ParticleSystem ps, float min, float max)
        {
            // No null check; Tick calls it only after its _smokeL check, and Init builds _smokeR
            // alongside _smokeL.
            var m = ps.main;
            m.startSize = new ParticleSystem.MinMaxCurve(min, max);
        }

        public void StartBurst()
        {
            // The timer resets before the guard, so the post-start smoke boost restarts even when
            // no burst can be emitted.
            _sinceStart = 0f;
            if (_puffL == null || _turboprop) return;
            // 18 puffs per side plus 6 flame particles per flame system.
            _puffL.Emit(18);
            _puffR.Emit(18);
            FlamePop(6);
        }

        public void Cough()
        {
            // A smaller burst than StartBurst that leaves the post-start timer alone.
            if (_puffL == null || _turboprop) return;
            _puffL.Emit(6);
            _puffR.Emit(6);
            FlamePop(4);
        }

        // A single short flame pop without smoke.
        public void Pop()
        {
            // The turboprop check also skips an emit that would do nothing, since turboprops have
            // no flames.
            if (_puffL == null || _turboprop) return;
            FlamePop(3);
        }

        public void LightOff()
        {
            // Resets the post-start timer like StartBurst, but emits puffs even on turboprops and
            // never pops the flames.
            _sinceStart = 0f;
            if (_puffL == null) return;
            _puffL.Emit(7);
            _puffR.Emit(7);
        }

        public void Backfire()
        {
            // Needs only the sparks to exist; the flame pop depends on Configure having built
            // flames, and the puffs are checked separately.
            if (_sparks == null) return;
            FlamePop(14);
            // Sparks come from the right port's own position, since no EmitAt is used here.
            _sparks.Emit(30);
            if (_puffL != null) { _puffL.Emit(5); _puffR.Emit(5); }
        }

        // Blade strike: over water a spray and a few shards; on land dirt,
        // shards and sparks (less dirt and more sparks when paved); plus a
        // small exhaust puff on piston engines.
        public void PropStrike(Vector3 hubWorld, Vector3 contactWorld, bool water, bool paved, int blades)
        {
            // With no sparks, nothing from Init exists, so the whole strike is skipped.
            if (_sparks == null) return;
            Vector3 outward = contactWorld - hubWorld;
            // A contact closer to the hub than 0.01 units has no usable direction, so straight
            // down is used instead.
            if (outward.sqrMagnitude < 1e-4f) outward = Vector3.down;
            // Points each emitter's forward axis from the contact back toward the hub.
            Quaternion rot = Quaternion.LookRotation(-outward.normalized);
            if (water)
            {
                EmitAt(_spray, contactWorld, rot, 160);
                // One fragment per blade, clamped to 2–8: 3 blades give 3, and 12 give 8.
                EmitAt(_debris, contactWorld, rot, Mathf.Clamp(blades, 2, 8));
            }
            else
            {
                EmitAt(_dirt, contactWorld, rot, paved ? 25 : 90);
                // Three fragments per blade, clamped to 6–24: 1 blade gives 6, 3 give 9, and 10
                // give 24. Paved ground emits 25 dirt and 140 sparks; other ground emits 90 and
                // 40.
                EmitAt(_debris, contactWorld, rot, Mathf.Clamp(blades * 3, 6, 24));
                EmitAt(_sparks, contactWorld, rot, paved ? 140 : 40);
            }
            if (_puffL != null && !_turboprop)
            {
                _puffL.Emit(4);
                _puffR.Emit(4);
            }
        }

        // Emit at a world point without leaving the system sitting there:
        // particles keep flying in whatever frame they were created in.
        static void EmitAt(ParticleSystem ps, Vector3 pos, Quaternion rot, int count)
        {
            // Null systems and non-positive counts are ignored.
            if (ps == null || count <= 0) return;
            var tr = ps.transform;
            Vector3 p0 = tr.position;
            Quaternion r0 = tr.rotation;
            tr.position = pos;
            tr.rotation = rot;
            // Every caller passes a world-space system, so the emitted particles keep their world
            // positions when the transform is restored on the next lines.
            ps.Emit(count);
            tr.position = p0;
            tr.rotation = r0;
        }

        void FlamePop(int count)
        {
            // The count is per flame system: with 4 recorded points there are 8 flames, so
            // FlamePop(6) emits 48 particles.
            for (int i = 0; i < _flames.Count; i++)
                if (_flames[i] != null) _flames[i].Emit(count);
        }

        public void Destroy()
        {
            // Unregistering comes before destroying the objects, so the floating origin no longer
            // tracks systems that are about to be destroyed.
            for (int i = 0; i < _worldSystems.Count; i++)
                if (_worldSystems[i] != null) FloatingOrigin.UnregisterParticleSystem(_worldSystems[i]);
            _worldSystems.Clear();
            // Removes every object Child made, flames included. The static texture, materials and
            // shard mesh remain, since other instances share them.
            for (int i = 0; i < _objects.Count; i++)
                if (_objects[i] != null) UnityEngine.Object.Destroy(_objects[i]);
            _objects.Clear();
            // The flame objects were already destroyed through _objects, so only the list is
            // emptied here.
            _flames.Clear();
        }
    }
}
