extern alias R3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Rhino;
using Rhino.Runtime;
using RHINO2IFC.Export;
using Xunit;
using M = R3::Rhino;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RHINO2IFC.Tests
{
    /// <summary>Drives the plug-in as the host does: loaded once, commands run by name, prompts and dialogs answered.</summary>
    internal static class Session
    {
        /// <summary>Set by test.runsettings, so that the user's own settings and outputs are never touched.</summary>
        public const string Home = "/tmp/rhino2ifc-tests/home";
        public static string Output => Path.Combine(Home, "Talledex RHINO2IFC", "Output");

        /// <summary>Fresh settings and outputs, the plug-in loaded, and the model (else an empty document) active.</summary>
        public static void Reset(string modelPath = null)
        {
            if (Environment.GetEnvironmentVariable("HOME") != Home || !MeshSettings.ConfigFolder.StartsWith(Home))
                throw new InvalidOperationException("run the tests with test.runsettings");
            foreach (var dir in new[] { Output, MeshSettings.ConfigFolder })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            if (Host.Commands.Count == 0) Host.LoadPlugIn(typeof(RHINO2IFCPlugIn).Assembly);
            RhinoDoc.ActiveDoc = modelPath == null ? new RhinoDoc() : RhinoDoc.OpenHeadless(modelPath);
        }

        /// <summary>Runs a command typed at the command line, with the lines typed at its prompts; returns the history.</summary>
        public static string Run(string command, string typed = "", params (Func<Form, bool> match, Action<Form> act)[] dialogs)
        {
            var history = new StringWriter();
            var stdout = Console.Out;
            var steps = new Queue<(Func<Form, bool> match, Action<Form> act)>(dialogs);
            Exception failure = null;
            Console.SetIn(new StringReader(typed));
            Console.SetOut(history);
            using (var timer = new Timer { Interval = 150 })
            {
                // Each step waits for its dialog, then acts on it from the message loop.
                timer.Tick += (s, e) =>
                {
                    var form = steps.Count == 0 ? null : Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && steps.Peek().match(f));
                    if (form == null) return;
                    var act = steps.Dequeue().act;
                    form.BeginInvoke((Action)(() =>
                    {
                        try { act(form); }
                        catch (Exception ex) { failure = ex; form.Close(); }
                    }));
                };
                timer.Start();
                try { Host.RunCommand(command); }
                finally { Console.SetOut(stdout); }
            }
            if (failure != null) throw failure;
            Assert.Empty(steps);
            return history.ToString();
        }

        public static (Func<Form, bool>, Action<Form>) Dialog(string titleStart, Action<Form> act) =>
            (f => f.Text.StartsWith(titleStart), act);

        public static (Func<Form, bool>, Action<Form>) MessageBox(Action<string> read) =>
            (f => f.GetType().Name == "MessageBoxForm", f =>
            {
                read((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
                f.Close();
            });

        public static (Func<Form, bool>, Action<Form>) OpenFiles(params string[] paths) =>
            Dialog("Talledex RHINO2IFC — ", f =>
            {
                All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = string.Join(" ", paths.Select(p => $"\"{p}\""));
                Press(f, "Open");
            });

        public static (Func<Form, bool>, Action<Form>) ChooseFolder(string path) =>
            Dialog("Browse For Folder", f =>
            {
                // What a click on the folder in the tree does.
                var tree = All<TreeView>(f).First();
                tree.GetType().GetProperty("SelectedPath", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(tree, path);
                Press(f, "OK");
            });

        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All<Control>(c))).OfType<T>();

        public static void Press(Form form, string text) => All<Button>(form).First(b => b.Text == text).PerformClick();

        /// <summary>The .ifc file that an export's history names.</summary>
        public static string IfcOf(string history) => Regex.Match(history, @"File: (.*\.ifc)").Groups[1].Value;

        /// <summary>Writes a millimetre .3dm model with Rhino3dm.</summary>
        public static string Model(string name, Action<M.FileIO.File3dm> fill)
        {
            var model = new M.FileIO.File3dm();
            model.Settings.ModelUnitSystem = M.UnitSystem.Millimeters;
            fill(model);
            var path = Path.Combine(Home, "models", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Assert.True(model.Write(path, 7));
            return path;
        }

        /// <summary>A box, a line, a point, a text dot, a block holding a line, and a leader (not exported in this version).</summary>
        public static void Sample(M.FileIO.File3dm model)
        {
            var attributes = new M.DocObjects.ObjectAttributes { Name = "Box" };
            attributes.SetUserString("Part Name", "Wall {A}");
            attributes.SetUserString("Material", "Concrete");
            attributes.SetUserString("Part GUID", "{00000000-0000-0000-0000-000000000001}");
            model.Objects.AddBrep(new M.Geometry.Box(new M.Geometry.BoundingBox(0, 0, 0, 1000, 2000, 3000)).ToBrep(), attributes);
            model.Objects.AddLine(new M.Geometry.Point3d(0, 0, 0), new M.Geometry.Point3d(2500, 0, 0));
            model.Objects.AddPoint(new M.Geometry.Point3d(100, 200, 300));
            model.Objects.AddTextDot("dot", new M.Geometry.Point3d(10, 20, 30));
            var line = new M.Geometry.LineCurve(new M.Geometry.Point3d(0, 0, 0), new M.Geometry.Point3d(0, 1000, 0));
            int block = model.AllInstanceDefinitions.Add("block", "", M.Geometry.Point3d.Origin, new M.Geometry.GeometryBase[] { line });
            model.Objects.AddInstanceObject(block, M.Geometry.Transform.Translation(7000, 0, 0));
            model.Objects.AddLeader(M.Geometry.Plane.WorldXY, new[] { new M.Geometry.Point2d(0, 0), new M.Geometry.Point2d(10, 10) });
        }
    }
}
