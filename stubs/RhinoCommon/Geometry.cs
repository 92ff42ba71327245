// Stand-in for the part of Rhino's geometry API (RhinoCommon's Rhino.Geometry) that the plug-in touches.
// Curves, surfaces and Breps are evaluated by the Rhino3dm package; Rhino's mesher, which no package
// serves, is replaced by a regular grid over each Brep face. Rhino is not rebuilt.
extern alias R3;
using System;
using System.Collections.Generic;
using System.Linq;
using N = R3::Rhino.Geometry;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        internal static Point3d From(N.Point3d p) => new Point3d(p.X, p.Y, p.Z);
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
    }

    public struct Transform
    {
        internal N.Transform Native;
        public static Transform Identity => new Transform { Native = N.Transform.Identity };
        public static Transform operator *(Transform a, Transform b) => new Transform { Native = a.Native * b.Native };
        public static Point3d operator *(Transform m, Point3d p) => Point3d.From(m.Native * new N.Point3d(p.X, p.Y, p.Z));
    }

    public class GeometryBase
    {
        internal readonly N.GeometryBase Native;
        internal GeometryBase(N.GeometryBase native) { Native = native; }
    }

    public class Brep : GeometryBase
    {
        internal Brep(N.Brep native) : base(native) { }
    }

    public class Extrusion : GeometryBase
    {
        internal Extrusion(N.Extrusion native) : base(native) { }
        public Brep ToBrep(bool splitKinkyFaces)
        {
            var brep = ((N.Extrusion)Native).ToBrep(splitKinkyFaces);
            return brep == null ? null : new Brep(brep);
        }
    }

    public class Surface : GeometryBase
    {
        internal Surface(N.Surface native) : base(native) { }
        public Brep ToBrep()
        {
            var brep = ((N.Surface)Native).ToBrep();
            return brep == null ? null : new Brep(brep);
        }
    }

    public class Curve : GeometryBase
    {
        internal Curve(N.Curve native) : base(native) { }
        private N.Curve C => (N.Curve)Native;
        public Point3d PointAtStart => Point3d.From(C.PointAtStart);
        public Point3d PointAtEnd => Point3d.From(C.PointAtEnd);
        public Point3d PointAt(double t) => Point3d.From(C.PointAt(t));

        /// <summary>Parameters that divide the curve's domain into equal parts.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            var domain = C.Domain;
            int first = includeEnds ? 0 : 1, last = includeEnds ? segmentCount : segmentCount - 1;
            // The parameters are spaced evenly over the domain, so segment lengths differ wherever
            // the parametrisation is uneven; Rhino's DivideByCount returns parameters for segments
            // of equal length.
            return Enumerable.Range(first, last - first + 1).Select(i => domain.ParameterAt((double)i / segmentCount)).ToArray();
        }
    }

    public class LineCurve : Curve
    {
        internal LineCurve(N.LineCurve native) : base(native) { }
    }

    public class TextDot : GeometryBase
    {
        internal TextDot(N.TextDot native) : base(native) { }
        public Point3d Point => Point3d.From(((N.TextDot)Native).Point);
        public string Text => ((N.TextDot)Native).Text;
    }

    public class TextEntity : GeometryBase
    {
        internal TextEntity(N.TextEntity native) : base(native) { }
        public Plane Plane => new Plane { Origin = Point3d.From(((N.TextEntity)Native).Plane.Origin) };
        public string PlainText => ((N.TextEntity)Native).PlainText;
    }

    public class Point : GeometryBase
    {
        internal Point(N.Point native) : base(native) { }
        public Point3d Location => Point3d.From(((N.Point)Native).Location);
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        /// <summary>A triangle repeats its third vertex as the fourth.</summary>
        public bool IsQuad => C != D;
    }

    public class MeshingParameters
    {
        public MeshingParameters(double density) { Density = density; }
        public double Density { get; }
        public double MinimumEdgeLength { get; set; }
        public double GridAspectRatio { get; set; }
        public bool RefineGrid { get; set; }
        public bool JaggedSeams { get; set; }
        public bool SimplePlanes { get; set; }
    }

    public class Mesh : GeometryBase
    {
        /// <summary>
        /// These are plain lists here, where Rhino gives MeshVertexList and MeshFaceList
        /// collections.
        /// </summary>
        public List<Point3f> Vertices { get; } = new List<Point3f>();
        public List<MeshFace> Faces { get; } = new List<MeshFace>();

        public Mesh() : base(null) { }

        internal Mesh(N.Mesh native) : base(native)
        {
            foreach (var v in native.Vertices) Vertices.Add(new Point3f(v.X, v.Y, v.Z));
            foreach (var f in native.Faces) Faces.Add(new MeshFace(f.A, f.B, f.C, f.D));
        }

        /// <summary>
        /// Samples each Brep face's surface on a regular grid whose size grows with the density, and returns
        /// one mesh of quads a face; trims are ignored.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // Only Density is read; the other MeshingParameters settings are ignored here, while
            // Rhino's mesher uses them. Density 0 gives n = 1, one quad a face; density 0.5 gives
            // n = 5, a 6 by 6 vertex grid and 25 quads.
            int n = 1 + (int)Math.Round(meshingParameters.Density * 8);
            var meshes = new List<Mesh>();
            foreach (var face in ((N.Brep)brep.Native).Faces)
            {
                var mesh = new Mesh();
                N.Interval u = face.Domain(0), v = face.Domain(1);
                for (int j = 0; j <= n; j++)
                    for (int i = 0; i <= n; i++)
                    {
                        var p = face.PointAt(u.ParameterAt((double)i / n), v.ParameterAt((double)j / n));
                        mesh.Vertices.Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z));
                    }
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                    {
                        int a = j * (n + 1) + i;
                        mesh.Faces.Add(new MeshFace(a, a + 1, a + n + 2, a + n + 1));
                    }
                meshes.Add(mesh);
            }
            return meshes.ToArray();
        }
    }
}
