using System.Collections.Generic;
using UnityEngine;

namespace ScissorLift
{
    // ---------------------------------------------------------------------------
    // Geometry builder: collects vertices, normals, UVs and triangles for a procedural mesh
    // ---------------------------------------------------------------------------
    internal sealed class LiftShape
    {
        /// <summary>
        /// V, N and UV are parallel lists and always grow together through Add, so one index
        /// addresses a vertex's position, normal and UV alike; T holds vertex indices in groups of
        /// three.
        /// </summary>
        internal readonly List<Vector3> V = new List<Vector3>();
        internal readonly List<Vector3> N = new List<Vector3>();
        internal readonly List<Vector2> UV = new List<Vector2>();
        internal readonly List<int> T = new List<int>();

        internal int Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); UV.Add(uv); return V.Count - 1; }
        // Emits a triangle with vertex indices a,b,c and orients it to match its pre-assigned normals.
        internal void Tri(int a, int b, int c)
        {
            // The winding follows the normals the vertices already carry: if the geometric normal
            // points against the summed vertex normals, b and c are swapped. A degenerate triangle
            // gives a dot of 0 and keeps the given order, so callers need not care which way round
            // they list corners.
            Vector3 faceNormal = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
            Vector3 wanted = N[a] + N[b] + N[c];
            if (Vector3.Dot(faceNormal, wanted) >= 0) { T.Add(a); T.Add(b); T.Add(c); }
            else { T.Add(a); T.Add(c); T.Add(b); }
        }
        /// <summary>
        /// The split runs along the a-c diagonal, so a, b, c, d must go round the quad in order,
        /// either direction.
        /// </summary>
        internal void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }
        internal void Clear() { V.Clear(); N.Clear(); UV.Clear(); T.Clear(); }

        // Emits an axis-aligned (or rotated) flat-faced cuboid as 24 unshared vertices (4 per face), each face carrying a clean
        // outward normal.
        internal void Box(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, float hx, float hy, float hz, float uScale, float vScale, float uOffset = 0f) => FaceBox(c, ax, ay, az, hx, hy, hz, uScale, vScale, uOffset);

        // Emits an axis-aligned cuboid between two corners, passing its longest extent to Box as the box's first axis so the
        // U coordinate runs along the block's length.
        internal void Block(Vector3 min, Vector3 max, float uScale, float vScale, float uOffset = 0f)
        {
            Vector3 center = (min + max) * 0.5f;
            Vector3 size = max - min;
            Vector3 half = size * 0.5f;
            // Ties go to x first, then z over y, so a cube always takes the first branch.
            if (half.x >= half.y && half.x >= half.z)
                Box(center, Vector3.right, Vector3.up, Vector3.forward, half.x, half.y, half.z, uScale, vScale, uOffset);
            else if (half.z >= half.y)
                Box(center, Vector3.forward, Vector3.up, Vector3.left, half.z, half.y, half.x, uScale, vScale, uOffset);
            else
                Box(center, Vector3.up, Vector3.forward, Vector3.right, half.y, half.z, half.x, uScale, vScale, uOffset);
        }

        // One box face: outward normal n, tangent axes u (extent hu) and v (extent hv) so the quad UVs tile a caller-chosen
        // physical scale; uOffset shifts the U so texture seams line up across abutting blocks.
        private void FaceBox(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, float hx, float hy, float hz, float us, float vs, float uo)
        {
            Face(c, ay, ax, az, hy, hx, hz, us, vs, uo);
            Face(c, -ay, ax, az, hy, hx, hz, us, vs, uo);
            Face(c, az, ax, ay, hz, hx, hy, us, vs, uo);
            Face(c, -az, ax, ay, hz, hx, hy, us, vs, uo);
            Face(c, ax, az, ay, hx, hz, hy, us, vs, uo);
            Face(c, -ax, az, ay, hx, hz, hy, us, vs, uo);
        }
        private void Face(Vector3 c, Vector3 n, Vector3 u, Vector3 v, float hn, float hu, float hv, float us, float vs, float uo)
        {
            Vector3 cc = c + n * hn;
            int p0 = Add(cc - u * hu - v * hv, n, new Vector2(uo, 0));
            // U spans the full edge length times the scale: hu = 0.5 with us = 2 runs U from uo to
            // uo + 2.
            int p1 = Add(cc + u * hu - v * hv, n, new Vector2(uo + 2f * hu * us, 0));
            int p2 = Add(cc + u * hu + v * hv, n, new Vector2(uo + 2f * hu * us, 2f * hv * vs));
            int p3 = Add(cc - u * hu + v * hv, n, new Vector2(uo, 2f * hv * vs));
            Quad(p0, p1, p2, p3);
        }

        // Builds a stadium (rounded-ended bar) from a to b with end radius r and thickness 2 * halfWidth along across: two flat
        // side faces plus a smooth wall around the outline. The outline lies in the plane spanned by the bar direction and
        // cross(across, dir).
        internal void Stadium(Vector3 a, Vector3 b, Vector3 across, float r, float halfWidth, int seg, float uScale, float uOffset)
        {
            Vector3 d = b - a;
            float dLen = d.magnitude;
            // A zero-length bar has no direction to build the outline from, so nothing is emitted.
            if (dLen < 1e-6f) return;
            d /= dLen;
            Vector3 crossSection = Vector3.Cross(across, d).normalized;

            List<Vector3> outline = new List<Vector3>();
            List<Vector3> outlineDir = new List<Vector3>();
            List<float> outlineAlong = new List<float>();

            // Outline: the half circle around b, then the half circle around a.
            for (int e = 0; e <= seg; e++)
            {
                // seg must be at least 1; 0 divides by zero. rot sweeps -90 to +90 degrees, so
                // this half circle bulges past b, and outlineAlong runs dLen, dLen + r, dLen.
                float rot = -Mathf.PI * 0.5f + Mathf.PI * e / seg;
                Vector3 direction = d * Mathf.Cos(rot) + crossSection * Mathf.Sin(rot);
                outline.Add(b + direction * r);
                outlineDir.Add(direction);
                outlineAlong.Add(dLen + r * Mathf.Cos(rot));
            }
            for (int e = 0; e <= seg; e++)
            {
                // This sweep starts at +90 degrees, on the same side as the previous sweep's last
                // point, so the straight edge between the two half circles comes from plain
                // adjacency. The wrap-around index closes the opposite straight edge.
                float rot = Mathf.PI * 0.5f + Mathf.PI * e / seg;
                Vector3 direction = d * Mathf.Cos(rot) + crossSection * Mathf.Sin(rot);
                outline.Add(a + direction * r);
                outlineDir.Add(direction);
                outlineAlong.Add(r * Mathf.Cos(rot));
            }

            // Each half circle adds seg + 1 points, so ringCount = 2 * seg + 2.
            int ringCount = outline.Count;

            // Two flat side faces at -halfWidth and +halfWidth, each a triangle fan around the bar's midpoint.
            Vector3 mid = (a + b) * 0.5f;
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 n = across * s;
                Vector3 sideOffset = across * (halfWidth * s);
                int center = Add(mid + sideOffset, n, new Vector2(uOffset + dLen * 0.5f * uScale, 0.5f));
                int start = V.Count;
                for (int e = 0; e < ringCount; e++)
                {
                    // The offset along crossSection lies in -r..r, so this V coordinate stays in
                    // 0.05..0.95.
                    float v = 0.5f + Vector3.Dot(outline[e] - mid, crossSection) / (2 * r) * 0.9f;
                    Add(outline[e] + sideOffset, n, new Vector2(uOffset + outlineAlong[e] * uScale, v));
                }
                for (int e = 0; e < ringCount; e++)
                    Tri(center, start + e, start + (e + 1) % ringCount);
            }

            // The wall vertices carry the outline's outward directions, so the wall shades smoothly.
            int sideStart = V.Count;
            for (int e = 0; e < ringCount; e++)
            {
                // Wall vertices are interleaved: index sideStart + 2e sits at -halfWidth, and the
                // next index sits at +halfWidth. The indices in the quad loop rely on this layout.
                Add(outline[e] - across * halfWidth, outlineDir[e], new Vector2(uOffset + outlineAlong[e] * uScale, 0.0f));
                Add(outline[e] + across * halfWidth, outlineDir[e], new Vector2(uOffset + outlineAlong[e] * uScale, 0.25f));
            }

            // One quad between each pair of neighbouring outline points.
            for (int e = 0; e < ringCount; e++)
            {
                int i0 = sideStart + e * 2;
                int i1 = sideStart + ((e + 1) % ringCount) * 2;
                Quad(i0, i1, i1 + 1, i0 + 1);
            }
        }

        // Emits a cylinder from p0 to p1, either smooth-shaded or as a faceted (flat-shaded) ring of quads, with two closed
        // end-caps.
        internal void Cylinder(Vector3 p0, Vector3 p1, float radius, int sides, bool smooth = true)
        {
            Vector3 d = p1 - p0;
            float len = d.magnitude;
            if (len < 1e-6f) return;
            Vector3 axis = d / len;
            // The seed is swapped for an axis near vertical, so the cross product never comes from
            // nearly parallel vectors and is never close to zero.
            Vector3 seed = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 u = Vector3.Cross(axis, seed).normalized;
            Vector3 v = Vector3.Cross(axis, u);

            if (smooth)
            {
                int start = V.Count;
                // The loop runs to sides inclusive, so the seam gets its own vertex pair with U =
                // 1 instead of reusing U = 0, which would make the texture run backwards on the
                // last quad.
                for (int s = 0; s <= sides; s++)
                {
                    float t = s / (float)sides * Mathf.PI * 2f;
                    Vector3 n = u * Mathf.Cos(t) + v * Mathf.Sin(t);
                    Add(p0 + n * radius, n, new Vector2(s / (float)sides, 0.0f));
                    // The V coordinate is len * 2, so the texture repeats twice per unit of
                    // length.
                    Add(p1 + n * radius, n, new Vector2(s / (float)sides, len * 2.0f));
                }
                for (int s = 0; s < sides; s++)
                {
                    int i0 = start + s * 2;
                    Quad(i0, i0 + 2, i0 + 3, i0 + 1);
                }
            }
            else
            {
                for (int s = 0; s < sides; s++)
                {
                    float ang0 = s / (float)sides * Mathf.PI * 2f;
                    float ang1 = (s + 1) / (float)sides * Mathf.PI * 2f;
                    Vector3 n0 = u * Mathf.Cos(ang0) + v * Mathf.Sin(ang0);
                    Vector3 n1 = u * Mathf.Cos(ang1) + v * Mathf.Sin(ang1);
                    // Each facet has four vertices of its own carrying the facet's mean normal,
                    // which gives hard edges between facets.
                    Vector3 faceNormal = (n0 + n1).normalized;
                    int i0 = Add(p0 + n0 * radius, faceNormal, new Vector2(0f, 0f));
                    int i1 = Add(p0 + n1 * radius, faceNormal, new Vector2(0.2f, 0f));
                    int i2 = Add(p1 + n1 * radius, faceNormal, new Vector2(0.2f, 0.2f));
                    int i3 = Add(p1 + n0 * radius, faceNormal, new Vector2(0f, 0.2f));
                    Quad(i0, i1, i2, i3);
                }
            }

            // The cap with its normal along -axis closes p0; the +axis cap closes p1. The cap vertices carry the cap's own
            // normal so no vertex is shared between the disc and the side wall.
            for (int cap = 0; cap < 2; cap++)
            {
                Vector3 capN = cap == 0 ? -axis : axis;
                Vector3 capP = cap == 0 ? p0 : p1;
                int center = Add(capP, capN, new Vector2(0.5f, 0.5f));
                // Cap rings have no seam duplicate because the UVs are polar; the modulo in the
                // fan closes the disc.
                int ring = V.Count;
                for (int s = 0; s < sides; s++)
                {
                    float t = s / (float)sides * Mathf.PI * 2f;
                    Vector3 n = u * Mathf.Cos(t) + v * Mathf.Sin(t);
                    Add(capP + n * radius, capN, new Vector2(0.5f + Mathf.Cos(t) * 0.5f, 0.5f + Mathf.Sin(t) * 0.5f));
                }
                for (int s = 0; s < sides; s++)
                    Tri(center, ring + s, ring + (s + 1) % sides);
            }
        }
    }
}
