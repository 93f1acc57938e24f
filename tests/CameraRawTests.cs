/*
 * Checks that ImageFiles.Open reads camera raw files. A generated uncompressed mosaic saved under
 * a .nef name must come back as one channel, with its pattern and camera name written into the
 * FITS header and every pixel unchanged. A file of filler bytes must fail with an IOException
 * carrying the decoder's message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DNTrailCleaner;
using Xunit;

namespace TrailCleaner.Tests
{
    public class CameraRawTests
    {
        readonly string folder = TestImages.NewFolder();

        [Fact]
        public void ReadsAnUncompressedRawMosaic()
        {
            // Each value encodes its column (100 per step) and row (3 per step), so a shifted or
            // transposed read changes values; the largest is 1000 + 3900 + 105 = 5005.
            ushort[] pixels = Enumerable.Range(0, 40 * 36).Select(i => (ushort)(1000 + 100 * (i % 40) + 3 * (i / 40))).ToArray();
            string path = Path.Combine(folder, "mosaic.nef");
            File.WriteAllBytes(path, TestImages.Dng(40, 36, pixels, "Testwerk", "Kamera 7"));
            FitsImage image = ImageFiles.Open(path, CancellationToken.None);
            Assert.Equal(new[] { 40, 36, 1 }, new[] { image.Width, image.Height, image.Channels });
            string header = Encoding.ASCII.GetString(image.Raw, 0, image.HeaderEnd);
            Assert.Contains("BAYERPAT= 'RGGB'", header);
            // The two camera strings given to TestImages.Dng are expected joined by a single
            // space.
            Assert.Contains("INSTRUME= 'Testwerk Kamera 7'", header);
            Assert.Equal(pixels.Select(p => (double)p), Enumerable.Range(0, pixels.Length).Select(image.Value));
        }

        [Fact]
        public void GarbageRawCarriesLibRawsMessage()
        {
            string path = Path.Combine(folder, "garbage.cr2");
            // A deterministic byte pattern that is not a raw file of any kind.
            File.WriteAllBytes(path, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7 + 3)).ToArray());
            var error = Assert.Throws<IOException>(() => ImageFiles.Open(path, CancellationToken.None));
            Assert.Contains("LibRaw: Unsupported file format", error.Message);
        }
    }
}
