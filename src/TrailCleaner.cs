/*
 * Starts the WinForms application and provides a canvas that scales an image to fit and overlays
 * the enabled trails of an analysis. Users can also drag out trails by hand. Callers drive the
 * canvas through its public Image, Result, ViewMode and DrawMode fields. Each manual line long
 * enough to count is raised through TrailDrawn.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace DNTrailCleaner
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions are shown in a message box instead of ending the application.
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "QUANEDEX TrailCleaner", MessageBoxButtons.OK, MessageBoxIcon.Error);
            MainForm form = new MainForm();
            // Command-line paths are added only after the form is shown, so the window exists
            // first.
            if (args.Length != 0) form.Shown += (s, e) => form.AddPaths(args);
            Application.Run(form);
        }
    }

    sealed class Document
    {
        public string Path, Root;
        public Analysis Result;
        public bool Valid;
        public Bitmap Image;
        public ListViewItem Row;
        public int Order;
    }

    public sealed class TrailCanvas : Control
    {
        public Bitmap Image;
        public Analysis Result;
        /// <summary>
        /// 0 shows the image alone, 2 draws trails in black, and any other value draws them in
        /// translucent red.
        /// </summary>
        public int ViewMode = 1;
        public bool DrawMode;
        public event Action<Trail> TrailDrawn;
        private RectangleF fit;
        private PointF? start, current;
        public TrailCanvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(18, 21, 27);
            Dock = DockStyle.Fill;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }
        public void ClearPreview()
        {
            // Ending the drag together with clearing Result keeps later mouse moves from
            // converting points against a null analysis.
            current = start = null; Capture = false; Image = null; Result = null; Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            if (Image == null)
            {
                using (var brush = new SolidBrush(Color.Silver))
                    graphics.DrawString("Bilddateien hinzufügen und analysieren", Font, brush, 28, 28);
                return;
            }
            // The margin is six pixels per side. An 812 by 612 client and a 1600 by 1200 image
            // give scale 0.5, an 800 by 600 rectangle.
            double scale = Math.Min((ClientSize.Width - 12.0) / Image.Width, (ClientSize.Height - 12.0) / Image.Height);
            fit = new RectangleF((float)((Width - Image.Width * scale) / 2), (float)((Height - Image.Height * scale) / 2), (float)(Image.Width * scale), (float)(Image.Height * scale));
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(Image, fit);
            if (Result == null) return;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (ViewMode != 0)
            {
                foreach (Trail trail in Result.Trails.Where(t => t.Enabled).SelectMany(t => t.MaskParts))
                {
                    var a = ToScreen(trail.X1, trail.Y1); var b = ToScreen(trail.X2, trail.Y2);
                    // The trail diameter is scaled from analysis width to screen, with a minimum
                    // of 0.8. Radius 3 at half scale gives 3 pixels.
                    float width = Math.Max(0.8f, (float)(2 * trail.Radius * fit.Width / Result.Width));
                    using (Pen pen = new Pen(ViewMode == 2 ? Color.Black : Color.FromArgb(155, 255, 64, 73), width))
                    { pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round; graphics.DrawLine(pen, a, b); }
                }
            }
            if (start != null && current != null)
                using (Pen pen = new Pen(Color.Gold, 2)) graphics.DrawLine(pen, ToScreen(start.Value.X, start.Value.Y), ToScreen(current.Value.X, current.Value.Y));
        }
        /// <summary>
        /// The .5 offset maps pixel centers. Both conversions scale by Result dimensions rather
        /// than the bitmap's and pass rows through Result.PreviewRow.
        /// </summary>
        private PointF ToScreen(double x, double y) { return new PointF(fit.Left + (float)((x + .5) / Result.Width * fit.Width), fit.Top + (float)((Result.PreviewRow(y) + .5) / Result.Height * fit.Height)); }
        private PointF ToImage(Point p) { return new PointF((p.X - fit.Left) / fit.Width * Result.Width - .5f, (float)Result.PreviewRow((p.Y - fit.Top) / fit.Height * Result.Height - .5f)); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Capture keeps the button release coming here even if the pointer leaves the control.
            if (DrawMode && Result != null && fit.Contains(e.Location) && e.Button == MouseButtons.Left) { start = ToImage(e.Location); current = start; Capture = true; Invalidate(); }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (start != null) { current = ToImage(e.Location); Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (start == null) return;
            PointF a = start.Value, b = ToImage(e.Location);
            current = start = null; Capture = false;
            // Distance is measured in image coordinates, so drags shorter than 8 image pixels are
            // dropped.
            if (Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2)) > 8 && TrailDrawn != null) TrailDrawn(new Trail { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Manual = true });
            Invalidate();
        }
    }
}
