/*
 * Registers the plugin's Rhino commands. Each class gives a command-line name and forwards the
 * call to the matching method of Commands, passing the active document only where that method
 * takes one.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using RHINO2IFC.Export;

namespace RHINO2IFC
{
    public class RHINO2IFCExportCommand : Command
    {
        /// <summary>
        /// EnglishName is the name typed at the Rhino command line to run the command.
        /// </summary>
        public override string EnglishName => "RHINO2IFC";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Commands.ExportSelection(doc);
            // Success is returned whatever ExportSelection did, so Rhino never sees a cancelled or
            // failed run from this command.
            return Result.Success;
        }
    }

    public class RHINO2IFCConfigCommand : Command
    {
        public override string EnglishName => "RHINO2IFCConfig";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The configuration call takes no document, so doc is not passed on.
            Commands.ShowConfig();
            return Result.Success;
        }
    }

    public class RHINO2IFCEntityTypesCommand : Command
    {
        public override string EnglishName => "RHINO2IFCEntityTypes";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Commands.ConfigureEntityTypes(doc);
            return Result.Success;
        }
    }

    public class RHINO2IFCBatchCommand : Command
    {
        public override string EnglishName => "RHINO2IFCBatch";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The batch commands also ignore doc and return Success in every case.
            Commands.ExportBatch();
            return Result.Success;
        }
    }

    public class RHINO2IFCBatchFolderCommand : Command
    {
        public override string EnglishName => "RHINO2IFCBatchFolder";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Commands.ExportBatchFolder();
            return Result.Success;
        }
    }

    public class RHINO2IFCLicenseCommand : Command
    {
        public override string EnglishName => "RHINO2IFCLicense";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Commands.ShowLicense();
            return Result.Success;
        }
    }

    public class RHINO2IFCImportLicenseCommand : Command
    {
        public override string EnglishName => "RHINO2IFCImportLicense";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Commands.ImportLicense();
            return Result.Success;
        }
    }

    public class RHINO2IFCPanelCommand : Command
    {
        public override string EnglishName => "RHINO2IFCPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Like every command here, the panel command reports Success unconditionally.
            Commands.ShowPanel();
            return Result.Success;
        }
    }
}
