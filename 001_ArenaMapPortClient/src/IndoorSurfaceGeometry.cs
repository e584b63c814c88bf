/*
 * Splits upward-facing floor triangles near a mesh's base into pieces that a caller-supplied
 * predicate marks as covered and pieces it does not. Split first selects triangles by material
 * eligibility, height band and slope. Classify then bisects each selected triangle recursively in
 * barycentric weight space, probing the predicate at sample points and merging halves that agree.
 * Emit walks the resulting trees into per-material index lists, creating deduplicated AddedVertex
 * records for new corners. One Budget shared across these phases caps nodes, samples and output
 * triangles, and any overrun makes Split return null.
 */
using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Pure floor geometry domain. Whole floor polygons are subdivided only when their sample corners both indoor and not, preventing outdoor slivers above a boundary.
    /// </summary>
    internal static class IndoorSurfaceGeometry
    {
        /// <summary>
        /// Edge length in world units; regions whose longest edge is longer are bisected without
        /// sampling, shorter ones are probed with seven samples.
        /// </summary>
        internal const double ProbeEdge = 0.75;
        /// <summary>
        /// Once the longest edge is at most this, a mixed region stops subdividing and takes its
        /// centroid's classification.
        /// </summary>
        internal const double BoundaryEdge = 0.1875;
        /// <summary>
        /// Caps both the input triangle count across all materials and the number of output
        /// triangles.
        /// </summary>
        internal const int MaximumFragments = 65536;
        internal const int MaximumNodes = 131072;
        internal const int MaximumSamples = 524288;
        /// <summary>
        /// Going deeper is treated as a budget overrun, not as a forced leaf.
        /// </summary>
        private const int MaximumDepth = 28;
        /// <summary>
        /// Triangles whose highest corner is more than this above the bottom are not treated as
        /// floor.
        /// </summary>
        private const double FloorBand = 1.5;
        /// <summary>
        /// Minimum total area of selected floor triangles for Split to produce a partition.
        /// </summary>
        private const double MinimumFloorArea = 16.0;
        /// <summary>
        /// Per-material covered-area estimate below which that material's triangles are kept whole.
        /// </summary>
        private const double MinimumSelectedSlotArea = 4.0;
        internal readonly struct Point
        {
            internal readonly double X, Y, Z;
            internal Point(double x, double y, double z){ X=x; Y=y; Z=z; }
            internal bool Finite { get { return IsFinite(X)&&IsFinite(Y)&&IsFinite(Z); } }
        }

        /// <summary>
        /// A new vertex expressed as a weighted blend of up to three original vertex indices. The
        /// constructor sorts index/weight pairs by index and moves zero-weight entries to the end,
        /// so a point reached from two triangles sharing an edge gives an equal key. For example
        /// (7,3,9) with weights (0.5,0.5,0) and (3,7,2) with (0.5,0.5,0) both become A=3, B=7, C=-1
        /// with weights 0.5, 0.5, 0.
        /// </summary>
        internal readonly struct AddedVertex : IEquatable<AddedVertex>
        {
            internal readonly int A,B,C;
            internal readonly double WA,WB,WC;
            internal AddedVertex(int a,int b,int c,double wa,double wb,double wc)
            {
                if(a>b){ Swap(ref a,ref b); Swap(ref wa,ref wb); }
                if(b>c){ Swap(ref b,ref c); Swap(ref wb,ref wc); }
                if(a>b){ Swap(ref a,ref b); Swap(ref wa,ref wb); }
                A=wa==0?-1:a; B=wb==0?-1:b; C=wc==0?-1:c; WA=wa; WB=wb; WC=wc;
                if(WA==0){ A=B; B=C; C=-1; WA=WB; WB=WC; WC=0; }
                if(WB==0){ B=C; C=-1; WB=WC; WC=0; }
            }
            /// <summary>
            /// A dropped B or C falls back to A; its weight is zero, so it adds nothing in
            /// Interpolate but keeps the array index in range.
            /// </summary>
            internal int IndexB { get { return B>=0?B:A; } }
            internal int IndexC { get { return C>=0?C:A; } }
            internal double Interpolate(double a,double b,double c){ return a*WA+b*WB+c*WC; }
            internal Point Position(Point[] vertices)
            {
                return new Point(Interpolate(vertices[A].X,vertices[IndexB].X,vertices[IndexC].X), Interpolate(vertices[A].Y,vertices[IndexB].Y,vertices[IndexC].Y), Interpolate(vertices[A].Z,vertices[IndexB].Z,vertices[IndexC].Z));
            }
            public bool Equals(AddedVertex other){ return A==other.A&&B==other.B&&C==other.C&&WA==other.WA&&WB==other.WB&&WC==other.WC; }
            public override bool Equals(object obj){ return obj is AddedVertex && Equals((AddedVertex)obj); }
            public override int GetHashCode(){ unchecked { return ((((((A*397)^B)*397^C)*397^WA.GetHashCode())*397^WB.GetHashCode())*397)^WC.GetHashCode(); } }
            private static void Swap<T>(ref T a,ref T b){ T t=a; a=b; b=t; }
        }

        /// <summary>
        /// Per material, Retained holds uncovered and untouched triangles and Covered holds covered
        /// pieces. Indices at or above the original vertex count refer to AddedVertices in order.
        /// Triangles counts covered triangles only.
        /// </summary>
        internal sealed class Partition { internal int[][] Retained; internal int[][] Covered; internal AddedVertex[] AddedVertices; internal int Triangles; }

        /// <summary>
        /// Binary tree node over a sub-triangle of one source triangle, with corners given as
        /// barycentric weights of that source. CoveredFraction is the covered share of the source
        /// triangle's area, summed from the leaves.
        /// </summary>
        private sealed class Region
        {
            internal Weights A,B,C;
            internal bool Covered;
            internal Region Left,Right;
            internal double CoveredFraction;
            internal bool Leaf { get { return Left==null; } }
        }

        /// <summary>
        /// Barycentric weights for source corners a and b; C is implied, so the three always sum to
        /// one.
        /// </summary>
        private readonly struct Weights
        {
            internal readonly double A,B;
            internal Weights(double a,double b){ A=a; B=b; }
            internal double C { get { return 1-A-B; } }
            internal static Weights Mid(Weights a,Weights b){ return new Weights((a.A+b.A)*.5,(a.B+b.B)*.5); }
        }

        /// <summary>
        /// Counters shared by every Classify, Sample and Emit call within one Split; once Exceeded
        /// is set each caller unwinds and Split returns null.
        /// </summary>
        private sealed class Budget { internal int Nodes; internal int Samples; internal int Fragments; internal bool Exceeded; }

        /// <summary>
        /// Returns null for malformed input (null arguments, mismatched lengths, index counts not a
        /// multiple of three, out-of-range indices, non-finite values), when too little floor is
        /// selected, or when the budget is exceeded.
        /// </summary>
        internal static Partition Split(Point[] vertices,int[][] indices,bool[] eligible,double bottom,bool mirrored,Func<Point,bool> covered)
        {
            if(vertices==null||indices==null||eligible==null||covered==null||indices.Length!=eligible.Length||!IsFinite(bottom)) return null;
            foreach(Point p in vertices) if(!p.Finite) return null;
            var triangles=new List<(int Original,int Offset,double Area)>();
            double selectedArea=0; int totalTriangles=0;
            for(int material=0;material<indices.Length;material++)
            {
                int[] source=indices[material]; if(source==null||(source.Length%3)!=0) return null;
                // Counts the triangles of every material, eligible or not, so any oversized mesh
                // is rejected up front.
                totalTriangles+=source.Length/3; if(totalTriangles>MaximumFragments) return null;
                for(int offset=0;offset<source.Length;offset+=3)
                {
                    int v0=source[offset],v1=source[offset+1],v2=source[offset+2];
                    // Indices are validated before the eligibility test, so a bad index in any
                    // material rejects the whole mesh.
                    if(v0<0||v1<0||v2<0||v0>=vertices.Length||v1>=vertices.Length||v2>=vertices.Length) return null;
                    if(!eligible[material]) continue;
                    double area=FloorArea(vertices[v0],vertices[v1],vertices[v2],bottom,mirrored);
                    if(area<=0) continue;
                    triangles.Add((material,offset,area)); selectedArea+=area;
                }
            }
            if(!IsFinite(selectedArea)||selectedArea<MinimumFloorArea) return null;
            var regions=new Dictionary<int,Region>[indices.Length];
            double[] covered_estimate=new double[indices.Length];
            var budget=new Budget();
            foreach(var t in triangles)
            {
                int[] source=indices[t.Original];
                Point a=vertices[source[t.Offset]],b=vertices[source[t.Offset+1]],c=vertices[source[t.Offset+2]];
                // Weights (1,0), (0,1) and (0,0) put the root region's corners exactly on source
                // corners a, b and c.
                var result=Classify(a,b,c,new Weights(1,0),new Weights(0,1),new Weights(0,0),0,covered,budget);
                if(budget.Exceeded) return null;
                if(regions[t.Original]==null) regions[t.Original]=new Dictionary<int,Region>();
                regions[t.Original].Add(t.Offset,result);
                // Area times covered fraction estimates covered area per material; a 10-unit
                // triangle with half its region covered adds 5.
                covered_estimate[t.Original]+= t.Area*result.CoveredFraction;
            }
            var output=new Partition{ Retained=new int[indices.Length][], Covered=new int[indices.Length][] };
            var added=new List<AddedVertex>(); var addedIndices=new Dictionary<AddedVertex,int>();
            for(int material=0;material<indices.Length;material++)
            {
                var keep=new List<int>(); var inside=new List<int>(); int[] source=indices[material];
                for(int offset=0;offset<source.Length;offset+=3)
                {
                    Region result;
                    // Only materials whose estimate reaches MinimumSelectedSlotArea are
                    // subdivided. All other triangles, including ineligible or non-floor ones, are
                    // copied unchanged and still count toward the fragment cap.
                    if(covered_estimate[material]>=MinimumSelectedSlotArea&&regions[material]!=null&&regions[material].TryGetValue(offset,out result))
                        Emit(result,source[offset],source[offset+1],source[offset+2],vertices.Length,keep,inside,added,addedIndices,budget);
                    else
                    {
                        keep.Add(source[offset]); keep.Add(source[offset+1]); keep.Add(source[offset+2]);
                        if(++budget.Fragments>MaximumFragments) budget.Exceeded=true;
                    }
                    if(budget.Exceeded) return null;
                }
                output.Retained[material]=keep.ToArray(); output.Covered[material]=inside.ToArray(); output.Triangles+=inside.Count/3;
            }
            output.AddedVertices=added.ToArray();
            return output;
        }

        /// <summary>
        /// Regions longer than ProbeEdge are bisected without sampling. Smaller ones take seven
        /// samples (centroid, corners and edge midpoints). If all seven agree, or the edge is down
        /// to BoundaryEdge, the region becomes a leaf labelled by the centroid sample. Otherwise
        /// the longest edge is bisected at its midpoint. Returns null only when the budget is
        /// exceeded.
        /// </summary>
        private static Region Classify(Point sourceA,Point sourceB,Point sourceC,Weights a,Weights b,Weights c,int depth,Func<Point,bool> covered,Budget budget)
        {
            if(++budget.Nodes>MaximumNodes||depth>MaximumDepth){ budget.Exceeded=true; return null; }
            Point pa=Blend(sourceA,sourceB,sourceC,a), pb=Blend(sourceA,sourceB,sourceC,b), pc=Blend(sourceA,sourceB,sourceC,c);
            double sa=DistanceSquared(pa,pb), sb=DistanceSquared(pb,pc), sc=DistanceSquared(pc,pa);
            double longest=Math.Max(sa,Math.Max(sb,sc));
            if(longest<=ProbeEdge*ProbeEdge)
            {
                bool mid=Sample(covered,Blend(sourceA,sourceB,sourceC,new Weights((a.A+b.A+c.A)/3,(a.B+b.B+c.B)/3)),budget);
                // All seven samples are always evaluated because addition does not short-circuit,
                // so each probe costs seven samples of the budget.
                int samples=(mid?1:0)+(Sample(covered,pa,budget)?1:0)+(Sample(covered,pb,budget)?1:0)+(Sample(covered,pc,budget)?1:0)
                    +(Sample(covered,Blend(sourceA,sourceB,sourceC,Weights.Mid(a,b)),budget)?1:0)
                    +(Sample(covered,Blend(sourceA,sourceB,sourceC,Weights.Mid(b,c)),budget)?1:0)
                    +(Sample(covered,Blend(sourceA,sourceB,sourceC,Weights.Mid(c,a)),budget)?1:0);
                if(budget.Exceeded) return null;
                if(samples==0||samples==7||longest<=BoundaryEdge*BoundaryEdge) return Leaf(a,b,c,mid);
            }
            Region left,right;
            // Ties favour edge ab, then bc. Each pair of children lists its corners in the
            // parent's cyclic order, so emitted pieces keep the source winding.
            if(sa>=sb&&sa>=sc)
            {
                var p=Weights.Mid(a,b); left=Classify(sourceA,sourceB,sourceC,a,p,c,depth+1,covered,budget); if(budget.Exceeded) return null; right=Classify(sourceA,sourceB,sourceC,p,b,c,depth+1,covered,budget);
            }
            else if(sb>=sc)
            {
                var p=Weights.Mid(b,c); left=Classify(sourceA,sourceB,sourceC,a,b,p,depth+1,covered,budget); if(budget.Exceeded) return null; right=Classify(sourceA,sourceB,sourceC,a,p,c,depth+1,covered,budget);
            }
            else
            {
                var p=Weights.Mid(c,a); left=Classify(sourceA,sourceB,sourceC,a,b,p,depth+1,covered,budget); if(budget.Exceeded) return null; right=Classify(sourceA,sourceB,sourceC,p,b,c,depth+1,covered,budget);
            }
            if(budget.Exceeded) return null;
            // Sibling leaves with the same label collapse back into one leaf spanning the parent,
            // reducing output triangles.
            if(left.Leaf&&right.Leaf&&left.Covered==right.Covered) return Leaf(a,b,c,left.Covered);
            return new Region{A=a,B=b,C=c,Left=left,Right=right,CoveredFraction=left.CoveredFraction+right.CoveredFraction};
        }
        /// <summary>
        /// CoveredFraction is the absolute 2D cross product of the corner weights, which equals the
        /// share of the source area. The whole triangle (1,0),(0,1),(0,0) gives
        /// |(0-1)(0-0)-(1-0)(0-1)| = 1, and one half of it gives 0.5.
        /// </summary>
        private static Region Leaf(Weights a,Weights b,Weights c,bool covered)
        {
            return new Region{A=a,B=b,C=c,Covered=covered,CoveredFraction=covered?Math.Abs((b.A-a.A)*(c.B-a.B)-(b.B-a.B)*(c.A-a.A)):0};
        }
        private static bool Sample(Func<Point,bool> covered,Point p,Budget budget)
        {
            // Once the sample cap is hit the predicate is no longer called and the sample counts
            // as not covered.
            if(++budget.Samples>MaximumSamples){ budget.Exceeded=true; return false; }
            return covered(p);
        }

        /// <summary>
        /// Walks the tree depth-first, left before right, appending each leaf's three indices in
        /// corner order to either the covered list or the kept list.
        /// </summary>
        private static void Emit(Region region,int a,int b,int c,int originalCount,List<int> keep,List<int> indoors,List<AddedVertex> added,Dictionary<AddedVertex,int> vertexIndices,Budget budget)
        {
            if(budget.Exceeded) return;
            if(!region.Leaf) { Emit(region.Left,a,b,c,originalCount,keep,indoors,added,vertexIndices,budget); Emit(region.Right,a,b,c,originalCount,keep,indoors,added,vertexIndices,budget); return; }
            if(++budget.Fragments>MaximumFragments){ budget.Exceeded=true; return; }
            var output=region.Covered?indoors:keep;
            output.Add(Index(a,b,c,region.A,originalCount,added,vertexIndices)); output.Add(Index(a,b,c,region.B,originalCount,added,vertexIndices)); output.Add(Index(a,b,c,region.C,originalCount,added,vertexIndices));
        }
        private static int Index(int a,int b,int c,Weights weights,int originalCount,List<AddedVertex> added,Dictionary<AddedVertex,int> indices)
        {
            // A weight of exactly 1 reuses that original vertex; every other corner becomes an
            // added vertex.
            if(weights.A==1) return a; if(weights.B==1) return b; if(weights.C==1) return c;
            var v=new AddedVertex(a,b,c,weights.A,weights.B,weights.C); int index;
            // New indices follow the original vertex range in creation order; the dictionary lets
            // corners shared by adjacent pieces, or by neighbouring source triangles, reuse one
            // index.
            if(!indices.TryGetValue(v,out index)) { index=originalCount+added.Count; indices.Add(v,index); added.Add(v); }
            return index;
        }
        /// <summary>
        /// Returns the triangle's area if it counts as floor, else 0. The triangle must lie within
        /// FloorBand above bottom, with 0.01 tolerance below. Its normal's upward component must be
        /// at least 0.8 of the normal's length, about 37 degrees from straight up. The cross
        /// product's length is twice the area, hence the halving.
        /// </summary>
        private static double FloorArea(Point a,Point b,Point c,double bottom,bool mirrored)
        {
            double topY=Math.Max(a.Y,Math.Max(b.Y,c.Y)); if(topY>bottom+FloorBand||Math.Min(a.Y,Math.Min(b.Y,c.Y))<bottom-.01) return 0;
            double ux=b.X-a.X,uy=b.Y-a.Y,uz=b.Z-a.Z,vx=c.X-a.X,vy=c.Y-a.Y,vz=c.Z-a.Z;
            double nx=uy*vz-uz*vy,ny=uz*vx-ux*vz,nz=ux*vy-uy*vx,length=Math.Sqrt(nx*nx+ny*ny+nz*nz);
            if(!IsFinite(length)||length<1e-8) return 0;
            // A mirroring transform reverses winding, so the cross-product normal points the other
            // way and is negated.
            double upward=mirrored?-ny:ny;
            if(upward<.8*length) return 0;
            return length*.5;
        }
        private static bool IsFinite(double value){ return !double.IsNaN(value)&&!double.IsInfinity(value); }
        private static double DistanceSquared(Point a,Point b){ return (a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y)+(a.Z-b.Z)*(a.Z-b.Z); }
        private static Point Blend(Point a,Point b,Point c,Weights w){ return new Point(a.X*w.A+b.X*w.B+c.X*w.C,a.Y*w.A+b.Y*w.B+c.Y*w.C,a.Z*w.A+b.Z*w.B+c.Z*w.C); }
    }
}
