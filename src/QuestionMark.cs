/*
 * Builds a question-mark mesh procedurally and spawns it as a spinning marker. Build traces a
 * centreline for the hook and stem and sweeps a round tube along it. It then adds sphere caps and
 * a separate dot, and shifts every vertex so the lowest point sits at y = 0. The mesh and the
 * tinted material are each created once and shared by every marker. Create puts the scale on a
 * child and the Spin component on the root, so spinning and sizing don't interfere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CloverPitCoop {

    /// <summary>A spinning 3D question-mark marker.</summary>
    internal static class QuestionMark {
        private static Mesh _mesh;
        private static Material _mat;

        /// <summary>Tube cross-section radius - sets the glyph's stroke weight.</summary>
        private const float Tube = 0.075f;
        /// <summary>Tube facets around.</summary>
        private const int Sides = 14;
        /// <summary>Radius of the dot below the hook. Kept clear of the stroke.</summary>
        private const float DotRadius = 0.095f;

        /// <summary>
        /// Built lazily on first access; later calls return the same instance.
        /// </summary>
        public static Mesh Mesh => _mesh != null ? _mesh : (_mesh = Build());

        private static Mesh Build() {
            // 1. the skeleton - the centreline
            var centreline = new List<Vector3>();
            var hookCentre = new Vector3(0, 0.7f, 0);
            // 27 points on a radius-0.2 arc around (0, 0.7), running clockwise from 155° over the
            // top down to exactly -70° at i = 26.
            for (int i = 0; i <= 26; i++) {
                float a = Mathf.Lerp(155f, -70f, i / 26f) * Mathf.Deg2Rad;
                centreline.Add(hookCentre + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.2f);
            }
            var hookEnd = centreline[centreline.Count - 1];
            float stem = -70f * Mathf.Deg2Rad;
            // Clockwise tangent of the arc at -70°: (sin a, -cos a) ≈ (-0.94, -0.34), heading down
            // and to the left.
            var dir = new Vector3(Mathf.Sin(stem), -Mathf.Cos(stem), 0);
            // Extends that tangent to x = 0, so the quadratic Bézier leaves the arc without a
            // kink. hookEnd ≈ (0.068, 0.512), so the step is 0.068 / 0.94 ≈ 0.073 and ctrl ≈ (0,
            // 0.49).
            var ctrl = hookEnd + dir * (-hookEnd.x / dir.x);
            var foot = new Vector3(0, 0.39f, 0);
            // Starts at 1 because t = 0 would repeat hookEnd, which is already the arc's last
            // point.
            for (int i = 1; i <= 8; i++) {
                float t = i / 8f;
                centreline.Add((1 - t) * (1 - t) * hookEnd + 2 * (1 - t) * t * ctrl + t * t * foot);
            }
            centreline.Add(new Vector3(0, 0.33f, 0));    // stop short of the dot

            // 2. a round cross-section perpendicular to the tangent
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < centreline.Count; i++) {
                // Central difference of the neighbouring points, one-sided at the two ends. The
                // centreline lies in z = 0, so crossing with forward gives the in-plane normal u,
                // and each ring spans u and forward.
                Vector3 tangent = centreline[Mathf.Min(i + 1, centreline.Count - 1)] - centreline[Mathf.Max(i - 1, 0)];
                Vector3 u = Vector3.Cross(tangent.normalized, Vector3.forward).normalized;
                for (int k = 0; k < Sides; k++) {
                    float a = k / (float)Sides * Mathf.PI * 2;
                    Vector3 n = u * Mathf.Cos(a) + Vector3.forward * Mathf.Sin(a);
                    verts.Add(centreline[i] + n * Tube);
                    normals.Add(n);
                }
            }
            for (int i = 0; i < centreline.Count - 1; i++) {
                for (int k = 0; k < Sides; k++) {
                    // (k + 1) % Sides wraps the last facet back to the ring's first vertex. The
                    // next ring starts Sides vertices later, so c and d sit directly along the
                    // tube from a and b.
                    int a = i * Sides + k, b = i * Sides + (k + 1) % Sides;
                    int c = a + Sides, d = b + Sides;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }
            }
            // round caps at both ends, then the dot
            AddSphere(verts, normals, tris, centreline[0], Tube, 10, Sides);
            AddSphere(verts, normals, tris, centreline[centreline.Count - 1], Tube, 10, Sides);
            // The dot reaches up to 0.11 + 0.095 = 0.205, leaving a gap below the stroke's end at
            // 0.33 - Tube = 0.255.
            AddSphere(verts, normals, tris, new Vector3(0, 0.11f, 0), DotRadius, 12, 16);

            // 3. sit it on the ground
            float minY = float.MaxValue;
            // The lowest vertex is the dot's bottom, at 0.11 - 0.095 = 0.015. The whole glyph
            // drops by that amount, so the dot rests on y = 0 and the top ends near 0.96.
            foreach (var v in verts) minY = Mathf.Min(minY, v.y);
            for (int i = 0; i < verts.Count; i++) verts[i] -= new Vector3(0, minY, 0);

            var m = new Mesh { name = "Coop Question Mark" };
            m.SetVertices(verts);
            m.SetNormals(normals);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        private static void AddSphere(List<Vector3> verts, List<Vector3> normals, List<int> tris,
                                      Vector3 centre, float r, int rings, int segs) {
            // Emits (rings + 1) × (segs + 1) vertices from the top pole to the bottom pole. The
            // extra column repeats the seam, so j + 1 never needs wrapping. The pole rows collapse
            // to single points, which makes their triangles degenerate.
            int first = verts.Count;
            for (int i = 0; i <= rings; i++) {
                float phi = i / (float)rings * Mathf.PI;
                for (int j = 0; j <= segs; j++) {
                    float th = j / (float)segs * Mathf.PI * 2;
                    var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                    verts.Add(centre + n * r);
                    normals.Add(n);
                }
            }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < segs; j++) {
                    int a = first + i * (segs + 1) + j, b = a + segs + 1;
                    tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
        }

        private static Material Material(Material litSource) {
            // Cached after the first call, so only the first litSource passed in shapes the
            // material that every later marker reuses.
            if (_mat != null) return _mat;
            var purple = new Color(0.62f, 0.32f, 0.85f, 1f);
            if (litSource != null) {
                // Same shader as the game's props, just tinted one definite colour and allowed to
                // faintly glow - so it works under every room lighting.
                _mat = new Material(litSource) { name = "Coop Question Mark" };
                // A white texture lets the tint alone set the colour, instead of the tint
                // multiplying the source's texture.
                _mat.mainTexture = Texture2D.whiteTexture;
                foreach (string prop in new[] { "_EmissionColor", "_Emission" })
                    if (_mat.HasProperty(prop)) _mat.SetColor(prop, purple * 0.35f);
            } else {
                _mat = new Material(Shader.Find("Standard") ?? Shader.Find("Unlit/Color")) { name = "Coop Question Mark" };
            }
            _mat.color = purple;
            // Also sets _BaseColor for shaders that read that property instead of the main colour.
            if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", purple);
            return _mat;
        }

        public static GameObject Create(Transform parent, float height, Material litSource) {
            var root = new GameObject("Coop Question Mark");
            root.transform.SetParent(parent, false);

            var body = new GameObject("Model");
            body.transform.SetParent(root.transform, false);
            // Scale sits on the child. The mesh is about 0.96 units tall, so under an unscaled
            // parent the marker ends up slightly shorter than height.
            body.transform.localScale = Vector3.one * height;
            body.AddComponent<MeshFilter>().sharedMesh = Mesh;
            var mr = body.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Material(litSource);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            root.AddComponent<Spin>();
            return root;
        }

        private class Spin : MonoBehaviour {
            /// <summary>
            /// 60° per second about world up, scaled by frame time, so one full turn always takes
            /// six seconds.
            /// </summary>
            void Update() => transform.Rotate(0, 60f * Time.deltaTime, 0, Space.World);
        }
    }
}
