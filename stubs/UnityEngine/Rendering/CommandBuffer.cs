// Stand-in for the Unity engine (rendering half): CommandBuffer — a recorded list of rendering
// calls (nothing executes them: there is no renderer) — and RenderTargetIdentifier.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer : IDisposable
    {
        /// <summary>One recorded call: the method name and its arguments.</summary>
        internal readonly partial struct Call
        {
            internal readonly string Method;
            internal readonly object[] Args;
            internal Call(string method, object[] args) { Method = method; Args = args; }
            public override string ToString() => Method + "(" + string.Join(", ", Args) + ")";
        }

        private readonly List<Call> _calls = new List<Call>();
        private bool _disposed;

        public CommandBuffer() { name = string.Empty; }

        public string name { get; set; }

        /// <summary>
        /// Each call only appends to _calls, which nothing in this class reads back, while Unity
        /// queues real rendering work for when the buffer is executed.
        /// </summary>
        private void Record(string method, params object[] args)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(CommandBuffer));
            _calls.Add(new Call(method, args));
        }

        public void Clear() => _calls.Clear();

        public void Dispose()
        {
            _calls.Clear();
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record(nameof(Blit), source, dest);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Record(nameof(Blit), source, dest, mat);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => Record(nameof(Blit), source, dest, mat, pass);
        public void Blit(Texture source, RenderTargetIdentifier dest) => Record(nameof(Blit), source, dest);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => Record(nameof(Blit), source, dest, mat);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) => Record(nameof(Blit), source, dest, mat, pass);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => Record(nameof(DrawMesh), mesh, matrix, material);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);
    }

    /// <summary>Names a render target: a built-in one, a shader property id or a texture.</summary>
    public readonly partial struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        private readonly BuiltinRenderTextureType m_Type;
        private readonly int m_NameID;
        private readonly Texture m_Texture;

        public bool Equals(RenderTargetIdentifier other) => m_Type == other.m_Type && m_NameID == other.m_NameID && ReferenceEquals(m_Texture, other.m_Texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_Type, m_NameID, m_Texture);
        public override string ToString() => m_Texture != null ? "Texture(" + m_Texture.name + ")" : m_NameID >= 0 ? "NameID " + m_NameID : "Type " + m_Type;
    }
}
