using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using AppExport = RHINO2IFC.Export;

namespace RHINO2IFC
{
    /// <summary>
    /// Comandos y UI del plugin (export, batch, configuración y licencia). Todo lo que se loguea va a la
    /// línea de comandos de Rhino con el prefijo "RHINO2IFC: …" y, si está conectado, a <see cref="LogSink"/>.
    /// </summary>
    public static class Commands
    {
        /// <summary>Simple on-screen log sink for commands invoked from the dockable panel's TextBox.</summary>
        public static Action<string> LogSink;

        /// <summary>
        /// Progreso durante el export; se pasa tal cual al motor de export en cada corrida (single y batch).
        /// </summary>
        public static Action<int, int> ProgressSink;

        /// <summary>Shows the dockable panel (kept for backward compatibility / toolbar access).</summary>
        public static void ShowPanel()
        {
            // A closed window is disposed, so it is recreated instead of activated. The window is
            // shown modeless, and only one is kept.
            if (_mainWindow == null || _mainWindow.IsDisposed)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Show();
                return;
            }
            _mainWindow.Activate();
        }

        #region Constants and state

        /// <summary>
        /// Carpeta de salida de todos los exports del plugin (single y batch):
        /// "Documents\Talledex RHINO2IFC\Output".
        /// </summary>
        private static string OutputFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Talledex RHINO2IFC", "Output"); }
        }

        private static MainWindow _mainWindow;

        #endregion

        private static void Log(string message)
        {
            RhinoApp.WriteLine(message);
            if (LogSink != null)
                LogSink(message);
        }

        /// <summary>
        /// Quick Export: pide seleccionar objetos y los exporta (IFC + OBJ/MTL) con <see cref="RunExportAndReport"/>.
        /// El nombre base de salida es el del .3dm activo ("Untitled" si no fue guardado).
        /// </summary>
        public static void ExportSelection(RhinoDoc doc)
        {
            if (doc == null)
                return;

            ObjRef[] picked;
            // Any object type can be picked. A failed or empty pick exports nothing, and nothing is
            // logged.
            if (RhinoGet.GetMultipleObjects("Select objects to export to IFC", false, ObjectType.AnyObject, out picked) != Result.Success
                || picked == null || picked.Length == 0)
            {
                return; // nothing picked → nothing to export
            }
            // Refs that resolve to no object are dropped so the export engine never gets nulls.
            // The list can still end up empty.
            var candidates = picked.Select(r => r.Object()).Where(o => o != null).ToList();

            // A document that was never saved has no path. Its outputs use the stem "Untitled"
            // only when UseOriginalFilename is on; otherwise the timestamp naming applies.
            var baseName = string.IsNullOrEmpty(doc.Path) ? "Untitled" : Path.GetFileNameWithoutExtension(doc.Path);
            RunExportAndReport(doc, candidates, null, baseName);
        }

        /// <summary>
        /// Diálogo editable de los parámetros de mallado de <see cref="AppExport.MeshSettings"/>. Al guardar,
        /// persiste la configuración y se aplica en el próximo export.
        /// </summary>
        public static void ShowConfig()
        {
            var s = AppExport.MeshSettings.Load();
            using (var form = BuildConfigForm(s))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    s.Save();
                    Log($"RHINO2IFC: mesh settings saved to {AppExport.MeshSettings.FilePath}");
                }
            }
        }

        /// <summary>
        /// Escanea la selección (o el documento entero con Enter), agrupa los objetos por tipo de entidad y muestra
        /// una lista con checkbox. Al aceptar, persiste <see cref="EntityTypeSettings.TypeWhitelist"/>
        /// (null = todo tildado, se exporta cualquier tipo soportado).
        /// </summary>
        public static void ConfigureEntityTypes(RhinoDoc doc)
        {
            if (doc == null)
                return;

            // 1) Qué escanear: la selección activa (Enter = usar el documento entero).
            Result r = RhinoGet.GetMultipleObjects("Select objects to scan for types (Enter = scan the whole document)", true,
                ObjectType.AnyObject, out ObjRef[] picked);
            if (r != Result.Success && r != Result.Nothing)
                return; // cancelled
            // Result.Nothing (Enter with nothing picked) and an empty pick both fall back to
            // scanning every object in the document. Refs whose object cannot be resolved are
            // dropped.
            IEnumerable<RhinoObject> objs = (r == Result.Success && picked != null && picked.Length > 0)
                ? picked.Select(p => p.Object()).Where(o => o != null)
                : doc.Objects;

            // 2) Agrupar por tipo.
            var found = EntityCatalog.Scan(objs);
            if (found.Count == 0)
            {
                Log("RHINO2IFC: no objects found to scan.");
                return;
            }

            // 3) Diálogo de checkboxes.
            EntityTypeSettings s = EntityTypeSettings.Load();
            using (var form = BuildEntityTypeForm(found, s.TypeWhitelist))
            {
                if (form.ShowDialog() != DialogResult.OK)
                    return;

                // A null Tag means every supported type was ticked. That is saved as a null
                // whitelist, not as a set of names.
                var selected = (HashSet<string>)form.Tag; // null = todo tildado
                s.TypeWhitelist = selected;
                s.Save();
                Log($"RHINO2IFC: entity type filter saved — " +
                    (selected == null ? "every supported type will be exported" : $"{selected.Count} of {found.Count} selected") +
                    $" ({EntityTypeSettings.FilePath}).");
            }
        }

        /// <summary>
        /// Batch export (multi-file picker): elige varios .3dm y los exporta TODOS en background (sin abrirlos en
        /// Rhino visibles — <see cref="RhinoDoc.OpenHeadless"/>), cada uno con el mismo pipeline de export.
        /// Salida en Documents\Talledex RHINO2IFC\Output\.
        /// </summary>
        public static void ExportBatch()
        {
            // Flujo explícito: elegís los .3dm que querés exportar.
            string[] files;
            using (var ofd = new OpenFileDialog
            {
                Title = "Talledex RHINO2IFC — Choose models to export in batch (in the background, without opening them in Rhino)",
                Filter = "Rhino 3D models (*.3dm)|*.3dm",
                Multiselect = true,
            })
            {
                // A cancelled dialog returns without logging the batch summary.
                if (ofd.ShowDialog() != DialogResult.OK || ofd.FileNames.Length == 0)
                    return;
                files = ofd.FileNames;
            }
            RunBatchOnFiles(files, out int okMulti, out int failMulti);
            Log($"RHINO2IFC (batch): done — {okMulti} model(s) exported, {failMulti} failure(s).");
        }

        /// <summary>
        /// Batch export carpeta (recursivo): elige una carpeta, busca todos los .3dm (incl. subcarpetas) y muestra
        /// una lista con checkbox para elegir cuáles exportar, con progreso en vivo por modelo.
        /// </summary>
        public static void ExportBatchFolder()
        {
            string rootFolder;
            using (var fbd = new FolderBrowserDialog
            {
                Description = "Talledex RHINO2IFC — Choose a folder with .3dm models (includes subfolders)",
            })
            {
                if (fbd.ShowDialog() != DialogResult.OK)
                    return;
                rootFolder = fbd.SelectedPath;
            }

            List<string> modelFiles;
            // The scan is recursive. An access error in any subfolder aborts the whole scan, and
            // it is logged.
            try { modelFiles = Directory.GetFiles(rootFolder, "*.3dm", SearchOption.AllDirectories).ToList(); }
            catch (Exception exDir) { Log("RHINO2IFC: failed to scan the folder — " + exDir.Message); return; }
            if (modelFiles.Count == 0)
            {
                Log("RHINO2IFC: no .3dm files found in " + rootFolder);
                return;
            }

            using (var form = BuildBatchFolderForm(rootFolder, modelFiles))
                form.ShowDialog();
        }

        /// <summary>Estado + machine ID de la licencia (lo que hay que mandarle a Talledex para emitir una).</summary>
        public static void ShowLicense()
        {
            var status = AppLicense.Manager.Refresh();
            var limits = AppLicense.Limits;
            // MaxBatchFiles.Value is read whenever MaxEntitiesPerExport has a value. This assumes
            // both limits are set together.
            string limitDesc = limits.MaxEntitiesPerExport.HasValue
                ? $"Free edition: up to {limits.MaxEntitiesPerExport.Value} entities per export, {limits.MaxBatchFiles.Value} files per batch."
                : "No limit (licensed).";
            Log($"RHINO2IFC licence: {status.State} — {status.Message}");
            Log($"Machine ID: {AppLicense.Manager.MachineId} (send this to Talledex to get a licence for this computer)");
            Log(limitDesc);
        }

        /// <summary>Instala un archivo de licencia <c>.r2ilic</c> elegido por el usuario.</summary>
        public static void ImportLicense()
        {
            string src;
            using (var ofd = new OpenFileDialog
            {
                Title = "Talledex RHINO2IFC — Import licence file",
                Filter = "Licence files (*.r2ilic)|*.r2ilic|All files|*.*",
                CheckFileExists = true,
            })
            {
                if (ofd.ShowDialog() != DialogResult.OK)
                    return;
                src = ofd.FileName;
            }

            string content;
            // Read errors are logged and nothing is installed. Install gets the raw text, and its
            // result status is logged whether or not it succeeded.
            try { content = File.ReadAllText(src); }
            catch (Exception ex)
            {
                Log($"RHINO2IFC: could not read {src} — {ex.Message}");
                return;
            }

            var status = AppLicense.Manager.Install(content);
            Log($"RHINO2IFC licence: {status.State} — {status.Message}");
        }

        #region Export / report

        private static void RunExportAndReport(RhinoDoc doc, List<RhinoObject> objs, string suffix, string baseName)
        {
            LoadCommonConfig(out var meshSettings, out var typeSettings, out var ifcProps);
            var propWhitelist = AppExport.PropertiesSettings.Load().PropertyWhitelist;
            // The folder is created before the paths are built and before the export writes to
            // them.
            Directory.CreateDirectory(OutputFolder);
            MakeOutputPaths(suffix, baseName, meshSettings, out string path, out string objPath, out string mtlPath);

            // A null cap means licensed, with no limit. The same value decides whether the
            // free-edition notice is logged.
            int? entityCap = AppLicense.Limits.MaxEntitiesPerExport;
            var result = ExportEngine.RunExport(doc, objs, meshSettings, typeSettings, ifcProps, propWhitelist,
                path, objPath, mtlPath, entityCap, ProgressSink);

            Log($"RHINO2IFC: OBJ+MTL saved to {objPath}");
            Log($"RHINO2IFC: {result.ExportedEntities} object(s) exported ({result.ExportedSolids} solid(s), {result.ExportedWireframes} wireframe(s), {result.ExportedAnnotations} annotation(s)), {result.SkippedEntities} skipped. File: {path}");
            if (entityCap.HasValue)
                Log($"RHINO2IFC: free edition — limit of {entityCap.Value} entities per export. Import a licence (RHINO2IFCImportLicense) to remove it.");
        }

        /// <summary>
        /// Exporta cada modelo de la lista en background (RhinoDoc.OpenHeadless, uno a la vez, liberándolo de la
        /// memoria al terminar), respetando los límites de licencia (MaxEntitiesPerExport / MaxBatchFiles).
        /// Cuenta los exportados y los fallidos en totalOk/totalFail. <paramref name="onProgress"/> es opcional
        /// y recibe una línea por modelo.
        /// </summary>
        private static void RunBatchOnFiles(IEnumerable<string> modelFiles, out int totalOk, out int totalFail, Action<string> onProgress = null)
        {
            totalOk = 0; totalFail = 0;
            LoadCommonConfig(out var meshSettings, out var typeSettings, out var ifcProps);
            var propWhitelist = AppExport.PropertiesSettings.Load().PropertyWhitelist;
            // Limits are read once per batch, so installing a licence mid-batch does not change
            // this run.
            int? entityCap = AppLicense.Limits.MaxEntitiesPerExport, maxFiles = AppLicense.Limits.MaxBatchFiles;
            int n = 0;
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var modelPath in modelFiles)
            {
                n++;
                string baseName = Path.GetFileNameWithoutExtension(modelPath);
                // n counts every file, including skipped ones. With a limit of 3, the 4th and
                // later files are skipped and counted as failures, so the user still sees them in
                // totalFail. Files are taken in the order given.
                if (maxFiles.HasValue && n > maxFiles.Value)
                {
                    string skippedLine = $"skipped '{baseName}' — free edition limit is {maxFiles.Value} files per batch.";
                    Log($"RHINO2IFC (batch): {skippedLine}");
                    if (onProgress != null) onProgress(skippedLine);
                    totalFail++;
                    continue;
                }
                RhinoDoc doc = null;
                try
                {
                    doc = RhinoDoc.OpenHeadless(modelPath);
                    // OpenHeadless may return null instead of throwing. Throwing here routes that
                    // case into the same failure count and message as any other error.
                    if (doc == null) throw new IOException("could not open the model");
                    var objs = doc.Objects.ToList();
                    Directory.CreateDirectory(OutputFolder);
                    // The model's base name serves both as the suffix and as the original name. So
                    // batch outputs read either "Plano.ifc" or
                    // "RHINO2IFC_Plano_20240101_120000.ifc", depending on UseOriginalFilename. A
                    // name already used in this batch (same file name in another subfolder) gets
                    // "_2", "_3"... so that no model's outputs overwrite another's.
                    string outName = baseName;
                    for (int k = 2; !usedNames.Add(outName); k++) outName = baseName + "_" + k;
                    MakeOutputPaths(outName, outName, meshSettings, out string path, out string objPath, out string mtlPath);
                    var r = ExportEngine.RunExport(doc, objs, meshSettings, typeSettings, ifcProps, propWhitelist, path, objPath, mtlPath, entityCap, ProgressSink);
                    string okLine = $"{baseName} — {r.ExportedEntities} object(s), {r.SkippedEntities} skipped.";
                    Log($"RHINO2IFC (batch): {okLine} {objPath}");
                    if (onProgress != null) onProgress(okLine);
                    totalOk++;
                }
                catch (Exception exBatch)
                {
                    totalFail++;
                    string failLine = $"failed '{baseName}' — {exBatch.Message}";
                    Log($"RHINO2IFC (batch): {failLine}");
                    if (onProgress != null) onProgress(failLine);
                }
                finally
                {
                    // Disposing in finally frees each model even when its export throws, so only
                    // one headless document is held at a time.
                    doc?.Dispose(); // libera este modelo de la memoria antes del próximo
                }
            }
        }

        private static void LoadCommonConfig(out AppExport.MeshSettings meshSettings, out EntityTypeSettings typeSettings, out List<string> ifcProps)
        {
            meshSettings = AppExport.MeshSettings.Load();
            typeSettings = EntityTypeSettings.Load();
            // These are the built-in defaults, used when IfcProperties.csv is missing or has fewer
            // than 4 lines. A file that cannot be read throws to the caller.
            ifcProps = new List<string> { "desc;Talledex RHINO2IFC export", "site;Site", "building;", "storey;" };
            string configPath = Path.Combine(AppExport.MeshSettings.ConfigFolder, "IfcProperties.csv");
            if (File.Exists(configPath))
            {
                var loaded = File.ReadAllLines(configPath).ToList();
                // A file with fewer than 4 lines is ignored entirely rather than merged with the
                // defaults.
                if (loaded.Count >= 4)
                    ifcProps = loaded;
            }
        }

        /// <summary>
        /// Returns the three paths used for one export: <c>&lt;OutputFolder&gt;\&lt;name&gt;.ifc</c>,
        /// <c>&lt;OutputFolder&gt;\&lt;name&gt;.obj</c> and <c>&lt;OutputFolder&gt;\&lt;name&gt;.mtl</c> (same stem). When
        /// <see cref="AppExport.MeshSettings.UseOriginalFilename"/> is on and
        /// <paramref name="modelBaseName"/> is given, the stem is the source .3dm's base name ("Plano.3dm" →
        /// "Plano.ifc"/"Plano.obj"); otherwise it falls back to the timestamp/suffix naming.
        /// </summary>
        private static void MakeOutputPaths(string suffix, string modelBaseName, AppExport.MeshSettings settings, out string ifcPath, out string objPath, out string mtlPath)
        {
            string stem;
            // An empty base name falls back to the timestamp stem, so the file is never named just
            // ".ifc".
            if (settings.UseOriginalFilename && !string.IsNullOrEmpty(modelBaseName))
                stem = modelBaseName;
            else
            {
                // Invariant culture keeps the stem free of locale-specific digits or separators.
                // The resolution is one second, so two exports in the same second with the same
                // suffix share one stem and the second overwrites the first.
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                stem = "RHINO2IFC_" + (string.IsNullOrEmpty(suffix) ? ts : $"{suffix}_{ts}");
            }
            ifcPath = Path.Combine(OutputFolder, stem + ".ifc");
            objPath = Path.Combine(OutputFolder, stem + ".obj");
            mtlPath = Path.Combine(OutputFolder, stem + ".mtl");
        }
        #endregion

        #region UI helpers (Windows.Forms)

        private static TextBox AddRow(Form form, int y, string label, string value)
        {
            var lbl = new Label { Text = label, Location = new Point(12, y + 3), Width = 250 };
            var tb = new TextBox { Location = new Point(270, y), Width = 130, Text = value };
            form.Controls.Add(lbl);
            form.Controls.Add(tb);
            return tb;
        }

        private static Form BuildConfigForm(AppExport.MeshSettings s)
        {
            var form = new Form
            {
                Text = "Talledex RHINO2IFC — Mesh quality (Rhino.Geometry.MeshingParameters)",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(420, 345)
            };

            var tbDensity = AddRow(form, 20, "Density (0.0 coarse .. 1.0 dense):", s.Density.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var tbMinEdge = AddRow(form, 55, "MinimumEdgeLength (0 = let Rhino decide):", s.MinimumEdgeLength.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var tbAspect = AddRow(form, 90, "GridAspectRatio (0 = no limit):", s.GridAspectRatio.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var cbRefine = new CheckBox { Text = "RefineGrid", Location = new Point(12, 125), Size = new Size(390, 24), Checked = s.RefineGrid };
            var cbJagged = new CheckBox { Text = "JaggedSeams (edges on either side of a Brep edge will not match up)", Location = new Point(12, 150), Size = new Size(390, 24), Checked = s.JaggedSeams };
            var cbSimplePlanes = new CheckBox { Text = "SimplePlanes", Location = new Point(12, 175), Size = new Size(390, 24), Checked = s.SimplePlanes };
            form.Controls.Add(cbRefine); form.Controls.Add(cbJagged); form.Controls.Add(cbSimplePlanes);

            var cbOriginalName = new CheckBox { Text = "Use the source .3dm name for output files (instead of a timestamp)", Location = new Point(12, 210), Size = new Size(396, 36), Checked = s.UseOriginalFilename };
            form.Controls.Add(cbOriginalName);

            form.Controls.Add(new Label { Text = "Meshes: only triangular/quadrilateral faces are written to the IFC.", Location = new Point(12, 250), Size = new Size(396, 32), ForeColor = Color.DimGray });

            var btnOk = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(236, 300), Width = 80 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(324, 300), Width = 80 };
            form.Controls.Add(btnOk); form.Controls.Add(btnCancel);
            form.AcceptButton = btnOk; form.CancelButton = btnCancel;

            // Validation happens in FormClosing, which can cancel the close, so an invalid value
            // keeps the dialog open. Values are copied into s field by field. If a later field
            // fails, the earlier ones are already changed in s, but nothing is saved unless OK
            // finally closes the form.
            form.FormClosing += (sender, e) =>
            {
                // Cancel or the close box skips validation, and s is left untouched.
                if (form.DialogResult != DialogResult.OK) return;
                // Parsing uses invariant culture to match how the text boxes were filled, so "0.5"
                // round-trips regardless of the Windows locale.
                if (!double.TryParse(tbDensity.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) || d < 0 || d > 1)
                { MessageBox.Show(form, "Invalid Density (must be between 0.0 and 1.0)."); e.Cancel = true; return; }
                s.Density = d;
                if (!double.TryParse(tbMinEdge.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double em) || em < 0)
                { MessageBox.Show(form, "Invalid MinimumEdgeLength (must be >= 0)."); e.Cancel = true; return; }
                s.MinimumEdgeLength = em;
                if (!double.TryParse(tbAspect.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ar) || ar < 0)
                { MessageBox.Show(form, "Invalid GridAspectRatio (must be >= 0)."); e.Cancel = true; return; }
                s.GridAspectRatio = ar;
                s.RefineGrid = cbRefine.Checked;
                s.JaggedSeams = cbJagged.Checked;
                s.SimplePlanes = cbSimplePlanes.Checked;
                s.UseOriginalFilename = cbOriginalName.Checked;
            };
            return form;
        }

        /// <summary>One row of the entity type list — see <see cref="ConfigureEntityTypes"/>.</summary>
        private class EntityTypeItem
        {
            public string TypeName;
            public int Count;
            public bool Supported;
            public override string ToString() => $"{TypeName} ({Count}){(Supported ? "" : " — not exported in this version")}";
        }

        /// <summary>Search box + CheckedListBox of every entity type found, with quick check-all/none — see <see cref="ConfigureEntityTypes"/>.</summary>
        private static Form BuildEntityTypeForm(SortedDictionary<string, EntityTypeInfo> found, HashSet<string> currentWhitelist)
        {
            var form = new Form
            {
                Text = $"Talledex RHINO2IFC — Entity types to export ({found.Count} found)",
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = true,
                ClientSize = new Size(460, 500),
                MinimumSize = new Size(360, 340),
            };

            var lblFilter = new Label { Text = "Filter (type name):", Location = new Point(12, 12), Width = 300 };
            var txtFilter = new TextBox { Location = new Point(12, 32), Width = 436, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var clb = new CheckedListBox
            {
                Location = new Point(12, 60),
                Size = new Size(436, 340),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                CheckOnClick = true,
            };
            var btnAll = new Button { Text = "Check visible", Location = new Point(12, 412), Width = 210, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnNone = new Button { Text = "Uncheck visible", Location = new Point(230, 412), Width = 218, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var btnOk = new Button { Text = "OK", Location = new Point(12, 456), Width = 210, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", Location = new Point(230, 456), Width = 218, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            form.Controls.Add(lblFilter); form.Controls.Add(txtFilter); form.Controls.Add(clb);
            form.Controls.Add(btnAll); form.Controls.Add(btnNone); form.Controls.Add(btnOk); form.Controls.Add(btnCancel);
            form.AcceptButton = btnOk; form.CancelButton = btnCancel;

            // Check state survives filtering: refiltering rebuilds the item list, so the result of OK is read from this dictionary, not from whatever the list currently shows.
            var checkedByName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in found)
                checkedByName[kvp.Key] = kvp.Value.SupportedInThisVersion && (currentWhitelist == null || currentWhitelist.Contains(kvp.Key));

            Action refreshList = () =>
            {
                string filter = txtFilter.Text.Trim();
                clb.Items.Clear();
                foreach (var kvp in found)
                {
                    if (string.IsNullOrEmpty(filter) || kvp.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var item = new EntityTypeItem { TypeName = kvp.Key, Count = kvp.Value.Count, Supported = kvp.Value.SupportedInThisVersion };
                        int idx = clb.Items.Add(item);
                        clb.SetItemChecked(idx, checkedByName[kvp.Key]);
                        if (!item.Supported)
                            clb.SetItemCheckState(idx, CheckState.Unchecked); // type not exported in this version — never shown as checked
                    }
                }
            };

            clb.ItemCheck += (s, e) =>
            {
                // ItemCheck can fire while Items is being cleared and rebuilt, so an out-of-range
                // index is ignored rather than cast.
                if (e.Index < 0 || e.Index >= clb.Items.Count) return;
                var item = (EntityTypeItem)clb.Items[e.Index];
                // Forcing NewValue back to Unchecked means a click can never tick an unsupported
                // row. The early return also keeps the type's dictionary entry false.
                if (!item.Supported) { e.NewValue = CheckState.Unchecked; return; }
                checkedByName[item.TypeName] = (e.NewValue == CheckState.Checked);
            };
            txtFilter.TextChanged += (s, e) => refreshList();
            btnAll.Click += (s, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++)
                {
                    var item = (EntityTypeItem)clb.Items[i];
                    if (!item.Supported) continue;
                    clb.SetItemChecked(i, true);
                    checkedByName[item.TypeName] = true;
                }
            };
            btnNone.Click += (s, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++)
                {
                    var item = (EntityTypeItem)clb.Items[i];
                    // Unlike "Check visible", this also clears unsupported rows. That is harmless
                    // because those rows are already false.
                    clb.SetItemChecked(i, false);
                    checkedByName[item.TypeName] = false;
                }
            };

            // Tag is set in Click, which runs before the DialogResult.OK close, so
            // ConfigureEntityTypes reads it after ShowDialog. On Cancel, Tag stays null, but the
            // caller returns before reading it.
            btnOk.Click += (s, e) =>
            {
                // The dialog counts as all checked when every supported type is ticked;
                // unsupported ones are ignored because they can never be ticked. In that case Tag
                // is null, which means no filter, so types added later are exported too. Otherwise
                // Tag holds only the ticked names, compared case-insensitively.
                bool allChecked = checkedByName.Where(kv => found[kv.Key].SupportedInThisVersion).All(kv => kv.Value);
                form.Tag = allChecked ? null : new HashSet<string>(checkedByName.Where(kv => kv.Value).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
            };

            refreshList();
            return form;
        }

        /// <summary>Single <c>.3dm</c> row checkbox for <see cref="ExportBatchFolder"/>'s list.</summary>
        private class FolderBatchItem
        {
            public string FullPath;
            public string Display;
            public override string ToString() => Display;
        }

        /// <summary>
        /// Checkbox list of every <c>.3dm</c> found under <paramref name="rootFolder"/> (recursive) + Convert
        /// button (shows live per-model progress in the status label). Selección por ruta completa de
        /// archivo (se mantiene al refiltrar) — igual principio que el form de tipos de entidad.
        /// </summary>
        private static Form BuildBatchFolderForm(string rootFolder, List<string> modelFiles)
        {
            var form = new Form
            {
                Text = $"Talledex RHINO2IFC — Folder batch ({modelFiles.Count} model(s) found)",
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = true,
                ClientSize = new Size(560, 480),
                MinimumSize = new Size(420, 320),
            };

            var lblFilter = new Label { Text = "Filter (file name):", Location = new Point(12, 12), Width = 200 };
            var txtFilter = new TextBox { Location = new Point(12, 32), Width = 536, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var clb = new CheckedListBox
            {
                Location = new Point(12, 60),
                Size = new Size(536, 288),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                CheckOnClick = true,
            };
            var lblStatus = new Label
            {
                Text = $"{modelFiles.Count} model(s) found in {rootFolder}",
                Location = new Point(12, 356),
                Size = new Size(536, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            var btnSelectAll = new Button { Text = "Check visible", Location = new Point(12, 400), Width = 130, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnDeselectAll = new Button { Text = "Uncheck visible", Location = new Point(148, 400), Width = 130, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnConvert = new Button { Text = "Convert selected", Location = new Point(12, 436), Width = 266, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnClose = new Button { Text = "Close", Location = new Point(448, 436), Width = 100, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            form.Controls.Add(lblFilter); form.Controls.Add(txtFilter); form.Controls.Add(clb);
            form.Controls.Add(lblStatus); form.Controls.Add(btnSelectAll); form.Controls.Add(btnDeselectAll); form.Controls.Add(btnConvert); form.Controls.Add(btnClose);
            form.CancelButton = btnClose;

            // Selección por ruta completa de archivo (se mantiene al refiltrar).
            var checkedByPath = new Dictionary<string, bool>();
            foreach (var f in modelFiles)
                checkedByPath[f] = true; // todo tildado por default

            Action refreshList = () =>
            {
                string filter = txtFilter.Text.Trim();
                clb.Items.Clear();
                foreach (var f in modelFiles)
                {
                    // The displayed name is the path relative to the root folder, with leading
                    // separators stripped. The filter matches against this relative path, not the
                    // full path.
                    string display = f.Length > rootFolder.Length ? f.Substring(rootFolder.Length).TrimStart('\\', '/') : f;
                    if (string.IsNullOrEmpty(filter) || display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        int idx = clb.Items.Add(new FolderBatchItem { FullPath = f, Display = display });
                        clb.SetItemChecked(idx, checkedByPath[f]);
                    }
                }
            };

            clb.ItemCheck += (s, e) =>
            {
                if (e.Index < 0 || e.Index >= clb.Items.Count) return;
                var item = (FolderBatchItem)clb.Items[e.Index];
                checkedByPath[item.FullPath] = (e.NewValue == CheckState.Checked);
            };
            txtFilter.TextChanged += (s, e) => refreshList();
            btnSelectAll.Click += (s, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++) { clb.SetItemChecked(i, true); checkedByPath[((FolderBatchItem)clb.Items[i]).FullPath] = true; }
            };
            btnDeselectAll.Click += (s, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++) { clb.SetItemChecked(i, false); checkedByPath[((FolderBatchItem)clb.Items[i]).FullPath] = false; }
            };

            btnConvert.Click += (s, e) =>
            {
                // Todos los tildados, también los que el filtro oculta.
                var selected = checkedByPath.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
                if (selected.Count == 0) { MessageBox.Show(form, "No model selected.", "Talledex RHINO2IFC"); return; }

                // Every input is disabled because DoEvents below pumps messages during the batch.
                // Without this, the user could refilter, edit checks, close the form or start a
                // second batch while one is running.
                btnConvert.Enabled = false;
                btnSelectAll.Enabled = false;
                btnDeselectAll.Enabled = false;
                txtFilter.Enabled = false;
                clb.Enabled = false;
                btnClose.Enabled = false;
                try
                {
                    int done = 0;
                    // done is counted in the callback, which runs once per model, including
                    // skipped and failed ones. The label therefore reaches selected.Count at the
                    // end.
                    RunBatchOnFiles(selected, out int totalCountOk, out int totalCountFail, msg =>
                    {
                        done++;
                        lblStatus.Text = $"{done}/{selected.Count} — {msg}";
                        lblStatus.Refresh();
                        Application.DoEvents();
                    });
                    MessageBox.Show(form, $"Done — {totalCountOk} ok, {totalCountFail} failure(s).", "Talledex RHINO2IFC");
                }
                finally
                {
                    btnConvert.Enabled = true;
                    btnSelectAll.Enabled = true;
                    btnDeselectAll.Enabled = true;
                    txtFilter.Enabled = true;
                    clb.Enabled = true;
                    btnClose.Enabled = true;
                }
            };

            refreshList();
            return form;
        }
        #endregion
    }
}
