/*
 * Builds the input files and images the tests read, as byte arrays or as files on disk. FITS data
 * goes through the program's FitsBuffer, while the XISF container, the zlib, zstd and LZ4
 * payloads, byte shuffling and a DNG-structured TIFF are put together byte by byte here. Sky draws
 * a seeded synthetic field and can add a trail along a segment such as TrailLine, and Follows
 * checks a detected Trail against that same segment. The XISF helpers share XisfPixels and
 * XisfBytes, so compressed blocks and expected values come from one source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DNTrailCleaner;

namespace TrailCleaner.Tests
{
    /// <summary>
    /// Makes the files the tests read: FITS through the program's own FitsBuffer, XISF, a minimal
    /// DNG-structured camera raw file, and a synthetic sky of noise, stars and a straight trail.
    /// </summary>
    static class TestImages
    {
        internal static string NewFolder()
        {
            // The "N" format gives a GUID with no hyphens, so each call gets a fresh folder;
            // nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "trailcleaner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>16-bit unsigned mono FITS (BZERO 32768).</summary>
        internal static byte[] Fits(int width, int height, double[] pixels)
        {
            var fits = new FitsBuffer(width, height, 1, 16, true, new Dictionary<string, string>());
            for (int i = 0; i < width * height; i++)
            {
                // Values are clamped to 0..65535, rounded, then offset by -32768 and written
                // big-endian at PixelOffset. For example, 1000 gives -31768, which is written as
                // the bytes 0x83, 0xE8.
                int stored = (int)Math.Round(Math.Max(0, Math.Min(65535, pixels[i]))) - 32768;
                fits.Bytes[fits.PixelOffset + 2 * i] = (byte)(stored >> 8);
                fits.Bytes[fits.PixelOffset + 2 * i + 1] = (byte)stored;
            }
            return fits.Bytes;
        }

        internal static string WriteFits(string path, int width, int height, double[] pixels)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Fits(width, height, pixels));
            return path;
        }

        /// <summary>
        /// Replaces text of the same length in a FITS header.
        /// </summary>
        internal static byte[] Patch(byte[] fits, string text, string replacement)
        {
            // Only the first 2880-byte header block is searched. If the text is absent, IndexOf
            // returns -1 and GetBytes throws. The array passed in is changed in place and also
            // returned.
            string header = Encoding.ASCII.GetString(fits, 0, 2880);
            int at = header.IndexOf(text, StringComparison.Ordinal);
            Encoding.ASCII.GetBytes(replacement, 0, replacement.Length, fits, at);
            return fits;
        }

        /// <summary>
        /// Ends as x1, y1, x2, y2, in the order Sky and Follows read them.
        /// </summary>
        internal static double[] TrailLine = { 60, 80, 540, 330 };

        /// <summary>
        /// Background 1000 with Gaussian noise of sigma 10, 40 stars, and when line is given a
        /// trail 80 above the background with a Gaussian profile of sigma 1.5 from (x1, y1) to
        /// (x2, y2).
        /// </summary>
        internal static double[] Sky(int width, int height, int seed, double[] line = null)
        {
            var random = new Random(seed);
            var pixels = new double[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = 1000 + 10 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            for (int star = 0; star < 40; star++)
            {
                // Centres are integers at least 10 pixels from each edge, so the 17 x 17 patch
                // stays inside the image. Width and height must be at least 20 for Random.Next to
                // accept its bounds.
                double sx = random.Next(10, width - 10), sy = random.Next(10, height - 10), peak = 300 + 3000 * random.NextDouble();
                for (int y = (int)sy - 8; y <= sy + 8; y++)
                    for (int x = (int)sx - 8; x <= sx + 8; x++)
                        pixels[y * width + x] += peak * Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / (2 * 1.6 * 1.6));
            }
            if (line == null) return pixels;
            double dx = line[2] - line[0], dy = line[3] - line[1], length = Math.Sqrt(dx * dx + dy * dy);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // t is the pixel's projection along the segment, from 0 at the start to 1 at
                    // the end. distance is the perpendicular distance, taken from the cross
                    // product. Pixels past either end get nothing, so the trail ends flat.
                    double t = ((x - line[0]) * dx + (y - line[1]) * dy) / (length * length);
                    double distance = Math.Abs((x - line[0]) * dy - (y - line[1]) * dx) / length;
                    // On the line the pixel gains 80; at a distance of 1.5 it gains about 48.5. By
                    // the cutoff of 8, the gain is negligible.
                    if (t >= 0 && t <= 1 && distance < 8) pixels[y * width + x] += 80 * Math.Exp(-distance * distance / (2 * 1.5 * 1.5));
                }
            return pixels;
        }

        /// <summary>True when the trail's ends lie within tolerance of the line's, in either order.</summary>
        internal static bool Follows(Trail trail, double[] line, double tolerance = 6)
        {
            Func<double, double, double, double, double> distance = (ax, ay, bx, by) => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
            // The larger of the two endpoint errors must be under tolerance, either with the ends
            // matched directly or with them swapped.
            return Math.Max(distance(trail.X1, trail.Y1, line[0], line[1]), distance(trail.X2, trail.Y2, line[2], line[3])) < tolerance ||
                   Math.Max(distance(trail.X2, trail.Y2, line[0], line[1]), distance(trail.X1, trail.Y1, line[2], line[3])) < tolerance;
        }

        /// <summary>
        /// 32 x 32 UInt16 pixels, little-endian. Rows repeat every two, so an LZ4 match can copy
        /// them.
        /// </summary>
        internal static ushort[] XisfPixels = Enumerable.Range(0, 32 * 32).Select(i => (ushort)(1000 * (i % 32) + 7 * (i / 32 % 2))).ToArray();
        /// <summary>
        /// BitConverter uses the machine's byte order.
        /// </summary>
        internal static byte[] XisfBytes = XisfPixels.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// A monolithic XISF file of a 32 x 32 UInt16 mono image. With a block, the block is
        /// attached at offset 4096.
        /// </summary>
        internal static string WriteXisf(string path, string attributes, string content, byte[] block)
        {
            // With a block, location gives its position and its length. Without one, the pixel
            // data has to come in through content.
            string location = block == null ? "embedded" : "attachment:4096:" + block.Length;
            byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><xisf version=\"1.0\"><Image geometry=\"32:32:1\" sampleFormat=\"UInt16\" colorSpace=\"Gray\" location=\"" +
                location + "\" " + attributes + ">" + content + "</Image></xisf>");
            // The XML starts at byte 16 and must fit below 4096, that is in at most 4080 bytes.
            var file = new byte[4096 + (block == null ? 0 : block.Length)];
            Encoding.ASCII.GetBytes("XISF0100", 0, 8, file, 0);
            // Byte 8 holds the XML length as a 4-byte integer. Bytes 12 to 15 are left zero.
            BitConverter.GetBytes(xml.Length).CopyTo(file, 8);
            xml.CopyTo(file, 16);
            block?.CopyTo(file, 4096);
            File.WriteAllBytes(path, file);
            return path;
        }

        internal static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            // The zlib header: 0x78 is deflate with a 32K window, and 0x789C is a multiple of 31,
            // as the format's check requires.
            output.WriteByte(0x78); output.WriteByte(0x9C);
            // Disposing the stream writes the final deflate block. leaveOpen keeps output usable,
            // so the Adler-32 trailer is written after the compressed data.
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
            uint s1 = 1, s2 = 0;
            // Adler-32 over the uncompressed data, written big-endian. For the single byte 1, s1 =
            // 2 and s2 = 2, giving 0x00020002.
            foreach (byte b in data) { s1 = (s1 + b) % 65521; s2 = (s2 + s1) % 65521; }
            uint adler = (s2 << 16) | s1;
            output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            return output.ToArray();
        }

        [DllImport("libzstd.so.1")]
        static extern UIntPtr ZSTD_compress(byte[] destination, UIntPtr capacity, byte[] source, UIntPtr size, int level);

        /// <summary>Compresses with the machine's libzstd.</summary>
        internal static byte[] Zstd(byte[] data)
        {
            var output = new byte[data.Length + 1024];
            // The array is trimmed to the size ZSTD_compress returns, compressing at level 3.
            Array.Resize(ref output, (int)ZSTD_compress(output, (UIntPtr)output.Length, data, (UIntPtr)data.Length, 3));
            return output;
        }

        /// <summary>
        /// A raw LZ4 block: the first period bytes as literals, one match at that distance up to
        /// the last 16 bytes, and those as literals.
        /// </summary>
        internal static byte[] Lz4(byte[] data, int period)
        {
            var output = new List<byte>();
            // Writes an LZ4 length extension: a 255 for every full 255, then the remainder.
            Action<int> length = n => { for (; n >= 255; n -= 255) output.Add(255); output.Add((byte)n); };
            // The token 0xFF holds 15 literals and a match of 15 + 4, and each extends. period
            // must be at least 15.
            output.Add(0xFF); length(period - 15); output.AddRange(data.Take(period));
            // A 2-byte little-endian offset equal to period. The match covers data.Length - period
            // - 16 bytes, at least 19. For XisfBytes with a period of 128, it covers 1904 bytes:
            // seven 255s and then 100.
            output.Add((byte)period); output.Add((byte)(period >> 8)); length(data.Length - period - 16 - 4 - 15);
            // The final sequence has no match. Its 16 literals keep it at least 12 bytes from the
            // end, as the format requires.
            output.Add(0xF0); length(1); output.AddRange(data.Skip(data.Length - 16));
            return output.ToArray();
        }

        /// <summary>
        /// A minimal uncompressed DNG-structured TIFF: 16-bit samples, a 2 x 2 RGGB colour filter
        /// array, Make and Model.
        /// </summary>
        internal static byte[] Dng(int width, int height, ushort[] pixels, string make, string model)
        {
            // A SortedDictionary keeps the IFD entries in ascending tag order, as TIFF requires.
            // Types: 1 BYTE, 2 ASCII, 3 SHORT, 4 LONG.
            var tags = new SortedDictionary<int, Tuple<int, int, byte[]>>();
            Action<int, int, int, byte[]> add = (tag, type, count, value) => tags[tag] = Tuple.Create(type, count, value);
            Func<int, byte[]> word = v => BitConverter.GetBytes((ushort)v);
            Func<string, byte[]> ascii = text => Encoding.ASCII.GetBytes(text + "\0");
            add(254, 4, 1, BitConverter.GetBytes(0)); add(256, 4, 1, BitConverter.GetBytes(width)); add(257, 4, 1, BitConverter.GetBytes(height));
            add(258, 3, 1, word(16)); add(259, 3, 1, word(1)); add(262, 3, 1, word(32803));
            add(271, 2, make.Length + 1, ascii(make)); add(272, 2, model.Length + 1, ascii(model));
            // The StripOffsets entry (273) starts as a placeholder, so tags.Count already includes
            // it when the data offsets are computed.
            add(273, 4, 1, null); add(277, 3, 1, word(1)); add(278, 4, 1, BitConverter.GetBytes(height));
            add(279, 4, 1, BitConverter.GetBytes(2 * pixels.Length)); add(284, 3, 1, word(1));
            add(33421, 3, 2, word(2).Concat(word(2)).ToArray()); add(33422, 1, 4, new byte[] { 0, 1, 1, 2 });
            add(50706, 1, 4, new byte[] { 1, 4, 0, 0 }); add(50708, 2, model.Length + 1, ascii(model));
            // extra is where the out-of-line values begin: 8 header bytes, then the entry count,
            // 12 bytes per entry and the next-IFD link. With 17 tags that is 218. Values longer
            // than 4 bytes follow there, each padded to an even length, and the pixels start after
            // them.
            int extra = 8 + 2 + 12 * tags.Count + 4, strip = extra + tags.Values.Where(t => t.Item3 != null && t.Item3.Length > 4).Sum(t => (t.Item3.Length + 1) & ~1);
            tags[273] = Tuple.Create(4, 1, BitConverter.GetBytes(strip));
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            // "II*\0" marks a little-endian TIFF; the first IFD is at offset 8.
            writer.Write(Encoding.ASCII.GetBytes("II*\0")); writer.Write(8); writer.Write((ushort)tags.Count);
            var data = new List<byte>();
            foreach (var tag in tags)
            {
                writer.Write((ushort)tag.Key); writer.Write((ushort)tag.Value.Item1); writer.Write(tag.Value.Item2);
                byte[] value = tag.Value.Item3;
                // Values of up to 4 bytes sit in the entry itself, zero-padded. Longer ones are
                // appended in key order with the same padding used for strip, so their offsets
                // match.
                if (value.Length <= 4) writer.Write(value.Concat(new byte[4 - value.Length]).ToArray());
                else { writer.Write(extra + data.Count); data.AddRange(value); if (value.Length % 2 == 1) data.Add(0); }
            }
            // A zero next-IFD link ends the chain. The pixels follow as one little-endian strip,
            // and pixels.Length should equal width x height to match StripByteCounts.
            writer.Write(0); writer.Write(data.ToArray());
            foreach (ushort pixel in pixels) writer.Write(pixel);
            return output.ToArray();
        }

        /// <summary>Byte shuffling: byte j of item i goes to j x items + i.</summary>
        internal static byte[] Shuffle(byte[] data, int itemSize)
        {
            int items = data.Length / itemSize;
            var result = new byte[data.Length];
            for (int i = 0; i < items; i++)
                for (int j = 0; j < itemSize; j++) result[j * items + i] = data[i * itemSize + j];
            return result;
        }
    }
}
