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

        /// <summary>Recorded calls (a rough byte size, as the engine reports one).</summary>
        public int sizeInBytes => _calls.Count * 16;

        internal IReadOnlyList<Call> Calls => _calls;

        private void Record(string method, params object[] args)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(CommandBuffer));
            _calls.Add(new Call(method, args));
        }

        public void Clear() => _calls.Clear();

        public void Release() => Dispose();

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

        public void SetRenderTarget(RenderTargetIdentifier rt) => Record(nameof(SetRenderTarget), rt);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Record(nameof(SetRenderTarget), color, depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor, depth);

        public void GetTemporaryRT(int nameID, int width, int height) => Record(nameof(GetTemporaryRT), nameID, width, height);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) => Record(nameof(GetTemporaryRT), nameID, width, height, depthBuffer, filter, format);
        public void ReleaseTemporaryRT(int nameID) => Record(nameof(ReleaseTemporaryRT), nameID);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => Record(nameof(DrawMesh), mesh, matrix, material);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);
        public void DrawRenderer(Renderer renderer, Material material) => Record(nameof(DrawRenderer), renderer, material);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => Record(nameof(DrawRenderer), renderer, material, submeshIndex);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Record(nameof(DrawRenderer), renderer, material, submeshIndex, shaderPass);

        public void SetGlobalFloat(int nameID, float value) => Record(nameof(SetGlobalFloat), nameID, value);
        public void SetGlobalFloat(string name, float value) => Record(nameof(SetGlobalFloat), Shader.PropertyToID(name), value);
        public void SetGlobalVector(int nameID, Vector4 value) => Record(nameof(SetGlobalVector), nameID, value);
        public void SetGlobalVector(string name, Vector4 value) => Record(nameof(SetGlobalVector), Shader.PropertyToID(name), value);
        public void SetGlobalColor(int nameID, Color value) => Record(nameof(SetGlobalColor), nameID, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Record(nameof(SetGlobalTexture), nameID, value);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Record(nameof(SetGlobalTexture), Shader.PropertyToID(name), value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Record(nameof(SetGlobalMatrix), nameID, value);
        public void EnableShaderKeyword(string keyword) => Record(nameof(EnableShaderKeyword), keyword);
        public void DisableShaderKeyword(string keyword) => Record(nameof(DisableShaderKeyword), keyword);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Record(nameof(SetViewProjectionMatrices), view, proj);
    }

    /// <summary>Names a render target: a built-in one, a shader property id or a texture.</summary>
    public readonly partial struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        private readonly BuiltinRenderTextureType m_Type;
        private readonly int m_NameID;
        private readonly Texture m_Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_NameID = -1; m_Texture = null; }
        public RenderTargetIdentifier(int nameID) { m_Type = BuiltinRenderTextureType.PropertyName; m_NameID = nameID; m_Texture = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { m_Type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture; m_NameID = -1; m_Texture = tex; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);

        public bool Equals(RenderTargetIdentifier other) => m_Type == other.m_Type && m_NameID == other.m_NameID && ReferenceEquals(m_Texture, other.m_Texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_Type, m_NameID, m_Texture);
        public static bool operator ==(RenderTargetIdentifier lhs, RenderTargetIdentifier rhs) => lhs.Equals(rhs);
        public static bool operator !=(RenderTargetIdentifier lhs, RenderTargetIdentifier rhs) => !lhs.Equals(rhs);
        public override string ToString() => m_Texture != null ? "Texture(" + m_Texture.name + ")" : m_NameID >= 0 ? "NameID " + m_NameID : "Type " + m_Type;
    }
}
