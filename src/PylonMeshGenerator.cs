/*
 * Generates meshes for a procedural pylon. PylonShape holds the top-face size plus the taper,
 * narrowing and sweep of the bottom face, and derives the edge stations from them. BuildBody asks
 * Outline for matching top and bottom cross-sections at the same resolution, lofts quads between
 * paired points with computed normals and tiled UVs, then closes both ends with fan caps.
 * BuildHooks fills a separate buffer with tie-clip hardware at HookStations, using
 * BottomHalfWidthAt to place the posts at the local bottom width. Both builders clear the buffer
 * they are given first, so a buffer can be rebuilt in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>Resolved section geometry plus the derived helpers.</summary>
    public struct PylonShape
    {
        /// <summary>Axial extent of the TOP face.</summary>
        public float length;
        /// <summary>Vertical drop to the bottom face (the mesh's local up).</summary>
        public float height;
        /// <summary>Lateral width of the TOP face.</summary>
        public float width;
        /// <summary>Bottom chord as a fraction of the top chord (taper).</summary>
        public float bottomLengthFrac;
        /// <summary>Bottom lateral size as a fraction of the top — narrowing.</summary>
        public float bottomWidthFrac;
        /// <summary>Chordwise offset of the bottom face, as a fraction of
        /// length: positive values move the bottom face aft.</summary>
        public float sweepFrac;
        /// <summary>
        /// Outline treats 2 as a plate, 1 as a rounded-ended section and any other value as an
        /// aerofoil.
        /// </summary>
        public int profile;
        /// <summary>
        /// When false, BuildHooks leaves its buffer empty.
        /// </summary>
        public bool hooks;

        /// <summary>
        /// The top face is centred on Y = 0 and the bottom face at -sweepFrac * length. Example:
        /// length 2, sweepFrac 0.1 and bottomLengthFrac 0.5 give BottomLength 1, BottomCentreY
        /// -0.2, BottomFront 0.3 and BottomAft -0.7.
        /// </summary>
        public float TopFront => 0.5f * length;
        public float TopAft => -0.5f * length;
        public float BottomLength => length * bottomLengthFrac;
        public float BottomCentreY => -sweepFrac * length;
        public float BottomFront => BottomCentreY + 0.5f * BottomLength;
        public float BottomAft => BottomCentreY - 0.5f * BottomLength;
        public float TopHalfWidth => 0.5f * width;
        public float BottomHalfWidth => 0.5f * width * bottomWidthFrac;

        /// <summary>Scales the bolted-on hardware with the section so a huge
        /// pylon isn't studded with tiny bolts.</summary>
        public float HardwareScale => Mathf.Clamp(width / 0.3f, 0.6f, 3f);
    }

    /// <summary>
    /// Procedural pylon body: a section outline lofted from the top face to
    /// the bottom face.
    /// </summary>
    public static class PylonMeshGenerator
    {
        /// <summary>World metres one texture repeat covers horizontally.</summary>
        public const float TileMetres = 1f;

        /// <summary>Normalised NACA 4-digit half-thickness at chord fraction s (0..1).</summary>
        public static float AerofoilThickness(float s)
        {
            // Clamping keeps Sqrt away from negative input.
            s = Mathf.Clamp01(s);
            // Closed-trailing-edge coefficients: the sum is about 0.1 near s = 0.3 and falls to 0
            // at s = 1, so dividing by 0.1 scales the peak to roughly 1 and halfW times the result
            // reaches about halfW at the thickest point.
            float t = 0.2969f * Mathf.Sqrt(s) - 0.126f * s - 0.3516f * s * s
                      + 0.2843f * s * s * s - 0.1036f * s * s * s * s;
            // Max removes tiny negative rounding near the trailing edge.
            return Mathf.Max(0f, t / 0.1f);
        }

        /// <summary>
        /// Cross-section: X is lateral (±halfW), Y runs chordwise from yA to
        /// yF. The plate returns four open runs; the other profiles return a
        /// single ring.
        /// </summary>
        public static List<List<Vector2>> Outline(int profile, float yF, float yA, float halfW, int res)
        {
            var runs = new List<List<Vector2>>();
            // The clamped chord keeps the rounded caps and aerofoil spacing finite when the front
            // and aft stations meet.
            float len = Mathf.Max(0.001f, yF - yA);
            if (profile == 2)
            {
                // Plate: four two-point runs (right side aft to front, front edge, left side, aft
                // edge). They stay separate so BuildBody gives each face its own vertices and flat
                // normals.
                runs.Add(new List<Vector2> { new Vector2(halfW, yA), new Vector2(halfW, yF) });
                runs.Add(new List<Vector2> { new Vector2(halfW, yF), new Vector2(-halfW, yF) });
                runs.Add(new List<Vector2> { new Vector2(-halfW, yF), new Vector2(-halfW, yA) });
                runs.Add(new List<Vector2> { new Vector2(-halfW, yA), new Vector2(halfW, yA) });
                return runs;
            }

            var ring = new List<Vector2>();
            if (profile == 1)
            {
                // Rounded ends on a straight middle, closed back on itself.
                float cap = Mathf.Min(halfW, 0.5f * len);
                // A half-ellipse with semi-axes halfW and cap runs from (halfW, yF - cap) through
                // the front point (0, yF) to (-halfW, yF - cap). The second loop mirrors it at the
                // aft end, giving 2 * (res + 1) points.
                for (int i = 0; i <= res; i++)
                {
                    float a = Mathf.PI * i / res;
                    ring.Add(new Vector2(halfW * Mathf.Cos(a), yF - cap + cap * Mathf.Sin(a)));
                }
                for (int i = 0; i <= res; i++)
                {
                    float a = Mathf.PI + Mathf.PI * i / res;
                    ring.Add(new Vector2(halfW * Mathf.Cos(a), yA + cap + cap * Mathf.Sin(a)));
                }
                // Repeating the first point marks the ring as closed for BuildBody and Flatten.
                ring.Add(ring[0]);
                runs.Add(ring);
                return runs;
            }
            else
            {
                // Aerofoil: from the trailing edge over one side to the
                // leading edge and back along the other.
                for (int i = res; i >= 0; i--)
                {
                    // Cosine spacing crowds points near the leading and trailing edges, where
                    // curvature is highest. This loop runs s from 1 to 0, one side from the
                    // trailing edge to the leading edge.
                    float s = 0.5f * (1f - Mathf.Cos(Mathf.PI * i / res));
                    ring.Add(new Vector2(halfW * AerofoilThickness(s), yF - s * len));
                }
                // Starting at i = 1 avoids duplicating the leading-edge point. Ending at s = 1
                // with zero thickness returns to the trailing-edge point, closing the ring with 2
                // * res + 1 points.
                for (int i = 1; i <= res; i++)
                {
                    float s = 0.5f * (1f - Mathf.Cos(Mathf.PI * i / res));
                    ring.Add(new Vector2(-halfW * AerofoilThickness(s), yF - s * len));
                }
                runs.Add(ring);
                return runs;
            }
        }

        /// <summary>Half-width at a body-axis station, honouring the taper.</summary>
        public static float BottomHalfWidthAt(PylonShape sh, float y)
        {
            float bLen = Mathf.Max(0.001f, sh.BottomFront - sh.BottomAft);
            // Fraction of the bottom chord aft of its front edge, clamped so stations beyond the
            // face take the end values.
            float sAft = Mathf.Clamp01((sh.BottomFront - y) / bLen);
            float halfW = sh.BottomHalfWidth;
            if (sh.profile == 0)
                return halfW * AerofoilThickness(sAft);
            if (sh.profile == 1)
            {
                // Round ends, square middle.
                float cap = Mathf.Min(halfW, 0.5f * bLen);
                // Distance to the nearer end. Within cap of an end the width follows the same
                // ellipse as Outline. Example: cap 0.1 and dAlong 0.05 give r = 0.5 and a width of
                // sqrt(0.75), about 0.87 of halfW.
                float dAlong = Mathf.Min(sAft * bLen, (1f - sAft) * bLen);
                if (dAlong >= cap || cap < 0.0001f) return halfW;
                float r = 1f - dAlong / cap;
                return halfW * Mathf.Sqrt(Mathf.Max(0f, 1f - r * r));
            }
            return halfW;   // plate
        }

        public static int BodyResolution(int profile, bool collider)
        {
            if (profile == 2) return 1;
            // Colliders get coarser outlines and fewer vertices; a plate needs no subdivision.
            if (profile == 1) return collider ? 3 : 12;
            return collider ? 6 : 24;   // aerofoil
        }

        /// <summary>Body-axis stations of the fairing tie-clips.</summary>
        public static float[] HookStations(PylonShape sh)
        {
            float bl = sh.BottomLength;
            // A short bottom face gets one clip at its centre, otherwise two at a quarter of the
            // bottom length either side. Example: BottomLength 1 and centre -0.2 give stations
            // 0.05 and -0.45.
            if (bl < 0.8f)
                return new float[] { sh.BottomCentreY };
            return new float[] { sh.BottomCentreY + 0.25f * bl,
                                 sh.BottomCentreY - 0.25f * bl };
        }

        // ------------------------------------------------------------------
        // Fairing body

        public static void BuildBody(PylonShape sh, RuntimeMeshBuffer mb, bool collider)
        {
            // The buffer is reused between rebuilds, so it is emptied first.
            mb.Clear();
            int res = BodyResolution(sh.profile, collider);
            // The minimum drop keeps the side faces and their normals from collapsing when height
            // is zero.
            float drop = Mathf.Max(0.01f, sh.height);

            // Both outlines use the same profile and resolution, so their runs and point counts
            // match and can be paired index by index.
            var topRuns   = Outline(sh.profile, sh.TopFront,   sh.TopAft,
                                    sh.TopHalfWidth,   res);
            var botRuns   = Outline(sh.profile, sh.BottomFront, sh.BottomAft,
                                    sh.BottomHalfWidth, res);

            float topCy = 0.5f * (sh.TopFront + sh.TopAft);
            float botCy = 0.5f * (sh.BottomFront + sh.BottomAft);
            float topLen = 0f, botLen = 0f;
            for (int r = 0; r < topRuns.Count; r++)
            {
                topLen += RunLength(topRuns[r]);
                botLen += RunLength(botRuns[r]);
            }
            // Both edges are scaled to span the mean perimeter in U, so the texture does not shear
            // along the slanted sides. Example: topLen 4 and botLen 2 give a mean of 3, topU 0.75
            // and botU 1.5, and both edges end at U = 3.
            float topU = 0.5f * (topLen + botLen) / Mathf.Max(0.0001f, topLen) / TileMetres;
            float botU = 0.5f * (topLen + botLen) / Mathf.Max(0.0001f, botLen) / TileMetres;
            float vTile = drop / TileMetres;

            // Running perimeter distance. It is not reset between runs, so the plate's four faces
            // continue the same U.
            float outT = 0f, outB = 0f;
            for (int r = 0; r < topRuns.Count; r++)
            {
                var tr = topRuns[r];
                var br = botRuns[r];
                int n = tr.Count;
                // A closed ring repeats its first point at the end. Neighbour lookups then wrap
                // past that duplicate (to n - 2 and 1), giving the seam a smooth tangent. Open
                // runs use one-sided differences at their ends.
                bool closed = n > 2 && (tr[0] - tr[n - 1]).sqrMagnitude < 1e-10f;
                int[] tIdx = new int[n], bIdx = new int[n];
                for (int k = 0; k < n; k++)
                {
                    if (k > 0) { outT += (tr[k] - tr[k - 1]).magnitude; outB += (br[k] - br[k - 1]).magnitude; }

                    int a = k - 1, c = k + 1;
                    if (closed) { if (a < 0) a = n - 2; if (c > n - 1) c = 1; }
                    else        { a = System.Math.Max(a, 0); c = System.Math.Min(c, n - 1); }

                    // Top vertex at z = 0, bottom vertex at z = drop. pq is the slanted side edge,
                    // combined with the outline tangent to form the normal.
                    Vector3 P = new Vector3(tr[k].x, tr[k].y, 0f);
                    Vector3 Q = new Vector3(br[k].x, br[k].y, drop);
                    Vector3 pq = Q - P;
                    Vector3 nT = SideNormal(tr[c] - tr[a], pq, P, topCy);
                    Vector3 nB = SideNormal(br[c] - br[a], pq, Q, botCy);
                    tIdx[k] = mb.AddVertex(P, new Vector2(outT * topU, 0f), nT);
                    // Bottom V is -vTile, so one texture repeat covers one metre of drop.
                    bIdx[k] = mb.AddVertex(Q, new Vector2(outB * botU, -vTile), nB);
                }
                for (int k = 0; k < n - 1; k++)
                    mb.AddQuad(tIdx[k], tIdx[k + 1], bIdx[k + 1], bIdx[k]);
            }

            // The top cap faces -Z and the bottom cap +Z, following the direction of the drop.
            AddCap(mb, Flatten(topRuns), 0f,   topCy,  -1f);
            AddCap(mb, Flatten(botRuns), drop, botCy,   1f);
        }

        private static float RunLength(List<Vector2> run)
        {
            float l = 0f;
            for (int i = 1; i < run.Count; i++) l += (run[i] - run[i - 1]).magnitude;
            return l;
        }

        private static Vector3 SideNormal(Vector2 along, Vector3 down, Vector3 p, float yc)
        {
            // The cross product of the outline tangent and the side edge gives the face normal. It
            // is flipped to point away from the section centre.
            Vector3 n = Vector3.Cross(new Vector3(along.x, along.y, 0f), down);
            Vector3 outward = new Vector3(p.x, p.y - yc, 0f);
            if (Vector3.Dot(n, outward) < 0f) n = -n;
            // A degenerate tangent falls back to the radial direction, and that in turn to
            // Vector3.up.
            if (n.sqrMagnitude > 1e-12f) return n.normalized;
            return outward.sqrMagnitude > 1e-12f ? outward.normalized : Vector3.up;
        }

        /// <summary>Stitch open runs into one ring (drop zero-length joins).</summary>
        private static List<Vector2> Flatten(List<List<Vector2>> runs)
        {
            var pts = new List<Vector2>();
            for (int r = 0; r < runs.Count; r++)
                for (int i = 0; i < runs[r].Count; i++)
                {
                    Vector2 p = runs[r][i];
                    // Skips points equal to the previous one, so the plate's shared corners appear
                    // only once.
                    if (pts.Count == 0 || (pts[pts.Count - 1] - p).sqrMagnitude > 1e-10f)
                        pts.Add(p);
                }
            // Removes the closing duplicate so the cap fan gets no zero-area triangle.
            if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).sqrMagnitude < 1e-10f)
                pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        private static void AddCap(RuntimeMeshBuffer mb, List<Vector2> pts, float z, float yc, float nz)
        {
            var n = new Vector3(0f, 0f, nz);
            // Triangle fan from a centre vertex at (0, yc); every rim vertex carries the flat cap
            // normal.
            int c = mb.AddVertex(new Vector3(0f, yc, z), CapUV(0f, yc), n);
            int[] v = new int[pts.Count];
            for (int i = 0; i < pts.Count; i++)
                v[i] = mb.AddVertex(new Vector3(pts[i].x, pts[i].y, z), CapUV(pts[i].x, pts[i].y), n);
            for (int i = 0; i < pts.Count; i++)
                mb.AddTri(c, v[i], v[(i + 1) % pts.Count]);
        }

        /// <summary>
        /// Planar mapping: U follows the chordwise position and V the lateral position, offset by
        /// 0.5.
        /// </summary>
        private static Vector2 CapUV(float x, float y) => new Vector2(y / TileMetres, 0.5f + x / TileMetres);

        // ------------------------------------------------------------------
        // Hardware: tie-clips on the bottom face with catch-posts, built
        // from small boxes and beams.

        private static readonly Vector2 HwUV = new Vector2(0.5f, 0.5f);

        public static void BuildHooks(PylonShape sh, RuntimeMeshBuffer mb)
        {
            mb.Clear();
            // Clearing before the early return leaves an empty buffer when hooks are off.
            if (!sh.hooks) return;
            float hs = sh.HardwareScale;
            float drop = sh.height;

            // Tie-clips at HookStations: a block riding the bottom face with
            // a catch-post on each side.
            foreach (float hy in HookStations(sh))
            {
                // The block is centred 0.035 * hs past the bottom face with the same half-depth,
                // so it spans from z = drop to 0.07 * hs beyond it.
                AddBox(mb, new Vector3(0f, hy, drop + 0.035f * hs),
                    new Vector3(0.012f * hs, 0.03f * hs, 0.035f * hs));
                // A thin tab offset chordwise by 0.035 * hs, lying on the far side of the block.
                AddBox(mb, new Vector3(0f, hy + 0.035f * hs, drop + 0.062f * hs),
                    new Vector3(0.012f * hs, 0.035f * hs, 0.008f * hs));
                // The floor keeps the posts apart where the profile thins to zero, as at an
                // aerofoil trailing edge.
                float hw = Mathf.Max(0.02f * hs, BottomHalfWidthAt(sh, hy));
                for (int side = -1; side <= 1; side += 2)
                {
                    // Posts sit at 60% of the local half-width on each side. Beams angle outward
                    // by 0.11 * hs and away by 0.06 * hs to a pad box at the tip.
                    var post = new Vector3(side * 0.6f * hw, hy, drop);
                    var tip  = new Vector3(side * (0.6f * hw + 0.11f * hs), hy, drop + 0.06f * hs);
                    AddBeam(mb, post, tip, 0.01f * hs, 0.018f * hs);
                    AddBox(mb, tip + new Vector3(0f, 0f, 0.008f * hs),
                        new Vector3(0.028f * hs, 0.04f * hs, 0.008f * hs));
                }
            }
        }

        /// <summary>
        /// Axis-aligned box from half-extents. Each face gets its own four vertices, so the normals
        /// stay flat.
        /// </summary>
        private static void AddBox(RuntimeMeshBuffer mb, Vector3 c, Vector3 he)
        {
            Vector3 ex = new Vector3(he.x, 0f, 0f), ey = new Vector3(0f, he.y, 0f), ez = new Vector3(0f, 0f, he.z);
            AddFace(mb, c + ex, ey, ez, Vector3.right);
            AddFace(mb, c - ex, ey, ez, Vector3.left);
            AddFace(mb, c + ey, ex, ez, Vector3.up);
            AddFace(mb, c - ey, ex, ez, Vector3.down);
            AddFace(mb, c + ez, ex, ey, Vector3.forward);
            AddFace(mb, c - ez, ex, ey, Vector3.back);
        }

        private static void AddBeam(RuntimeMeshBuffer mb, Vector3 p0, Vector3 p1, float hw, float hd)
        {
            Vector3 d = p1 - p0;
            float len = d.magnitude;
            if (len < 1e-5f) return;
            Vector3 axis = d / len;
            // Builds a frame perpendicular to the beam axis. A vertical axis makes this cross
            // product vanish, so Vector3.right is used instead.
            Vector3 a = Vector3.Cross(axis, Vector3.up);
            a = a.sqrMagnitude > 1e-8f ? a.normalized : Vector3.right;
            Vector3 b = Vector3.Cross(axis, a).normalized;
            Vector3 c = 0.5f * (p0 + p1);
            Vector3 h = axis * (0.5f * len);
            Vector3 u = a * hw, v = b * hd;
            AddFace(mb, c + u, h, v, a);
            AddFace(mb, c - u, h, v, -a);
            AddFace(mb, c + v, h, u, b);
            AddFace(mb, c - v, h, u, -b);
            AddFace(mb, c + h, u, v, axis);
            AddFace(mb, c - h, u, v, -axis);
        }

        private static void AddFace(RuntimeMeshBuffer mb, Vector3 c, Vector3 u, Vector3 v, Vector3 n)
        {
            // Quad corners sit at c ± u ± v, and all hardware shares the single UV HwUV.
            int i0 = mb.AddVertex(c - u - v, HwUV, n), i1 = mb.AddVertex(c + u - v, HwUV, n);
            int i2 = mb.AddVertex(c + u + v, HwUV, n), i3 = mb.AddVertex(c - u + v, HwUV, n);
            mb.AddQuad(i0, i1, i2, i3);
        }

        /// <summary>Cross-sectional area in m² of a section outline.</summary>
        public static float SectionArea(int profile, float yF, float yA, float halfW)
        {
            // Applies the shoelace formula to the flattened outline at render resolution; Abs
            // makes the result independent of winding. Example: a plate with halfW 0.1, yF 0.5 and
            // yA -0.5 gives 0.2 m².
            var pts = Flatten(Outline(profile, yF, yA, halfW, BodyResolution(profile, false)));
            float a = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector2 p = pts[i], q = pts[(i + 1) % pts.Count];
                a += p.x * q.y - q.x * p.y;
            }
            return Mathf.Abs(0.5f * a);
        }
    }
}
