/*
 * Builds CPU-side copies of meshes and groups a mesh's vertices into connected pieces.
 * ReadableCopy clones a readable mesh directly; otherwise ReadBack copies the raw bytes of each
 * vertex stream and the index buffer from the GPU. It then decodes every attribute per vertex
 * through FormatSize, Decode and HalfToFloat, and rebuilds positions, normals, tangents, colors,
 * UVs, bone weights and submesh indices on a new mesh. Exceptions from ReadBack are logged and
 * turned into null by ReadableCopy. Pieces runs a union-find over triangle corners and rounded
 * vertex positions and gives each vertex a piece id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CloverPitCoop
{
    /// <summary>
    /// Mesh helpers: a CPU-readable copy of any mesh (read back from the GPU buffers when the asset is not
    /// readable) and a split of a mesh into connected pieces.
    /// </summary>
    internal static class MeshTools
    {
        /// <summary>
        /// Returns null for null input or a failed read-back; otherwise either an Instantiate clone
        /// that keeps the source name or a read-back mesh named with the " (coop)" suffix.
        /// </summary>
        public static Mesh ReadableCopy(Mesh src)
        {
            if (src == null) return null;
            if (src.isReadable)
            {
                var copy = UnityEngine.Object.Instantiate(src);
                copy.name = src.name;
                return copy;
            }
            // ReadBack throws when a vertex or index buffer is missing; any exception here becomes
            // a warning and a null result instead of propagating.
            try { return ReadBack(src); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MeshTools: could not read back mesh '" + src.name + "': " + e.Message);
                return null;
            }
        }

        private static Mesh ReadBack(Mesh src)
        {
            int vertexCount = src.vertexCount;
            var attributes = src.GetVertexAttributes();
            var streams = new Dictionary<int, byte[]>();
            var strides = new Dictionary<int, int>();

            // Component comp of vertex vi starts at vi*stride + offset + comp*size; for example,
            // stride 32, offset 12 and Float32 put vertex 2's y at 64+12+4 = 80. Only the first
            // four components are read, and missing ones stay 0. It reads from streams and
            // strides, so it may only run after the loop below has filled them.
            Vector4[] Read(VertexAttributeDescriptor desc)
            {
                var bytes = streams[desc.stream];
                int stride = strides[desc.stream];
                int offset = src.GetVertexAttributeOffset(desc.attribute);
                int size = FormatSize(desc.format);
                var values = new Vector4[vertexCount];
                for (int vi = 0; vi < vertexCount; vi++)
                {
                    int start = vi * stride + offset;
                    var value = default(Vector4);
                    for (int comp = 0; comp < desc.dimension && comp < 4; comp++)
                        value[comp] = Decode(bytes, start + comp * size, desc.format);
                    values[vi] = value;
                }
                return values;
            }

            foreach (var attr in attributes)
            {
                // Several attributes can share one stream, so each stream's bytes are fetched
                // once.
                if (streams.ContainsKey(attr.stream)) continue;
                int stride = src.GetVertexBufferStride(attr.stream);
                var data = new byte[vertexCount * stride];
                // The using block disposes the buffer after its data is copied into the byte
                // array.
                using (var buffer = src.GetVertexBuffer(attr.stream))
                {
                    if (buffer == null) throw new Exception("no vertex buffer " + attr.stream);
                    buffer.GetData(data);
                }
                streams[attr.stream] = data;
                strides[attr.stream] = stride;
            }

            var mesh = new Mesh();
            mesh.name = src.name + " (coop)";
            // The index format is set before indices are assigned, so 32-bit indices above 65535
            // still fit.
            mesh.indexFormat = src.indexFormat;

            // Blend weights and blend indices can come in either order, so both are collected here
            // and combined after the loop.
            Vector4[] weights = null, boneIndices = null;
            int weightDim = 0, indexDim = 0;
            foreach (var attr in attributes)
            {
                var values = Read(attr);
                switch (attr.attribute)
                {
                    case VertexAttribute.Position:     mesh.SetVertices(Array.ConvertAll(values, x => (Vector3)x)); break;
                    case VertexAttribute.Normal:       mesh.SetNormals(Array.ConvertAll(values, x => (Vector3)x)); break;
                    case VertexAttribute.Tangent:      mesh.SetTangents(values); break;
                    case VertexAttribute.Color:        mesh.SetColors(Array.ConvertAll(values, x => (Color)x)); break;
                    case VertexAttribute.BlendWeight:  weights = values; weightDim = attr.dimension; break;
                    case VertexAttribute.BlendIndices: boneIndices = values; indexDim = attr.dimension; break;
                    default:
                        // TexCoord0 to TexCoord7 are consecutive enum values, so the UV channel is
                        // the difference from TexCoord0. Attributes not matched anywhere in this
                        // switch are dropped.
                        if (attr.attribute >= VertexAttribute.TexCoord0 && attr.attribute <= VertexAttribute.TexCoord7)
                            mesh.SetUVs(attr.attribute - VertexAttribute.TexCoord0, new List<Vector4>(values));
                        break;
                }
            }

            if (boneIndices != null)
            {
                var boneWeights = new BoneWeight[vertexCount];
                for (int vi = 0; vi < vertexCount; vi++)
                {
                    // Without a weight attribute, the first bone gets full weight 1.
                    float w0 = weights != null ? weights[vi].x : 1f;
                    float w1 = weights != null && weightDim > 1 ? weights[vi].y : 0f;
                    float w2 = weights != null && weightDim > 2 ? weights[vi].z : 0f;
                    float w3 = weights != null && weightDim > 3 ? weights[vi].w : 0f;
                    // With fewer than four stored weights the last one is whatever is left up to 1.
                    if (weights != null && weightDim < 4)
                    {
                        float sum = w0 + w1 + w2;
                        // Trace: with weightDim 2, w0 0.7 and w1 0.2, the sum is 0.9 < 1, so w1
                        // becomes 0.3. A single stored weight is always forced to 1.
                        if (weightDim == 1) w0 = 1f;
                        else if (sum < 1f)
                        {
                            if (weightDim == 2) w1 = 1f - w0;
                            if (weightDim == 3) w2 = 1f - w0 - w1;
                        }
                    }
                    var bw = new BoneWeight();
                    // Read decoded bone indices as floats, so the cast truncates them back to
                    // ints. Slots at or beyond indexDim keep bone 0 with weight 0.
                    bw.boneIndex0 = (int)boneIndices[vi].x;
                    bw.weight0 = w0;
                    if (indexDim > 1) { bw.boneIndex1 = (int)boneIndices[vi].y; bw.weight1 = w1; }
                    if (indexDim > 2) { bw.boneIndex2 = (int)boneIndices[vi].z; bw.weight2 = w2; }
                    if (indexDim > 3) { bw.boneIndex3 = (int)boneIndices[vi].w; bw.weight3 = w3; }
                    boneWeights[vi] = bw;
                }
                mesh.boneWeights = boneWeights;
                // A failure to copy bindposes is ignored, and the mesh keeps its bone weights
                // without them.
                try { mesh.bindposes = src.bindposes; } catch { }
            }

            int indexSize = src.indexFormat == IndexFormat.UInt16 ? 2 : 4;
            int indexTotal = 0;
            // The readback size is the furthest end of any submesh's index range. For example,
            // submeshes (start 0, count 300) and (300, 120) give 420 indices, which is 840 bytes
            // in UInt16.
            for (int sub = 0; sub < src.subMeshCount; sub++)
            {
                var sm = src.GetSubMesh(sub);
                indexTotal = Math.Max(indexTotal, sm.indexStart + sm.indexCount);
            }
            var indexData = new byte[indexTotal * indexSize];
            using (var indexBuffer = src.GetIndexBuffer())
            {
                if (indexBuffer == null) throw new Exception("no index buffer");
                indexBuffer.GetData(indexData);
            }
            mesh.subMeshCount = src.subMeshCount;
            for (int sub = 0; sub < src.subMeshCount; sub++)
            {
                var sm = src.GetSubMesh(sub);
                var indices = new int[sm.indexCount];
                for (int ii = 0; ii < sm.indexCount; ii++)
                {
                    int at = (sm.indexStart + ii) * indexSize;
                    // baseVertex is added because the new submeshes are set with absolute vertex
                    // indices.
                    indices[ii] = (int)(indexSize == 2 ? BitConverter.ToUInt16(indexData, at) : BitConverter.ToUInt32(indexData, at)) + sm.baseVertex;
                }
                // The final false skips per-submesh bounds; RecalculateBounds runs once after all
                // submeshes are set.
                mesh.SetIndices(indices, sm.topology, sub, false);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Gives the byte size of one component; any format not listed here, such as the 8-bit
        /// ones, counts as 1.
        /// </summary>
        private static int FormatSize(VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32:
                    return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Normalized formats map to 0..1 or -1..1, with SNorm clamped so the most negative value,
        /// e.g. -128/127, becomes -1. Integer formats return their raw value as a float, and
        /// unknown formats give 0.
        /// </summary>
        private static float Decode(byte[] data, int at, VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(data, at);
                case VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(data, at));
                case VertexAttributeFormat.UNorm8:  return data[at] / 255f;
                case VertexAttributeFormat.SNorm8:  return Mathf.Max((sbyte)data[at] / 127f, -1f);
                case VertexAttributeFormat.UInt8:   return data[at];
                case VertexAttributeFormat.SInt8:   return (sbyte)data[at];
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(data, at) / 65535f;
                case VertexAttributeFormat.SNorm16: return Mathf.Max(BitConverter.ToInt16(data, at) / 32767f, -1f);
                case VertexAttributeFormat.UInt16:  return BitConverter.ToUInt16(data, at);
                case VertexAttributeFormat.SInt16:  return BitConverter.ToInt16(data, at);
                case VertexAttributeFormat.UInt32:  return BitConverter.ToUInt32(data, at);
                case VertexAttributeFormat.SInt32:  return BitConverter.ToInt32(data, at);
                default: return 0f;
            }
        }

        /// <summary>
        /// Decodes a half with 1 sign bit, 5 exponent bits and 10 mantissa bits. For example,
        /// 0x3C00 has exponent 15 and mantissa 0, which gives 1.0. Exponent 0 gives subnormals, and
        /// exponent 31 gives infinity or NaN.
        /// </summary>
        private static float HalfToFloat(ushort half)
        {
            int sign = (half >> 15) & 1;
            int exponent = (half >> 10) & 31;
            int mantissa = half & 1023;
            float value;
            if (exponent == 0) value = mantissa / 1024f * Mathf.Pow(2f, -14f);
            else if (exponent == 31) value = mantissa == 0 ? float.PositiveInfinity : float.NaN;
            else value = (1f + mantissa / 1024f) * Mathf.Pow(2f, exponent - 15);
            return sign == 1 ? -value : value;
        }

        /// <summary>
        /// Groups the vertices of a mesh into connected pieces: vertices sharing a triangle or a position
        /// (rounded to 1/1000) belong together. Returns each submesh's triangle list; vertexPiece holds the
        /// piece id of every vertex.
        /// </summary>
        public static List<int>[] Pieces(Mesh m, out int[] vertexPiece)
        {
            var verts = m.vertices;
            var parent = new int[verts.Length];

            // Path halving points each visited node at its grandparent, which keeps the trees
            // shallow.
            int Find(int x)
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }
            void Union(int x, int y)
            {
                x = Find(x);
                y = Find(y);
                // The root of x is attached under the root of y, with no ranking, so which vertex
                // ends up as the root depends on union order.
                if (x != y) parent[x] = y;
            }

            for (int i = 0; i < parent.Length; i++) parent[i] = i;

            var triangles = new List<int>[m.subMeshCount];
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                triangles[sub] = new List<int>(m.GetTriangles(sub));
                // Joining corners 0 and 1 and corners 2 and 1 puts all three in one set. A
                // trailing partial triangle fails the t+2 < Count test and is skipped.
                for (int t = 0; t + 2 < triangles[sub].Count; t += 3)
                {
                    Union(triangles[sub][t], triangles[sub][t + 1]);
                    Union(triangles[sub][t + 2], triangles[sub][t + 1]);
                }
            }

            var byPosition = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < verts.Length; i++)
            {
                // Rounding to 1/1000 means x values of 0.0004 and 0.0001 both map to 0, so
                // vertices split along seams join one piece. Each vertex is united with the first
                // vertex seen under its key.
                var key = new Vector3Int(Mathf.RoundToInt(verts[i].x * 1000f), Mathf.RoundToInt(verts[i].y * 1000f), Mathf.RoundToInt(verts[i].z * 1000f));
                if (byPosition.TryGetValue(key, out int first)) Union(i, first);
                else byPosition[key] = i;
            }

            vertexPiece = new int[verts.Length];
            // The piece id is the index of the root vertex, not a compact 0..n-1 number; vertices
            // share a piece exactly when their ids match.
            for (int i = 0; i < verts.Length; i++) vertexPiece[i] = Find(i);
            // The returned lists are the unmodified per-submesh triangle indices.
            return triangles;
        }
    }
}
