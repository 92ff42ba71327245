/*
 * Each test runs one plug-in command through the stub Host the way a user would, with the Session
 * helpers: Run takes the lines to type and handlers for each window the command opens, in the
 * order they open. The assertions then read the returned command history, the files written to
 * Output or the settings folder, and the open forms. Host.Commands, RhinoDoc.ActiveDoc and the
 * Commands sinks are static and shared between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using RHINO2IFC.Export;
using RHINO2IFC.Licensing;
using Xunit;
using static RHINO2IFC.Tests.Session;

namespace RHINO2IFC.Tests
{
    /// <summary>One test a job of the plug-in, run through the host as a user runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Regex.Escape makes the pattern literal, so parentheses and '=' in the searched IFC text
        /// count as plain characters.
        /// </summary>
        private static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        [Fact]
        public void PlugInLoadShowsTheSplashWithoutBlockingAndRegistersEveryCommand()
        {
            // Host.Commands is static and another test may already have loaded the plug-in;
            // clearing it lets the assertion below see only this load's registrations.
            Host.Commands.Clear();
            Assert.Equal(LoadReturnCode.Success, Host.LoadPlugIn(typeof(RHINO2IFCPlugIn).Assembly));
            var splash = Application.OpenForms.OfType<SplashForm>().Last();
            // LoadPlugIn has returned and the splash is still visible, so the load does not wait
            // for the splash to close.
            Assert.True(splash.Visible);
            // Ordinal ordering keeps the expected list fixed whatever the culture.
            Assert.Equal(new[] { "RHINO2IFC", "RHINO2IFCBatch", "RHINO2IFCBatchFolder", "RHINO2IFCConfig", "RHINO2IFCEntityTypes", "RHINO2IFCImportLicense", "RHINO2IFCLicense", "RHINO2IFCPanel" },
                Host.Commands.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // DoEvents pumps the message loop so whatever closes the splash on the UI thread can
            // run; the loop gives up after 10 seconds, and the splash must have closed between 1.5
            // and 5 seconds after the load.
            var clock = Stopwatch.StartNew();
            while (!splash.IsDisposed && clock.Elapsed < TimeSpan.FromSeconds(10)) Application.DoEvents();
            Assert.True(splash.IsDisposed);
            Assert.InRange(clock.Elapsed.TotalSeconds, 1.5, 5);
        }

        [Fact]
        public void ExportSelectionWritesIfcZipObjAndMtlInMetres()
        {
            Reset(Model("sample.3dm", Sample));
            // The typed "all" answers the pick prompt and selects every object of the active
            // document.
            var history = Run("RHINO2IFC", "all\n");

            // Five exported plus one skipped makes six objects; the panel test expects the same
            // six as its progress maximum.
            Assert.Contains("5 object(s) exported (1 solid(s), 2 wireframe(s), 2 annotation(s)), 1 skipped.", history);
            Assert.Contains("free edition — limit of 50 entities per export", history);
            var ifc = File.ReadAllText(IfcOf(history));
            Assert.Contains("FILE_SCHEMA(('IFC2X3'));", ifc);
            // Three proxies match the one solid and two wireframes of the history line; the two
            // annotations become IFCANNOTATION.
            Assert.Equal(3, Count(ifc, "=IFCBUILDINGELEMENTPROXY("));
            Assert.Equal(2, Count(ifc, "=IFCANNOTATION("));
            // The model is in millimetres, so 2500 mm is written as 2.5 m with six decimals.
            Assert.Contains("IFCCARTESIANPOINT((2.500000,0.000000,0.000000))", ifc);
            // The block's line, moved by the block's 7000 mm.
            Assert.Contains("IFCCARTESIANPOINT((7.000000,1.000000,0.000000))", ifc);
            Assert.Contains("IFCCARTESIANPOINT((0.100000,0.200000,0.300000))", ifc);
            // The .ifczip holds exactly one entry, named as the .ifc file beside it.
            using (var zip = ZipFile.OpenRead(Path.ChangeExtension(IfcOf(history), ".ifczip")))
                Assert.Equal(Path.GetFileName(IfcOf(history)), zip.Entries.Single().FullName);
            var obj = File.ReadAllLines(Path.ChangeExtension(IfcOf(history), ".obj"));
            Assert.Contains("o Wall_A_1", obj);
            Assert.Contains(obj, l => l.StartsWith("f "));
            Assert.Equal(2, obj.Count(l => l.StartsWith("l ")));
            Assert.Contains("newmtl", File.ReadAllText(Path.ChangeExtension(IfcOf(history), ".mtl")));
        }

        [Fact]
        public void MeshSettingsDialogRefusesAnInvalidValueThenSavesForTheNextExport()
        {
            Reset(Model("mesh.3dm", Sample));
            string message = null;
            // The handlers follow the order the windows appear: the dialog, then the message box
            // refusing the density 2, then the dialog again.
            var history = Run("RHINO2IFCConfig", "",
                Dialog("Talledex RHINO2IFC — Mesh", f => { All<TextBox>(f).First().Text = "2"; Press(f, "Save"); }),
                MessageBox(text => message = text),
                Dialog("Talledex RHINO2IFC — Mesh", f =>
                {
                    All<TextBox>(f).First().Text = "0";
                    All<CheckBox>(f).Single(c => c.Text.StartsWith("Use the source")).Checked = true;
                    Press(f, "Save");
                }));

            Assert.Contains("Invalid Density", message);
            Assert.Contains("mesh settings saved", history);
            Assert.Contains("Density;0", File.ReadAllLines(MeshSettings.FilePath));
            var export = Run("RHINO2IFC", "all\n");
            // This export's file is named after the model, mesh.ifc, without the prefix and
            // timestamp that the folder test strips.
            Assert.Equal(Path.Combine(Output, "mesh.ifc"), IfcOf(export));
            // Density 0 meshes each face of the box as one quad.
            Assert.Equal(6, Count(File.ReadAllText(IfcOf(export)), "=IFCFACE("));
        }

        [Fact]
        public void EntityTypesDialogSavesTheTickedTypesAndTheNextExportSkipsTheOthers()
        {
            Reset(Model("types.3dm", Sample));
            string[] listed = null;
            var history = Run("RHINO2IFCEntityTypes", "\n",
                Dialog("Talledex RHINO2IFC — Entity types", f =>
                {
                    // The items are captured before any filtering, so this is every type found,
                    // with its count.
                    listed = All<CheckedListBox>(f).Single().Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    // The filter narrows the visible items to Curve, so "Uncheck visible" clears
                    // only that one; the filter is then emptied before OK.
                    All<TextBox>(f).Single().Text = "curve";
                    Press(f, "Uncheck visible");
                    All<TextBox>(f).Single().Text = "";
                    Press(f, "OK");
                }));

            Assert.Equal(new[] { "Block (1)", "Brep (1)", "Curve (2)", "Leader (1) — not exported in this version", "Point (1)", "TextDot (1)" }, listed);
            // Six types are listed and four stay ticked; Curve and Leader are the two missing from
            // the saved whitelist.
            Assert.Contains("4 of 6 selected", history);
            Assert.Equal("TypeWhitelist;Block|Brep|Point|TextDot", File.ReadAllText(EntityTypeSettings.FilePath).Trim());
            Assert.Contains("3 object(s) exported (1 solid(s), 0 wireframe(s), 2 annotation(s)), 3 skipped.", Run("RHINO2IFC", "all\n"));
        }

        [Fact]
        public void BatchOfFilesExportsEachModelCountsAnUnreadableOneAndStopsAtTheFreeLimit()
        {
            Reset();
            var a = Model("a.3dm", Sample);
            var bad = Path.Combine(Path.GetDirectoryName(a), "bad.3dm");
            File.WriteAllText(bad, "not a model");
            var c = Model("c.3dm", Sample);
            var d = Model("d.3dm", Sample);
            // The files are picked in this order: a, the unreadable bad, c and d; the free limit
            // of three files is reached before d.
            var history = Run("RHINO2IFCBatch", "", OpenFiles(a, bad, c, d));

            Assert.Matches(@"\(batch\): a — 5 object\(s\), 1 skipped\. .*\.obj", history);
            Assert.Contains("(batch): failed 'bad'", history);
            Assert.Contains("(batch): skipped 'd' — free edition limit is 3 files per batch.", history);
            // Both the unreadable file and the one over the limit count as failures, which leaves
            // two exports.
            Assert.Contains("done — 2 model(s) exported, 2 failure(s).", history);
            Assert.Equal(2, Directory.GetFiles(Output, "*.ifczip").Length);
        }

        [Fact]
        public void BatchOfAFolderListsEveryModelBelowItAndConvertsTheCheckedOnes()
        {
            Reset();
            var root = Path.GetDirectoryName(Model(Path.Combine("tree", "sub", "inner.3dm"), Sample));
            Model(Path.Combine("tree", "other", "inner.3dm"), Sample);
            Model(Path.Combine("tree", "outer.3dm"), Sample);
            // root was tree/sub; one level up gives tree, the folder holding all three models.
            root = Path.GetDirectoryName(root);
            string[] listed = null;
            string done = null, status = null;
            Run("RHINO2IFCBatchFolder", "",
                ChooseFolder(root),
                Dialog("Talledex RHINO2IFC — Folder batch (3 model(s) found)", f =>
                {
                    var list = All<CheckedListBox>(f).Single();
                    listed = list.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    list.SetItemChecked(Array.IndexOf(listed, "outer.3dm"), false);
                    Press(f, "Convert selected");
                }),
                MessageBox(text => done = text),
                Dialog("Talledex RHINO2IFC — Folder batch", f => { status = All<Label>(f).Last().Text; Press(f, "Close"); }));

            // Items are shown relative to the chosen folder, with the subfolder part kept.
            Assert.Equal(new[] { Path.Combine("other", "inner.3dm"), "outer.3dm", Path.Combine("sub", "inner.3dm") }, listed.OrderBy(l => l, StringComparer.Ordinal));
            Assert.Contains("Done — 2 ok, 0 failure(s).", done);
            Assert.StartsWith("2/2 — inner — 5 object(s)", status);
            // The same file name in two subfolders gives two outputs, the second one's with "_2".
            Assert.Equal(new[] { "inner", "inner_2" }, Directory.GetFiles(Output, "*.ifc")
                .Select(f => Regex.Replace(Path.GetFileNameWithoutExtension(f), @"^RHINO2IFC_|_\d{8}_\d{6}$", "")).OrderBy(n => n));

            // A folder with no .3dm file ends the command with a message in the history; only the
            // folder chooser is handled.
            var empty = Path.Combine(Home, "models", "empty");
            Directory.CreateDirectory(empty);
            Assert.Contains("no .3dm files found in " + empty, Run("RHINO2IFCBatchFolder", "", ChooseFolder(empty)));
        }

        [Fact]
        public void LicenceStatusLogsTheFreeEditionTheMachineIdAndTheLimits()
        {
            Reset();
            var history = Run("RHINO2IFCLicense");
            Assert.Contains("RHINO2IFC licence: Unlicensed — free edition, no licence installed.", history);
            Assert.Contains("Machine ID: " + MachineId.Current(), history);
            Assert.Contains("Free edition: up to 50 entities per export, 3 files per batch.", history);
        }

        [Fact]
        public void ImportingAFileThatIsNotALicenceIsRefusedAndWritesNothing()
        {
            Reset();
            var file = Path.Combine(Home, "models", "notes.r2ilic");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "hello");
            var history = Run("RHINO2IFCImportLicense", "", OpenFiles(file));
            Assert.Contains("RHINO2IFC licence: Invalid — licence not installed: not a licence file.", history);
            Assert.False(File.Exists(LicenseManager.DefaultLicensePath));
        }

        [Fact]
        public void PanelIsOneWindowThatShowsTheLogAndOpensAnewOnceClosed()
        {
            Reset();
            Run("RHINO2IFCPanel");
            var panel = Application.OpenForms.OfType<MainWindow>().Single();
            // A second run must bring back the same window rather than open another.
            Run("RHINO2IFCPanel");
            Assert.Same(panel, Application.OpenForms.OfType<MainWindow>().Single());
            Run("RHINO2IFCLicense");
            // The log shows the commands run while the panel is open, here the licence command's
            // output, through LogSink.
            Assert.Contains("Machine ID: ", All<TextBox>(panel).Single().Text);
            // The active document is replaced so that the export below runs on the sample model
            // and feeds the progress bar.
            RhinoDoc.ActiveDoc = RhinoDoc.OpenHeadless(Model("panel.3dm", Sample));
            Run("RHINO2IFC", "all\n");
            var progress = All<ProgressBar>(panel).Single();
            // Six objects are processed, so the last progress report fills the bar: Maximum 6,
            // Value 6.
            Assert.Equal(6, progress.Maximum);
            Assert.Equal(6, progress.Value);
            panel.Close();
            // DoEvents lets the close finish, so FormClosed has run and cleared both sinks before
            // they are checked.
            Application.DoEvents();
            Assert.Contains("Machine ID", Run("RHINO2IFCLicense"));
            Assert.Null(Commands.LogSink);
            Assert.Null(Commands.ProgressSink);
            Run("RHINO2IFCPanel");
            Assert.NotSame(panel, Application.OpenForms.OfType<MainWindow>().Single());
            // Closing the new panel leaves no MainWindow open for other tests.
            Application.OpenForms.OfType<MainWindow>().Single().Close();
        }

        [Fact]
        public void ExportTakesTheHeaderFromIfcPropertiesAndOnlyTheWhitelistedProperties()
        {
            Reset(Model("props.3dm", Sample));
            // The whitelist names "material" in lower case; PropertiesSettings.Load builds the set
            // case-insensitively, so the key "Material" passes.
            File.WriteAllLines(Path.Combine(MeshSettings.ConfigFolder, "PropertiesSettings.csv"), new[] { "PropertyWhitelist;material" });
            // Building and storey are left empty; the description and the site name are what the
            // IFC header and site are checked for below.
            File.WriteAllLines(Path.Combine(MeshSettings.ConfigFolder, "IfcProperties.csv"), new[] { "desc;Tower B", "site;North plot", "building;", "storey;" });
            var ifc = File.ReadAllText(IfcOf(Run("RHINO2IFC", "all\n")));
            Assert.Contains("FILE_DESCRIPTION(('Tower B'), '2;1');", ifc);
            Assert.Contains(",#7,'North plot','',", ifc);
            Assert.Contains("IFCPROPERTYSINGLEVALUE('Material','',IFCLABEL('Concrete'),$);", ifc);
            // Only the one whitelisted key is exported as a property.
            Assert.Equal(1, Count(ifc, "IFCPROPERTYSINGLEVALUE("));
        }
    }
}
