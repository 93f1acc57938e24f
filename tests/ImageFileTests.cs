/*
 * Covers the readers behind ImageFiles.Open. Integer and float FITS with one or three channels
 * must read back exact values, and a BOTTOM-UP row order must set FlipPreviewRows. Corrupted FITS
 * headers or data must be refused, XISF blocks in every supported encoding must decode to the same
 * pixels, damaged XISF blocks must be rejected with a message naming the failed check, and an XISF
 * colour filter array must surface as a BAYERPAT card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DNTrailCleaner;
using Xunit;

namespace TrailCleaner.Tests
{
    public class ImageFileTests
    {
        readonly string folder = TestImages.NewFolder();

        FitsImage Open(string path) { return ImageFiles.Open(path, CancellationToken.None); }

        [Fact]
        public void ReadsUnsignedMonoAndFloatRgbFits()
        {
            // Values run from 0 to 63950 in steps of 50, so they must survive as unsigned 16-bit
            // data to compare equal.
            double[] pixels = Enumerable.Range(0, 40 * 32).Select(i => (double)(i * 50)).ToArray();
            FitsImage mono = Open(TestImages.WriteFits(Path.Combine(folder, "mono.fits"), 40, 32, pixels));
            Assert.Equal(new[] { 40, 32, 1 }, new[] { mono.Width, mono.Height, mono.Channels });
            Assert.Equal(pixels, Enumerable.Range(0, pixels.Length).Select(mono.Value));
            Assert.False(mono.FlipPreviewRows);

            // BITPIX -32 gives 32-bit float pixels: three channels of 32 × 33.
            var rgb = new FitsBuffer(32, 33, 3, -32, false, new Dictionary<string, string>());
            for (int i = 0; i < 32 * 33 * 3; i++)
            {
                byte[] value = BitConverter.GetBytes(i * 0.25f - 100);
                // Reversing turns the little-endian bytes BitConverter returns on common platforms
                // into the big-endian order FITS stores.
                Array.Reverse(value);
                value.CopyTo(rgb.Bytes, rgb.PixelOffset + 4 * i);
            }
            File.WriteAllBytes(Path.Combine(folder, "rgb.fit"), rgb.Bytes);
            FitsImage colour = Open(Path.Combine(folder, "rgb.fit"));
            Assert.Equal(3, colour.Channels);
            Assert.Equal(-100, colour.Value(0));
            // Channels are stored one plane after another, so index 2 × 32 × 33 + 5 = 2117 is
            // pixel 5 of the third channel: 2117 × 0.25 − 100 = 429.25.
            Assert.Equal(2 * 32 * 33 * 0.25 + 5 * 0.25 - 100, colour.Value(2 * 32 * 33 + 5));

            // 32-bit integers above 2^24 keep every digit.
            var wide = new FitsBuffer(32, 32, 1, 32, false, new Dictionary<string, string>());
            // Big-endian bytes 1, 0, 0, 1 form 2^24 + 1 = 16777217, a value a float cannot hold
            // exactly.
            new byte[] { 1, 0, 0, 1 }.CopyTo(wide.Bytes, wide.PixelOffset);
            File.WriteAllBytes(Path.Combine(folder, "wide.fits"), wide.Bytes);
            Assert.Equal(16777217, Open(Path.Combine(folder, "wide.fits")).Value(0));
        }

        [Fact]
        public void BottomUpRowOrderFlipsThePreview()
        {
            // Only the row-order card changes; the pixel data stays all zero.
            byte[] fits = TestImages.Patch(TestImages.Fits(32, 32, new double[32 * 32]), "ROWORDER= 'TOP-DOWN' ", "ROWORDER= 'BOTTOM-UP'");
            File.WriteAllBytes(Path.Combine(folder, "flip.fts"), fits);
            Assert.True(Open(Path.Combine(folder, "flip.fts")).FlipPreviewRows);
        }

        [Theory]
        [InlineData("no END card")]
        [InlineData("BITPIX 24")]
        [InlineData("16 pixels wide")]
        [InlineData("short data")]
        public void RefusesBrokenFits(string fault)
        {
            byte[] fits = TestImages.Fits(32, 32, new double[32 * 32]);
            switch (fault)
            {
                // Blanking the END card leaves a header with no end.
                case "no END card": TestImages.Patch(fits, "END" + new string(' ', 77), new string(' ', 80)); break;
                // 24 is not a BITPIX value the reader accepts.
                case "BITPIX 24": TestImages.Patch(fits, "BITPIX  =                   16", "BITPIX  =                   24"); break;
                // Claiming 16 columns no longer matches the data that follows.
                case "16 pixels wide": TestImages.Patch(fits, "NAXIS1  =                   32", "NAXIS1  =                   16"); break;
                // One 2880-byte header block plus 2000 data bytes falls short of the 32 × 32 × 2 =
                // 2048 bytes that 16-bit pixels need.
                case "short data": Array.Resize(ref fits, 2880 + 2000); break;
            }
            File.WriteAllBytes(Path.Combine(folder, "broken.fits"), fits);
            Assert.Throws<IOException>(() => Open(Path.Combine(folder, "broken.fits")));
        }

        /// <summary>
        /// Every case carries the same pixel block: raw, compressed with zlib, LZ4 or Zstandard,
        /// byte-shuffled with item size 2 before compression, or embedded as base64 inside the Data
        /// element, where block is null. Each compression attribute declares the 2048-byte
        /// uncompressed size.
        /// </summary>
        public static IEnumerable<object[]> XisfBlocks()
        {
            byte[] data = TestImages.XisfBytes;
            yield return new object[] { "uncompressed", "", "", data };
            yield return new object[] { "zlib", "compression=\"zlib:2048\"", "", TestImages.Zlib(data) };
            yield return new object[] { "lz4", "compression=\"lz4:2048\"", "", TestImages.Lz4(data, 128) };
            yield return new object[] { "byte-shuffled", "compression=\"zlib+sh:2048:2\"", "", TestImages.Zlib(TestImages.Shuffle(data, 2)) };
            yield return new object[] { "zstd", "compression=\"zstd:2048\"", "", TestImages.Zstd(data) };
            yield return new object[] { "zstd-shuffled", "compression=\"zstd+sh:2048:2\"", "", TestImages.Zstd(TestImages.Shuffle(data, 2)) };
            yield return new object[] { "embedded", "", "<Data encoding=\"base64\">" + Convert.ToBase64String(data) + "</Data>", null };
        }

        [Theory]
        [MemberData(nameof(XisfBlocks))]
        public void ReadsXisfBlocks(string name, string attributes, string content, byte[] block)
        {
            FitsImage image = Open(TestImages.WriteXisf(Path.Combine(folder, name + ".xisf"), attributes, content, block));
            Assert.Equal(TestImages.XisfPixels.Select(p => (double)p), Enumerable.Range(0, 32 * 32).Select(image.Value));
        }

        public static IEnumerable<object[]> BadXisfBlocks()
        {
            byte[] data = TestImages.XisfBytes, zstd = TestImages.Zstd(data);
            // The error text must name the failed check: the checksum, the declared size, or the
            // Zstandard decoder.
            yield return new object[] { "checksum=\"sha1:0000000000000000000000000000000000000000\"", data, "Prüfsumme" };
            // Declares and compresses only 2046 bytes, two fewer than the 2048 the 32 × 32 block
            // needs.
            yield return new object[] { "compression=\"zlib:2046\"", TestImages.Zlib(data.Take(2046).ToArray()), "Größe" };
            // Cutting the last four bytes leaves an incomplete Zstandard frame.
            yield return new object[] { "compression=\"zstd:2048\"", zstd.Take(zstd.Length - 4).ToArray(), "Zstandard" };
        }

        [Theory]
        [MemberData(nameof(BadXisfBlocks))]
        public void RefusesXisfBlocksThatDoNotCheck(string attributes, byte[] block, string message)
        {
            string path = TestImages.WriteXisf(Path.Combine(folder, "bad.xisf"), attributes, "", block);
            Assert.Contains(message, Assert.Throws<IOException>(() => Open(path)).Message);
        }

        [Fact]
        public void XisfColourFilterArrayBecomesBayerPattern()
        {
            // The 2 × 2 RGGB filter array must come out as the same pattern string in the FITS
            // header.
            string path = TestImages.WriteXisf(Path.Combine(folder, "cfa.xisf"), "", "<ColorFilterArray pattern=\"RGGB\" width=\"2\" height=\"2\"/>", TestImages.XisfBytes);
            FitsImage image = Open(path);
            Assert.Contains("BAYERPAT= 'RGGB'", Encoding.ASCII.GetString(image.Raw, 0, image.HeaderEnd));
        }
    }
}
