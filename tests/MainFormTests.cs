/*
 * Drives a real MainForm against a temporary folder holding one.fits, sub/two.fit, and a text file
 * that must be ignored. A WindowsFormsSynchronizationContext is installed before the form is
 * built, so awaits inside Analyze and Save resume on the test thread, and Wait pumps messages
 * until they finish. The tests cover adding paths, analysing including an unreadable file, drawing
 * and disabling trails, and saving masked copies, which must refuse changed sources and leave
 * existing files alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DNTrailCleaner;
using Xunit;

namespace TrailCleaner.Tests
{
    /// <summary>
    /// Runs the main window as Program.Main builds it; needs a display (xvfb-run).
    /// </summary>
    public sealed class MainFormTests : IDisposable
    {
        static readonly double[] SecondLine = { 700, 40, 100, 460 };
        readonly string folder = TestImages.NewFolder();
        readonly MainForm form;

        public MainFormTests()
        {
            // Without this context, the continuations in Analyze would not return to the thread
            // that owns the controls.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            TestImages.WriteFits(Path.Combine(folder, "one.fits"), 600, 400, TestImages.Sky(600, 400, 1, TestImages.TrailLine));
            TestImages.WriteFits(Path.Combine(folder, "sub", "two.fit"), 800, 500, TestImages.Sky(800, 500, 2, SecondLine));
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "keine Bilddatei");
            form = new MainForm();
            form.Show();
        }

        public void Dispose() { form.Close(); }

        /// <summary>Pumps the window's messages until the task has finished.</summary>
        static void Wait(Task task)
        {
            // DoEvents runs the continuations posted to the message queue; GetResult then rethrows
            // any exception from the task.
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
            task.GetAwaiter().GetResult();
        }

        void AddAndAnalyze()
        {
            form.AddPaths(new[] { folder });
            Wait(form.Analyze());
        }

        [Fact]
        public void AddsSupportedFilesBelowAFolderOnce()
        {
            // missing.fits counts as a skipped path and notes.txt is not a supported file, so
            // exactly the two images remain.
            form.AddPaths(new[] { folder, Path.Combine(folder, "missing.fits") });
            Assert.Equal(new[] { "one.fits", Path.Combine("sub", "two.fit") }, form.Documents.Select(MainForm.RelativePath));
            Assert.All(form.Documents, d => Assert.Equal(Path.GetFullPath(folder), d.Root));
            Assert.Equal(new[] { 0, 1 }, form.Documents.Select(d => d.Order));
            // Adding the folder again, and one of its files directly, must add nothing.
            form.AddPaths(new[] { folder, Path.Combine(folder, "one.fits") });
            Assert.Equal(2, form.Files.Items.Count);
        }

        [Fact]
        public void AnalysesEveryImageAndReportsUnreadableOnes()
        {
            // Sorts before one.fits, so it becomes Documents[0] in this test only.
            File.WriteAllText(Path.Combine(folder, "broken.fits"), "kein FITS");
            AddAndAnalyze();
            Document broken = form.Documents.Single(d => d.Path.EndsWith("broken.fits"));
            Assert.False(broken.Valid);
            Assert.Null(broken.Result);
            Assert.Equal("Keine unkomprimierte Standard-FITS-Datei.", broken.Row.SubItems[1].Text);
            foreach (var expected in new[] { Tuple.Create("one.fits", TestImages.TrailLine), Tuple.Create("two.fit", SecondLine) })
            {
                Document document = form.Documents.Single(d => d.Path.EndsWith(expected.Item1));
                Assert.True(document.Valid);
                Assert.True(TestImages.Follows(document.Result.Trails.Single(), expected.Item2));
                Assert.Equal(document.Result.PreviewWidth, document.Image.Width);
                Assert.Equal(document.Result.PreviewHeight, document.Image.Height);
            }
        }

        [Fact]
        public void DrawnTrailsAreAddedAndTrailsSwitchOff()
        {
            AddAndAnalyze();
            form.Files.Items[0].Selected = true;
            Analysis result = form.Documents[0].Result;
            Assert.Same(result, form.Canvas.Result);
            // Reads the TrailDrawn delegate by reflection and invokes it exactly as the canvas
            // does when the user finishes a drawing.
            var trailDrawn = (Action<Trail>)typeof(TrailCanvas).GetField("TrailDrawn", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form.Canvas);

            trailDrawn(new Trail { X1 = 100, Y1 = 300, X2 = 200, Y2 = 300, Manual = true });
            Assert.Equal(2, result.Trails.Count);
            // 3 is the default margin from MaskMargin, plus twice the analysis's Bin.
            Assert.Equal(3 + 2 * result.Bin, result.Trails[1].Radius);
            Assert.Equal(2, form.Trails.Items.Count);
            Assert.True(form.Trails.GetItemChecked(1));

            form.ExtendTrails.Checked = true;
            trailDrawn(new Trail { X1 = 100, Y1 = 300, X2 = 200, Y2 = 300, Manual = true });
            // With ExtendTrails on, the horizontal line is stretched across the 600-pixel width,
            // from −1 to 600.
            Assert.Equal(new[] { -1.0, 600 }, new[] { result.Trails[2].X1, result.Trails[2].X2 });

            // Unchecking the first list item must disable only that trail through ItemCheck.
            form.Trails.SetItemChecked(0, false);
            Assert.False(result.Trails[0].Enabled);
            Assert.True(result.Trails[1].Enabled);
        }
    
        static double[] Values(FitsImage image) { return Enumerable.Range(0, image.Width * image.Height).Select(image.Value).ToArray(); }

        [Fact]
        public void SavesMaskedCopiesBelowTheOutputFolder()
        {
            AddAndAnalyze();
            Document one = form.Documents[0], two = form.Documents[1];
            form.Files.Items[1].Selected = true;
            // two.fit is selected, so this disables its only trail and its copy must match the
            // source byte for byte.
            form.Trails.SetItemChecked(0, false);
            string output = Path.Combine(folder, "out");
            Wait(form.Save(output));

            double[] source = Values(ImageFiles.Open(one.Path, CancellationToken.None));
            double[] saved = Values(ImageFiles.Open(Path.Combine(output, "one.fits"), CancellationToken.None));
            // The mask must cover more than 3000 pixels, so the comparison below checks real
            // masked area.
            bool[] mask = FitsImage.RasterMask(600, 400, one.Result.Trails, CancellationToken.None);
            Assert.True(mask.Count(m => m) > 3000);
            // Without fill, masked pixels must be exactly 0 and every other pixel must equal the
            // source.
            Assert.Equal(0, Enumerable.Range(0, mask.Length).Count(i => saved[i] != (mask[i] ? 0 : source[i])));
            Assert.Equal(File.ReadAllBytes(two.Path), File.ReadAllBytes(Path.Combine(output, "sub", "two.fit")));

            form.FillBackground.Checked = true;
            Wait(form.Save(Path.Combine(folder, "filled")));
            double[] filled = Values(ImageFiles.Open(Path.Combine(folder, "filled", "one.fits"), CancellationToken.None));
            double[] masked = Enumerable.Range(0, mask.Length).Where(i => mask[i]).Select(i => filled[i]).OrderBy(v => v).ToArray();
            // With fill on, masked pixels take sky-like values: the median must lie within 990 to
            // 1010 and the smallest within 900 to 1100.
            Assert.InRange(masked[masked.Length / 2], 990, 1010);
            Assert.InRange(masked[0], 900, 1100);
        }

        [Fact]
        public void RefusesChangedSourcesAndExistingCopies()
        {
            AddAndAnalyze();
            string output = Path.Combine(folder, "out");
            // Rewriting one.fits with a different third argument to Sky changes its contents, so
            // the hash stored at analysis time no longer matches.
            TestImages.WriteFits(form.Documents[0].Path, 600, 400, TestImages.Sky(600, 400, 3, TestImages.TrailLine));
            Directory.CreateDirectory(Path.Combine(output, "sub"));
            // A file already at the destination must be left as it is, and the row must not report
            // a save.
            File.WriteAllText(Path.Combine(output, "sub", "two.fit"), "vorhanden");
            Wait(form.Save(output));

            Assert.Contains("geändert", form.Documents[0].Row.SubItems[1].Text);
            Assert.False(File.Exists(Path.Combine(output, "one.fits")));
            Assert.Equal("vorhanden", File.ReadAllText(Path.Combine(output, "sub", "two.fit")));
            Assert.DoesNotContain("Gespeichert", form.Documents[1].Row.SubItems[1].Text);
        }
    }
}
