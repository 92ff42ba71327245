/*
 * Writes the chosen Rhino objects to an IFC file, to an OBJ preview with its MTL material file,
 * and to an .ifczip holding the IFC file. RunExport walks the top-level objects under a progress
 * meter and hands each one to ProcessEntity. ProcessEntity filters by type name, classifies the
 * object and sends it to the solid, wireframe or annotation writer, recursing into exploded blocks
 * with the accumulated transform. Every writer shares one IfcWriter and one ObjWriter, and the
 * ExportResult counters are updated as each object is handled. The files are written only after
 * the loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using StatusBar = Rhino.UI.StatusBar;
using RHINO2IFC.Export;

namespace RHINO2IFC
{
    /// <summary>
    /// Counters for one run. ExportedEntities is the sum of the solid, wireframe and annotation
    /// counts, and each block part is counted on its own.
    /// </summary>
    public sealed class ExportResult
    {
        public int ExportedEntities;
        public int ExportedSolids;
        public int ExportedWireframes;
        public int ExportedAnnotations;
        public int SkippedEntities;
    }

    public static class ExportEngine
    {
        /// <summary>
        /// Top-level objects are at depth 0; parts nested deeper than depth 8 are counted as
        /// skipped.
        /// </summary>
        private const int MaxDepth = 8;
        /// <summary>
        /// The number of segments a curve other than a line is divided into to form its polyline.
        /// </summary>
        private const int WireframeSamples = 48;

        public static ExportResult RunExport(RhinoDoc doc, ICollection<RhinoObject> objs, MeshSettings meshSettings, EntityTypeSettings typeSettings,
            List<string> ifcProps, HashSet<string> propertyWhitelist, string ifcPath, string objPath, string mtlPath, int? maxEntities, Action<int, int> onProgress = null)
        {
            var result = new ExportResult();
            // The scale from model units to meters, passed to both writers; a millimeter model,
            // for example, gives 0.001.
            var metersPerUnit = Units.MetersPerUnit(doc.ModelUnitSystem);

            var writer = new IfcWriter();
            writer.WriteHeader(ifcProps, metersPerUnit);

            // The OBJ output refers to its material file by bare name only, so the MTL file sits
            // beside it.
            var objWriter = new ObjWriter(Path.GetFileName(mtlPath), metersPerUnit);

            StatusBar.ShowProgressMeter(0, objs.Count, "RHINO2IFC: exporting objects to IFC...", true, true);

            int done = 0;
            foreach (var obj in objs)
            {
                done++;
                // The cap is tested once per top-level object. Once it is reached, each remaining
                // object adds one skip, while a block taken before that point may still export
                // parts past the cap. Null objects are neither exported nor counted as skipped.
                if (maxEntities.HasValue && result.ExportedEntities >= maxEntities.Value)
                {
                    result.SkippedEntities++;
                }
                else if (obj != null)
                {
                    ProcessEntity(doc, obj, meshSettings, typeSettings, propertyWhitelist, writer, objWriter, result, 0, Transform.Identity);
                }

                // Advances the meter by one step; DoEvents then lets Rhino repaint and handle
                // input during a long export.
                StatusBar.UpdateProgressMeter(1, false);
                if (onProgress != null) onProgress(done, objs.Count);
                Application.DoEvents();
            }

            StatusBar.HideProgressMeter();

            // The footer must be added before the lines are saved, and the IFC file must exist on
            // disk before it is zipped.
            writer.WriteFooter();
            File.WriteAllLines(ifcPath, writer.Lines);
            File.WriteAllLines(objPath, objWriter.ObjLines);
            File.WriteAllLines(mtlPath, objWriter.MtlLines);

            // For example, out\model.ifc gives out\model.ifczip. An existing archive is deleted
            // first because Create mode fails on a file that already exists, and the entry is
            // stored under the IFC file's bare name.
            var zipPath = Path.ChangeExtension(ifcPath, ".ifczip");
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(ifcPath, Path.GetFileName(ifcPath));
            }

            return result;
        }

        private static void ProcessEntity(RhinoDoc doc, RhinoObject obj, MeshSettings meshSettings, EntityTypeSettings typeSettings, HashSet<string> propertyWhitelist,
            IfcWriter writer, ObjWriter objWriter, ExportResult result, int depth, Transform xform)
        {
            if (depth > MaxDepth)
            {
                result.SkippedEntities++;
                return;
            }

            // Filtering by name happens before classification, so a block excluded by the
            // whitelist is skipped whole, without being exploded.
            var typeName = EntityClassifier.TypeName(obj);
            if (typeSettings != null && !typeSettings.Allows(typeName))
            {
                result.SkippedEntities++;
                return;
            }

            var kind = EntityClassifier.Classify(obj);
            var props = ReadObjectProperties(obj);
            // The label is a non-blank "Part Name" user string with its braces removed; failing
            // that, it is the object name, then its id, then the type name.
            var partName = PropOr(props, "Part Name", LabelFallback(obj, typeName));

            switch (kind)
            {
                case EntityKind.UnsupportedInThisVersion:
                    result.SkippedEntities++;
                    break;
                case EntityKind.Solid:
                    if (WriteSolidEntity(doc, obj, partName, props, meshSettings, propertyWhitelist, writer, objWriter, xform))
                    {
                        result.ExportedSolids++;
                        result.ExportedEntities++;
                    }
                    else result.SkippedEntities++;
                    break;
                case EntityKind.Wireframe:
                    if (WriteWireframeEntity((CurveObject)obj, partName, props, propertyWhitelist, writer, objWriter, xform))
                    {
                        result.ExportedWireframes++;
                        result.ExportedEntities++;
                    }
                    else result.SkippedEntities++;
                    break;
                case EntityKind.Annotation:
                    if (WriteAnnotationEntity(obj, partName, props, propertyWhitelist, writer, xform))
                    {
                        result.ExportedAnnotations++;
                        result.ExportedEntities++;
                    }
                    else result.SkippedEntities++;
                    break;
                default:
                    // Blocks reach this default case because the switch has no Container case; any
                    // other kind that lands here is skipped.
                    if (obj is InstanceObject instance)
                    {
                        RhinoObject[] parts;
                        ObjectAttributes[] childAttrs;
                        Transform[] childTransforms;
                        instance.Explode(true, out parts, out childAttrs, out childTransforms);
                        var anyExported = false;
                        if (parts != null)
                        {
                            for (int i = 0; i < parts.Length; i++)
                            {
                                var part = parts[i];
                                if (part == null) continue;
                                anyExported = true;
                                // Parts stand in block coordinates; their own transform, after the
                                // one that placed this block, puts them in the model.
                                ProcessEntity(doc, part, meshSettings, typeSettings, propertyWhitelist, writer, objWriter, result, depth + 1, xform * childTransforms[i]);
                            }
                        }
                        // A block whose parts are all null counts as one skip; otherwise only its
                        // parts are counted, never the block itself.
                        if (!anyExported) result.SkippedEntities++;
                    }
                    else result.SkippedEntities++;
                    break;
            }
        }

        private static bool WriteSolidEntity(RhinoDoc doc, RhinoObject obj, string label, Dictionary<string, string> props, MeshSettings settings, HashSet<string> propertyWhitelist, IfcWriter writer, ObjWriter objWriter, Transform xform)
        {
            ExportColor exportColor;
            // The fallback colour is a neutral mid grey, used when the draw colour cannot be
            // resolved.
            try { var color = obj.Attributes.DrawColor(doc); exportColor = new ExportColor(color.R, color.G, color.B); }
            catch { exportColor = ExportColor.DefaultGray; }

            Mesh[] meshes;
            // Mesh objects are used as they are; other solids are turned into a Brep and meshed
            // with the user's settings.
            if (obj is MeshObject meshObject)
            {
                meshes = new[] { meshObject.MeshGeometry };
            }
            else
            {
                var brep = ObjToBrep(obj);
                if (brep == null) return false;
                var parameters = new MeshingParameters(settings.Density);
                // Edge length and aspect ratio are applied only when positive, so a zero keeps the
                // value that the density constructor chose.
                if (settings.MinimumEdgeLength > 0) parameters.MinimumEdgeLength = settings.MinimumEdgeLength;
                if (settings.GridAspectRatio > 0) parameters.GridAspectRatio = settings.GridAspectRatio;
                parameters.RefineGrid = settings.RefineGrid;
                parameters.JaggedSeams = settings.JaggedSeams;
                parameters.SimplePlanes = settings.SimplePlanes;
                meshes = Mesh.CreateFromBrep(brep, parameters);
            }

            // Returning false makes ProcessEntity count the object as skipped.
            if (meshes == null || meshes.Length == 0) return false;

            var faces = new List<ExportPoint[]>();
            foreach (var mesh in meshes)
            {
                if (mesh == null) continue;
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    var f = mesh.Faces[i];
                    // A quad gives four corners and a triangle three, and each vertex is moved
                    // into model space by the block transform.
                    faces.Add(f.IsQuad
                        ? new[] { ToExportPoint(xform, mesh.Vertices[f.A]), ToExportPoint(xform, mesh.Vertices[f.B]), ToExportPoint(xform, mesh.Vertices[f.C]), ToExportPoint(xform, mesh.Vertices[f.D]) }
                        : new[] { ToExportPoint(xform, mesh.Vertices[f.A]), ToExportPoint(xform, mesh.Vertices[f.B]), ToExportPoint(xform, mesh.Vertices[f.C]) });
                }
            }

            if (faces.Count == 0) return false;
            writer.WriteSolid(label, props, faces, exportColor, propertyWhitelist, objWriter);
            return true;
        }

        private static Brep ObjToBrep(RhinoObject obj)
        {
            switch (obj)
            {
                // Only Brep, extrusion and surface objects convert; any other kind yields null,
                // and the solid is then skipped.
                case BrepObject b: return b.BrepGeometry;
                case ExtrusionObject e:
                {
                    var extrusion = e.ExtrusionGeometry;
                    return extrusion == null ? null : extrusion.ToBrep(true);
                }
                case SurfaceObject s:
                {
                    var geometry = s.SurfaceGeometry;
                    return geometry == null ? null : geometry.ToBrep();
                }
                default:
                    return null;
            }
        }

        private static bool WriteWireframeEntity(CurveObject curveObj, string label, Dictionary<string, string> props, HashSet<string> propertyWhitelist, IfcWriter writer, ObjWriter objWriter, Transform xform)
        {
            var points = SampleCurve(curveObj.CurveGeometry, xform);
            // A curve that samples to fewer than two points cannot form a polyline, so it is
            // skipped.
            if (points.Count < 2) return false;
            writer.WriteWireframe(label, props, points, propertyWhitelist);
            // The OBJ preview shows the same polyline.
            objWriter.BeginEntity(label, props);
            objWriter.WritePolyline(points);
            return true;
        }

        private static List<ExportPoint> SampleCurve(Curve curve, Transform xform)
        {
            var result = new List<ExportPoint>();
            if (curve == null) return result;
            // A straight line needs only its two end points.
            if (curve is LineCurve)
            {
                result.Add(ToExportPoint(xform * curve.PointAtStart));
                result.Add(ToExportPoint(xform * curve.PointAtEnd));
                return result;
            }

            try
            {
                // With the ends included, an open curve gives 49 parameters for 48 segments; each
                // point is evaluated in block coordinates and then transformed.
                var parameters = curve.DivideByCount(WireframeSamples, true);
                if (parameters == null || parameters.Length < 2)
                {
                    result.Add(ToExportPoint(xform * curve.PointAtStart));
                    result.Add(ToExportPoint(xform * curve.PointAtEnd));
                    return result;
                }
                foreach (var t in parameters) result.Add(ToExportPoint(xform * curve.PointAt(t)));
            }
            catch
            {
                // On failure the partial samples are discarded and the end points are tried
                // instead; if those fail too, the empty list makes the caller skip the curve.
                result.Clear();
                try
                {
                    result.Add(ToExportPoint(xform * curve.PointAtStart));
                    result.Add(ToExportPoint(xform * curve.PointAtEnd));
                }
                catch
                {
                    result.Clear();
                }
            }

            return result;
        }

        private static bool WriteAnnotationEntity(RhinoObject obj, string label, Dictionary<string, string> props, HashSet<string> propertyWhitelist, IfcWriter writer, Transform xform)
        {
            ExportPoint location;
            string textLabel = null;
            if (obj is TextObject textObj)
            {
                // Text is placed at its plane origin and carries its plain text, a text dot at its
                // point with its text, and a point at its location with no text.
                location = ToExportPoint(xform * textObj.TextGeometry.Plane.Origin);
                textLabel = textObj.TextGeometry.PlainText;
            }
            else if (obj is TextDotObject && obj.Geometry is TextDot dot)
            {
                location = ToExportPoint(xform * dot.Point);
                textLabel = dot.Text;
            }
            else if (obj is PointObject point)
            {
                location = ToExportPoint(xform * point.PointGeometry.Location);
            }
            else
            {
                // Any other object of the annotation kind is reported as not written.
                return false;
            }

            writer.WriteAnnotation(label, props, location, textLabel, propertyWhitelist);
            return true;
        }

        private static ExportPoint ToExportPoint(Point3d p) => new ExportPoint(p.X, p.Y, p.Z);
        /// <summary>
        /// Single-precision mesh vertices are widened to double before the transform is applied.
        /// </summary>
        private static ExportPoint ToExportPoint(Transform xform, Point3f p) => ToExportPoint(xform * new Point3d(p.X, p.Y, p.Z));

        private static string LabelFallback(RhinoObject obj, string typeName)
        {
            if (!string.IsNullOrWhiteSpace(obj.Attributes.Name)) return obj.Attributes.Name;
            // Without a name, the object's id string is used, unless the id is empty.
            if (obj.Id != Guid.Empty) return obj.Id.ToString();
            return typeName;
        }

        private static string PropOr(Dictionary<string, string> props, string key, string fallback)
        {
            // Blank values fall back to the given default; for example "{Beam 1}" becomes "Beam
            // 1".
            if (props != null && props.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Replace("{", string.Empty).Replace("}", string.Empty);
            return fallback;
        }

        private static Dictionary<string, string> ReadObjectProperties(RhinoObject obj)
        {
            var props = new Dictionary<string, string>();
            // Only user strings with a non-null key and a non-blank value are kept, so PropOr and
            // the writers never see blank entries.
            var strings = obj.Attributes.GetUserStrings();
            if (strings == null) return props;
            foreach (string key in strings.AllKeys)
            {
                if (key == null) continue;
                var value = strings[key];
                if (string.IsNullOrWhiteSpace(value)) continue;
                props[key] = value;
            }
            return props;
        }
    }
}
