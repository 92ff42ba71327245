// Stand-in for Rhino's document objects (RhinoCommon's Rhino.DocObjects): each object of a model read by
// Rhino3dm is wrapped in the subclass that matches its geometry. Rhino is not rebuilt.
extern alias R3;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Rhino.Geometry;
using N = R3::Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>Same values as Rhino's object types.</summary>
    [Flags]
    public enum ObjectType : uint
    {
        /// <summary>
        /// Rhino's enum has further members, such as Grip (0x4000) and MorphControl (0x20000), that
        /// this stub leaves out.
        /// </summary>
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Detail = 0x8000,
        Hatch = 0x10000, SubD = 0x40000, ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
    }

    public class ObjectAttributes
    {
        internal NameValueCollection UserStrings;
        internal System.Drawing.Color Color;

        public string Name { get; set; }

        public NameValueCollection GetUserStrings() => new NameValueCollection(UserStrings ?? new NameValueCollection());

        /// <summary>The object's colour where it is set by object, else its layer's.</summary>
        public System.Drawing.Color DrawColor(RhinoDoc document) => Color;
    }

    public class RhinoObject
    {
        internal RhinoObject() { }

        public Guid Id { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public ObjectType ObjectType { get; internal set; }
        public GeometryBase Geometry { get; internal set; }

        internal static RhinoObject Create(N.GeometryBase g)
        {
            switch (g)
            {
                case N.Brep b: return new BrepObject { Geometry = new Brep(b) };
                case N.Extrusion e: return new ExtrusionObject { Geometry = new Extrusion(e) };
                case N.Surface s: return new SurfaceObject { Geometry = new Surface(s) };
                case N.LineCurve l: return new CurveObject { Geometry = new LineCurve(l) };
                case N.Curve c: return new CurveObject { Geometry = new Curve(c) };
                case N.Mesh m: return new MeshObject { Geometry = new Mesh(m) };
                case N.TextDot d: return new TextDotObject { Geometry = new TextDot(d) };
                case N.TextEntity t: return new TextObject { Geometry = new TextEntity(t) };
                case N.Point p: return new PointObject { Geometry = new Point(p) };
                // From here on the geometry stays a plain GeometryBase, whereas in Rhino an
                // object's Geometry is the matching Hatch, dimension, leader or
                // InstanceReferenceGeometry type.
                case N.Hatch _: return new HatchObject { Geometry = new GeometryBase(g) };
                case N.LinearDimension _: return new LinearDimensionObject { Geometry = new GeometryBase(g) };
                case N.AngularDimension _: return new AngularDimensionObject { Geometry = new GeometryBase(g) };
                case N.RadialDimension _: return new RadialDimensionObject { Geometry = new GeometryBase(g) };
                case N.OrdinateDimension _: return new OrdinateDimensionObject { Geometry = new GeometryBase(g) };
                case N.Centermark _: return new CentermarkObject { Geometry = new GeometryBase(g) };
                case N.Leader _: return new LeaderObject { Geometry = new GeometryBase(g) };
                case N.AnnotationBase _: return new AnnotationObjectBase { Geometry = new GeometryBase(g) };
                case N.InstanceReferenceGeometry _: return new InstanceObject { Geometry = new GeometryBase(g) };
                // Geometry with no case above, such as a point cloud or a SubD, ends as a plain
                // RhinoObject in this stub, where Rhino gives it its own subclass
                // (PointCloudObject, SubDObject).
                default: return new RhinoObject { Geometry = new GeometryBase(g) };
            }
        }
    }

    public class BrepObject : RhinoObject { public Brep BrepGeometry => (Brep)Geometry; }
    public class ExtrusionObject : RhinoObject { public Extrusion ExtrusionGeometry => (Extrusion)Geometry; }
    public class SurfaceObject : RhinoObject { public Surface SurfaceGeometry => (Surface)Geometry; }
    public class MeshObject : RhinoObject { public Mesh MeshGeometry => (Mesh)Geometry; }
    public class CurveObject : RhinoObject { public Curve CurveGeometry => (Curve)Geometry; }
    public class PointObject : RhinoObject { public Point PointGeometry => (Point)Geometry; }
    public class TextDotObject : RhinoObject { }
    public class HatchObject : RhinoObject { }
    public class AnnotationObjectBase : RhinoObject { }
    public class TextObject : AnnotationObjectBase { public TextEntity TextGeometry => (TextEntity)Geometry; }
    public class LinearDimensionObject : AnnotationObjectBase { }
    public class AngularDimensionObject : AnnotationObjectBase { }
    public class RadialDimensionObject : AnnotationObjectBase { }
    public class OrdinateDimensionObject : AnnotationObjectBase { }
    public class CentermarkObject : AnnotationObjectBase { }
    public class LeaderObject : AnnotationObjectBase { }

    public class InstanceObject : RhinoObject
    {
        internal RhinoDoc Doc;
        internal N.InstanceReferenceGeometry Reference;

        /// <summary>The definition's members, each with the transform that places it; with true, nested blocks are expanded too.</summary>
        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            var list = new List<RhinoObject>();
            var transforms = new List<Transform>();
            Doc.Explode(Reference, explodeNestedInstances, list, transforms);
            pieces = list.ToArray();
            pieceAttributes = list.Select(p => p.Attributes).ToArray();
            pieceTransforms = transforms.ToArray();
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;
        public ObjRef(RhinoObject obj) { _object = obj; }
        public RhinoObject Object() => _object;
    }
}
