/*
 * Keeps the set of type names allowed for export in a one-line, semicolon-separated file in the
 * shared config folder. A null whitelist means every type is allowed, and it is written as
 * "(all)".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RHINO2IFC.Export;

namespace RHINO2IFC
{
    public class EntityTypeSettings
    {
        public HashSet<string> TypeWhitelist;

        public static string FilePath => Path.Combine(MeshSettings.ConfigFolder, "EntityTypeSettings.csv");

        public static EntityTypeSettings Load()
        {
            var settings = new EntityTypeSettings();
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            if (!File.Exists(FilePath))
            {
                // On a first run the defaults are written, so the file exists for editing.
                settings.Save();
                return settings;
            }
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var parts = line.Split(new[] { ';' });
                if (parts.Length < 2) continue;
                var key = parts[0].Trim();
                var value = parts[1].Trim();
                // Names are split on '|' and empty pieces are dropped, so an empty value gives an
                // empty set that allows no type, unlike "(all)". A later TypeWhitelist line
                // replaces an earlier one.
                if (key == "TypeWhitelist" && value != "(all)")
                    settings.TypeWhitelist = new HashSet<string>(value.Split(new[] { '|' }).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            }
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            var lines = new List<string>
            {
                "TypeWhitelist;" + (TypeWhitelist == null ? "(all)" : string.Join("|", TypeWhitelist)),
            };
            File.WriteAllLines(FilePath, lines);
        }

        public bool Allows(string typeName)
        {
            return TypeWhitelist == null || TypeWhitelist.Contains(typeName);
        }
    }
}
