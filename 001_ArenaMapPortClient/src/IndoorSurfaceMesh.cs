/*
 * Applies the floor geometry split to Unity mesh renderers. TryPrepare filters renderers by size
 * and material shaders and transforms the readable source mesh to world space. It then calls
 * IndoorSurfaceGeometry.Split and builds a copy of the mesh whose covered pieces sit in extra
 * submeshes reusing their source slot's material. Release undoes a split by restoring the filter's
 * mesh and destroying the copy. The static Originals map links each live copy to its source, so
 * StableSource resolves either one to the same mesh.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Game mesh adapter. Semantic ownership of source meshes is keyed by their immutable managed references instead of assumed mutable vertex channels.
    /// </summary>
    internal static class IndoorSurfaceMesh
    {
        /// <summary>
        /// Maps each copy created by TryPrepare to its source mesh; entries are added on success
        /// and removed by Release.
        /// </summary>
        private static readonly Dictionary<Mesh,Mesh> Originals=new Dictionary<Mesh,Mesh>();
        /// <summary>
        /// Result of a successful TryPrepare. Materials extends the source materials with one entry
        /// per new covered submesh, and Selected is true only for those added slots.
        /// </summary>
        internal sealed class Split
        {
            internal MeshFilter Filter;
            internal Mesh Original;
            internal Mesh Copy;
            internal Material[] Materials;
            internal bool[] Selected;
            internal int Triangles;
        }

        internal static Mesh StableSource(Mesh mesh)
        {
            if(mesh==null) return null;
            Mesh source;
            return Originals.TryGetValue(mesh,out source)?source:mesh;
        }
        internal static void Release(Split split)
        {
            if(split==null) return;
            // The source is restored only when the filter still shows this copy, so a mesh
            // assigned there in the meantime is left alone.
            if(split.Filter!=null&&split.Filter.sharedMesh==split.Copy) split.Filter.sharedMesh=split.Original;
            // ReferenceEquals bypasses Unity's overloaded null check, so the map entry is removed
            // even if the copy was already destroyed, while Destroy runs only on a live copy.
            if(!ReferenceEquals(split.Copy,null))
            {
                Originals.Remove(split.Copy);
                if(split.Copy!=null) UnityEngine.Object.Destroy(split.Copy);
            }
        }

        /// <summary>
        /// Returns false when the renderer is not a candidate: fewer than two materials, bounds
        /// height outside 2 to 12, a small footprint, or no floor shader. Returns true with split
        /// null when the mesh cannot be split: unreadable, submesh count mismatch, blend shapes or
        /// skin weights, non-triangle topology, or no covered triangles. Only full success yields a
        /// non-null split.
        /// </summary>
        internal static bool TryPrepare(MeshRenderer renderer,Material[] materials,Func<IndoorSurfaceGeometry.Point,bool> covered,out Split split)
        {
            split=null; Bounds b=renderer.bounds;
            if(materials.Length<2||b.size.y<2f||b.size.y>12f||Mathf.Max(b.size.x,b.size.z)<4f||b.size.x*b.size.z<64f) return false;
            bool[] eligible=new bool[materials.Length]; bool any=false;
            for(int i=0;i<eligible.Length;i++) { eligible[i]=IsFloorShader(materials[i]?.shader?.name); any|=eligible[i]; }
            if(!any) return false;
            MeshFilter filter=renderer.GetComponent<MeshFilter>(); Mesh source=filter?.sharedMesh;
            if(source==null||!source.isReadable||source.subMeshCount!=materials.Length) return true;
            if(source.blendShapeCount!=0||source.HasVertexAttribute(VertexAttribute.BlendWeight)||source.HasVertexAttribute(VertexAttribute.BlendIndices)) return true;
            int[][] originalIndices=new int[materials.Length][];
            for(int i=0;i<originalIndices.Length;i++) { if(source.GetTopology(i)!=MeshTopology.Triangles) return true; originalIndices[i]=source.GetTriangles(i); }
            Vector3[] originalVertices=source.vertices; var vertices=new IndoorSurfaceGeometry.Point[originalVertices.Length];
            Matrix4x4 l2w=renderer.localToWorldMatrix;
            // Geometry runs in world space so bottom and the upward test match world up; the
            // resulting barycentric weights still apply to local vertices because the transform is
            // affine.
            for(int i=0;i<originalVertices.Length;i++) { Vector3 p=l2w.MultiplyPoint3x4(originalVertices[i]); vertices[i]=new IndoorSurfaceGeometry.Point(p.x,p.y,p.z); }
            // A negative determinant means the transform mirrors, which flips triangle winding.
            IndoorSurfaceGeometry.Partition partition=IndoorSurfaceGeometry.Split(vertices,originalIndices,eligible,b.min.y,l2w.determinant<0,covered);
            if(partition==null) return true;
            if(partition.Triangles==0) return true;
            Mesh copy=null;
            try
            {
                copy=UnityEngine.Object.Instantiate(source); copy.name=source.name+" (ArenaMapPort IndoorSurface mesh)";
                if(partition.AddedVertices.Length!=0) AppendVertexChannels(source,copy,partition.AddedVertices);
                var materialList=new List<Material>(materials); var slotSelected=new List<bool>(new bool[materials.Length]);
                int emittedSlots=0; foreach(int[] t in partition.Covered) if(t.Length!=0) emittedSlots++;
                // Each material with covered triangles gets one extra submesh, appended after the
                // originals in material order.
                copy.subMeshCount=source.subMeshCount+emittedSlots;
                for(int i=0;i<originalIndices.Length;i++)
                {
                    // Retained triangles replace the original submesh. Bounds are not recalculated
                    // because every piece lies inside a source triangle.
                    copy.SetTriangles(partition.Retained[i],i,false);
                    if(partition.Covered[i].Length!=0) { copy.SetTriangles(partition.Covered[i],materialList.Count,false); materialList.Add(materials[i]); slotSelected.Add(true); }
                }
                split=new Split{Filter=filter,Original=source,Copy=copy,Materials=materialList.ToArray(),Selected=slotSelected.ToArray(),Triangles=partition.Triangles};
                Originals.Add(copy,source); return true;
            }
            catch { if(copy!=null) UnityEngine.Object.Destroy(copy); throw; }
        }

        /// <summary>
        /// Rebuilds the copy's vertex data with added vertices appended after the originals. Each
        /// channel present (positions, normals, tangents, colors, and up to eight UV sets by their
        /// dimension) is interpolated with the same weights. Vertices are set here before
        /// TryPrepare assigns triangles that reference the new indices.
        /// </summary>
        private static void AppendVertexChannels(Mesh source,Mesh copy,IndoorSurfaceGeometry.AddedVertex[] added)
        {
            // Totals above 65535 vertices exceed what 16-bit indices can address, so the format
            // switches to 32-bit.
            int original=source.vertexCount; copy.Clear(false); copy.indexFormat=original+added.Length>65535?IndexFormat.UInt32:source.indexFormat;
            copy.vertices=Append(source.vertices,original,added,Blend);
            Vector3[] normals=source.normals; if(normals.Length!=0) copy.normals=Append(normals,original,added,Blend);
            Vector4[] tangents=source.tangents; if(tangents.Length!=0) copy.tangents=Append(tangents,original,added,Blend);
            Color[] colors=source.colors; if(colors.Length!=0) copy.colors=Append(colors,original,added,Blend);
            for(int channel=0;channel<8;channel++)
            {
                VertexAttribute attribute=VertexAttribute.TexCoord0+channel; if(!source.HasVertexAttribute(attribute)) continue;
                int dimension=source.GetVertexAttributeDimension(attribute);
                if(dimension<=2){ var uv=new List<Vector2>(); source.GetUVs(channel,uv); copy.SetUVs(channel,new List<Vector2>(Append(uv,original,added,Blend))); }
                else if(dimension==3){ var uv=new List<Vector3>(); source.GetUVs(channel,uv); copy.SetUVs(channel,new List<Vector3>(Append(uv,original,added,Blend))); }
                else{ var uv=new List<Vector4>(); source.GetUVs(channel,uv); copy.SetUVs(channel,new List<Vector4>(Append(uv,original,added,Blend))); }
            }
            // Added vertices are convex blends of existing ones, so the source bounds still
            // enclose them.
            copy.bounds=source.bounds;
        }
        private static T[] Append<T>(IReadOnlyList<T> source,int originalCount,IndoorSurfaceGeometry.AddedVertex[] added,Func<T,T,T,IndoorSurfaceGeometry.AddedVertex,T> blend)
        {
            // A channel whose length differs from the vertex count throws; TryPrepare's catch
            // destroys the copy and rethrows.
            if(source.Count!=originalCount) throw new InvalidOperationException("Incomplete indoor mesh vertex channel");
            var array=new T[originalCount+added.Length]; for(int i=0;i<originalCount;i++) array[i]=source[i];
            for(int i=0;i<added.Length;i++) { var v=added[i]; array[originalCount+i]=blend(source[v.A],source[v.IndexB],source[v.IndexC],v); }
            return array;
        }
        private static Vector2 Blend(Vector2 a,Vector2 b,Vector2 c,IndoorSurfaceGeometry.AddedVertex v){ return new Vector2((float)v.Interpolate(a.x,b.x,c.x),(float)v.Interpolate(a.y,b.y,c.y)); }
        private static Vector3 Blend(Vector3 a,Vector3 b,Vector3 c,IndoorSurfaceGeometry.AddedVertex v){ return new Vector3((float)v.Interpolate(a.x,b.x,c.x),(float)v.Interpolate(a.y,b.y,c.y),(float)v.Interpolate(a.z,b.z,c.z)); }
        private static Vector4 Blend(Vector4 a,Vector4 b,Vector4 c,IndoorSurfaceGeometry.AddedVertex v){ return new Vector4((float)v.Interpolate(a.x,b.x,c.x),(float)v.Interpolate(a.y,b.y,c.y),(float)v.Interpolate(a.z,b.z,c.z),(float)v.Interpolate(a.w,b.w,c.w)); }
        private static Color Blend(Color a,Color b,Color c,IndoorSurfaceGeometry.AddedVertex v){ return new Color((float)v.Interpolate(a.r,b.r,c.r),(float)v.Interpolate(a.g,b.g,c.g),(float)v.Interpolate(a.b,b.b,c.b),(float)v.Interpolate(a.a,b.a,c.a)); }
        /// <summary>
        /// A floor shader name must start with the given prefix (ordinal match) and must not
        /// contain "Decal" in any letter case.
        /// </summary>
        internal static bool IsFloorShader(string name) { return name!=null&&name.IndexOf("Decal",StringComparison.OrdinalIgnoreCase)<0&&name.StartsWith("p0/Reflective/",StringComparison.Ordinal); }
    }
}
