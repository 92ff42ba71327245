/*
 * Sorts Rhino objects into the export kinds the engine handles, and gives each a short type name
 * used for counting and for the type whitelist. Both methods test types in order, so a more
 * specific type must come before any base type it derives from.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RHINO2IFC
{
    internal static class EntityClassifier
    {
        public static EntityKind Classify(RhinoObject obj)
        {
            if (obj is HatchObject) return EntityKind.UnsupportedInThisVersion;
            // Text, text dots and points become annotations. This test runs before the
            // annotation-base test, so text is kept while dimensions and leaders fall through to
            // unsupported.
            if (obj is TextObject || obj is TextDotObject || obj is PointObject) return EntityKind.Annotation;
            if (obj is AnnotationObjectBase) return EntityKind.UnsupportedInThisVersion;
            if (obj is BrepObject || obj is ExtrusionObject || obj is SurfaceObject || obj is MeshObject) return EntityKind.Solid;
            if (obj is CurveObject) return EntityKind.Wireframe;
            if (obj is InstanceObject) return EntityKind.Container;
            return EntityKind.UnsupportedInThisVersion;
        }

        public static string TypeName(RhinoObject obj)
        {
            switch (obj)
            {
                case HatchObject _: return "Hatch";
                case LinearDimensionObject _: return "LinearDimension";
                case AngularDimensionObject _: return "AngularDimension";
                case RadialDimensionObject _: return "RadialDimension";
                case OrdinateDimensionObject _: return "OrdinateDimension";
                case CentermarkObject _: return "Centermark";
                case LeaderObject _: return "Leader";
                case TextObject _: return "Text";
                case AnnotationObjectBase _: return "Annotation";
                case TextDotObject _: return "TextDot";
                case PointObject _: return "Point";
                case BrepObject _: return "Brep";
                case ExtrusionObject _: return "Extrusion";
                case SurfaceObject _: return "Surface";
                case MeshObject _: return "Mesh";
                case CurveObject _: return "Curve";
                case InstanceObject _: return "Block";
                // Any other object is named after its Rhino ObjectType value, so names beyond
                // those listed here can appear in the catalog and in the whitelist.
                default: return obj.ObjectType.ToString();
            }
        }
    }
}
