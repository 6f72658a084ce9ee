/*
 * Makes readable copies of meshes and splits them into connected pieces. ReadableCopy clones a
 * mesh whose data the CPU can already read. Otherwise it rebuilds the mesh by pulling the raw
 * vertex and index buffers back from the GPU and decoding each attribute byte by byte. Pieces
 * works on a readable mesh, such as one from ReadableCopy, and groups its vertices with a
 * union-find. Vertices are joined when they share a triangle or sit at the same rounded position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CloverPitCoop
{
    internal static class MeshTools
    {
        /// <summary>
        /// Returns null for a null mesh and also when read-back throws; the failure is only logged
        /// as a warning, so callers must handle null.
        /// </summary>
        public static Mesh ReadableCopy(Mesh src)
        {
            if (src == null) return null;
            if (src.isReadable)
            {
                // Instantiate renames the clone, so the next line restores the source name.
                var c = UnityEngine.Object.Instantiate(src);
                c.name = src.name;
                return c;
            }
            try { return ReadBack(src); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MeshTools: could not read back mesh '" + src.name + "': " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the mesh from GPU buffers: each vertex stream is copied once into a byte array,
        /// then every attribute is decoded from its stream using the stream stride and the
        /// attribute offset.
        /// </summary>
        static Mesh ReadBack(Mesh src)
        {
            int vc = src.vertexCount;
            var attrs = src.GetVertexAttributes();
            var streams = new Dictionary<int, byte[]>();
            var strides = new Dictionary<int, int>();
            foreach (var a in attrs)
            {
                // Several attributes can share one stream, so each stream is fetched only once.
                if (streams.ContainsKey(a.stream)) continue;
                int stride = src.GetVertexBufferStride(a.stream);
                var buf = new byte[vc * stride];
                using (var gb = src.GetVertexBuffer(a.stream))
                {
                    if (gb == null) throw new Exception("no vertex buffer " + a.stream);
                    gb.GetData(buf);
                }
                streams[a.stream] = buf;
                strides[a.stream] = stride;
            }

            // Decodes one attribute for all vertices into Vector4s. For example, with a stride of
            // 32 and an offset of 12, Float32 component 1 of vertex 2 starts at byte 2*32+12+1*4 =
            // 80.
            Vector4[] Read(UnityEngine.Rendering.VertexAttributeDescriptor a)
            {
                var buf = streams[a.stream];
                int stride = strides[a.stream];
                int off = src.GetVertexAttributeOffset(a.attribute);
                var outv = new Vector4[vc];
                int fsz = FormatSize(a.format);
                for (int i = 0; i < vc; i++)
                {
                    int p = i * stride + off;
                    Vector4 v = default;
                    // Components beyond four are ignored because a Vector4 holds at most four.
                    for (int c = 0; c < a.dimension && c < 4; c++)
                        v[c] = Decode(buf, p + c * fsz, a.format);
                    outv[i] = v;
                }
                return outv;
            }

            var dst = new Mesh();
            dst.name = src.name + " (coop)";
            // Copied before any indices are set, so meshes that need 32-bit indices keep them.
            dst.indexFormat = src.indexFormat;
            Vector4[] bwin = null, bnin = null;
            int bwdim = 0, bndim = 0;
            foreach (var a in attrs)
            {
                var v = Read(a);
                switch (a.attribute)
                {
                    case UnityEngine.Rendering.VertexAttribute.Position: dst.SetVertices(Array.ConvertAll(v, x => (Vector3)x)); break;
                    case UnityEngine.Rendering.VertexAttribute.Normal: dst.SetNormals(Array.ConvertAll(v, x => (Vector3)x)); break;
                    case UnityEngine.Rendering.VertexAttribute.Tangent: dst.SetTangents(v); break;
                    case UnityEngine.Rendering.VertexAttribute.Color: dst.SetColors(Array.ConvertAll(v, x => (Color)x)); break;
                    // Blend weights and indices are only stored here, because bone weights can be
                    // built only once both are known.
                    case UnityEngine.Rendering.VertexAttribute.BlendWeight: bwin = v; bwdim = a.dimension; break;
                    case UnityEngine.Rendering.VertexAttribute.BlendIndices: bnin = v; bndim = a.dimension; break;
                    default:
                        // TexCoord0 to TexCoord7 follow each other in Unity's VertexAttribute enum,
                        // so the distance from TexCoord0 is the UV channel.
                        if (a.attribute >= UnityEngine.Rendering.VertexAttribute.TexCoord0 && a.attribute <= UnityEngine.Rendering.VertexAttribute.TexCoord7)
                            dst.SetUVs(a.attribute - UnityEngine.Rendering.VertexAttribute.TexCoord0, new List<Vector4>(v));
                        break;
                }
            }
            // Bone weights are built only when blend indices exist; without weights, the single
            // bone gets weight 1.
            if (bnin != null)
            {
                var bws = new BoneWeight[vc];
                for (int i = 0; i < vc; i++)
                {
                    var bw = new BoneWeight();
                    float w0 = bwin != null ? bwin[i].x : 1f;
                    float w1 = (bwin != null && bwdim > 1) ? bwin[i].y : 0f;
                    float w2 = (bwin != null && bwdim > 2) ? bwin[i].z : 0f;
                    float w3 = (bwin != null && bwdim > 3) ? bwin[i].w : 0f;
                    // With fewer than four weight components, the last stored weight absorbs the
                    // remainder. For example, with bwdim 2 and weights 0.7 and 0.2 the sum is 0.9,
                    // so w1 becomes 0.3.
                    if (bwin != null && bwdim < 4)
                    {
                        float sum = w0 + w1 + w2;
                        if (bwdim == 1) w0 = 1;
                        else if (sum < 1f)
                        {
                            if (bwdim == 2) w1 = 1f - w0;
                            if (bwdim == 3) w2 = 1f - w0 - w1;
                        }
                    }
                    bw.boneIndex0 = (int)bnin[i].x; bw.weight0 = w0;
                    if (bndim > 1) { bw.boneIndex1 = (int)bnin[i].y; bw.weight1 = w1; }
                    if (bndim > 2) { bw.boneIndex2 = (int)bnin[i].z; bw.weight2 = w2; }
                    if (bndim > 3) { bw.boneIndex3 = (int)bnin[i].w; bw.weight3 = w3; }
                    bws[i] = bw;
                }
                dst.boneWeights = bws;
                // A failure to copy bind poses is ignored, and the mesh keeps its bone weights
                // without them.
                try { dst.bindposes = src.bindposes; } catch { }
            }

            // Each index is 2 or 4 bytes. Only the bytes up to the furthest submesh end are read
            // back.
            int isz = src.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16 ? 2 : 4;
            int maxIdx = 0;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var d = src.GetSubMesh(sm);
                maxIdx = Math.Max(maxIdx, d.indexStart + d.indexCount);
            }
            var ib = new byte[maxIdx * isz];
            using (var gbI = src.GetIndexBuffer())
            {
                if (gbI == null) throw new Exception("no index buffer");
                gbI.GetData(ib);
            }
            dst.subMeshCount = src.subMeshCount;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var d = src.GetSubMesh(sm);
                var tris = new int[d.indexCount];
                for (int i = 0; i < d.indexCount; i++)
                {
                    int p = (d.indexStart + i) * isz;
                    // baseVertex is added so the rebuilt indices are absolute and can be set
                    // without a base offset.
                    tris[i] = (int)(isz == 2 ? BitConverter.ToUInt16(ib, p) : BitConverter.ToUInt32(ib, p)) + d.baseVertex;
                }
                // Bounds are not computed per submesh; a single RecalculateBounds follows after
                // all submeshes are set.
                dst.SetIndices(tris, d.topology, sm, false);
            }
            dst.RecalculateBounds();
            return dst;
        }

        /// <summary>
        /// Gives the byte width of one component; the default of 1 covers the 8-bit formats.
        /// </summary>
        static int FormatSize(UnityEngine.Rendering.VertexAttributeFormat f)
        {
            switch (f)
            {
                case UnityEngine.Rendering.VertexAttributeFormat.Float32: case UnityEngine.Rendering.VertexAttributeFormat.SInt32: case UnityEngine.Rendering.VertexAttributeFormat.UInt32: return 4;
                case UnityEngine.Rendering.VertexAttributeFormat.Float16: case UnityEngine.Rendering.VertexAttributeFormat.UNorm16: case UnityEngine.Rendering.VertexAttributeFormat.SNorm16: case UnityEngine.Rendering.VertexAttributeFormat.UInt16: case UnityEngine.Rendering.VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Normalized formats are scaled to 0..1 or -1..1, and integer formats are returned as
        /// their plain value. Any format not listed decodes to 0.
        /// </summary>
        static float Decode(byte[] b, int p, UnityEngine.Rendering.VertexAttributeFormat f)
        {
            switch (f)
            {
                case UnityEngine.Rendering.VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, p);
                case UnityEngine.Rendering.VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(b, p));
                case UnityEngine.Rendering.VertexAttributeFormat.UNorm8: return b[p] / 255f;
                // Clamping maps -128/127, which is about -1.008, to -1, since the signed range has
                // one extra negative step.
                case UnityEngine.Rendering.VertexAttributeFormat.SNorm8: return Mathf.Max((sbyte)b[p] / 127f, -1f);
                case UnityEngine.Rendering.VertexAttributeFormat.UInt8: return b[p];
                case UnityEngine.Rendering.VertexAttributeFormat.SInt8: return (sbyte)b[p];
                case UnityEngine.Rendering.VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, p) / 65535f;
                case UnityEngine.Rendering.VertexAttributeFormat.SNorm16: return Mathf.Max(BitConverter.ToInt16(b, p) / 32767f, -1f);
                case UnityEngine.Rendering.VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(b, p);
                case UnityEngine.Rendering.VertexAttributeFormat.SInt16: return BitConverter.ToInt16(b, p);
                case UnityEngine.Rendering.VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(b, p);
                case UnityEngine.Rendering.VertexAttributeFormat.SInt32: return BitConverter.ToInt32(b, p);
            }
            return 0;
        }

        /// <summary>
        /// Decodes an IEEE 754 half float: 1 sign bit, 5 exponent bits with bias 15, and 10
        /// mantissa bits. For example, 0x3C00 has exponent 15 and mantissa 0, giving 1.0.
        /// </summary>
        static float HalfToFloat(ushort h)
        {
            int s = (h >> 15) & 1, e = (h >> 10) & 31, m = h & 1023;
            float v;
            // An exponent of 0 marks a subnormal value, which has no implicit leading 1.
            if (e == 0) v = (m / 1024f) * Mathf.Pow(2f, -14f);
            else if (e == 31) v = m == 0 ? float.PositiveInfinity : float.NaN;
            else v = (1f + m / 1024f) * Mathf.Pow(2f, e - 15);
            return s == 1 ? -v : v;
        }

        /// <summary>
        /// Returns each submesh's indices as a list and sets vertexPiece to the root vertex index
        /// of each vertex's piece. Roots are vertex indices, not numbers running 0 to n.
        /// </summary>
        public static List<int>[] Pieces(Mesh m, out int[] vertexPiece)
        {
            var vs = m.vertices;
            var parent = new int[vs.Length];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Path halving keeps later lookups short.
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
            var pieces = new List<int>[m.subMeshCount];
            for (int s = 0; s < m.subMeshCount; s++)
            {
                pieces[s] = new List<int>(m.GetTriangles(s));
                var ix = pieces[s];
                // Indices are read three at a time, so triangle topology is assumed and a trailing
                // partial triangle is skipped.
                for (int i = 0; i + 2 < ix.Count; i += 3) { Union(ix[i], ix[i + 1]); Union(ix[i + 2], ix[i + 1]); }
            }
            var samePos = new Dictionary<Vector3Int, int>();
            for (int v = 0; v < vs.Length; v++)
            {
                // Positions are rounded to thousandths so vertices that are split only for normals
                // or UVs at a seam join one piece. For example, an x of 0.0004 rounds to 0 and
                // 0.0006 rounds to 1.
                var q = new Vector3Int(Mathf.RoundToInt(vs[v].x * 1000f), Mathf.RoundToInt(vs[v].y * 1000f), Mathf.RoundToInt(vs[v].z * 1000f));
                if (samePos.TryGetValue(q, out var u)) Union(v, u); else samePos[q] = v;
            }
            vertexPiece = new int[vs.Length];
            for (int v = 0; v < vs.Length; v++) vertexPiece[v] = Find(v);
            return pieces;
        }
    }
}
