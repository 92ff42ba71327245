/*
 * Lazily builds one shared LicenseManager on first use and hands it, with its export limits, to
 * the rest of the plugin; Reset drops it so that the next access builds a fresh one.
 */
using System;
using System.IO;
using System.Reflection;
using RHINO2IFC.Licensing;

namespace RHINO2IFC
{
    internal static class AppLicense
    {
        private static LicenseManager _manager;

        public static LicenseManager Manager
        {
            get
            {
                if (_manager == null) _manager = Create();
                return _manager;
            }
        }

        public static ExportLimits Limits => Manager.Limits;

        private static LicenseManager Create()
        {
            DateTime buildUtc;
            // The last write time of the assembly file serves as the build date; if it cannot be
            // read, the current UTC time is used instead.
            try { buildUtc = File.GetLastWriteTimeUtc(Assembly.GetExecutingAssembly().Location); }
            catch { buildUtc = DateTime.UtcNow; }

            return new LicenseManager(
                keyLookup: LicenseKeyRing.Embedded,
                licensePath: LicenseManager.DefaultLicensePath,
                currentMachineId: MachineId.Current(),
                buildDateUtc: buildUtc);
        }

        public static void Reset()
        {
            _manager = null;
        }
    }
}
