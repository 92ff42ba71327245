using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RHINO2IFC.Export
{
    /// <summary>
    /// Which user-string keys become IFC properties. A null whitelist exports every key; an empty set
    /// exports none.
    /// </summary>
    public sealed class PropertiesSettings
    {
        public HashSet<string> PropertyWhitelist;

        public static string FilePath => Path.Combine(MeshSettings.ConfigFolder, "PropertiesSettings.csv");

        public static PropertiesSettings Load()
        {
            var settings = new PropertiesSettings();
            // A missing file is created with the default, so the first Load also writes to disk.
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            if (!File.Exists(FilePath))
            {
                File.WriteAllLines(FilePath, new[] { "PropertyWhitelist;(all)" });
                return settings;
            }
            foreach (var line in File.ReadAllLines(FilePath))
            {
                // One "key;value" per line; "(all)" stands for a null whitelist, and the names are
                // separated by '|'.
                var parts = line.Split(';');
                if (parts.Length < 2) continue;
                var value = parts[1].Trim();
                if (parts[0].Trim() == "PropertyWhitelist" && value != "(all)")
                    settings.PropertyWhitelist = new HashSet<string>(value.Split('|').Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            }
            return settings;
        }
    }
}
