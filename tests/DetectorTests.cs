/*
 * Runs Detector.Analyze with default Settings on two 600 × 400 synthetic skies built with the same
 * arguments, one with TrailLine drawn in. It expects exactly one trail following that line in the
 * first image and none in the second.
 */
using System.IO;
using System.Threading;
using DNTrailCleaner;
using Xunit;

namespace TrailCleaner.Tests
{
    public class DetectorTests
    {
        [Fact]
        public void FindsTheTrailAndNothingWithoutIt()
        {
            string folder = TestImages.NewFolder();
            string withTrail = TestImages.WriteFits(Path.Combine(folder, "trail.fits"), 600, 400, TestImages.Sky(600, 400, 1, TestImages.TrailLine));
            string without = TestImages.WriteFits(Path.Combine(folder, "plain.fits"), 600, 400, TestImages.Sky(600, 400, 1));

            Analysis analysis = Detector.Analyze(withTrail, new Settings(), CancellationToken.None);
            Assert.Single(analysis.Trails);
            Assert.True(TestImages.Follows(analysis.Trails[0], TestImages.TrailLine));
            Assert.Empty(Detector.Analyze(without, new Settings(), CancellationToken.None).Trails);
        }
    }
}
