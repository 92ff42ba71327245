/*
 * A borderless, always-on-top window of 640 by 400 that shows embedded images and closes itself
 * when its timer fires or when it is clicked. Any image missing from the assembly is simply left
 * out.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace RHINO2IFC
{
    public sealed class SplashForm : Form
    {
        private readonly Timer _timer;

        public SplashForm(TimeSpan duration)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 400);
            BackColor = Color.Black;
            ShowInTaskbar = false;
            TopMost = true;

            var logo = LoadEmbeddedImage("splash-logo.png");
            if (logo != null)
            {
                // The logo fills the width less a 32-pixel margin on each side, which is 576
                // pixels, and keeps its aspect ratio; a 1152 by 400 image, for example, gets a
                // scale of 0.5 and a height of 200.
                var maxWidth = ClientSize.Width - 64;
                var scale = (double)maxWidth / logo.Width;
                var height = (int)(logo.Height * scale);
                var pic = new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Location = new Point(32, 36),
                    Size = new Size(maxWidth, height),
                };
                Controls.Add(pic);
            }

            var mark = LoadEmbeddedImage("talledex-mark.png");
            if (mark != null)
            {
                const int markHeight = 40;
                // The mark is scaled to 40 pixels high and set 20 pixels in from the bottom-right
                // corner; a 120 by 80 image becomes 60 by 40 at (560, 340).
                var scale = (double)markHeight / mark.Height;
                var markWidth = (int)(mark.Width * scale);
                var pic = new PictureBox
                {
                    Image = mark,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Size = new Size(markWidth, markHeight),
                };
                pic.Location = new Point(ClientSize.Width - markWidth - 20, ClientSize.Height - markHeight - 20);
                Controls.Add(pic);
            }

            // A Windows Forms timer ticks on the UI thread, so the tick handler may close the
            // form; the timer is stopped first so that it fires only once.
            _timer = new Timer { Interval = (int)duration.TotalMilliseconds };
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                Close();
            };
            _timer.Start();

            Click += (s, e) => Close();
        }

        private static Image LoadEmbeddedImage(string logicalName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // The name must match the manifest resource name exactly; an unknown name gives a
                // null stream and no image.
                using (var stream = asm.GetManifestResourceStream(logicalName))
                {
                    if (stream == null) return null;
                    // An image read from a stream needs that stream for as long as it is drawn, so
                    // a copy that stands alone is kept.
                    using (var image = Image.FromStream(stream))
                        return new Bitmap(image);
                }
            }
            catch
            {
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not placed on the form, so it is disposed here.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
