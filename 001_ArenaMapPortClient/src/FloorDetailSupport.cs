/*
 * Keeps a grid index of near-horizontal triangles and answers whether a point rests on one of
 * them, then whether a set of detail triangles is mostly carried by the indexed floor. TryFace
 * filters and measures candidate triangles, and Add files each accepted one into every 4-unit XZ
 * cell its bounding box touches. Contains(Point) looks up the point's one cell plus the
 * oversized-face list, and the private Contains does the exact test. Supports samples four points
 * per detail triangle through Contains and weighs the results by area.
 */
using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client;

internal sealed class FloorDetailSupport
{
    internal readonly struct Face
    {
        /// <summary>
        /// Area is the triangle's area projected onto the XZ plane.
        /// </summary>
        internal readonly IndoorSurfaceGeometry.Point A, B, C;
        internal readonly double Area;
        internal Face(IndoorSurfaceGeometry.Point a,IndoorSurfaceGeometry.Point b,IndoorSurfaceGeometry.Point c,double area){A=a;B=b;C=c;Area=area;}
    }
    private const double CellSize=4;
    /// <summary>
    /// Maps XZ cell coordinates to the faces whose padded bounding box overlaps that cell, so one
    /// face can appear in many lists.
    /// </summary>
    private readonly Dictionary<(int,int),List<Face>> _cells=new();
    /// <summary>
    /// Faces spanning more than 4096 cells, which are checked on every query instead of being
    /// indexed.
    /// </summary>
    private readonly List<Face> _largeFaces=new();
    internal int Count{get;private set;}
    internal static bool TryFace(IndoorSurfaceGeometry.Point a,IndoorSurfaceGeometry.Point b,IndoorSurfaceGeometry.Point c,out Face face)
    {
        face=default;
        if(!a.Finite||!b.Finite||!c.Finite)return false;
        var e1x=b.X-a.X;var e1y=b.Y-a.Y;var e1z=b.Z-a.Z;var e2x=c.X-a.X;var e2y=c.Y-a.Y;var e2z=c.Z-a.Z;
        var nx=e1y*e2z-e1z*e2y;var ny=e1z*e2x-e1x*e2z;var nz=e1x*e2y-e1y*e2x;
        var length=Math.Sqrt(nx*nx+ny*ny+nz*nz);
        // Rejects degenerate triangles and any whose normal has a Y part below 0.85 of its length,
        // so only flat-enough faces are kept.
        if(length<1e-8||Math.Abs(ny)<0.85*length)return false;
        // Half the cross product's Y component is the XZ-projected area, the same quantity the
        // barycentric test in Contains divides by.
        face=new Face(a,b,c,Math.Abs(ny)*0.5);
        return true;
    }
    internal void Add(Face face){Count++;var minX=Cell(Math.Min(face.A.X,Math.Min(face.B.X,face.C.X))-1e-5);var maxX=Cell(Math.Max(face.A.X,Math.Max(face.B.X,face.C.X))+1e-5);var minZ=Cell(Math.Min(face.A.Z,Math.Min(face.B.Z,face.C.Z))-1e-5);var maxZ=Cell(Math.Max(face.A.Z,Math.Max(face.B.Z,face.C.Z))+1e-5);if((long)(maxX-minX+1)*(long)(maxZ-minZ+1)>4096){_largeFaces.Add(face);return;}for(var x=minX;x<=maxX;x++)for(var z=minZ;z<=maxZ;z++){if(!_cells.TryGetValue((x,z),out var values))_cells.Add((x,z),values=new List<Face>());values.Add(face);}}
    /// <summary>
    /// Floors toward negative infinity, so X = -0.5 maps to cell -1, not 0, and clamps to
    /// ±1,000,000 so huge coordinates still fit an int.
    /// </summary>
    private static int Cell(double value)=>(int)Math.Max(-1000000,Math.Min(1000000,Math.Floor(value/CellSize)));
    internal bool Contains(IndoorSurfaceGeometry.Point p)
    {
        if(!p.Finite)return false;
        // A point is tested only against its own cell, which works because Add padded each face's
        // box by 1e-5 before choosing cells.
        return _cells.TryGetValue((Cell(p.X),Cell(p.Z)),out var faces)&&Contains(faces,p)||Contains(_largeFaces,p);
    }
    private static bool Contains(List<Face> faces,IndoorSurfaceGeometry.Point p)
    {
        foreach(var face in faces)
        {
            // Cheap bounding-box rejection with the same 1e-5 padding used by Add.
            if(p.X<Math.Min(face.A.X,Math.Min(face.B.X,face.C.X))-1e-5||p.X>Math.Max(face.A.X,Math.Max(face.B.X,face.C.X))+1e-5||p.Z<Math.Min(face.A.Z,Math.Min(face.B.Z,face.C.Z))-1e-5||p.Z>Math.Max(face.A.Z,Math.Max(face.B.Z,face.C.Z))+1e-5)continue;
            // For faces built by TryFace this denominator is nonzero, since their projected area
            // passed the 0.85 slope check.
            var denominator=(face.B.Z-face.C.Z)*(face.A.X-face.C.X)+(face.C.X-face.B.X)*(face.A.Z-face.C.Z);
            var wa=((face.B.Z-face.C.Z)*(p.X-face.C.X)+(face.C.X-face.B.X)*(p.Z-face.C.Z))/denominator;
            var wb=((face.C.Z-face.A.Z)*(p.X-face.C.X)+(face.A.X-face.C.X)*(p.Z-face.C.Z))/denominator;
            var wc=1-wa-wb;
            if(wa<-1e-5||wb<-1e-5||wc<-1e-5)continue;
            var y=wa*face.A.Y+wb*face.B.Y+wc*face.C.Y;
            // The point counts as on the face from 0.05 below to 0.2 above the interpolated
            // height.
            if(p.Y>=y-0.05&&p.Y<=y+0.2)return true;
        }
        return false;
    }
    internal bool Supports(IReadOnlyList<Face> details)
    {
        double totalArea=0,supported=0;
        foreach(var detail in details)
        {
            totalArea+=detail.Area;
            var centroid=new IndoorSurfaceGeometry.Point(
                (detail.A.X+detail.B.X+detail.C.X)/3,(detail.A.Y+detail.B.Y+detail.C.Y)/3,
                (detail.A.Z+detail.B.Z+detail.C.Z)/3);
            if(Contains(centroid)&&Contains(Midpoint(detail.A,centroid))
                &&Contains(Midpoint(detail.B,centroid))&&Contains(Midpoint(detail.C,centroid)))
                supported+=detail.Area;
        }
        // An empty list or one with near-zero total area returns false; otherwise at least 90% of
        // the area must have its centroid and all three vertex-to-centroid midpoints on the floor.
        return totalArea>1e-6&&supported>=totalArea*0.9;
    }
    private static IndoorSurfaceGeometry.Point Midpoint(IndoorSurfaceGeometry.Point a,IndoorSurfaceGeometry.Point b)
        =>new((a.X+b.X)*0.5,(a.Y+b.Y)*0.5,(a.Z+b.Z)*0.5);
}
