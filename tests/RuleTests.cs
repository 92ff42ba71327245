/*
 * Checks the plug-in's rules: the IFC and OBJ writers on their own, settings parsing, the
 * entity-type dialog, the free-edition cap, empty or cancelled commands, and licence refusals.
 * Most tests first call Session.Reset, which deletes the settings and output folders and opens a
 * model written by Session.Model. They then drive a command through Session.Run with typed prompt
 * lines and queued dialog steps, and assert on the returned history or the files left behind. The
 * writer and licence tests build their objects directly and need no document.
 */
extern alias R3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RHINO2IFC.Export;
using RHINO2IFC.Licensing;
using Xunit;
using static RHINO2IFC.Tests.Session;
using M = R3::Rhino;

namespace RHINO2IFC.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void WriterLibraryWritesIfcAndObjWithoutRhino()
        {
            var props = new Dictionary<string, string> { ["Part GUID"] = "{00000000-0000-0000-0000-000000000001}", ["Note"] = "it's" };
            // The 0.001 scale turns the millimetre corners below into metres, so (1000, 2000,
            // 3000) is expected as (1, 2, 3) in both outputs.
            var obj = new ObjWriter("out.mtl", 0.001);
            var ifc = new IfcWriter();
            ifc.WriteHeader(new List<string> { "desc;", "site;" }, 0.001);
            var face = new[] { new ExportPoint(0, 0, 0), new ExportPoint(1000, 0, 0), new ExportPoint(1000, 2000, 3000) };
            // The OBJ writer is passed in, so the solid's faces also land in the OBJ. The second
            // face has only two points and must be dropped.
            ifc.WriteSolid("Slab 'A'", props, new[] { face, new[] { face[0], face[1] } }, new ExportColor(255, 0, 0), null, obj);
            ifc.WriteWireframe("Edge", new Dictionary<string, string>(), new[] { face[0], face[2] }, new HashSet<string>());
            ifc.WriteAnnotation("Nº 1", new Dictionary<string, string>(), face[1], @"C:\plans", null);
            ifc.WriteFooter();
            // The solid already wrote vertices 1 to 3, so this polyline's points get 4 and 5.
            obj.WritePolyline(new[] { face[1], face[2] });
            // This second entity's face reuses the same corners but gets new vertices 6 to 8,
            // because indices run on across the whole file.
            obj.BeginEntity("Slab 2", null);
            obj.WriteSolidFaces(new ExportColor(255, 0, 0), new[] { face });

            // Blank header fields fall back to the first field.
            Assert.Contains("FILE_DESCRIPTION(('desc'), '2;1');", ifc.Lines);
            // The Part GUID becomes the 22-character IFC id, and the quotes in the name are
            // doubled.
            Assert.Contains(ifc.Lines, l => l.Contains("=IFCBUILDINGELEMENTPROXY('0000000000000000000001',#7,'Slab ''A''',"));
            Assert.Contains(ifc.Lines, l => l.EndsWith("=IFCPROPERTYSINGLEVALUE('Note','',IFCLABEL('it''s'),$);"));
            // The two-point face is dropped; the other keeps its three corners, in metres.
            Assert.Single(ifc.Lines, l => l.Contains("=IFCFACE("));
            Assert.Contains(ifc.Lines, l => l.EndsWith("=IFCCARTESIANPOINT((1.000000,2.000000,3.000000));"));
            Assert.Single(ifc.Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"=IFCPOLYLINE\(\(#\d+,#\d+\)\);$"));
            // IFC2X3's IfcAnnotation has seven attributes; a backslash is doubled, a letter past ASCII encoded.
            Assert.Single(ifc.Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"=IFCANNOTATION\('[^']{22}',#7,'N\\X2\\00BA\\X0\\ 1','C:\\\\plans',\$,#\d+,#\d+\);$"));
            Assert.Equal("END-ISO-10303-21;", ifc.Lines.Last());
            // Y-up swap, indices global to the file, one material a colour.
            Assert.Contains("v 1.000000 3.000000 -2.000000", obj.ObjLines);
            Assert.Contains("l 4 5", obj.ObjLines);
            Assert.Equal(new[] { "f 1 2 3", "f 6 7 8" }, obj.ObjLines.Where(l => l.StartsWith("f ")));
            // Each character that is not a letter or digit becomes an underscore, and a running
            // count follows. For example, "Slab 'A'" with count 1 gives "Slab__A__1".
            Assert.Equal(new[] { "o Slab__A__1", "o Slab_2_2" }, obj.ObjLines.Where(l => l.StartsWith("o ")));
            // 255/255 gives a red component of 1.0000. Both entities share one colour, so only one
            // material is written.
            Assert.Equal(new[] { "newmtl Color_FF0000", "Kd 1.0000 0.0000 0.0000" }, obj.MtlLines.Take(2));
            Assert.Single(obj.MtlLines, l => l.StartsWith("newmtl"));
        }

        [Fact]
        public void MeshSettingsKeepTheDefaultForAValueOutOfRange()
        {
            Reset();
            // Density 2 and MinimumEdgeLength -1 are out of range and keep their defaults.
            // GridAspectRatio 3 and JaggedSeams true are kept. The "noise" line has no separator
            // and must not stop the load.
            File.WriteAllLines(MeshSettings.FilePath, new[] { "Density;2", "MinimumEdgeLength;-1", "GridAspectRatio;3", "JaggedSeams;true", "noise" });
            var s = MeshSettings.Load();
            Assert.Equal(new object[] { 0.5, 0.0, 3.0, true }, new object[] { s.Density, s.MinimumEdgeLength, s.GridAspectRatio, s.JaggedSeams });
        }

        [Fact]
        public void EveryTypeTickedIsSavedAsAllAndAllowsTypesSeenLater()
        {
            Reset(Model("all.3dm", Sample));
            File.WriteAllLines(EntityTypeSettings.FilePath, new[] { "TypeWhitelist;Brep" });
            // The Enter keeps the default at the prompt, then the dialog ticks every visible type
            // and confirms.
            Run("RHINO2IFCEntityTypes", "\n", Dialog("Talledex RHINO2IFC — Entity types", f => { Press(f, "Check visible"); Press(f, "OK"); }));
            Assert.Equal("TypeWhitelist;(all)", File.ReadAllText(EntityTypeSettings.FilePath).Trim());
            Assert.True(EntityTypeSettings.Load().Allows("SubD"));
            Assert.Null(PropertiesSettings.Load().PropertyWhitelist);
        }

        [Fact]
        public void FreeEditionCapsTheEntitiesOfAnExportAndSaysSo()
        {
            // Fifty-two points against a cap of 50 leaves 2 skipped.
            Reset(Model("many.3dm", m => { for (int i = 0; i < 52; i++) m.Objects.AddPoint(i, 0, 0); }));
            var history = Run("RHINO2IFC", "all\n");
            Assert.Contains("50 object(s) exported (0 solid(s), 0 wireframe(s), 50 annotation(s)), 2 skipped.", history);
            Assert.Contains("free edition — limit of 50 entities per export.", history);
        }

        [Fact]
        public void AnEmptyPickOrACancelledDialogDoesNothing()
        {
            Reset(Model("nothing.3dm", Sample));
            // Pressing Enter at the pick prompt exports nothing, so only the prompt appears in the
            // history.
            Assert.Equal("Select objects to export to IFC:", Run("RHINO2IFC", "\n").Trim());
            Assert.Equal("", Run("RHINO2IFCBatch", "", Dialog("Talledex RHINO2IFC — ", f => Press(f, "Cancel"))));
            Assert.False(Directory.Exists(Output));
        }

        [Fact]
        public void LicenceIsRefusedForAnotherMachineWhenExpiredAndWithAnUnknownKey()
        {
            var path = Path.Combine(Home, "licence", "License.r2ilic");
            if (File.Exists(path)) File.Delete(path);
            // The manager uses this machine's id "AAAA-BBBB" and a build date two years ahead.
            var manager = new LicenseManager(LicenseKeyRing.Embedded, path, "AAAA-BBBB", DateTime.UtcNow.AddYears(2));
            Func<string, string, LicenseStatus> install = (machine, expires) => manager.Install(
                $"Licensee;Acme\nMachineId;{machine}\nExpires;{expires}\nKeyId;k1\nSignature;AAAA\n");
            var later = DateTime.UtcNow.AddYears(3).ToString("yyyy-MM-dd");

            Assert.Equal(LicenseState.WrongMachine, install("CCCC-DDDD", later).State);
            // The build date is later than the clock, so a licence valid today has expired.
            Assert.Equal(LicenseState.Expired, install("AAAA-BBBB", DateTime.UtcNow.AddYears(1).ToString("yyyy-MM-dd")).State);
            // The lower-case id is not refused as another machine, so the check goes on to key k1,
            // which the embedded ring lacks.
            var unknown = install("aaaa-bbbb", later);
            Assert.Equal(LicenseState.Invalid, unknown.State);
            Assert.Contains("unknown key (k1)", unknown.Message);
            // Refused licences are never written, so Refresh reports Unlicensed and the free limit
            // of 3 batch files applies.
            Assert.False(File.Exists(path));
            Assert.Equal(LicenseState.Unlicensed, manager.Refresh().State);
            Assert.Equal(3, manager.Limits.MaxBatchFiles);
        }
    }
}
