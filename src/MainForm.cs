/*
 * Main window of a trail-masking tool. Chosen paths become Documents; Analyze runs
 * Detector.Analyze on each one in the background under a memory budget and builds a grey preview
 * bitmap. Save then writes masked copies using the trails the user left enabled. The file list,
 * the trail checklist and TrailCanvas all show the single selected Document, and ShowSelected
 * refreshes them whenever the selection or a result changes. Analyze and Save share the cancel
 * field through Begin and End, which disable the command buttons so only one job runs at a time.
 * Every row, status and result update happens on the UI thread after each background step is
 * awaited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DNTrailCleaner
{
    /// <summary>
    /// Each Document's Row is its ListView item, and that item's Tag points back to the Document,
    /// which is how Selected finds it again.
    /// </summary>
    sealed class MainForm : Form
    {
        /// <summary>
        /// Images are analysed side by side while the sum of their ImageFiles.EstimateBytes stays
        /// under this budget. One image always runs, however large.
        /// </summary>
        private const long MemoryBudget = 2L * 1024 * 1024 * 1024;
        private static readonly Settings Defaults = new Settings();
        /// <summary>
        /// Kept in the order paths were added; a Document's Order is its index in this list at the
        /// moment it was added.
        /// </summary>
        internal readonly List<Document> Documents = new List<Document>();
        internal readonly ListView Files = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        internal readonly CheckedListBox Trails = new CheckedListBox { Dock = DockStyle.Bottom, Height = 160, CheckOnClick = true, IntegralHeight = false };
        internal readonly TrailCanvas Canvas = new TrailCanvas();
        internal readonly NumericUpDown Sensitivity = new NumericUpDown { Minimum = 1, Maximum = 10, Value = Defaults.Sensitivity, Width = 50 };
        internal readonly NumericUpDown MinimumLength = new NumericUpDown { Minimum = 1, Maximum = 100000, Value = Settings.DefaultMinimumLength, Width = 70 };
        internal readonly NumericUpDown MaskMargin = new NumericUpDown { Minimum = 0, Maximum = 1000, Value = Defaults.Margin, Width = 60 };
        internal readonly CheckBox ExtendTrails = new CheckBox { Text = "Bis zum Bildrand verlängern", AutoSize = true };
        internal readonly ComboBox ViewMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        internal readonly CheckBox FillBackground = new CheckBox { Text = "Hintergrund füllen", AutoSize = true };
        internal readonly CheckBox DrawTrails = new CheckBox { Text = "Spur zeichnen", Appearance = Appearance.Button, AutoSize = true };
        private readonly Button addFiles = new Button { Text = "Dateien …", AutoSize = true };
        private readonly Button addFolder = new Button { Text = "Ordner …", AutoSize = true };
        private readonly Button analyze = new Button { Text = "Analysieren", AutoSize = true };
        private readonly Button save = new Button { Text = "Speichern …", AutoSize = true };
        private readonly Button cancelWork = new Button { Text = "Abbrechen", AutoSize = true, Enabled = false };
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel("Bereit");
        /// <summary>
        /// Non-null only between Begin and End, which is why the button and closing handlers use
        /// the null-conditional call.
        /// </summary>
        private CancellationTokenSource cancel;

        public MainForm()
        {
            Text = "QUANEDEX TrailCleaner";
            Size = new Size(1200, 800);
            Files.Columns.Add("Datei", 200);
            Files.Columns.Add("Status", 210);
            Files.SelectedIndexChanged += (s, e) => ShowSelected();
            ViewMode.Items.AddRange(new object[] { "Ohne Maske", "Maske rot", "Maske schwarz" });
            // The combo box is synced to the canvas's current mode before its handler is attached,
            // so this assignment does not trigger a repaint.
            ViewMode.SelectedIndex = Canvas.ViewMode;
            ViewMode.SelectedIndexChanged += (s, e) => { Canvas.ViewMode = ViewMode.SelectedIndex; Canvas.Invalidate(); };
            DrawTrails.CheckedChanged += (s, e) => Canvas.DrawMode = DrawTrails.Checked;
            Canvas.TrailDrawn += AddDrawnTrail;
            // ItemCheck fires before the box changes state, so e.NewValue is what gets copied into
            // the Trail. The list items are the Trail objects themselves.
            Trails.ItemCheck += (s, e) => { ((Trail)Trails.Items[e.Index]).Enabled = e.NewValue == CheckState.Checked; Canvas.Invalidate(); };
            addFiles.Click += (s, e) => ChooseFiles();
            addFolder.Click += (s, e) => ChooseFolder();
            analyze.Click += async (s, e) => await Analyze();
            save.Click += async (s, e) => await ChooseOutput();
            cancelWork.Click += (s, e) => cancel?.Cancel();
            // Closing the window cancels a running analysis or save through the same token the
            // background work observes.
            FormClosing += (s, e) => cancel?.Cancel();

            var commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            commands.Controls.AddRange(new Control[] {
                addFiles, addFolder, analyze, save, FillBackground, cancelWork,
                Caption("Empfindlichkeit"), Sensitivity, Caption("Mindestlänge (px)"), MinimumLength,
                Caption("Rand (px)"), MaskMargin, ExtendTrails, Caption("Ansicht"), ViewMode, DrawTrails });
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            split.Panel1.Controls.Add(Files);
            split.Panel1.Controls.Add(Trails);
            split.Panel2.Controls.Add(Canvas);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(status);
            // WinForms docks controls in reverse order of addition, so the status strip and the
            // command bar claim the bottom and top edges first and the split container fills what
            // is left. For the same reason, Trails (added after Files) docks at the bottom of
            // Panel1 and Files fills above it.
            Controls.Add(split);
            Controls.Add(commands);
            Controls.Add(statusStrip);
            split.SplitterDistance = 420;
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Padding = new Padding(8, 7, 0, 0) };
        }

        /// <summary>
        /// Null unless exactly one row is selected; with MultiSelect off, that means any selection.
        /// </summary>
        private Document Selected { get { return Files.SelectedItems.Count == 1 ? (Document)Files.SelectedItems[0].Tag : null; } }

        private void ChooseFiles()
        {
            // The same semicolon-joined list serves as both the visible filter text and the match
            // pattern.
            string patterns = ImageFiles.FitsPatterns + ";" + ImageFiles.OtherPatterns;
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "Bilddateien (" + patterns + ")|" + patterns })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
        }

        private void ChooseFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Ordner mit Bilddateien wählen" })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
        }

        /// <summary>
        /// A folder adds every supported file below it, a file adds itself. Other paths are
        /// skipped, and a path already listed is not added again.
        /// </summary>
        public void AddPaths(string[] paths)
        {
            // The status line reports how many documents were added and how many paths were
            // neither a folder nor a supported file. Duplicates count as neither.
            int added = 0, skipped = 0;
            foreach (string path in paths)
            {
                if (Directory.Exists(path))
                {
                    // The folder itself becomes Root, so files in subfolders keep their subfolder
                    // in RelativePath and in the output tree.
                    string root = Path.GetFullPath(path);
                    // Files are sorted case-insensitively by full path, so one.fits comes before
                    // sub/two.fit and gets the lower Order.
                    foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(ImageFiles.IsSupported).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                        if (Add(file, root)) added++;
                }
                else if (File.Exists(path) && ImageFiles.IsSupported(path))
                {
                    string file = Path.GetFullPath(path);
                    // A single file's Root is its own directory, so its relative path is just its
                    // file name.
                    if (Add(file, Path.GetDirectoryName(file))) added++;
                }
                else skipped++;
            }
            status.Text = added + " Bilder hinzugefügt" + (skipped > 0 ? ", " + skipped + " Pfade übersprungen" : "");
        }

        private bool Add(string path, string root)
        {
            // Duplicates are found by case-insensitive full path. A file first added through a
            // folder keeps that folder as its Root.
            if (Documents.Any(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase))) return false;
            var document = new Document { Path = path, Root = root, Order = Documents.Count };
            document.Row = new ListViewItem(new[] { RelativePath(document), "Bereit" }) { Tag = document };
            Documents.Add(document);
            Files.Items.Add(document.Row);
            return true;
        }

        internal static string RelativePath(Document document)
        {
            // For Root "C:\data" and Path "C:\data\sub\two.fit", the substring is "\sub\two.fit"
            // and trimming the separator leaves "sub\two.fit".
            return document.Path.Substring(document.Root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private Settings CurrentSettings()
        {
            // Read once on the UI thread, so changing the inputs during a run does not affect
            // images already queued.
            return new Settings { Sensitivity = (int)Sensitivity.Value, MinLength = (int)MinimumLength.Value, Margin = (int)MaskMargin.Value, Extend = ExtendTrails.Checked };
        }

        private CancellationTokenSource Begin()
        {
            // Disabling every command button keeps Analyze and Save from overlapping, since both
            // share this one field.
            cancel = new CancellationTokenSource();
            addFiles.Enabled = addFolder.Enabled = analyze.Enabled = save.Enabled = false;
            cancelWork.Enabled = true;
            return cancel;
        }

        private void End()
        {
            // Runs from the finally blocks of Analyze and Save, so the buttons come back even
            // after cancellation or an error.
            cancel.Dispose();
            cancel = null;
            addFiles.Enabled = addFolder.Enabled = analyze.Enabled = save.Enabled = true;
            cancelWork.Enabled = false;
        }

        /// <summary>
        /// Analyses every document in Order. Several run at once while their estimated memory fits
        /// the budget; results are taken over here, on the UI thread.
        /// </summary>
        internal async Task Analyze()
        {
            Settings settings = CurrentSettings();
            // The queue is a copy taken now; paths added while the analysis runs are not part of
            // it.
            List<Document> queue = Documents.OrderBy(d => d.Order).ToList();
            CancellationTokenSource source = Begin();
            var running = new Dictionary<Task, long>();
            long used = 0;
            int started = 0, finished = 0;
            foreach (Document document in queue)
            {
                // Every result is dropped first, so Save skips all documents until each is
                // analysed again and the canvas no longer shows stale trails.
                document.Result = null; document.Valid = false; document.Image = null;
                document.Row.SubItems[1].Text = "Wartet";
            }
            ShowSelected();
            // Runs on the UI thread until its first await, and its continuation returns there as
            // well. That makes the row updates and the finished counter safe without locks.
            async Task Run(Document document)
            {
                document.Row.SubItems[1].Text = "Analyse läuft …";
                try
                {
                    // Both the analysis and the preview bitmap are built on a pool thread; only
                    // the finished pair comes back to the UI thread.
                    var result = await Task.Run(() => { Analysis analysis = Detector.Analyze(document.Path, settings, source.Token); return Tuple.Create(analysis, PreviewBitmap(analysis)); });
                    document.Result = result.Item1; document.Image = result.Item2; document.Valid = true;
                    document.Row.SubItems[1].Text = "Spuren: " + result.Item1.Trails.Count;
                }
                catch (OperationCanceledException) { document.Row.SubItems[1].Text = "Abgebrochen"; }
                catch (Exception ex) { document.Row.SubItems[1].Text = ex.Message; }
                status.Text = "Analyse: " + ++finished + " von " + queue.Count + " Bildern fertig";
                // The visible document is refreshed only when the result that just arrived belongs
                // to it.
                if (document == Selected) ShowSelected();
            }
            try
            {
                for (; started < queue.Count && !source.IsCancellationRequested; started++)
                {
                    long bytes = ImageFiles.EstimateBytes(queue[started].Path);
                    // Waits for a running image to finish until the next one fits. For example,
                    // with three images estimated at 800 MiB each, two run together; the third
                    // needs 2400 MiB, which is over 2048 MiB, so it waits. If nothing is running,
                    // an image starts whatever its size.
                    while (running.Count > 0 && used + bytes > MemoryBudget)
                    {
                        // Frees the budget held by whichever image finished first, not necessarily
                        // the oldest one.
                        Task done = await Task.WhenAny(running.Keys);
                        used -= running[done];
                        running.Remove(done);
                    }
                    // Cancellation can arrive during the wait; this document is then not started
                    // and the finally block marks it as cancelled.
                    if (source.IsCancellationRequested) break;
                    used += bytes;
                    running.Add(Run(queue[started]), bytes);
                }
                // Because Run catches its own exceptions, this only waits for the analyses still
                // running, including those winding down after cancellation.
                await Task.WhenAll(running.Keys);
            }
            finally
            {
                // On normal completion started equals queue.Count and nothing is marked; after a
                // cancel, every document never handed to Run is marked.
                foreach (Document document in queue.Skip(started)) document.Row.SubItems[1].Text = "Abgebrochen";
                status.Text = source.IsCancellationRequested ? "Analyse abgebrochen" : "Analyse abgeschlossen";
                End();
            }
        }

        private async Task ChooseOutput()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Ausgabeordner für die maskierten Kopien wählen" })
                if (dialog.ShowDialog(this) == DialogResult.OK) await Save(dialog.SelectedPath);
        }

        /// <summary>
        /// Writes a masked copy of every valid document in Order below output, in the document's
        /// folder relative to its Root. A source that changed since its analysis is not written.
        /// </summary>
        internal async Task Save(string output)
        {
            // Read once, so toggling the box during a save does not change later files.
            bool fill = FillBackground.Checked;
            // Only documents with a current analysis are written; the others keep their existing
            // row text.
            List<Document> queue = Documents.Where(d => d.Valid).OrderBy(d => d.Order).ToList();
            CancellationTokenSource source = Begin();
            try
            {
                for (int i = 0; i < queue.Count && !source.IsCancellationRequested; i++)
                {
                    Document document = queue[i];
                    status.Text = "Speichern: " + (i + 1) + " von " + queue.Count;
                    string relative = RelativePath(document);
                    // For relative path "sub\two.fit", the copy goes to output\sub\two plus the
                    // extension ImageFiles.ExportExtension picks for the source.
                    string destination = Path.Combine(output, Path.GetDirectoryName(relative), Path.GetFileNameWithoutExtension(relative) + ImageFiles.ExportExtension(document.Path));
                    try
                    {
                        long masked = await Task.Run(() =>
                        {
                            // The source is read again here because the analysis keeps only a
                            // preview and the trails, not the full pixels.
                            FitsImage fits = ImageFiles.Open(document.Path, source.Token, true);
                            // The hash of the freshly read file must equal the one stored at
                            // analysis time. A mismatch becomes an IOException, and that message
                            // is the row's status.
                            if (fits.Hash() != document.Result.Hash) throw new IOException("Die Datei wurde seit der Analyse geändert und wird nicht gespeichert.");
                            // Only the returned count of masked pixels is shown in the row.
                            return fits.SaveMasked(destination, document.Result.Trails, fill, source.Token);
                        });
                        document.Row.SubItems[1].Text = "Gespeichert, " + masked + " Pixel maskiert";
                    }
                    catch (OperationCanceledException) { document.Row.SubItems[1].Text = "Abgebrochen"; }
                    catch (Exception ex) { document.Row.SubItems[1].Text = ex.Message; }
                }
            }
            finally
            {
                status.Text = source.IsCancellationRequested ? "Speichern abgebrochen" : "Speichern abgeschlossen";
                End();
            }
        }

        /// <summary>
        /// Grey levels are stretched between the 0.5 and 99.5 percentiles of the finite preview
        /// values; NaN stays black. Rows are placed as TrailCanvas maps trails.
        /// </summary>
        internal static Bitmap PreviewBitmap(Analysis analysis)
        {
            int width = analysis.PreviewWidth, height = analysis.PreviewHeight;
            // NaN and other non-finite values are excluded from the sort, so they cannot move the
            // percentiles.
            float[] sorted = analysis.Preview.Where(v => FitsImage.Finite(v)).ToArray();
            Array.Sort(sorted);
            // With 1000 finite values, low is sorted[4] and high is sorted[994]. With none, the
            // range 0 to 1 is used instead.
            double low = sorted.Length == 0 ? 0 : sorted[(int)(0.005 * (sorted.Length - 1))];
            double high = sorted.Length == 0 ? 1 : sorted[(int)(0.995 * (sorted.Length - 1))];
            // A flat image (high equal to low) gets scale 0, which turns every finite pixel black
            // rather than dividing by zero.
            double scale = high > low ? 255 / (high - low) : 0;
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // The buffer is one full stride, padding included, so each Marshal.Copy fills a whole
            // bitmap row; only the first 3 × width bytes are written.
            byte[] line = new byte[data.Stride];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float value = analysis.Preview[y * width + x];
                    // Values below low clamp to 0 and values above high clamp to 255 before the
                    // cast to byte.
                    byte grey = FitsImage.Finite(value) ? (byte)Math.Max(0, Math.Min(255, (value - low) * scale)) : (byte)0;
                    line[3 * x] = line[3 * x + 1] = line[3 * x + 2] = grey;
                }
                // Row placement comes from ImageFiles.PreviewRow with the analysis's flip flag, so
                // a bottom-up source is written in reverse row order.
                int row = (int)ImageFiles.PreviewRow(y, height, analysis.FlipPreviewRows);
                System.Runtime.InteropServices.Marshal.Copy(line, 0, data.Scan0 + row * data.Stride, data.Stride);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private void ShowSelected()
        {
            Document document = Selected;
            Trails.Items.Clear();
            // With no selection, or with the selected document not analysed or failed, the canvas
            // is emptied along with the trail list.
            if (document == null || document.Result == null) { Canvas.ClearPreview(); return; }
            Canvas.Image = document.Image;
            Canvas.Result = document.Result;
            Canvas.Invalidate();
            // Adding with the trail's own state fires ItemCheck, which writes that same value back
            // into the Trail.
            foreach (Trail trail in document.Result.Trails) Trails.SetItemChecked(Trails.Items.Add(trail), trail.Enabled);
        }

        /// <summary>
        /// A drawn trail gets the width that Detector gives a run without a measured edge.
        /// </summary>
        private void AddDrawnTrail(Trail trail)
        {
            Document document = Selected;
            // A trail drawn while no analysed document is selected is dropped.
            if (document == null || document.Result == null) return;
            // With the margin input at 3 and Bin 2, the radius is 3 + 2 × 2 = 7.
            trail.Radius = (double)MaskMargin.Value + 2 * document.Result.Bin;
            // Extension uses the analysed image's full width and height, not the preview size.
            if (ExtendTrails.Checked) Detector.Extend(trail, document.Result.Width, document.Result.Height);
            // The trail joins the analysis itself, so Save masks it and reselecting the document
            // lists it again.
            document.Result.Trails.Add(trail);
            Trails.SetItemChecked(Trails.Items.Add(trail), trail.Enabled);
            Canvas.Invalidate();
        }
    }
}
