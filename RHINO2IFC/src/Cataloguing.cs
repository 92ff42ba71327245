/*
 * Counts the selected Rhino objects by type name for display, and records whether each type can be
 * exported. A block instance counts once as a Block and is then exploded so that its parts are
 * counted too, up to a nesting limit. Names are grouped case-insensitively and kept in sorted
 * order.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RHINO2IFC
{
    public sealed class EntityTypeInfo
    {
        public string TypeName;
        public int Count;
        public bool SupportedInThisVersion;
    }

    public static class EntityCatalog
    {
        /// <summary>
        /// Top-level objects are at depth 0, so objects at depths 0 through 8 are counted; deeper
        /// parts are left out without notice.
        /// </summary>
        private const int MaxDepth = 8;

        public static SortedDictionary<string, EntityTypeInfo> Scan(IEnumerable<Rhino.DocObjects.RhinoObject> objs)
        {
            var result = new SortedDictionary<string, EntityTypeInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in objs)
            {
                if (o == null) continue;
                ScanOne(o, result, 0);
            }
            return result;
        }

        private static void ScanOne(Rhino.DocObjects.RhinoObject obj, SortedDictionary<string, EntityTypeInfo> result, int depth)
        {
            if (depth > MaxDepth) return;
            var kind = EntityClassifier.Classify(obj);
            var name = EntityClassifier.TypeName(obj);
            if (kind == EntityKind.Container)
            {
                Add(result, name, supported: true);
                if (obj is Rhino.DocObjects.InstanceObject instance)
                {
                    Rhino.DocObjects.RhinoObject[] parts;
                    Rhino.DocObjects.ObjectAttributes[] childAttrs;
                    Transform[] childTransforms;
                    instance.Explode(true, out parts, out childAttrs, out childTransforms);
                    foreach (var part in parts)
                        if (part != null) ScanOne(part, result, depth + 1);
                }
                return;
            }
            // Hatches, dimensions and other unsupported kinds are still counted; they are only
            // flagged as not supported.
            Add(result, name, supported: kind != EntityKind.UnsupportedInThisVersion);
        }

        private static void Add(SortedDictionary<string, EntityTypeInfo> result, string name, bool supported)
        {
            EntityTypeInfo info;
            if (!result.TryGetValue(name, out info))
            {
                // The supported flag comes from the first object with a given name; later objects
                // with that name only raise Count.
                info = new EntityTypeInfo { TypeName = name, SupportedInThisVersion = supported };
                result[name] = info;
            }
            info.Count++;
        }
    }
}
