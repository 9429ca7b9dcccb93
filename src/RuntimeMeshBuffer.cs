/*
 * Collects vertex positions, UVs, normals and triangle indices in parallel lists, then copies them
 * into a Unity Mesh. AddVertex returns the index that AddTri and AddQuad take, and AddTri drops
 * degenerate triangles and flips winding to match the vertex normals. Clear must run before a
 * rebuild, since the lists otherwise only grow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// Mutable CPU-side mesh buffer that is uploaded to a Unity mesh.
    /// </summary>
    public class RuntimeMeshBuffer
    {
        public readonly List<Vector3> verts = new List<Vector3>(512);
        public readonly List<Vector2> uvs = new List<Vector2>(512);
        public readonly List<Vector3> normals = new List<Vector3>(512);
        public readonly List<int> tris = new List<int>(1024);

        public void Clear()
        {
            verts.Clear();
            uvs.Clear();
            normals.Clear();
            tris.Clear();
        }

        public int AddVertex(Vector3 pos, Vector2 uv, Vector3 normal)
        {
            int idx = verts.Count;
            verts.Add(pos);
            uvs.Add(uv);
            // A near-zero normal falls back to Vector3.back, so every vertex still gets a unit
            // normal and the lists stay the same length.
            normals.Add(normal.sqrMagnitude > 1e-10f ? normal.normalized : Vector3.back);
            return idx;
        }

        public void AddTri(int i0, int i1, int i2)
        {
            // Triangles with repeated indices, or with a squared cross product below 1e-12, are
            // skipped silently.
            if (i0 == i1 || i1 == i2 || i2 == i0) return;
            Vector3 p0 = verts[i0];
            Vector3 p1 = verts[i1];
            Vector3 p2 = verts[i2];
            Vector3 faceNormal = Vector3.Cross(p1 - p0, p2 - p0);
            if (faceNormal.sqrMagnitude < 1e-12f) return;
            // Keep the winding consistent with the supplied vertex normals.
            Vector3 normalSum = normals[i0] + normals[i1] + normals[i2];
            // Swapping i1 and i2 reverses the face normal, so the front face points the same way
            // as the summed vertex normals.
            if (Vector3.Dot(faceNormal, normalSum) < 0f)
            {
                int swap = i1;
                i1 = i2;
                i2 = swap;
            }
            tris.Add(i0);
            tris.Add(i1);
            tris.Add(i2);
        }

        public void AddQuad(int i0, int i1, int i2, int i3)
        {
            AddTri(i0, i1, i2);
            // Both halves share the i0–i2 diagonal and are checked separately, so a quad can end
            // up with only one triangle.
            AddTri(i0, i2, i3);
        }

        public void ApplyToMesh(Mesh target, string meshName)
        {
            if (target == null) return;
            target.Clear();
            target.name = meshName;
            target.SetVertices(verts);
            target.SetUVs(0, uvs);
            target.SetNormals(normals);
            target.SetTriangles(tris, 0, true);
            target.RecalculateBounds();
            if (verts.Count > 0) target.RecalculateTangents();
        }
    }
}
