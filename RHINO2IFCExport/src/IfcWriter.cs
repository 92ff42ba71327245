/*
 * Builds an IFC2X3 STEP file as a list of text lines. WriteHeader must run first. It sets the unit
 * scale, writes the fixed entities #1 to #30 (project, units, contexts and site) that later
 * entities point at by number, and sets the id counter to 30. WriteSolid, WriteWireframe and
 * WriteAnnotation each reserve their ids through Alloc and build their entity lines in a local
 * list. Each then adds the shared property block through WriteProperties and appends the list to
 * Lines in one step, so one element's records stay together. WriteFooter then closes the DATA
 * section and the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RHINO2IFC.Export
{
    /// <summary>
    /// Neutral, write-only ISO-10303-21 (IFC2X3) encoder. Writes entities into an
    /// internal line buffer; the caller reads them from Lines. No Rhino references.
    /// </summary>
    public sealed class IfcWriter
    {
        /// <summary>
        /// Each string is one complete record, since Esc flattens any line breaks inside text
        /// values.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();
        /// <summary>
        /// Shared by every element written through this instance, so ids never repeat within one
        /// file. Alloc pre-increments it.
        /// </summary>
        private int _lastId; // #id allocator (#1 = project is written first)
        /// <summary>
        /// Pt multiplies every coordinate by this value. For example, with 0.001 a model value of
        /// 2500 is written as 2.500000.
        /// </summary>
        private double _scale = 1.0; // model units -> meters
        private const string IfcB64Chars =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        // Encodes a Guid as the 22-char IFC GlobalId (base-64 with the IFC alphabet).
        private static string CompressGuid(Guid guid)
        {
            // The "N" format gives 32 hex digits with no dashes, so each pair parses into one of
            // the 16 bytes, in the order they appear in the text form.
            string hex = guid.ToString("N");
            byte[] b = new byte[16];
            for (int i = 0; i < 16; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // The 16 bytes are split as 1 + 5×3. The first byte becomes 2 digits, then each 3-byte
            // group (24 bits, exactly 64^4 values) becomes 4 digits, giving 2 + 20 = 22
            // characters.
            string s = B64Digits(b[0], 2);
            for (int i = 1; i < 16; i += 3)
            {
                // Packs bytes i, i+1 and i+2 big-endian. Here i runs 1, 4, 7, 10, 13, so the last
                // group ends at byte 15.
                int v = (b[i] << 16) + (b[i + 1] << 8) + b[i + 2];
                s += B64Digits(v, 4);
            }
            return s;
        }

        /// <summary>
        /// Writes v as exactly len base-64 digits, most significant first, padding with the
        /// alphabet's first symbol. For example, v = 65 and len = 2 give (65/64)%64 = 1 and 65%64 =
        /// 1, so both digits are IfcB64Chars[1].
        /// </summary>
        private static string B64Digits(int v, int len)
        {
            var chars = new char[len];
            int factor = 1;
            for (int k = 0; k < len; k++)
            {
                chars[len - 1 - k] = IfcB64Chars[(v / factor) % 64];
                factor *= 64;
            }
            return new string(chars);
        }

        /// <summary>
        /// Random GlobalId for relationships and other rooted entities that have no source
        /// identifier.
        /// </summary>
        private static string NewGuid() => CompressGuid(Guid.NewGuid());

        // Use the Part GUID as the IFC GlobalId. Falls back to a fresh GUID.
        private static string PartGuidOrNew(IReadOnlyDictionary<string, string> props)
        {
            string g;
            if (props != null && props.TryGetValue("Part GUID", out g))
            {
                Guid parsed;
                // Whitespace and outer braces are stripped first, so "{…}" and bare forms give the
                // same GlobalId. A missing key, null dictionary or unparsable value all fall back
                // to a random id. Two elements with the same Part GUID get the same GlobalId.
                if (Guid.TryParse(g.Trim().Trim('{', '}'), out parsed))
                    return CompressGuid(parsed);
            }
            return NewGuid();
        }

        private static string PropOr(IReadOnlyDictionary<string, string> props, string key, string fallback)
        {
            string v;
            // A missing key, null dictionary or whitespace-only value gives the fallback. Braces
            // are removed anywhere in the value, not only at its ends.
            if (props != null && props.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v))
                return v.Replace("{", "").Replace("}", "");
            return fallback;
        }

        // Field [idx] of a ';'-split IFC prop string; falls back to the first
        // field when that field is absent.
        private static string Field(string[] parts, int idx, string fallback)
        {
            // For example, idx 1 on "x;My Project" gives "My Project", while "x" or "x; " gives
            // "x". An empty string splits into one empty field, so it gives the fallback.
            if (parts.Length > idx && !string.IsNullOrWhiteSpace(parts[idx])) return parts[idx];
            if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0])) return parts[0];
            return fallback;
        }

        private string Pt(ExportPoint p)
        {
            // Fixed six decimals in invariant culture, so the separator is always '.' whatever the
            // machine locale. After scaling, magnitudes below 0.0000005 print as zero.
            return (p.X * _scale).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
                   (p.Y * _scale).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
                   (p.Z * _scale).ToString("0.000000", CultureInfo.InvariantCulture);
        }

        private static string Rgb(byte c)
        {
            // Maps 0..255 onto 0..1. For example, DefaultGray's 180 gives about 0.7059.
            return ((1.0f / 255.0f) * c).ToString("0.0000000", CultureInfo.InvariantCulture);
        }

        private static string Esc(string s)
        {
            // Null and empty both yield "", so callers can place the result between quotes without
            // a check.
            if (string.IsNullOrEmpty(s)) return "";
            // STEP strings double a single quote and a backslash to escape them, and line breaks
            // are flattened to spaces so each entity stays on one buffered line. Any other
            // character outside printable ASCII is written as \X2\hhhh\X0\ (UTF-16, hex).
            var sb = new StringBuilder();
            foreach (char c in s.Replace("\r", " ").Replace("\n", " "))
            {
                if (c == '\'' || c == '\\') sb.Append(c).Append(c);
                else if (c < 0x20 || c > 0x7E) sb.Append("\\X2\\").Append(((int)c).ToString("X4")).Append("\\X0\\");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Writes the classic FILE_HEADER + project scaffolding. Call once, first.</summary>
        public void WriteHeader(IReadOnlyList<string> ifcProps, double metersPerUnit)
        {
            // Pt reads this for every point, and this is its only setter.
            _scale = metersPerUnit;
            Lines.Add("ISO-10303-21;");
            Lines.Add("HEADER;");
            // ifcProps needs at least two entries. Entry 0 supplies the file description and entry
            // 1 the site name, each from its second ';' field.
            var desc = ifcProps[0].Split(';');
            Lines.Add("FILE_DESCRIPTION(('" + Esc(Field(desc, 1, "RHINO2IFC")) + "'), '2;1');");
            Lines.Add("FILE_NAME('Export_V1','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "',(''),('',''),'','RHINO2IFC','');");
            Lines.Add("FILE_SCHEMA(('IFC2X3'));");
            Lines.Add("ENDSEC;");
            Lines.Add("DATA;");

            // These records may name higher ids (#7, #13, #15) written further down, which STEP
            // allows within DATA. The element writers hard-code #7 (owner history), #21 and #22
            // (subcontexts), #23 (site) and #24 (site placement), so these numbers must not move.
            Lines.Add("#1=IFCPROJECT('" + NewGuid() + "',#7,'',$,$,$,$,(#15),#13);");
            Lines.Add("#2=IFCPERSON($,'unknown','user',$,$,$,$,$);");
            Lines.Add("#3=IFCORGANIZATION($,'unknown','organization',$,$);");
            Lines.Add("#4=IFCPERSONANDORGANIZATION(#2,#3,$);");
            Lines.Add("#5=IFCORGANIZATION($,'RHINO2IFC',$,$,$);");
            Lines.Add("#6=IFCAPPLICATION(#5,'1.0','Talledex RHINO2IFC',' ');");
            Lines.Add("#7=IFCOWNERHISTORY(#4,#6,$,.ADDED.,1629789950,$,$,1629789950);");
            Lines.Add("#8=IFCDIMENSIONALEXPONENTS(0,0,0,0,0,0,0);");
            Lines.Add("#9=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);");
            Lines.Add("#10=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);");
            Lines.Add("#11=IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.);");
            Lines.Add("#12=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);");
            Lines.Add("#13=IFCUNITASSIGNMENT((#9,#10,#11,#12,#14));");
            Lines.Add("#14=IFCSIUNIT(*,.MASSUNIT.,.KILO.,.GRAM.);");
            Lines.Add("#15=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,0.0000010,#16,#20);");
            Lines.Add("#16=IFCAXIS2PLACEMENT3D(#17,#18,#19);");
            Lines.Add("#17=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
            Lines.Add("#18=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
            Lines.Add("#19=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
            Lines.Add("#20=IFCDIRECTION((0.0000000,1.0000000));");
            Lines.Add("#21=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('FootPrint','Model',*,*,*,*,#15,$,.MODEL_VIEW.,$);");
            Lines.Add("#22=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('Body','Model',*,*,*,*,#15,$,.MODEL_VIEW.,$);");
            var site = ifcProps[1].Split(';');
            Lines.Add("#23=IFCSITE('" + NewGuid() + "',#7,'" + Esc(Field(site, 1, "Site")) + "','',$,#24,$,$,.ELEMENT.,$,$,0.0000000,$,#29);");
            Lines.Add("#24=IFCLOCALPLACEMENT($,#25);");
            Lines.Add("#25=IFCAXIS2PLACEMENT3D(#26,#27,#28);");
            Lines.Add("#26=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
            Lines.Add("#27=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
            Lines.Add("#28=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
            Lines.Add("#29=IFCPOSTALADDRESS($,$,$,$,(''),$,'','','','');");
            // Aggregates the site #23 under the project #1.
            Lines.Add("#30=IFCRELAGGREGATES('" + NewGuid() + "',#7,$,$,#1,(#23));");
            // Must equal the last fixed id, so the first Alloc returns 31. Adding header records
            // means raising this.
            _lastId = 30;
        }

        /// <summary>Writes the END marker.</summary>
        public void WriteFooter()
        {
            // Closes the DATA section opened by WriteHeader; call it after the last element.
            Lines.Add("ENDSEC;");
            Lines.Add("END-ISO-10303-21;");
        }

        /// <summary>Emits one solid body (IfcBuildingElementProxy +
        /// IfcFacetedBrep), drawn with the per-part diffuse colour.</summary>
        public void WriteSolid(string label, IReadOnlyDictionary<string, string> props,
                               IReadOnlyList<ExportPoint[]> faces, ExportColor color,
                               HashSet<string> propertyWhitelist, ObjWriter objWriter)
        {
            string l = Esc(label);
            string gp = PropOr(props, "Part GUID", "");
            // The Part GUID with braces removed fills the proxy's Tag slot, or $ (unset) when
            // there is none.
            string gpl = string.IsNullOrEmpty(gp) ? "$" : ("'" + Esc(gp) + "'");
            var local = new List<string>();

            // All 27 fixed ids of the element are reserved before any line is built, so records
            // can reference each other in either direction.
            int relContained = Alloc(); int proxy = Alloc(); int relMaterial = Alloc(); int layerSet = Alloc();
            int layer = Alloc(); int material = Alloc(); int materialRep = Alloc(); int styledRep = Alloc();
            int styledItem = Alloc(); int styleAssign = Alloc(); int surfaceStyle = Alloc(); int rendering = Alloc();
            int colour = Alloc(); int placement = Alloc(); int axis = Alloc(); int origin = Alloc();
            int zDir = Alloc(); int xDir = Alloc(); int shell = Alloc(); int productShape = Alloc();
            int shapeRep = Alloc(); int brep = Alloc(); int bodyStyledItem = Alloc(); int bodyStyleAssign = Alloc();
            int bodySurfaceStyle = Alloc(); int bodyRendering = Alloc(); int bodyColour = Alloc();

            // Places the proxy in the site #23.
            local.Add("#" + relContained + "=IFCRELCONTAINEDINSPATIALSTRUCTURE('" + NewGuid() + "',#7,$,$,(#" + proxy + "),#23);");
            local.Add("#" + proxy + "=IFCBUILDINGELEMENTPROXY('" + PartGuidOrNew(props) + "',#7,'" + l + "','',$,#" + placement + ",#" + productShape + "," + gpl + ",.ELEMENT.);");
            // The material path runs proxy → layer set → one layer → a material named after the
            // label. Through materialRep, that material gets a surface colour in the Body context
            // #22.
            local.Add("#" + relMaterial + "=IFCRELASSOCIATESMATERIAL('" + NewGuid() + "',#7,$,$,(#" + proxy + "),#" + layerSet + ");");
            local.Add("#" + layerSet + "=IFCMATERIALLAYERSET((#" + layer + "),'RHINO2IFC Material Layer Set');");
            local.Add("#" + layer + "=IFCMATERIALLAYER(#" + material + ",2.0440004,$);");
            local.Add("#" + material + "=IFCMATERIAL('" + l + "');");
            local.Add("#" + materialRep + "=IFCMATERIALDEFINITIONREPRESENTATION($,$,(#" + styledRep + "),#" + material + ");");
            local.Add("#" + styledRep + "=IFCSTYLEDREPRESENTATION(#22,'Style','Material',(#" + styledItem + "));");
            local.Add("#" + styledItem + "=IFCSTYLEDITEM($,(#" + styleAssign + "),$);");
            local.Add("#" + styleAssign + "=IFCPRESENTATIONSTYLEASSIGNMENT((#" + surfaceStyle + "));");
            local.Add("#" + surfaceStyle + "=IFCSURFACESTYLE('" + l + "',.BOTH.,(#" + rendering + "));");
            local.Add("#" + rendering + "=IFCSURFACESTYLERENDERING(#" + colour + ",$,$,$,$,$,$,$,.NOTDEFINED.);");
            local.Add("#" + colour + "=IFCCOLOURRGB($," + Rgb(color.R) + "," + Rgb(color.G) + "," + Rgb(color.B) + ");");

            // Relative to the site placement #24 with identity axes, so coordinates written by Pt
            // are the model coordinates scaled to metres.
            local.Add("#" + placement + "=IFCLOCALPLACEMENT(#24,#" + axis + ");");
            local.Add("#" + axis + "=IFCAXIS2PLACEMENT3D(#" + origin + ",#" + zDir + ",#" + xDir + ");");
            local.Add("#" + origin + "=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
            local.Add("#" + zDir + "=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
            local.Add("#" + xDir + "=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
            // BREP body: one IfcPolyLoop face each.
            local.Add("#" + productShape + "=IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shapeRep + "));");
            local.Add("#" + shapeRep + "=IFCSHAPEREPRESENTATION(#22,'Body','Brep',(#" + brep + "));");
            local.Add("#" + brep + "=IFCFACETEDBREP(#" + shell + ");");
            // A second colour chain attaches the same RGB directly to the brep, separate from the
            // material's.
            local.Add("#" + bodyStyledItem + "=IFCSTYLEDITEM(#" + brep + ",(#" + bodyStyleAssign + "),$);");
            local.Add("#" + bodyStyleAssign + "=IFCPRESENTATIONSTYLEASSIGNMENT((#" + bodySurfaceStyle + "));");
            local.Add("#" + bodySurfaceStyle + "=IFCSURFACESTYLE($,.BOTH.,(#" + bodyRendering + "));");
            local.Add("#" + bodyRendering + "=IFCSURFACESTYLERENDERING(#" + bodyColour + ",$,$,$,$,$,$,$,.NOTDEFINED.);");
            local.Add("#" + bodyColour + "=IFCCOLOURRGB($," + Rgb(color.R) + "," + Rgb(color.G) + "," + Rgb(color.B) + ");");

            var faceLines = new List<string>();
            var faceIds = new List<string>();
            var keptFaces = new List<ExportPoint[]>(); // Only triangles and quads are written
            foreach (var fv in faces)
            {
                // Faces with any other vertex count consume no ids and are also left out of the
                // OBJ preview.
                if (fv.Length != 3 && fv.Length != 4) continue;
                // A kept face takes 3 ids plus one per vertex, so a quad uses 7. Points are
                // written per face, so a vertex shared by several faces appears once for each.
                int fid = Alloc(), loop = Alloc(), pl = Alloc();
                var pids = new int[fv.Length];
                for (int i = 0; i < fv.Length; i++) pids[i] = Alloc();
                faceIds.Add("#" + fid);
                faceLines.Add("#" + fid + "=IFCFACE((#" + loop + "));");
                faceLines.Add("#" + loop + "=IFCFACEOUTERBOUND(#" + pl + ",.T.);");
                faceLines.Add("#" + pl + "=IFCPOLYLOOP((" + string.Join(",", pids.Select(i => "#" + i)) + "));");
                for (int i = 0; i < fv.Length; i++)
                    faceLines.Add("#" + pids[i] + "=IFCCARTESIANPOINT((" + Pt(fv[i]) + "));");
                keptFaces.Add(fv);
            }

            // Lists face ids in input order, ahead of the face records themselves. If no face
            // qualifies, the list is empty.
            local.Add("#" + shell + "=IFCCLOSEDSHELL((" + string.Join(",", faceIds) + "));");
            local.AddRange(faceLines);

            // Property ids are allocated after all geometry ids of this solid.
            WriteProperties(local, props, propertyWhitelist, proxy, shapeRep);
            Lines.AddRange(local);

            // Mirror the same body, with its colour, into the OBJ (3D preview).
            if (objWriter != null)
            {
                // The OBJ mirror receives the raw, unescaped label and only the faces kept above.
                objWriter.BeginEntity(label, props);
                objWriter.WriteSolidFaces(color, keptFaces);
            }
        }

        /// <summary>Emits one standalone IfcPolyline (linework) on a
        /// building element proxy.</summary>
        public void WriteWireframe(string label, IReadOnlyDictionary<string, string> props,
                                   IReadOnlyList<ExportPoint> points,
                                   HashSet<string> propertyWhitelist)
        {
            // With fewer than two points nothing is written and no ids are consumed.
            if (points.Count < 2) return;
            string l = Esc(label);
            string gp = PropOr(props, "Part GUID", "");
            string gpl = string.IsNullOrEmpty(gp) ? "$" : ("'" + Esc(gp) + "'");
            var local = new List<string>();

            // Uses 10 fixed ids plus one per point, all reserved before writing.
            int relContained = Alloc(), proxy = Alloc(), placement = Alloc(), axis = Alloc(), origin = Alloc();
            int zDir = Alloc(), xDir = Alloc(), productShape = Alloc(), shapeRep = Alloc(), polyline = Alloc();
            int[] pts = new int[points.Count];
            for (int i = 0; i < points.Count; i++) pts[i] = Alloc();

            local.Add("#" + relContained + "=IFCRELCONTAINEDINSPATIALSTRUCTURE('" + NewGuid() + "',#7,$,$,(#" + proxy + "),#23);");
            local.Add("#" + proxy + "=IFCBUILDINGELEMENTPROXY('" + PartGuidOrNew(props) + "',#7,'" + l + "','',$,#" + placement + ",#" + productShape + "," + gpl + ",.ELEMENT.);");

            local.Add("#" + placement + "=IFCLOCALPLACEMENT(#24,#" + axis + ");");
            local.Add("#" + axis + "=IFCAXIS2PLACEMENT3D(#" + origin + ",#" + zDir + ",#" + xDir + ");");
            local.Add("#" + origin + "=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
            local.Add("#" + zDir + "=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
            local.Add("#" + xDir + "=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
            local.Add("#" + productShape + "=IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shapeRep + "));");
            // The curve goes in the FootPrint subcontext #21, with identifier 'Body' and type
            // 'Curve3D'.
            local.Add("#" + shapeRep + "=IFCSHAPEREPRESENTATION(#21,'Body','Curve3D',(#" + polyline + "));");
            // Points keep input order and are not closed automatically; a closed outline needs its
            // first point repeated at the end.
            local.Add("#" + polyline + "=IFCPOLYLINE((" + string.Join(",", pts.Select(i => "#" + i)) + "));");
            for (int i = 0; i < points.Count; i++)
                local.Add("#" + pts[i] + "=IFCCARTESIANPOINT((" + Pt(points[i]) + "));");

            WriteProperties(local, props, propertyWhitelist, proxy, shapeRep);
            Lines.AddRange(local);
        }

        /// <summary>Emits one standalone IfcAnnotation as a point annotation at its
        /// anchor, carrying the original string content.</summary>
        public void WriteAnnotation(string label, IReadOnlyDictionary<string, string> props,
                                    ExportPoint position, string text,
                                    HashSet<string> propertyWhitelist)
        {
            string l = Esc(label);
            var local = new List<string>();

            int relContained = Alloc(), annotation = Alloc(), placement = Alloc(), axis = Alloc(), origin = Alloc();
            int zDir = Alloc(), xDir = Alloc(), productShape = Alloc(), shapeRep = Alloc(), point = Alloc();

            local.Add("#" + relContained + "=IFCRELCONTAINEDINSPATIALSTRUCTURE('" + NewGuid() + "',#7,$,$,(#" + annotation + "),#23);");
            // The text, escaped, fills the annotation's Description slot, and ObjectType is left
            // unset.
            local.Add("#" + annotation + "=IFCANNOTATION('" + PartGuidOrNew(props) + "',#7,'" + l + "','" + Esc(text) + "',$,#" + placement + ",#" + productShape + ");");
            local.Add("#" + placement + "=IFCLOCALPLACEMENT(#24,#" + axis + ");");
            local.Add("#" + axis + "=IFCAXIS2PLACEMENT3D(#" + origin + ",#" + zDir + ",#" + xDir + ");");
            local.Add("#" + origin + "=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
            local.Add("#" + zDir + "=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
            local.Add("#" + xDir + "=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
            local.Add("#" + productShape + "=IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shapeRep + "));");
            // A single point in the FootPrint subcontext #21 marks the anchor, scaled like all
            // geometry.
            local.Add("#" + shapeRep + "=IFCSHAPEREPRESENTATION(#21,'Annotation','Point',(#" + point + "));");
            local.Add("#" + point + "=IFCCARTESIANPOINT((" + Pt(position) + "));");

            // Properties attach to the annotation itself.
            WriteProperties(local, props, propertyWhitelist, annotation, shapeRep);
            Lines.AddRange(local);
        }

        /// <summary>
        /// Pre-increments, so each call returns a fresh id one above the last.
        /// </summary>
        private int Alloc() { return ++_lastId; }

        // Emits IfcPresentationLayerAssignment('RHINO2IFC',$,(#<shapeRepId>),$)
        // plus an IfcPropertySet of the part's properties as IfcPropertySingleValue.
        // Skips entirely when there are no properties.
        private void WriteProperties(List<string> local, IReadOnlyDictionary<string, string> props,
                                     HashSet<string> propertyWhitelist, int ownerId, int shapeRepId)
        {
            // A null whitelist keeps every key. Otherwise only listed keys survive, in the
            // dictionary's enumeration order.
            var keys = (propertyWhitelist != null
                ? props.Keys.Where(k => propertyWhitelist.Contains(k))
                : props.Keys).ToList();
            // When no key survives, nothing is written, not even the layer assignment.
            if (keys.Count == 0) return;
            int palayer = Alloc();
            int pset = Alloc();
            int psetdef = Alloc();
            var singleVals = new int[keys.Count];
            for (int i = 0; i < keys.Count; i++) singleVals[i] = Alloc();

            local.Add("#" + palayer + "=IFCPRESENTATIONLAYERASSIGNMENT('RHINO2IFC',$,(#" + shapeRepId + "),$);");
            local.Add("#" + pset + "=IFCRELDEFINESBYPROPERTIES('" + NewGuid() + "',#7,$,$,(#" + ownerId + "),#" + psetdef + ");");
            // Every surviving key becomes one value in a single set named 'Properties'. Their ids
            // are reserved before the set line so it can list them.
            local.Add("#" + psetdef + "=IFCPROPERTYSET('" + NewGuid() + "',#7,'Properties',$,(" + string.Join(",", singleVals.Select(i => "#" + i)) + "));");
            for (int i = 0; i < keys.Count; i++)
                local.Add("#" + singleVals[i] + "=IFCPROPERTYSINGLEVALUE('" + Esc(keys[i]) + "','',IFCLABEL('" + Esc(props[keys[i]]) + "'),$);");
        }
    }
}
