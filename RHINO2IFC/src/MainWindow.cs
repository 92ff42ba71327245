/*
 * Builds the panel in code: seven buttons in two columns, each calling a Commands method when
 * clicked, then a progress bar and a read-only multiline log below them. While the form is open,
 * it routes the log lines and progress counts from Commands into those two controls by setting the
 * static LogSink and ProgressSink delegates. The FormClosed handler sets both back to null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rhino;

namespace RHINO2IFC
{
    /// <summary>
    /// The plug-in's panel (RHINO2IFCPanel): one button per job, the log of the commands run while it is open
    /// and the progress of the running export. Closing it unhooks <see cref="Commands.LogSink"/> and
    /// <see cref="Commands.ProgressSink"/>.
    /// </summary>
    public sealed class MainWindow : Form
    {
        private readonly TextBox _log;
        private readonly ProgressBar _progress;

        public MainWindow()
        {
            Text = "Talledex RHINO2IFC — Panel";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ClientSize = new Size(460, 460);
            MinimumSize = new Size(360, 360);

            // The document is read inside the lambda, so each click uses whichever document is
            // active at that moment, not the one that was active when the panel opened.
            AddButton("Export selection to IFC", 12, 12, () => Commands.ExportSelection(RhinoDoc.ActiveDoc));
            AddButton("Entity types…", 236, 12, () => Commands.ConfigureEntityTypes(RhinoDoc.ActiveDoc));
            AddButton("Batch export (files)…", 12, 48, Commands.ExportBatch);
            AddButton("Batch export (folder)…", 236, 48, Commands.ExportBatchFolder);
            AddButton("Mesh settings…", 12, 84, Commands.ShowConfig);
            AddButton("Licence", 236, 84, Commands.ShowLicense);
            AddButton("Import licence…", 12, 120, Commands.ImportLicense);

            _progress = new ProgressBar { Location = new Point(12, 160), Size = new Size(436, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _log = new TextBox
            {
                Location = new Point(12, 190),
                Size = new Size(436, 258),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
            };
            Controls.Add(_progress);
            Controls.Add(_log);

            // Each sink is a single static slot, so a later form that sets it takes it over from
            // this one.
            Commands.LogSink = line => _log.AppendText(line + Environment.NewLine);
            // Maximum is set first and Value is clamped to it, because ProgressBar throws when
            // Value falls outside Minimum..Maximum; a total of 0 becomes a one-step bar.
            Commands.ProgressSink = (done, total) =>
            {
                _progress.Maximum = Math.Max(total, 1);
                _progress.Value = Math.Min(done, _progress.Maximum);
            };
            FormClosed += (s, e) =>
            {
                Commands.LogSink = null;
                Commands.ProgressSink = null;
            };
        }

        private void AddButton(string text, int x, int y, Action run)
        {
            var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(212, 30) };
            button.Click += (s, e) => run();
            Controls.Add(button);
        }
    }
}
