/*
 * Builds the procedural engine visuals for a propeller part into caller-supplied meshes. These are
 * a lathed cowling whose radius profile depends on architecture, sub-style and nacelle,
 * engine-detail and exhaust frustums, cowl flaps, front and rear spinner/blade/disc sets, and two
 * collider meshes. Geometry is gathered in RuntimeMeshBuffer objects, mostly through AddFrustum
 * and ring or fan loops, and is then pushed into each Mesh with ApplyToMesh. Shapes are laid out
 * for a tractor with the spinner end at +Y. Pusher layouts reflect finished buffers with
 * MirrorBufferY or swap positions directly. BuildFlapsOnly, BuildBladesOnly, GetExhaustPorts and
 * GetExhaustFlamePoints repeat the clamps and dimension formulas of BuildAllProceduralMeshes so
 * their partial results line up with a full build.
 */
using System;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// Holds no state except DebugBladeSink; every builder creates fresh RuntimeMeshBuffer objects
    /// on each call, so repeated calls do not accumulate geometry.
    /// </summary>
    public static class PropellerMeshGenerator
    {
        /// <summary>Fires after a blade mesh is built with (meshBuffer, isRear).</summary>
        public static Action<RuntimeMeshBuffer, bool> DebugBladeSink;

        /// <summary>
        /// Appends a truncated cone (or cylinder when r0 == r1) from p0 to p1, with optional flat
        /// end caps, to the buffer. U runs from u0 to u1 around the circumference and V runs from
        /// v0 at p0 to v1 at p1. Vertex indices are taken from mb.verts.Count, so the buffer may
        /// already hold other geometry.
        /// </summary>
        public static void AddFrustum(RuntimeMeshBuffer mb, Vector3 p0, Vector3 p1, float r0, float r1, float u0, float u1, float v0, float v1, int segs = 16, bool capStart = false, bool capEnd = false)
        {
            Vector3 axis = p1 - p0;
            float len = axis.magnitude;
            // A zero-length axis has no direction to build a frame from, so nothing is added, caps
            // included.
            if (len < 1e-5f) return;

            Vector3 forward = axis / len;
            // The helper vector must not be near-parallel to forward or the cross product
            // collapses; when the axis is close to ±Z it switches to Vector3.right.
            Vector3 scratch = Mathf.Abs(forward.z) < 0.9f ? Vector3.back : Vector3.right;
            Vector3 right = Vector3.Cross(scratch, forward).normalized;
            Vector3 up = Vector3.Cross(forward, right).normalized;
            // The slope tilts each side normal along the axis so shading follows the taper: r0 =
            // 0.5, r1 = 0.25, len = 0.5 gives slope 0.5, so the normal is normalize(ring +
            // 0.5·forward), leaning about 26.6° toward p1.
            float slope = (r0 - r1) / len;
            // Index of the first side vertex, used below to address the interleaved pairs.
            int baseV = mb.verts.Count;

            // Runs segs + 1 times so the seam column is duplicated; the first and last columns
            // share positions but carry U values u0 and u1.
            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                float a = t * Mathf.PI * 2f;
                float ca = Mathf.Cos(a);
                float sa = Mathf.Sin(a);
                Vector3 ring = right * ca + up * sa;
                Vector3 normal = (ring + forward * slope).normalized;
                float u = Mathf.Lerp(u0, u1, t);
                // Vertices are interleaved, so column i puts its p0 vertex at baseV + 2i and its
                // p1 vertex at baseV + 2i + 1.
                mb.AddVertex(p0 + ring * r0, new Vector2(u, v0), normal);
                mb.AddVertex(p1 + ring * r1, new Vector2(u, v1), normal);
            }

            for (int i = 0; i < segs; i++)
            {
                // Each quad joins column i (a at p0, b at p1) to column i + 1 (c at p1, d at p0),
                // keeping the same winding around the whole ring.
                int a = baseV + i * 2;
                int b = a + 1;
                int c = a + 3;
                int d = a + 2;
                mb.AddQuad(a, b, c, d);
            }

            // Caps get their own centre and rim vertices with a flat axial normal, so the cap edge
            // stays sharp instead of averaging with the side normals. A near-zero radius skips the
            // cap because the fan would be degenerate.
            if (capStart && r0 > 0.0001f)
            {
                Vector3 capNormal = -forward;
                float capU = 0.5f * (u0 + u1);
                int center = mb.AddVertex(p0, new Vector2(capU, v0), capNormal);
                // Index of the first cap-rim vertex added by the loop below.
                int capStartIndex = mb.verts.Count;
                for (int i = 0; i <= segs; i++)
                {
                    float a = (float)i / segs * Mathf.PI * 2f;
                    Vector3 ring = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                    mb.AddVertex(p0 + ring * r0, new Vector2(capU, v0), capNormal);
                }
                // Start-cap winding is the reverse of the end-cap fan below, because the two caps
                // face opposite ways along the axis.
                for (int i = 0; i < segs; i++)
                    mb.AddTri(center, capStartIndex + i + 1, capStartIndex + i);
            }

            if (capEnd && r1 > 0.0001f)
            {
                Vector3 capNormal = forward;
                float capU = 0.5f * (u0 + u1);
                int center = mb.AddVertex(p1, new Vector2(capU, v1), capNormal);
                int capStartIndex = mb.verts.Count;
                for (int i = 0; i <= segs; i++)
                {
                    float a = (float)i / segs * Mathf.PI * 2f;
                    Vector3 ring = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                    mb.AddVertex(p1 + ring * r1, new Vector2(capU, v1), capNormal);
                }
                for (int i = 0; i < segs; i++)
                    mb.AddTri(center, capStartIndex + i, capStartIndex + i + 1);
            }
        }

        /// <summary>
        /// Returns one cowling surface point for profile fraction s in 0..1, lerped from yAft to
        /// yFwd, at angle theta around the axis. The radius in X (rX) and Z (rZ) and a Z offset
        /// come from the architecture branch. Points follow x = rX·sinθ, z = −rZ·cosθ + zShift, so
        /// θ = 0 lies on −Z.
        /// </summary>
        private static Vector3 EvalCowlingProfile(EngineArchitecture arch, int subStyle,
            NacelleStyle nacelle, float rBase, float spinR, float yAft, float yFwd, float s, float theta)
        {
            float y = Mathf.Lerp(yAft, yFwd, s);
            float st = Mathf.Sin(theta);
            float ct = Mathf.Cos(theta);

            // Nacelle styles reserve the first part of the profile as a fairing. Within it sProf
            // is held at 0, and only the whole-ring scale fairingBulge rises from 0.72 to 1. The
            // remaining s range is stretched back to 0..1 for the engine profile.
            float fairingFrac = nacelle == NacelleStyle.StreamlinedTankNacelle ? 0.42f :
                                nacelle == NacelleStyle.ShortWingNacelle ? 0.25f : 0f;
            float sProf = s;
            float fairingBulge = 1f;   // multiplicative, applied to the whole ring radius
            if (fairingFrac > 0.01f)
            {
                if (s < fairingFrac)
                {
                    float u = s / fairingFrac;
                    sProf = 0f;
                    // Example: StreamlinedTankNacelle at s = 0.21 gives u = 0.5, 0.5^0.7 ≈ 0.616,
                    // so fairingBulge ≈ 0.72 + 0.28·0.616 ≈ 0.892.
                    fairingBulge = Mathf.Lerp(0.72f, 1f, Mathf.Pow(u, 0.7f));
                }
                else
                {
                    sProf = (s - fairingFrac) / (1f - fairingFrac);
                }
            }

            float rZ = rBase, rX = rBase, zShift = 0f;

            // Radial: a round section with a mild sin bump over the length, bigger for subStyle 2,
            // and then squeezed over the last 18% of the profile.
            if (arch == EngineArchitecture.Radial)
            {
                float bump = subStyle == 2 ? 0.08f : 0.055f;
                float modulate = (1f + bump * Mathf.Sin(sProf * Mathf.PI)) * fairingBulge;
                if (sProf > 0.82f)                                            // forward profile squeezes toward the spinner
                {
                    // Example: sProf = 0.91 gives u = 0.5, so modulate is multiplied by Lerp(1,
                    // 0.74, 0.25) = 0.935; at sProf = 1 the factor reaches 0.74.
                    float u = (sProf - 0.82f) / 0.18f;
                    modulate *= Mathf.Lerp(1f, 0.74f, u * u);
                }
                rZ = rBase * modulate;
                rX = rBase * modulate;
            }
            else if (arch == EngineArchitecture.VInline)
            {
                // V/inline: the radius scale blends from fairingBulge to spinR/rBase, so at sProf
                // = 1 rZ equals spinR and rX is 1.05·spinR, closing onto the spinner.
                float modulate = Mathf.Lerp(fairingBulge, spinR / rBase, Mathf.Pow(sProf, 1.35f));
                float bulge = 0f;
                if (subStyle == 0)                                            // Inverted V
                {
                    // Inverted V: the bulge appears only where cosθ > 0.12, the −Z side, and only
                    // between sProf 0.08 and 0.86, where its sin envelope falls back to zero.
                    if (ct > 0.12f && sProf > 0.08f && sProf < 0.86f)
                        bulge = 0.13f * rBase * Mathf.Sin((sProf - 0.08f) / 0.78f * Mathf.PI) * Mathf.Abs(st) * Mathf.Pow(ct, 0.65f);
                    zShift = 0.07f * rBase * Mathf.Pow(sProf, 1.4f);
                }
                else if (subStyle == 1)                                       // Upright V
                {
                    if (ct < -0.12f && sProf > 0.08f && sProf < 0.86f)
                        bulge = 0.13f * rBase * Mathf.Sin((sProf - 0.08f) / 0.78f * Mathf.PI) * Mathf.Abs(st) * Mathf.Pow(-ct, 0.65f);
                    zShift = -0.05f * rBase * Mathf.Pow(sProf, 1.4f);
                }
                else                                                    // X-Type
                {
                    // X-type: |sin 2θ| gives four bulge lobes centred at 45°, 135°, 225° and 315°
                    // with no Z shift.
                    if (sProf > 0.06f && sProf < 0.88f)
                        bulge = 0.15f * rBase * Mathf.Sin((sProf - 0.06f) / 0.82f * Mathf.PI) * Mathf.Abs(Mathf.Sin(2f * theta));
                    zShift = 0f;
                }

                rZ = rBase * modulate + bulge;
                // Side radius rX gets 5% extra width but only 55% of the bulge, so bank bulges
                // mainly deepen the Z extent.
                rX = rBase * (modulate * 1.05f) + bulge * 0.55f;
            }
            else // Rotary
            {
                // With the spinR that ComputeSpinnerDims gives this branch (0.38·rBase),
                // spinR·1.18 ≈ 0.448·rBase and spinR·1.05 ≈ 0.399·rBase, so the rBase floors of
                // 0.58 and 0.44 set the narrowed front radius.
                float narrow = subStyle == 2
                    ? Mathf.Max(spinR * 1.05f, rBase * 0.44f) / rBase
                    : Mathf.Max(spinR * 1.18f, rBase * 0.58f) / rBase;
                float modulate = Mathf.Lerp(fairingBulge * 0.95f, narrow, Mathf.Pow(sProf, 1.15f));
                float gentleBulge = 0.065f * Mathf.Sin(sProf * Mathf.PI);
                rZ = rBase * (modulate + gentleBulge);
                rX = rBase * (modulate * 1.05f + gentleBulge);
                zShift = subStyle == 0 ? -0.04f * rBase * sProf : 0f;
            }

            // The X/Z sign convention here is shared by the spinner, blade and cylinder placement
            // code, which all use sin for X and −cos for Z.
            return new Vector3(rX * st, y, -rZ * ct + zShift);
        }

        /// <summary>All procedural visuals; outputs the hub-disc plane Y values and the axis node positions.</summary>
        public static void BuildAllProceduralMeshes(
            ModuleProceduralPropeller m,
            Mesh cowlMesh, Mesh coreMesh, Mesh exhMesh,
            Mesh flapMesh,
            Mesh fSpinMesh, Mesh fBladesMesh, Mesh fDiscMesh,
            Mesh rSpinMesh, Mesh rBladesMesh, Mesh rDiscMesh,
            Mesh cowlColMesh, Mesh spinColMesh,
            float collectivePitchDeltaDeg,
            float cowlFlapOpen01,
            out float outFrontHubY, out float outRearHubY, out float outAftNodeY, out float outFwdNodeY)
        {
            // Rebuilds every procedural mesh from the module settings. Enum indices and sizes are
            // clamped first, so out-of-range settings still produce valid geometry. The cowling
            // spans yEnd..yStart around the origin, and the hub Y planes and axis node positions
            // are returned for the caller. Every Mesh argument is filled; the rear hub set is
            // built even when the module is not contra-rotating.
            EngineArchitecture arch = (EngineArchitecture)Mathf.Clamp(m.architectureIndex, 0, 2);
            int subStyle = Mathf.Clamp(m.subStyleIndex, 0, 2);
            NacelleStyle nacelle = (NacelleStyle)Mathf.Clamp(m.nacelleIndex, 0, 2);
            BladePlanform planform = (BladePlanform)Mathf.Clamp(m.bladePlanformIndex, 0, 2);
            SpinnerStyle spinnerStyle = (SpinnerStyle)Mathf.Clamp(m.spinnerStyleIndex, 0, 3);

            float cowlD = Mathf.Clamp(m.cowlDiameter, 0.45f, 3.0f);
            float cowlL = Mathf.Clamp(m.cowlLength, 0.5f, 5.0f);
            float nacelleMul = nacelle == NacelleStyle.StreamlinedTankNacelle ? 1.55f :
                               nacelle == NacelleStyle.ShortWingNacelle ? 1.25f : 1f;
            // Example: cowlLength 2 with StreamlinedTankNacelle gives totalL = 3.1, so yStart =
            // 1.55 and yEnd = −1.55.
            float totalL = cowlL * nacelleMul;
            float propD = Mathf.Clamp(m.propDiameter, 1.1f, 6.5f);
            int blades = Mathf.Clamp(m.bladeCount, 2, 8);

            bool contra = m.isContraRotating;
            bool pusher = m.isPusher;

            float cowlR = 0.5f * cowlD;
            float yStart = 0.5f * totalL;
            float yEnd = -yStart;

            float spinR, spinL;
            ComputeSpinnerDims(arch, spinnerStyle, cowlD, out spinR, out spinL);

            RuntimeMeshBuffer cowlMb = new RuntimeMeshBuffer();
            RuntimeMeshBuffer coreMb = new RuntimeMeshBuffer();
            RuntimeMeshBuffer exhMb = new RuntimeMeshBuffer();

            int profSegs = 32;
            int angSegs = 40;
            // Offsets for the central differences that give cowling normals: 1/128 of the profile
            // length and 2.25° of angle.
            float profEps = 1f / (profSegs * 4f);
            float angEps = (2f * Mathf.PI) / (angSegs * 4f);

            // Grid of vertex indices by profile station and angle; angle column 40 duplicates
            // column 0 at θ = 2π so the texture U can run 0..1 without wrapping.
            int[,] ringIdx = new int[profSegs + 1, angSegs + 1];
            for (int pi = 0; pi <= profSegs; pi++)
            {
                float s = (float)pi / profSegs;
                // The cowling uses only texture V 0.02..0.43; other parts of the atlas are
                // addressed elsewhere in this method and in BuildHubSubMeshes.
                float v = Mathf.Lerp(0.02f, 0.43f, s);
                for (int ti = 0; ti <= angSegs; ti++)
                {
                    float t = (float)ti / angSegs;
                    float theta = t * Mathf.PI * 2f;

                    Vector3 Pc = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, s, theta);
                    // At s = 0 and s = 1 one neighbour is clamped onto the point itself, so the
                    // profile tangent becomes a one-sided difference there instead of stepping off
                    // the surface.
                    Vector3 sHi = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, Mathf.Min(1f, s + profEps), theta);
                    Vector3 sLo = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, Mathf.Max(0f, s - profEps), theta);
                    Vector3 tHi = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, s, theta + angEps);
                    Vector3 tLo = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, s, theta - angEps);

                    Vector3 nRaw = Vector3.Cross(tHi - tLo, sHi - sLo);
                    // The cross product's sign depends on parameter orientation, so the normal is
                    // flipped whenever it points toward the axis in the XZ plane.
                    if (Pc.x * nRaw.x + Pc.z * nRaw.z < 0f) nRaw = -nRaw;

                    ringIdx[pi, ti] = cowlMb.AddVertex(Pc, new Vector2(t, v), nRaw);
                }
            }

            for (int pi = 0; pi < profSegs; pi++)
            {
                for (int ti = 0; ti < angSegs; ti++)
                {
                    // Quads join adjacent profile stations and angles in the same corner order
                    // that AddFrustum uses.
                    cowlMb.AddQuad(ringIdx[pi, ti], ringIdx[pi + 1, ti], ringIdx[pi + 1, ti + 1], ringIdx[pi, ti + 1]);
                }
            }

            {
                // Flat plate closing the cowling at the s = 0 end (yEnd). Its rim is sampled from
                // the same profile, so it meets the shell edge exactly, and it uses separate
                // downward-facing vertices for a hard edge.
                Vector3 cp = new Vector3(0f, yEnd, 0f);
                int c = cowlMb.AddVertex(cp, new Vector2(0.62f, 0.55f), Vector3.down);
                int rs = cowlMb.verts.Count;
                for (int i = 0; i <= angSegs; i++)
                {
                    float th = (float)i / angSegs * Mathf.PI * 2f;
                    Vector3 pf = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, 0f, th);
                    cowlMb.AddVertex(pf, new Vector2(0.62f, 0.55f), Vector3.down);
                }
                for (int i = 0; i < angSegs; i++)
                    cowlMb.AddTri(c, rs + i + 1, rs + i);
            }

            {
                // Plate at the s = 1 end. For Radial its centre is pulled 0.14·cowlL back toward
                // yEnd from the rim plane, making a shallow recessed cone; other architectures get
                // a flat disc. The upward normal is used either way.
                float yAftPlateNominal = yStart - (arch == EngineArchitecture.Radial ? 0.14f * cowlL : 0f);
                Vector3 cp = new Vector3(0f, yAftPlateNominal, 0f);
                int c = cowlMb.AddVertex(cp, new Vector2(0.88f, 0.55f), Vector3.up);
                int rs = cowlMb.verts.Count;
                for (int i = 0; i <= angSegs; i++)
                {
                    float th = (float)i / angSegs * Mathf.PI * 2f;
                    Vector3 pa = EvalCowlingProfile(arch, subStyle, nacelle, cowlR, spinR, yEnd, yStart, 1f, th);
                    cowlMb.AddVertex(pa, new Vector2(0.88f, 0.55f), Vector3.up);
                }
                for (int i = 0; i < angSegs; i++)
                    cowlMb.AddTri(c, rs + i, rs + i + 1);
            }

            // The engine core spans cowlL back from yStart regardless of the nacelle. In the
            // example above (cowlL 2, totalL 3.1) engineBack is −0.45, inside the longer nacelle.
            float engineBack = yStart - cowlL;

            if (arch == EngineArchitecture.Radial)
            {
                // Crankcase core for the radial, capped only at its yStart end, where it narrows
                // to 0.92·spinR.
                AddFrustum(coreMb, new Vector3(0, yStart - 0.38f * cowlL, 0), new Vector3(0, yStart + 0.02f * cowlL, 0),
                    cowlR * 0.42f, spinR * 0.92f, 0.52f, 0.68f, 0.47f, 0.63f, 18, false, true);

                int rows = PropellerPhysicsEngine.CylinderRows((int)arch, subStyle);
                int cyl = PropellerPhysicsEngine.CylindersPerRow(m);
                // The bore scale keeps the total cylinder cross-section roughly constant: 9
                // cylinders per row give 1.0, 14 give about 0.80 and 7 give about 1.13.
                float bore = Mathf.Sqrt(9f / cyl);

                for (int row = 0; row < rows; row++)
                {
                    float y = yStart - (0.12f + 0.13f * row) * cowlL;
                    for (int i = 0; i < cyl; i++)
                    {
                        // Each later row is rotated by 0.35 of the cylinder spacing so cylinders
                        // stagger; with 9 per row the shift is 14°.
                        float ang = (i + 0.35f * row) * (2f * Mathf.PI / cyl);
                        // Cylinder directions use the same sin/−cos convention as
                        // EvalCowlingProfile, so they line up with the cowling angle θ.
                        float s = Mathf.Sin(ang), c = -Mathf.Cos(ang);
                        Vector3 p0 = new Vector3(s * cowlR * 0.34f, y, c * cowlR * 0.34f);
                        Vector3 p1 = new Vector3(s * cowlR * 0.84f, y, c * cowlR * 0.84f);
                        AddFrustum(coreMb, p0, p1, cowlR * 0.125f * bore, cowlR * 0.14f * bore, 0.05f, 0.45f, 0.46f, 0.64f, 10, false, true);

                        for (int j = -1; j <= 1; j += 2)                     // exhaust stubs poking through the cowling
                        {
                            // (cos, sin)·j is perpendicular to the cylinder's radial direction
                            // (sin, −cos), so the two stubs sit on either side of each cylinder.
                            float px = Mathf.Cos(ang) * j * cowlR * 0.045f, pz = Mathf.Sin(ang) * j * cowlR * 0.045f;
                            Vector3 e0 = new Vector3(s * cowlR * 0.35f + px, y + 0.04f * cowlL, c * cowlR * 0.35f + pz);
                            Vector3 e1 = new Vector3(s * cowlR * 0.78f + px, y + 0.015f * cowlL, c * cowlR * 0.78f + pz);
                            AddFrustum(coreMb, e0, e1, cowlR * 0.016f, cowlR * 0.016f, 0.68f, 0.74f, 0.48f, 0.62f, 6, false, false);
                        }
                    }
                }

                // These exhaust pieces go to exhMb rather than coreMb and so end up in the
                // separate exhaust/radiator mesh.
                AddFrustum(exhMb, new Vector3(0, engineBack + 0.16f * cowlL, cowlR * 0.9f), new Vector3(0, yStart - 0.18f * cowlL, cowlR * 0.86f),
                    cowlR * 0.18f, cowlR * 0.2f, 0.2f, 0.4f, 0.1f, 0.35f, 12, true, true);

                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 h0 = new Vector3(side * cowlR * 0.72f, engineBack + 0.22f * cowlL, cowlR * 0.54f);
                    Vector3 h1 = new Vector3(side * cowlR * 0.86f, engineBack - 0.04f * cowlL, cowlR * 0.62f);
                    AddFrustum(exhMb, h0, h1, cowlR * 0.09f, cowlR * 0.08f, 0.1f, 0.9f, 0.66f, 0.79f, 10, false, true);
                }
            }
            else if (arch == EngineArchitecture.VInline)
            {
                // Stubs are offset to the same Z side as the EvalCowlingProfile bank bulge:
                // positive Z for the upright V, negative for the inverted V. The X-type's two
                // slots come out at −0.18 and +0.18 cowlR.
                float zOffset = subStyle == 1 ? cowlR * 0.28f : -cowlR * 0.18f;
                int rowsPerBank = subStyle == 2 ? 2 : 1;
                int cyl = PropellerPhysicsEngine.CylindersPerRow(m);

                for (int bank = -1; bank <= 1; bank += 2)
                {
                    for (int slot = 0; slot < rowsPerBank; slot++)
                    {
                        float bankZOffset = zOffset + (slot * (cowlR * 0.36f));

                        for (int i = 0; i < cyl; i++)
                        {
                            float t = (i + 0.5f) / cyl;
                            float yPos = Mathf.Lerp(engineBack + 0.18f * cowlL, yStart - 0.2f * cowlL, t);
                            // Stub position and inward radius both follow t, tracking the cowling
                            // taper from cowlR·0.86 at the back toward spinR·1.35 at the front.
                            float cylRx = Mathf.Lerp(cowlR * 0.86f, spinR * 1.35f, t);
                            Vector3 p0 = new Vector3(bank * cylRx * 0.88f, yPos, bankZOffset);
                            Vector3 p1 = new Vector3(bank * cylRx * 1.12f, yPos - 0.06f * cowlL, bankZOffset);
                            AddFrustum(exhMb, p0, p1, cowlR * 0.055f, cowlR * 0.048f, 0.1f, 0.9f, 0.66f, 0.79f, 8, false, true);
                        }
                    }
                }

                if (subStyle == 1)
                {
                    AddFrustum(coreMb, new Vector3(-cowlR * 0.9f, engineBack + 0.25f * cowlL, -cowlR * 0.05f),
                        new Vector3(-cowlR * 0.84f, yStart - 0.35f * cowlL, -cowlR * 0.05f),
                        cowlR * 0.14f, cowlR * 0.18f, 0.15f, 0.45f, 0.08f, 0.36f, 12, true, true);
                }

                AddFrustum(coreMb, new Vector3(0, engineBack + 0.12f * cowlL, cowlR * 0.85f),
                    new Vector3(0, yStart - 0.28f * cowlL, cowlR * 0.72f),
                    cowlR * 0.32f, cowlR * 0.28f, 0.15f, 0.45f, 0.08f, 0.36f, 14, true, true);
            }
            else
            {
                // Rotary sub-styles 0 and 1 get core and exhaust pieces; sub-style 2 gets only
                // exhaust stubs near the spinner.
                if (subStyle == 0) // Le Rhône
                {
                    AddFrustum(coreMb, new Vector3(0, engineBack + 0.25f * cowlL, cowlR * 0.66f), new Vector3(0, yStart - 0.05f * cowlL, cowlR * 0.56f),
                        cowlR * 0.34f, cowlR * 0.38f, 0.76f, 0.98f, 0.46f, 0.64f, 16, true, true);

                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 e0 = new Vector3(side * cowlR * 0.68f, engineBack + 0.35f * cowlL, cowlR * 0.24f);
                        Vector3 e1 = new Vector3(side * cowlR * 0.92f, engineBack + 0.04f * cowlL, cowlR * 0.34f);
                        AddFrustum(exhMb, e0, e1, cowlR * 0.18f, cowlR * 0.16f, 0.1f, 0.9f, 0.66f, 0.79f, 14, false, true);
                    }
                }
                else if (subStyle == 1) // Bentley BR2
                {
                    AddFrustum(coreMb, new Vector3(0, yStart - 0.18f * cowlL, 0), new Vector3(0, yStart + 0.01f * cowlL, 0),
                        cowlR * 0.68f, cowlR * 0.64f, 0.76f, 0.98f, 0.46f, 0.64f, 20, false, true);

                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int j = 0; j < 2; j++)
                        {
                            float yOut = engineBack + (0.22f + 0.22f * j) * cowlL;
                            Vector3 p0 = new Vector3(side * cowlR * 0.72f, yOut, (j == 0 ? 1f : -1f) * cowlR * 0.22f);
                            Vector3 p1 = new Vector3(side * cowlR * 0.98f, yOut - 0.12f * cowlL, (j == 0 ? 1f : -1f) * cowlR * 0.28f);
                            AddFrustum(exhMb, p0, p1, cowlR * 0.16f, cowlR * 0.14f, 0.1f, 0.9f, 0.66f, 0.79f, 12, false, true);
                        }
                    }
                }
                else
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 p0 = new Vector3(side * spinR * 0.85f, yStart - 0.14f * cowlL, 0);
                        Vector3 p1 = new Vector3(side * (spinR * 1.45f), yStart - 0.24f * cowlL, 0);
                        AddFrustum(exhMb, p0, p1, cowlR * 0.14f, cowlR * 0.12f, 0.1f, 0.9f, 0.66f, 0.79f, 12, false, true);
                    }
                }
            }

            // Flaps are built by the same helper that BuildFlapsOnly uses, so live flap updates
            // match this full build.
            RuntimeMeshBuffer flapMb = new RuntimeMeshBuffer();
            AddCowlFlaps(flapMb, arch, cowlR, engineBack, cowlL, cowlFlapOpen01);

            // Pusher layouts reflect the cowling-related buffers through Y. Colliders and hub
            // meshes are built below and handle pusher placement themselves.
            if (pusher)
            {
                MirrorBufferY(cowlMb);
                MirrorBufferY(coreMb);
                MirrorBufferY(exhMb);
                MirrorBufferY(flapMb);
            }

            cowlMb.ApplyToMesh(cowlMesh, "ROPP_Cowling");
            coreMb.ApplyToMesh(coreMesh, "ROPP_CoreDetails");
            exhMb.ApplyToMesh(exhMesh, "ROPP_ExhaustRadiator");
            flapMb.ApplyToMesh(flapMesh, "ROPP_CowlFlaps");

            // One seed drives both hub sets, so front and rear damage shapes are reproducible on
            // every rebuild; BuildHubSubMeshes offsets it further for the rear set.
            int damageSeed = DamageSeed(m);
            BuildHubSubMeshes(spinR, spinL, propD, blades, planform, spinnerStyle, false,
                FrontBladeSense(m), collectivePitchDeltaDeg, pusher,
                fSpinMesh, fBladesMesh, fDiscMesh, damageSeed);
            // The rear set uses a slightly wider, shorter hub collar, opposite blade sense and
            // blades rotated half a spacing.
            BuildHubSubMeshes(spinR * 1.02f, spinL * 0.42f, propD, blades, planform, spinnerStyle, true,
                -FrontBladeSense(m), collectivePitchDeltaDeg, pusher,
                rSpinMesh, rBladesMesh, rDiscMesh, damageSeed);

            // --- colliders ---
            RuntimeMeshBuffer cowlColMb = new RuntimeMeshBuffer();
            {
                // The cowling collider is one capped frustum along the full length, narrower at
                // the spinner end. It is not mirrored, so for pushers the two radii swap because
                // the spinner end is yEnd.
                float frontR = cowlR * (arch == EngineArchitecture.Radial ? 0.85f : 0.55f);
                AddFrustum(cowlColMb,
                    new Vector3(0, yEnd, 0), new Vector3(0, yStart, 0),
                    pusher ? frontR : cowlR,
                    pusher ? cowlR : frontR,
                    0f, 1f, 0f, 1f, 16, true, true);
                cowlColMb.ApplyToMesh(cowlColMesh, "ROPP_CowlingCollider");
            }

            RuntimeMeshBuffer spinColMb = new RuntimeMeshBuffer();
            {
                // The spinner collider runs from the spinner end of the cowling outward by spinL,
                // tapering to 15% of spinR.
                Vector3 anchor = new Vector3(0, pusher ? yEnd : yStart, 0);
                Vector3 spinTip = new Vector3(0, pusher ? yEnd - spinL : yStart + spinL, 0);
                AddFrustum(spinColMb, anchor, spinTip, spinR, spinR * 0.15f, 0f, 1f, 0f, 1f, 12, true, true);
                spinColMb.ApplyToMesh(spinColMesh, "ROPP_SpinnerCollider");
            }

            // Example for a tractor with cowlLength 2, no nacelle and spinL 0.72, contra-rotating:
            // front hub 1.1296, rear hub 0.9568, aft node −1, forward node 1.72. Pusher values are
            // the same construction measured from yEnd outward in −Y.
            if (!pusher)
            {
                outFrontHubY = yStart + (contra ? 0.18f * spinL : 0f);
                outRearHubY = yStart - 0.06f * spinL;
                outAftNodeY = yEnd;
                outFwdNodeY = yStart + spinL;
            }
            else
            {
                outFrontHubY = yEnd - (contra ? 0.18f * spinL : 0f);
                outRearHubY = yEnd + 0.06f * spinL;
                outAftNodeY = yEnd - spinL;
                outFwdNodeY = yStart;
            }
        }

        private static void AddCowlFlaps(RuntimeMeshBuffer flapMb, EngineArchitecture arch,
            float rBase, float yEngStart, float baseCowlL, float open01)
        {
            // Builds the flap geometry with yEngStart as the engine back plane. open01 is clamped,
            // so values outside 0..1 act as fully closed or fully open.
            float o = Mathf.Clamp01(open01);
            if (arch == EngineArchitecture.Radial)
            {
                // Radial: an open ring just outside the cowl whose trailing radius opens from
                // 1.02·rBase to 1.16·rBase; open01 = 0.5 gives 1.09·rBase.
                AddFrustum(flapMb, new Vector3(0f, yEngStart + 0.18f * baseCowlL, 0f),
                    new Vector3(0f, yEngStart + 0.02f * baseCowlL, 0f),
                    rBase * 1.005f, rBase * (1.02f + 0.14f * o), 0f, 1f, 0.04f, 0.12f, 24, false, false);
            }
            else if (arch == EngineArchitecture.VInline)
            {
                // V/inline: a single capped scoop on +Z whose trailing end moves outward from
                // 0.94·rBase to 1.06·rBase as the flap opens.
                AddFrustum(flapMb, new Vector3(0f, yEngStart + 0.15f * baseCowlL, rBase * 0.88f),
                    new Vector3(0f, yEngStart + 0.01f * baseCowlL, rBase * (0.94f + 0.12f * o)), rBase * 0.26f, rBase * 0.24f, 0.2f, 0.4f, 0.04f, 0.12f, 10, false, true);
            }
            else
            {
                AddFrustum(flapMb, new Vector3(0f, yEngStart + 0.12f * baseCowlL, 0f),
                    new Vector3(0f, yEngStart + 0.02f * baseCowlL, 0f),
                    rBase * 0.95f, rBase * 0.92f, 0f, 1f, 0.04f, 0.1f, 18, false, false);
            }
        }

        /// <summary>Cheap live update for cowl flaps only.</summary>
        public static void BuildFlapsOnly(ModuleProceduralPropeller m, Mesh flapMesh, float cowlFlapOpen01)
        {
            // Repeats the clamps and the yStart and engineBack formulas of
            // BuildAllProceduralMeshes. Any change there must be mirrored here, or live flap
            // updates would drift from the full build.
            if (flapMesh == null)
                return;

            EngineArchitecture arch = (EngineArchitecture)Mathf.Clamp(m.architectureIndex, 0, 2);
            NacelleStyle nacelle = (NacelleStyle)Mathf.Clamp(m.nacelleIndex, 0, 2);

            float cowlD = Mathf.Clamp(m.cowlDiameter, 0.45f, 3.0f);
            float cowlL = Mathf.Clamp(m.cowlLength, 0.5f, 5.0f);
            float nacelleMul = nacelle == NacelleStyle.StreamlinedTankNacelle ? 1.55f :
                               nacelle == NacelleStyle.ShortWingNacelle ? 1.25f : 1f;
            // Same yStart as the full build (half of cowlL times the nacelle multiplier);
            // engineBack is derived as yStart − cowlL in the call below.
            float yStart = 0.5f * cowlL * nacelleMul;
            float cowlR = 0.5f * cowlD;

            RuntimeMeshBuffer flapMb = new RuntimeMeshBuffer();
            AddCowlFlaps(flapMb, arch, cowlR, yStart - cowlL, cowlL, cowlFlapOpen01);
            if (m.isPusher)
                MirrorBufferY(flapMb);
            flapMb.ApplyToMesh(flapMesh, "ROPP_CowlFlaps");
        }

        private static void ComputeSpinnerDims(EngineArchitecture arch, SpinnerStyle spinnerStyle, float cowlD, out float spinR, out float spinL)
        {
            float cowlR = 0.5f * cowlD;
            // Example: cowlDiameter 1.5 gives spinL 0.72 (0.3024 with ExposedHub); 0.45 clamps up
            // to 0.28 and 3.0 clamps down to 0.9. A radial with cowlR 0.75 gets spinR 0.27.
            spinL = Mathf.Clamp(cowlD * 0.48f, 0.28f, 0.9f);
            if (spinnerStyle == SpinnerStyle.ExposedHub)
                spinL *= 0.42f;

            float ratioToCowlR;
            switch (arch)
            {
                case EngineArchitecture.VInline: ratioToCowlR = 0.44f; break;
                case EngineArchitecture.Radial: ratioToCowlR = 0.36f; break;
                default: ratioToCowlR = 0.38f; break;
            }
            spinR = cowlR * ratioToCowlR;
        }

        /// <summary>Live blade rebuild only — hub discs stay as-is (no remap, no profile walk).</summary>
        public static void BuildBladesOnly(ModuleProceduralPropeller m, Mesh fBladesMesh, Mesh rBladesMesh, float collectivePitchDeltaDeg)
        {
            // Rebuilds only the blade meshes for a new collective pitch, using the same spinner
            // dimensions, blade sense and damage seed as the full build so blades keep the same
            // roots and damage. Spinner and disc buffers are still generated but receive null
            // meshes.
            EngineArchitecture arch = (EngineArchitecture)Mathf.Clamp(m.architectureIndex, 0, 2);
            SpinnerStyle spinnerStyle = (SpinnerStyle)Mathf.Clamp(m.spinnerStyleIndex, 0, 3);
            BladePlanform planform = (BladePlanform)Mathf.Clamp(m.bladePlanformIndex, 0, 2);

            float cowlD = Mathf.Clamp(m.cowlDiameter, 0.45f, 3.0f);
            float propD = Mathf.Clamp(m.propDiameter, 1.1f, 6.5f);
            int blades = Mathf.Clamp(m.bladeCount, 2, 8);

            float spinR, spinL;
            ComputeSpinnerDims(arch, spinnerStyle, cowlD, out spinR, out spinL);

            int damageSeed = DamageSeed(m);
            // Null spinner and disc meshes are passed, so only the blade buffer has a target mesh.
            BuildHubSubMeshes(spinR, spinL, propD, blades, planform, spinnerStyle, false,
                FrontBladeSense(m), collectivePitchDeltaDeg, m.isPusher, null, fBladesMesh, null, damageSeed);
            // The rear blades are rebuilt only when contra-rotating and a rear mesh is supplied,
            // with the same rear hub scaling as the full build.
            if (m.isContraRotating && rBladesMesh != null)
                BuildHubSubMeshes(spinR * 1.02f, spinL * 0.42f, propD, blades, planform, spinnerStyle, true,
                    -FrontBladeSense(m), collectivePitchDeltaDeg, m.isPusher, null, rBladesMesh, null, damageSeed);
        }

        private static float FrontBladeSense(ModuleProceduralPropeller m)
        {
            // Blade sense is the negated spin sign; the rear set takes the negation of this, so
            // its chord direction is opposite.
            return -m.SpinSign;
        }

        private static Quaternion AxisAngle(float degrees, Vector3 axis)
        {
            // Standard axis-angle quaternion (x, y, z)·sin(θ/2) with w = cos(θ/2). The axis is
            // normalized first, so callers may pass unit-less vectors; 0° gives identity.
            Vector3 a = axis.normalized;
            float half = 0.5f * degrees * Mathf.Deg2Rad;
            float s = Mathf.Sin(half);
            return new Quaternion(a.x * s, a.y * s, a.z * s, Mathf.Cos(half));
        }

        private static int DamageSeed(ModuleProceduralPropeller m)
        {
            // Zero means "undamaged" to BuildHubSubMeshes, so a damaged module whose stored seed
            // is 0 is mapped to 1 to still get damage.
            if (!m.propDamaged)
                return 0;
            return m.propDamageSeed == 0 ? 1 : m.propDamageSeed;
        }

        /// <summary>
        /// Right and left ejector-port geometry in LOCAL space.
        /// Pusher installations mirror Y, exactly like <see cref="MirrorBufferY"/> does for meshes.
        /// </summary>
        public static void GetExhaustPorts(ModuleProceduralPropeller m, out Vector3 posL, out Vector3 dirL, out Vector3 posR, out Vector3 dirR)
        {
            // Recomputes one exhaust pipe segment per architecture from the same clamped
            // dimensions, returns its outer end and direction for the right (+X) side, and mirrors
            // X for the left.
            EngineArchitecture arch = (EngineArchitecture)Mathf.Clamp(m.architectureIndex, 0, 2);
            int subStyle = Mathf.Clamp(m.subStyleIndex, 0, 2);
            NacelleStyle nacelle = (NacelleStyle)Mathf.Clamp(m.nacelleIndex, 0, 2);
            SpinnerStyle spinnerStyle = (SpinnerStyle)Mathf.Clamp(m.spinnerStyleIndex, 0, 3);

            float cowlD = Mathf.Clamp(m.cowlDiameter, 0.45f, 3.0f);
            float cowlL = Mathf.Clamp(m.cowlLength, 0.5f, 5.0f);
            float nacelleMul = nacelle == NacelleStyle.StreamlinedTankNacelle ? 1.55f :
                               nacelle == NacelleStyle.ShortWingNacelle ? 1.25f : 1f;
            float yStart = 0.5f * cowlL * nacelleMul;
            float engineBack = yStart - cowlL;
            float cowlR = 0.5f * cowlD;
            float spinR, spinL;
            ComputeSpinnerDims(arch, spinnerStyle, cowlD, out spinR, out spinL);

            Vector3 p0, p1;
            if (arch == EngineArchitecture.Radial)
            {
                // These coordinates match the side = +1 radial pipe (h0, h1) built into the
                // exhaust mesh.
                p0 = new Vector3(cowlR * 0.72f, engineBack + 0.22f * cowlL, cowlR * 0.54f);
                p1 = new Vector3(cowlR * 0.86f, engineBack - 0.04f * cowlL, cowlR * 0.62f);
            }
            else if (arch == EngineArchitecture.VInline)
            {
                float zOffset = subStyle == 1 ? cowlR * 0.28f : -cowlR * 0.18f;
                // Uses the bank-stub layout at t = 0.5, which coincides with an actual stub only
                // when CylindersPerRow is odd.
                float yPos = Mathf.Lerp(engineBack + 0.18f * cowlL, yStart - 0.2f * cowlL, 0.5f);
                float cylRx = Mathf.Lerp(cowlR * 0.86f, spinR * 1.35f, 0.5f);
                p0 = new Vector3(cylRx * 0.88f, yPos, zOffset);
                p1 = new Vector3(cylRx * 1.12f, yPos - 0.06f * cowlL, zOffset);
            }
            else if (subStyle == 0) // Le Rhône rotary
            {
                p0 = new Vector3(cowlR * 0.68f, engineBack + 0.35f * cowlL, cowlR * 0.24f);
                p1 = new Vector3(cowlR * 0.92f, engineBack + 0.04f * cowlL, cowlR * 0.34f);
            }
            else if (subStyle == 1) // Bentley BR2 rotary
            {
                p0 = new Vector3(cowlR * 0.72f, engineBack + 0.22f * cowlL, cowlR * 0.22f);
                p1 = new Vector3(cowlR * 0.98f, engineBack + 0.1f * cowlL, cowlR * 0.28f);
            }
            else // Gnôme rotary
            {
                p0 = new Vector3(spinR * 0.85f, yStart - 0.14f * cowlL, 0f);
                p1 = new Vector3(spinR * 1.45f, yStart - 0.24f * cowlL, 0f);
            }

            Vector3 dir = (p1 - p0).normalized;
            // Only the outer end and direction are reflected through Y; p0 is no longer needed
            // once dir has been computed.
            if (m.isPusher)
            {
                p1.y = -p1.y;
                dir.y = -dir.y;
            }

            posR = p1;
            dirR = dir;
            // The left port is the right one reflected in X, matching the ±side symmetry of the
            // exhaust geometry.
            posL = new Vector3(-p1.x, p1.y, p1.z);
            dirL = new Vector3(-dir.x, dir.y, dir.z);
        }

        /// <summary>Exhaust-FX points.</summary>
        public static Vector3[] GetExhaustFlamePoints(ModuleProceduralPropeller m)
        {
            // Non-V architectures get one flame point at the right port's outer end; V/inline gets
            // three points along the +X bank below.
            GetExhaustPorts(m, out _, out _, out Vector3 rStart, out _);

            EngineArchitecture arch = (EngineArchitecture)Mathf.Clamp(m.architectureIndex, 0, 2);
            if (arch != EngineArchitecture.VInline)
                return new[] { rStart };

            int subStyle = Mathf.Clamp(m.subStyleIndex, 0, 2);
            NacelleStyle nacelle = (NacelleStyle)Mathf.Clamp(m.nacelleIndex, 0, 2);
            SpinnerStyle spinnerStyle = (SpinnerStyle)Mathf.Clamp(m.spinnerStyleIndex, 0, 3);

            float cowlD = Mathf.Clamp(m.cowlDiameter, 0.45f, 3.0f);
            float cowlL = Mathf.Clamp(m.cowlLength, 0.5f, 5.0f);
            float nacelleMul = nacelle == NacelleStyle.StreamlinedTankNacelle ? 1.55f :
                               nacelle == NacelleStyle.ShortWingNacelle ? 1.25f : 1f;
            float yStart = 0.5f * cowlL * nacelleMul;
            float engineBack = yStart - cowlL;
            float cowlR = 0.5f * cowlD;
            float spinR, spinL;
            ComputeSpinnerDims(arch, spinnerStyle, cowlD, out spinR, out spinL);

            float zOffset = subStyle == 1 ? cowlR * 0.28f : -cowlR * 0.18f;
            float[] ts = { 0.12f, 0.5f, 0.88f };
            Vector3[] pts = new Vector3[ts.Length];
            for (int i = 0; i < ts.Length; i++)
            {
                // Each point equals the outer end (p1) of a bank-stub frustum at that t, placed on
                // the +X bank and flipped in Y for pushers.
                float y = Mathf.Lerp(engineBack + 0.18f * cowlL, yStart - 0.2f * cowlL, ts[i]) - 0.06f * cowlL;
                float cylRx = Mathf.Lerp(cowlR * 0.86f, spinR * 1.35f, ts[i]);
                pts[i] = new Vector3(cylRx * 1.12f, m.isPusher ? -y : y, zOffset);
            }
            return pts;
        }

        private static void BuildHubSubMeshes(float hubSpinR, float hubSpinL, float propD, int blades,
            BladePlanform planform, SpinnerStyle spinnerStyle, bool isRear, float sense, float collectivePitchDeltaDeg, bool pusher,
            Mesh spinMesh, Mesh bladesMesh, Mesh discMesh,
            int damageSeed)
        {
            // Builds one hub set: a lathed spinner (or, for the rear set, a short collar), blades
            // of the given planform with optional deterministic damage, and a two-sided disc at
            // the blade-root plane. Geometry is laid out with the hub base at y = 0; the caller
            // places the meshes using the hub Y values from BuildAllProceduralMeshes.
            RuntimeMeshBuffer spinMb = new RuntimeMeshBuffer();
            RuntimeMeshBuffer bladesMb = new RuntimeMeshBuffer();
            RuntimeMeshBuffer discMb = new RuntimeMeshBuffer();

            int spinAngSegs = 24;
            int spinAxialSeg = 12;

            int[,] ids = new int[spinAxialSeg + 1, spinAngSegs + 1];
            for (int a = 0; a <= spinAxialSeg; a++)
            {
                float az = (float)a / spinAxialSeg;
                float y, ringR;

                if (isRear)
                {
                    // Rear collar: a band centred on y = 0, spanning ±0.45·hubSpinL and narrowing
                    // from 1.06 to 0.96 of hubSpinR.
                    y = Mathf.Lerp(-0.45f * hubSpinL, 0.45f * hubSpinL, az);
                    ringR = Mathf.Lerp(hubSpinR * 1.06f, hubSpinR * 0.96f, az);
                }
                else
                {
                    y = az * hubSpinL;
                    // Front profiles: RoundedDome and ExposedHub use a quarter ellipse that
                    // reaches radius 0 at the tip. The last case uses 1 − az^1.75, slightly more
                    // pointed (az = 0.5 gives 0.838 vs 0.866 of the ellipse). HollowCannon stops
                    // at 0.28·hubSpinR and is closed by the end cap below.
                    if (spinnerStyle == SpinnerStyle.RoundedDome || spinnerStyle == SpinnerStyle.ExposedHub)
                        ringR = hubSpinR * Mathf.Sqrt(Mathf.Max(0f, 1f - az * az));
                    else if (spinnerStyle == SpinnerStyle.HollowCannon)
                    {
                        ringR = Mathf.Lerp(hubSpinR, hubSpinR * 0.28f, Mathf.Pow(az, 1.35f));
                    }
                    else
                    {
                        ringR = hubSpinR * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(az, 1.75f)));
                    }
                }

                float v = Mathf.Lerp(0.81f, 0.99f, az);
                for (int n = 0; n <= spinAngSegs; n++)
                {
                    float s = (float)n / spinAngSegs;
                    float angle = s * Mathf.PI * 2f;
                    float sx = Mathf.Sin(angle);
                    float cz = -Mathf.Cos(angle);
                    Vector3 p = new Vector3(ringR * sx, y, ringR * cz);
                    // The normal's Y component is an approximation that leans outward toward the
                    // tip; it is not the exact surface normal.
                    Vector3 normal = new Vector3(sx, isRear ? 0.08f : 0.35f * az, cz).normalized;
                    ids[a, n] = spinMb.AddVertex(p, new Vector2(Mathf.Lerp(0.71f, 0.99f, s), v), normal);
                }
            }

            for (int a = 0; a < spinAxialSeg; a++)
            {
                for (int n = 0; n < spinAngSegs; n++)
                    spinMb.AddQuad(ids[a, n], ids[a + 1, n], ids[a + 1, n + 1], ids[a, n + 1]);
            }

            // Flat cap over the base opening, at y = 0 for the front spinner or at the collar's
            // lower edge for the rear, facing −Y.
            float frontOpenY = isRear ? -0.45f * hubSpinL : 0f;
            float frontOpenR = isRear ? hubSpinR * 1.06f : hubSpinR;
            {
                int c = spinMb.AddVertex(new Vector3(0, frontOpenY, 0), new Vector2(0.85f, 0.82f), Vector3.down);
                int rs = spinMb.verts.Count;
                for (int n = 0; n <= spinAngSegs; n++)
                {
                    float angle = (float)n / spinAngSegs * Mathf.PI * 2f;
                    spinMb.AddVertex(new Vector3(frontOpenR * Mathf.Sin(angle), frontOpenY, -frontOpenR * Mathf.Cos(angle)), new Vector2(0.85f, 0.82f), Vector3.down);
                }

                for (int n = 0; n < spinAngSegs; n++)
                    spinMb.AddTri(c, rs + n + 1, rs + n);
            }

            // Only shapes left open at their far end need this cap: the rear collar top, or the
            // truncated HollowCannon tip.
            if (isRear || spinnerStyle == SpinnerStyle.HollowCannon)
            {
                float rearOpenY = isRear ? 0.45f * hubSpinL : hubSpinL;
                float rearOpenR = isRear ? hubSpinR * 0.96f : hubSpinR * 0.28f;
                int c = spinMb.AddVertex(new Vector3(0, rearOpenY, 0), new Vector2(0.85f, 0.5f), Vector3.up);
                int rs = spinMb.verts.Count;
                for (int n = 0; n <= spinAngSegs; n++)
                {
                    float angle = (float)n / spinAngSegs * Mathf.PI * 2f;
                    spinMb.AddVertex(new Vector3(rearOpenR * Mathf.Sin(angle), rearOpenY, -rearOpenR * Mathf.Cos(angle)), new Vector2(0.85f, 0.5f), Vector3.up);
                }

                for (int n = 0; n < spinAngSegs; n++)
                    spinMb.AddTri(c, rs + n, rs + n + 1);
            }

            float propR = 0.5f * propD;
            float bladeRootR = hubSpinR * 0.8f;
            // Blade roots sit at 0.26·hubSpinL up the front spinner, or at the centre of the rear
            // collar.
            float yHub = isRear ? 0f : 0.26f * hubSpinL;           // plane of the blade roots
            // Blades are not passed through MirrorBufferY; for pushers they are built directly at
            // −yHub, so they keep their pitch handedness while sitting on the mirrored disc plane.
            float rootFromHub = pusher ? -yHub : yHub;

            int chSpan = 9;                                        // span stations per blade (hub → tip)
            int segs = 10;                                         // angular segments of the around-blade profile

            // Damaged blades: about a quarter are broken off at 70-90% span, and
            // every damaged blade twists past a random bend station.

            bool damaged = damageSeed != 0;
            // Damaged blades use 30 span stations instead of 9 so torsion and bending look smooth.
            int usedSpan = damaged ? 30 : chSpan;                  // damaged blades use finer span steps

            for (int b = 0; b < blades; b++)
            {
                // Rear blades are shifted by half a spacing; with 3 blades at 120° that is 60°.
                float theta = (b + (isRear ? 0.5f : 0f)) * (2f * Mathf.PI / blades);
                float st = Mathf.Sin(theta);
                float ctW = -Mathf.Cos(theta);
                // Chord axis is perpendicular to the span axis in the XZ plane, and its direction
                // flips with sense so opposite-rotating sets get mirrored leading edges.
                float chordX = Mathf.Cos(theta) * sense;
                float chordZ = Mathf.Sin(theta) * sense;

                float spanScale = 1f, bendScale = 1f;
                float damageTorsionMax = 0f, damageTorsionPhase = 0f, damageSweep = 0f;
                System.Random rnd = null;

                if (damaged)
                {
                    // The seed mixes the damage seed, blade index and front/rear flag so each
                    // blade gets its own repeatable sequence. The order of the NextDouble calls
                    // below fixes each shape, so reordering them changes every damaged blade.
                    rnd = new System.Random(damageSeed * 31 + b * 7919 + (isRear ? 104729 : 0));
                    // Torsion sign is positive with 78% odds. About a quarter of blades are broken
                    // at 70–90% span, bendScale lands in 0.35–0.65, and torsion magnitude in
                    // 60–200°.
                    float torsionSign = rnd.NextDouble() < 0.78 ? 1f : -1f;
                    bool brokenOff = rnd.NextDouble() < 0.25;
                    spanScale = brokenOff ? (0.7f + 0.2f * (float)rnd.NextDouble()) : 1f;
                    bendScale = 0.35f + 0.3f * (float)rnd.NextDouble();
                    damageTorsionMax = torsionSign * (60f + 140f * (float)rnd.NextDouble());
                    damageTorsionPhase = (float)rnd.NextDouble();
                    damageSweep = brokenOff ? 0.035f : 0f;
                }

                Vector3 rollAxis = new Vector3(st, 0f, ctW);                   // spanwise
                Vector3 flapAxis = new Vector3(chordX, 0f, chordZ);  // chordwise
                Vector3 collectiveAxis = Vector3.up;
                if (damaged)
                {
                    // The torsion axis is the chord axis tilted up by the pitch at the bend
                    // station (Lerp(40, 15, bendScale) + delta); bendScale 0.5 gives 27.5° +
                    // delta.
                    float collectiveRad = (Mathf.Lerp(40f, 15f, bendScale) + collectivePitchDeltaDeg) * Mathf.Deg2Rad;
                    collectiveAxis = (flapAxis * Mathf.Cos(collectiveRad) + Vector3.up * Mathf.Sin(collectiveRad)).normalized;
                    // The axis sign is chosen so that a positive rotation does not lift the span
                    // axis toward +Y, making positive torsion fold the blade toward −Y.
                    if ((AxisAngle(10f, collectiveAxis) * rollAxis).y > 0f)
                        collectiveAxis = -collectiveAxis;
                }

                int[,] pid = new int[usedSpan + 1, segs + 1];
                float tipSweep = 0f;
                Vector3 previousPos = Vector3.zero;
                Vector3 previousDeformedPos = Vector3.zero;
                float previousTorsion = 0f;
                for (int i = 0; i <= usedSpan; i++)
                {
                    float t = (float)i / usedSpan;
                    // tt is the real span fraction; broken blades stop at spanScale, so their last
                    // station is short of the tip.
                    float tt = t * spanScale;
                    float axisDist = Mathf.Lerp(bladeRootR, propR, tt);

                    // Chord shape per planform; the scimitar tip is swept sideways.
                    float lateral = 0f;
                    float chord;
                    if (planform == BladePlanform.Scimitar)
                    {
                        // Chord examples as fractions of propR: the default planform is 0.04 at
                        // the root and 0 at the tip; Paddle is 0.058 at both ends; Scimitar is
                        // 0.045 at the root, 0 at the tip, and is swept sideways by 0.11.
                        chord = propR * (0.15f * Mathf.Sin(Mathf.PI * Mathf.Pow(tt, 0.72f)) + 0.045f * (1f - tt));
                        lateral = propR * 0.11f * Mathf.Pow(tt, 2.2f);
                    }
                    else if (planform == BladePlanform.Paddle)
                    {
                        chord = propR * (0.165f * (0.35f + 0.65f * Mathf.Sin(Mathf.PI * Mathf.Pow(tt, 0.65f))));
                    }
                    else
                    {
                        chord = propR * (0.14f * Mathf.Sin(Mathf.PI * Mathf.Pow(tt, 0.8f)) + 0.04f * (1f - tt));
                    }
                    if (i == usedSpan)
                        tipSweep = lateral;
                    // Thickness ratio falls from 28% to 6% of chord; at tt = 0.5 it is about 14%.
                    float thick = chord * Mathf.Lerp(0.28f, 0.06f, Mathf.Pow(tt, 0.65f)); // root-to-tip airfoil taper

                    // Blade pitch: 40° at the root down to 15° at the tip.
                    float pitchDeg = Mathf.Lerp(40f, 15f, tt) + collectivePitchDeltaDeg;
                    float pitchRad = pitchDeg * Mathf.Deg2Rad;
                    float cp = Mathf.Cos(pitchRad);
                    float sp = Mathf.Sin(pitchRad);

                    // Damage torsion builds up past the bend station.
                    float torsionDeg = 0f;
                    // Torsion grows only past the bend station, and only when the blade extends
                    // beyond it.
                    if (damaged && tt > bendScale && spanScale > bendScale)
                    {
                        float along = Mathf.Clamp01((tt - bendScale) / (spanScale - bendScale));
                        float quadratic = along * along;
                        float flick = 1f - Mathf.Pow(1f - along, 6f);
                        // Phase blends a slow quadratic build-up with an early flick: along = 0.5
                        // gives 0.25 vs 0.984, so phase 0.5 applies about 62% of damageTorsionMax.
                        torsionDeg = damageTorsionMax * Mathf.Lerp(quadratic, flick, damageTorsionPhase);
                    }
                    Quaternion torsion = AxisAngle(torsionDeg, collectiveAxis);

                    // Radial centreline; each station follows the previous one,
                    // rotated by the mean torsion of both stations. The first
                    // station is the root and sits exactly on the hub disc.
                    Vector3 centerRadial = rollAxis * axisDist + Vector3.up * rootFromHub;
                    // Each centreline step is rotated by the mean torsion of its two ends and
                    // added to the previous deformed point, so bends accumulate. With no damage
                    // every rotation is identity and the centreline stays straight.
                    Vector3 deformedPos = i == 0 ? centerRadial
                        : previousDeformedPos + AxisAngle(0.5f * (torsionDeg + previousTorsion), collectiveAxis) * (centerRadial - previousPos);
                    previousPos = centerRadial;
                    previousDeformedPos = deformedPos;
                    previousTorsion = torsionDeg;

                    float jagOffset = 0f, seamJag = 0f;
                    float spanU = Mathf.Lerp(0.02f, 0.69f, tt);
                    for (int n = 0; n <= segs; n++)
                    {
                        float ph = (float)n / segs * Mathf.PI * 2f;
                        float x = 0.5f * chord * Mathf.Cos(ph) - lateral;
                        // The extra factor makes the upper half of the section thicker than the
                        // lower: it is 0.956 at ph = π/2 and 0.744 at 3π/2.
                        float y0 = 0.5f * thick * Mathf.Sin(ph) * (0.85f + 0.15f * Mathf.Cos(ph * 0.5f));
                        // Rotates the section in the chord/up plane by the local pitch before it
                        // is placed along flapAxis and up.
                        float x2 = x * cp - y0 * sp;
                        float y2 = x * sp + y0 * cp;
                        Vector3 secPt = flapAxis * x2 + Vector3.up * y2;

                        // Each tip vertex except the duplicated seam gets its own random span
                        // offset, giving a jagged break. The seam vertex reuses the first
                        // vertex's offset, so the tip closes.
                        if (rnd != null && i == usedSpan && damageSweep > 0f)
                            jagOffset = n < segs ? propR * damageSweep * ((float)rnd.NextDouble() * 2f - 1f) : seamJag;
                        // The seam vertex (n = segs) reuses vertex 0's jag offset, so the broken
                        // tip ring closes without a gap.
                        if (n == 0) seamJag = jagOffset;
                        // The jag is applied inside the torsion rotation, so the ragged edge
                        // follows the twisted tip.
                        Vector3 p = deformedPos + torsion * (secPt + rollAxis * jagOffset);

                        float nx = Mathf.Cos(ph) * 0.25f;
                        float ny = Mathf.Sin(ph);
                        float nx2 = nx * cp - ny * sp;
                        float ny2 = nx * sp + ny * cp;
                        // Normals near the root and tip lean along the span, by −0.15 and +0.15,
                        // to soften shading at the blade ends.
                        float v = t > 0.92f ? 0.15f : (t < 0.08f ? -0.15f : 0f);
                        Vector3 profileN = torsion * (rollAxis * v + flapAxis * nx2 + Vector3.up * ny2).normalized;

                        float ringV = Mathf.Lerp(0.81f, 0.99f, 0.5f + 0.5f * Mathf.Cos(ph));
                        pid[i, n] = bladesMb.AddVertex(p, new Vector2(spanU, ringV), profileN);
                    }
                }

                // Quads around the sweep.
                for (int i = 0; i < usedSpan; i++)
                {
                    // Quads join adjacent span stations in the same corner order as the spinner
                    // and cowling grids.
                    for (int n = 0; n < segs; n++)
                        bladesMb.AddQuad(pid[i, n], pid[i + 1, n], pid[i + 1, n + 1], pid[i, n + 1]);
                }

                // Tip cap: fans from the tip centre; damaged tips use the ring centroid
                // and face away from the second-from-tip station.
                Vector3 tipCenter = new Vector3(st * propR - chordX * tipSweep, rootFromHub, ctW * propR - chordZ * tipSweep);
                // An intact tip centre is placed at full radius, offset by the scimitar sweep, and
                // faces along the span axis.
                Vector3 tipNormal = new Vector3(st, 0f, ctW);
                if (damaged)
                {
                    Vector3 tipSum = Vector3.zero;
                    Vector3 innerSum = Vector3.zero;
                    for (int n = 0; n < segs; n++)
                    {
                        tipSum += bladesMb.verts[pid[usedSpan, n]];
                        innerSum += bladesMb.verts[pid[usedSpan - 1, n]];
                    }
                    // Damaged tips average only the segs distinct ring vertices, leaving out the
                    // duplicated seam, and face away from the previous station's centroid.
                    tipCenter = tipSum / segs;
                    tipNormal = (tipCenter - innerSum / segs).normalized;
                }

                // Tip-cap rim vertices copy the tip-ring positions with a single flat normal,
                // giving a hard edge at the tip.
                int tipCenterIdx = bladesMb.AddVertex(tipCenter, new Vector2(0.68f, 0.9f), tipNormal);
                int tipRs = bladesMb.verts.Count;
                for (int n = 0; n <= segs; n++)
                {
                    bladesMb.AddVertex(bladesMb.verts[pid[usedSpan, n]], new Vector2(0.68f, 0.9f), tipNormal);
                }

                for (int n = 0; n < segs; n++)
                    bladesMb.AddTri(tipCenterIdx, tipRs + n, tipRs + n + 1);
            }

            // Two opposite-facing discs at propeller radius, 0.012 above and below the root plane,
            // each wound to face its own normal.
            int discSegs = 28;
            for (int side = 0; side < 2; side++)
            {
                float yFace = side == 0 ? 1f : -1f;
                float yPos = yHub + 0.012f * yFace;
                Vector3 faceN = new Vector3(0f, yFace, 0f);
                // The centre sits 0.004 further out than the rim, making each face a very shallow
                // cone. The UVs map the disc onto a texture circle of radius 0.49 centred on (0.5,
                // 0.5).
                int c = discMb.AddVertex(new Vector3(0f, yPos + 0.004f * yFace, 0f), new Vector2(0.5f, 0.5f), faceN);
                int rs = discMb.verts.Count;
                for (int n = 0; n <= discSegs; n++)
                {
                    float angle = (float)n / discSegs * Mathf.PI * 2f;
                    float sa = Mathf.Sin(angle);
                    float ca = -Mathf.Cos(angle);
                    discMb.AddVertex(new Vector3(propR * sa, yPos, propR * ca), new Vector2(0.5f + 0.49f * sa, 0.5f + 0.49f * ca), faceN);
                }

                for (int n = 0; n < discSegs; n++)
                {
                    if (yFace > 0)
                        discMb.AddTri(c, rs + n, rs + n + 1);
                    else
                        discMb.AddTri(c, rs + n + 1, rs + n);
                }
            }

            // Spinner and disc are reflected through Y here; the blades were already placed at the
            // mirrored height.
            if (pusher)
            {
                MirrorBufferY(spinMb);
                MirrorBufferY(discMb);
            }

            spinMb.ApplyToMesh(spinMesh, isRear ? "ROPP_RearSpinner" : "ROPP_FrontSpinner");
            // DebugBladeSink sees the finished blade buffer, after all vertices are in place but
            // before it is applied to a mesh.
            if (DebugBladeSink != null) DebugBladeSink(bladesMb, isRear);
            bladesMb.ApplyToMesh(bladesMesh, isRear ? "ROPP_RearBlades" : "ROPP_FrontBlades");
            discMb.ApplyToMesh(discMesh, isRear ? "ROPP_RearDisc" : "ROPP_FrontDisc");
        }

        /// <summary>
        /// Reflects every vertex and normal through the XZ plane in place. Works on any buffer
        /// whose triangle list holds whole triples.
        /// </summary>
        private static void MirrorBufferY(RuntimeMeshBuffer mb)
        {
            for (int i = 0; i < mb.verts.Count; i++)
            {
                Vector3 v = mb.verts[i];
                mb.verts[i] = new Vector3(v.x, -v.y, v.z);
                Vector3 n = mb.normals[i];
                mb.normals[i] = new Vector3(n.x, -n.y, n.z);
            }
            // Reflection reverses each triangle's orientation, so swapping two indices per
            // triangle restores outward-facing winding.
            for (int i = 0; i < mb.tris.Count; i += 3)
            {
                int tmp = mb.tris[i + 1];
                mb.tris[i + 1] = mb.tris[i + 2];
                mb.tris[i + 2] = tmp;
            }
        }
    }
}
