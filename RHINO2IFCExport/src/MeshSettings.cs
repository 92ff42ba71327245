/*
 * Holds seven mesher settings and stores them as one "key;value" line each. Load starts from the
 * defaults and creates the config folder; if the file is missing it writes those defaults and
 * returns them. Otherwise it overwrites only settings whose key it recognises and whose value
 * parses and is in range, so a damaged line leaves just that setting at its default. Save writes
 * all seven lines with invariant-culture numbers, which Load reads back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RHINO2IFC.Export
{
    /// <summary>
    /// Persisted mesher settings, stored as "key;value" lines in a single CSV file
    /// under %LOCALAPPDATA%\RHINO2IFC\Config\. A missing file is created with defaults.
    /// </summary>
    public sealed class MeshSettings
    {
        /// <summary>0..1</summary>
        public double Density { get; set; } = 0.5;
        public double MinimumEdgeLength { get; set; } = 0.0;
        public double GridAspectRatio { get; set; } = 0.0;
        public bool RefineGrid { get; set; } = true;
        public bool JaggedSeams { get; set; } = false;
        public bool SimplePlanes { get; set; } = true;
        public bool UseOriginalFilename { get; set; } = false;

        public static string ConfigFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RHINO2IFC", "Config");
        public static string FilePath => Path.Combine(ConfigFolder, "MeshSettings.csv");

        public static MeshSettings Load()
        {
            var settings = new MeshSettings();
            // Both Load and Save create the folder, so either can run first.
            Directory.CreateDirectory(ConfigFolder);
            if (!File.Exists(FilePath)) { settings.Save(); return settings; }

            foreach (string line in File.ReadAllLines(FilePath))
            {
                // Only the first two fields count, so "Density;0.3;x" reads 0.3 and lines without
                // ';' are skipped. Keys match case-sensitively, and when a key repeats, the last
                // valid line wins.
                var parts = line.Split(';');
                if (parts.Length < 2) continue;
                string key = parts[0].Trim();
                string value = parts[1].Trim();
                double d;
                switch (key)
                {
                    case "Density":
                        // An unparsable or out-of-range value keeps the default; for example,
                        // "Density;1.5" leaves 0.5.
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                            && d >= 0.0 && d <= 1.0) settings.Density = d;
                        break;
                    case "MinimumEdgeLength":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                            && d >= 0.0) settings.MinimumEdgeLength = d;
                        break;
                    case "GridAspectRatio":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                            && d >= 0.0) settings.GridAspectRatio = d;
                        break;
                    case "RefineGrid":
                        // A variable declared in a switch section is in scope for the whole switch
                        // block, so the later sections reuse b; the out argument assigns it before
                        // each read.
                        bool b;
                        // bool.TryParse ignores case and accepts the "True"/"False" that Save
                        // writes.
                        if (bool.TryParse(value, out b)) settings.RefineGrid = b; break;
                    case "JaggedSeams":
                        if (bool.TryParse(value, out b)) settings.JaggedSeams = b; break;
                    case "SimplePlanes":
                        if (bool.TryParse(value, out b)) settings.SimplePlanes = b; break;
                    case "UseOriginalFilename":
                        if (bool.TryParse(value, out b)) settings.UseOriginalFilename = b; break;
                }
            }
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(ConfigFolder);
            // Always writes all seven keys in a fixed order, so lines Load ignored are dropped on
            // the next save.
            var lines = new List<string>
            {
                "Density;" + Density.ToString(CultureInfo.InvariantCulture),
                "MinimumEdgeLength;" + MinimumEdgeLength.ToString(CultureInfo.InvariantCulture),
                "GridAspectRatio;" + GridAspectRatio.ToString(CultureInfo.InvariantCulture),
                "RefineGrid;" + RefineGrid.ToString(),
                "JaggedSeams;" + JaggedSeams.ToString(),
                "SimplePlanes;" + SimplePlanes.ToString(),
                "UseOriginalFilename;" + UseOriginalFilename.ToString(),
            };
            File.WriteAllLines(FilePath, lines);
        }
    }
}
