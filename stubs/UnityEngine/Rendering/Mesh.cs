// Stand-in for the Unity engine (rendering half): Mesh — vertex attributes, sub-meshes and bounds as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Color[] _colors = Array.Empty<Color>();
        private Vector4[][] _uvs = new Vector4[8][];
        private int[] _uvDims = new int[8];
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private List<(int[] Indices, MeshTopology Topology)> _subMeshes = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };

        public Mesh() { name = string.Empty; }

        /// <summary>Instantiate copies the vertex data (attribute arrays are replaced, never edited in place).</summary>
        internal override Object CloneShallow()
        {
            var copy = (Mesh)base.CloneShallow();
            copy._uvs = (Vector4[][])_uvs.Clone();
            copy._uvDims = (int[])_uvDims.Clone();
            copy._subMeshes = new List<(int[], MeshTopology)>(_subMeshes);
            return copy;
        }

        public bool isReadable { get; internal set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Always 0 because this stub stores no blend-shape data, whereas Unity counts the shapes
        /// the mesh holds.
        /// </summary>
        public int blendShapeCount => 0;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Attribute(value); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = Attribute(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Attribute(value); }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }

        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Attribute(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : Array.Empty<Matrix4x4>(); }

        private T[] Attribute<T>(T[] value)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            // A length mismatch throws ArgumentException here, whereas Unity logs an error for a
            // wrongly sized attribute array instead of throwing.
            if (value.Length != _vertices.Length)
                throw new ArgumentException("Mesh attribute array size must match the vertex count.");
            return (T[])value.Clone();
        }

        private Vector2[] GetUV2(int channel)
        {
            var data = _uvs[channel];
            if (data == null) return Array.Empty<Vector2>();
            var r = new Vector2[data.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(data[i].x, data[i].y);
            return r;
        }

        private void SetUV2(int channel, Vector2[] value)
        {
            if (value == null || value.Length == 0) { _uvs[channel] = null; _uvDims[channel] = 0; return; }
            Attribute(value);
            var data = new Vector4[value.Length];
            for (int i = 0; i < data.Length; i++) data[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
            _uvs[channel] = data; _uvDims[channel] = 2;
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            if (uvs == null) throw new ArgumentNullException(nameof(uvs));
            uvs.Clear();
            var data = _uvs[CheckChannel(channel)];
            if (data != null) foreach (var v in data) uvs.Add(new Vector2(v.x, v.y));
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            if (uvs == null) throw new ArgumentNullException(nameof(uvs));
            uvs.Clear();
            var data = _uvs[CheckChannel(channel)];
            if (data != null) foreach (var v in data) uvs.Add(new Vector3(v.x, v.y, v.z));
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            if (uvs == null) throw new ArgumentNullException(nameof(uvs));
            uvs.Clear();
            var data = _uvs[CheckChannel(channel)];
            if (data != null) uvs.AddRange(data);
        }

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ConvertAll(v => new Vector4(v.x, v.y, 0f, 0f)), 2);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ConvertAll(v => new Vector4(v.x, v.y, v.z, 0f)), 3);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs, 4);

        private void SetUVs(int channel, List<Vector4> data, int dims)
        {
            CheckChannel(channel);
            if (data == null || data.Count == 0) { _uvs[channel] = null; _uvDims[channel] = 0; return; }
            if (data.Count != _vertices.Length) throw new ArgumentException("Mesh attribute array size must match the vertex count.");
            _uvs[channel] = data.ToArray(); _uvDims[channel] = dims;
        }

        private static int CheckChannel(int channel)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");
            return channel;
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return _vertices.Length > 0;
                case VertexAttribute.Normal: return _normals.Length > 0;
                case VertexAttribute.Tangent: return _tangents.Length > 0;
                case VertexAttribute.Color: return _colors.Length > 0;
                case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: return _boneWeights.Length > 0;
                default:
                    int channel = attr - VertexAttribute.TexCoord0;
                    return channel >= 0 && channel < 8 && _uvs[channel] != null;
            }
        }

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr)) return 0;
            switch (attr)
            {
                case VertexAttribute.Position: case VertexAttribute.Normal: return 3;
                case VertexAttribute.Tangent: case VertexAttribute.Color: case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: return 4;
                default: return _uvDims[attr - VertexAttribute.TexCoord0];
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) if (s.Topology == MeshTopology.Triangles) all.AddRange(s.Indices);
                return all.ToArray();
            }
            set
            {
                _subMeshes.Clear();
                _subMeshes.Add((CheckIndices(value, MeshTopology.Triangles), MeshTopology.Triangles));
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            var s = _subMeshes[CheckSubMesh(submesh)];
            return s.Topology == MeshTopology.Triangles ? (int[])s.Indices.Clone() : Array.Empty<int>();
        }

        public MeshTopology GetTopology(int submesh) => _subMeshes[CheckSubMesh(submesh)].Topology;

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (submesh >= _subMeshes.Count) throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.", nameof(submesh));
            _subMeshes[submesh] = (CheckIndices(indices, topology), topology);
            if (calculateBounds) RecalculateBounds();
        }

        private int[] CheckIndices(int[] indices, MeshTopology topology)
        {
            if (indices == null) return Array.Empty<int>();
            int per = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (indices.Length % per != 0) throw new ArgumentException("Index count is not a multiple of the topology's vertex count.");
            foreach (int i in indices)
                if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Some indices are referencing out of bounds vertices.");
            if (indexFormat == IndexFormat.UInt16 && _vertices.Length > 65535)
                throw new ArgumentException("Mesh with more than 65535 vertices needs IndexFormat.UInt32.");
            return (int[])indices.Clone();
        }

        private int CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Submesh index out of bounds.");
            return submesh;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangle sub-meshes.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subMeshes)
            {
                if (s.Topology != MeshTopology.Triangles) continue;
                for (int t = 0; t + 2 < s.Indices.Length; t += 3)
                {
                    int a = s.Indices[t], b = s.Indices[t + 1], c = s.Indices[t + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored, and every attribute is emptied whichever value is passed,
        /// while Unity uses it to keep the vertex attribute layout for data set later.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) { _uvs[i] = null; _uvDims[i] = 0; }
            _boneWeights = Array.Empty<BoneWeight>();
            _subMeshes.Clear();
            _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            bounds = default;
        }

    }

    public partial struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }
}
