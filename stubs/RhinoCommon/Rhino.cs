// Stand-in for the part of Rhino's API (RhinoCommon) that the plug-in calls: the command history, the
// document, units, plug-ins, commands, object picking and the progress meter. Rhino is not rebuilt;
// .3dm files are read through the Rhino3dm package.
extern alias R3;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using N = R3::Rhino;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The command history is standard output.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>The next line typed at the command line; the host hands its own queue in.</summary>
        internal static Func<string> ReadLine = Console.ReadLine;
    }

    /// <summary>Same values as Rhino's, so that Rhino3dm's unit system converts by number.</summary>
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20,
        PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255,
    }

    public static class RhinoMath
    {
        public static double UnitScale(UnitSystem from, UnitSystem to) => N.RhinoMath.UnitScale((N.UnitSystem)from, (N.UnitSystem)to);
    }

    public sealed class RhinoDoc : IDisposable
    {
        private readonly N.FileIO.File3dm _model;
        private readonly Dictionary<Guid, N.FileIO.File3dmObject> _byId = new Dictionary<Guid, N.FileIO.File3dmObject>();
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public static RhinoDoc ActiveDoc { get; set; }

        public string Path { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public IEnumerable<RhinoObject> Objects => _objects;

        /// <summary>An empty, unsaved document.</summary>
        public RhinoDoc() { }

        private RhinoDoc(N.FileIO.File3dm model, string path)
        {
            _model = model;
            Path = path;
            ModelUnitSystem = (UnitSystem)model.Settings.ModelUnitSystem;
            foreach (var o in model.Objects) _byId[o.Attributes.ObjectId] = o;
            // The members of block definitions are reached through their instances only.
            foreach (var o in model.Objects.Where(o => !o.Attributes.IsInstanceDefinitionObject))
                _objects.Add(Wrap(o));
        }

        /// <summary>Reads a .3dm file without showing it; null when it can't be read.</summary>
        public static RhinoDoc OpenHeadless(string path)
        {
            var model = System.IO.File.Exists(path) ? N.FileIO.File3dm.Read(path) : null;
            return model == null ? null : new RhinoDoc(model, path);
        }

        public void Dispose() => _model?.Dispose();

        private RhinoObject Wrap(N.FileIO.File3dmObject o)
        {
            var geometry = o.Geometry;
            var obj = RhinoObject.Create(geometry);
            obj.Id = o.Attributes.ObjectId;
            obj.ObjectType = (ObjectType)geometry.ObjectType;
            var a = o.Attributes;
            var color = a.ColorSource == N.DocObjects.ObjectColorSource.ColorFromObject
                ? a.ObjectColor
                : _model.AllLayers.FindIndex(a.LayerIndex)?.Color ?? a.ObjectColor;
            obj.Attributes = new ObjectAttributes { Name = a.Name, UserStrings = a.GetUserStrings(), Color = color };
            if (obj is InstanceObject instance)
            {
                instance.Doc = this;
                instance.Reference = (N.Geometry.InstanceReferenceGeometry)geometry;
            }
            return obj;
        }

        /// <summary>The members of a block definition as they stand in it, each with the reference's transform; nested blocks are expanded.</summary>
        internal void Explode(N.Geometry.InstanceReferenceGeometry reference, bool nested, List<RhinoObject> pieces, List<Transform> transforms)
        {
            var definition = _model.AllInstanceDefinitions.FirstOrDefault(d => d.Id == reference.ParentIdefId);
            if (definition == null) return;
            foreach (var id in definition.GetObjectIds())
            {
                if (!_byId.TryGetValue(id, out var member)) continue;
                if (nested && member.Geometry is N.Geometry.InstanceReferenceGeometry inner)
                {
                    var moved = (N.Geometry.InstanceReferenceGeometry)inner.Duplicate();
                    moved.Transform(reference.Xform);
                    Explode(moved, true, pieces, transforms);
                    continue;
                }
                pieces.Add(Wrap(member));
                transforms.Add(new Transform { Native = reference.Xform });
            }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        /// <summary>The name typed at the command line.</summary>
        public abstract string EnglishName { get; }

        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>
        /// Prints the prompt and reads the pick from the next typed line: "all" picks every object of the
        /// active document, object names or 1-based numbers (separated by spaces or commas) pick those.
        /// </summary>
        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            rhObjects = null;
            RhinoApp.WriteLine(prompt + ":");
            var line = RhinoApp.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line))
                return line == "" && acceptNothing ? Result.Nothing : Result.Cancel;
            var objects = (RhinoDoc.ActiveDoc?.Objects ?? Enumerable.Empty<RhinoObject>()).ToList();
            var picked = new List<RhinoObject>();
            if (line.Equals("all", StringComparison.OrdinalIgnoreCase)) picked.AddRange(objects);
            else
            {
                foreach (var token in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(token, out int n)) { if (n >= 1 && n <= objects.Count) picked.Add(objects[n - 1]); }
                    else picked.AddRange(objects.Where(o => o.Attributes.Name == token));
                }
            }
            if (picked.Count == 0) return Result.Cancel;
            rhObjects = picked.Distinct().Select(o => new ObjRef(o)).ToArray();
            return Result.Success;
        }
    }
}

namespace Rhino.UI
{
    /// <summary>The progress meter writes its label, and at the end its count, to the command history.</summary>
    public static class StatusBar
    {
        private static string _label;
        private static int _position, _upper;

        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            _label = label; _position = lowerLimit; _upper = upperLimit;
            RhinoApp.WriteLine(label);
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            _position = absolute ? position : _position + position;
            return 1;
        }

        public static void HideProgressMeter() => RhinoApp.WriteLine($"{_label} {_position}/{_upper}");
    }
}
