/*
 * Loads an uncompressed FITS image into memory, reduces it to a binned preview for trail analysis,
 * and writes a copy in which the enabled trails are blanked or filled with local background.
 * FitsImage validates the header once in its constructor and keeps the whole file in Raw. The
 * masking path, from SaveMasked through RasterMask to zero or background writes, edits Raw in
 * place before saving, so the object holds masked data afterwards. Settings turns one sensitivity
 * value into detection thresholds, and Trail and Analysis carry detected geometry and preview
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace DNTrailCleaner
{
    /// <summary>
    /// Sizes parallel work: the worker count is the processor count clamped to 1..13, so 4 cores
    /// give 4 workers and 32 cores give 13.
    /// </summary>
    static class AnalysisThreads
    {
        internal static int ImageWorkers { get { return Math.Max(1, Math.Min(13, Environment.ProcessorCount)); } }
        internal static ParallelOptions Options(CancellationToken token, int workers)
        {
            return new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = workers };
        }
    }

    /// <summary>
    /// Detection tuning. Every derived property below depends only on Sensitivity, through
    /// Conservatism.
    /// </summary>
    public sealed class Settings
    {
        public int Sensitivity = 6;
        public int MinLength = DefaultMinimumLength;
        public int Margin = 3;
        public bool Extend;


        public const int DefaultMinimumLength = 100;
        /// <summary>
        /// Sensitivity is clamped to 1..10 and mapped to 0..1: Sensitivity 10 gives 0 (least
        /// conservative) and Sensitivity 1 gives 1. The default of 6 gives 4/9 ≈ 0.444.
        /// </summary>
        public double Conservatism { get { return (10 - Math.Max(1, Math.Min(10, Sensitivity))) / 9.0; } }
        /// <summary>
        /// Grows from 1.4 at Conservatism 0 to 8.0 at Conservatism 1, with a curve that stays low
        /// for mid values. The default 0.444 gives 0.444^1.8 ≈ 0.232, so Threshold ≈ 1.4 + 1.53 ≈
        /// 2.93.
        /// </summary>
        public double Threshold { get { return 1.4 + 6.6 * Math.Pow(Conservatism, 1.8); } }
        /// <summary>
        /// Each of these moves linearly between its value at Sensitivity 10 and at Sensitivity 1.
        /// For example, EvidenceMean goes from 0.20 to 0.85 (≈ 0.49 at the default), and WidthSigma
        /// goes from 2.5 to 6.0.
        /// </summary>
        public double EvidenceMean { get { return 0.20 + 0.65 * Conservatism; } }
        public double EvidenceFraction { get { return 0.025 + 0.100 * Conservatism; } }
        public double EvidenceLevel { get { return 1.50 + 1.50 * Conservatism; } }
        public double WidthSigma { get { return 2.5 + 3.5 * Conservatism; } }
        public double NearbyThreshold { get { return 0.8 + Conservatism; } }
    }

    /// <summary>
    /// A detected or manual trail.  Radius is the half-width of the masked
    /// capsule around the line from (X1, Y1) to (X2, Y2).
    /// </summary>
    public sealed class Trail
    {
        public double X1, Y1, X2, Y2; public double Radius; public bool Manual; public int Support, VisibleSections;
        public bool Enabled = true;
        internal bool StableRidge;
        internal double CoreSignal;
        internal bool Saturated;

        /// <summary>
        /// Optional independent, connected mask sections. Null means that the
        /// endpoint capsule itself is the complete mask. Segments are geometry
        /// attached to their parent for FITS masking, not extra visible rows.
        /// </summary>
        public List<Trail> Segments;
        /// <summary>
        /// With Segments null the trail masks itself. Otherwise only the segments are masked, never
        /// the parent's own endpoints, and an empty list masks nothing.
        /// </summary>
        public IEnumerable<Trail> MaskParts { get { if (Segments == null) yield return this; else foreach (Trail part in Segments) yield return part; } }

        /// <summary>
        /// MemberwiseClone is shallow, so a clone shares the same Segments list object with the
        /// original.
        /// </summary>
        public Trail Clone() { return (Trail)MemberwiseClone(); }
        public override string ToString()
        {
            // The width label is built from diameters over all mask parts. Radii 3.2 and 4.1 give
            // "6–8". A spread below 0.5 px in radius shows only the smaller diameter.
            double minimum = MaskParts.Min(t => t.Radius), maximum = MaskParts.Max(t => t.Radius);
            string width = (minimum * 2).ToString("0", CultureInfo.InvariantCulture);
            if (maximum - minimum >= 0.5) width += "–" + (maximum * 2).ToString("0", CultureInfo.InvariantCulture);
            return (Manual ? "Manuell" : "Erkannt") + (VisibleSections > 1 ? " · " + VisibleSections + " Abschnitte" : "") +
                   "  |  Breite " + width + " px";
        }
    }

    /// <summary>
    /// Result of analysing the binned preview. Bin is the factor between preview and image pixels,
    /// and Trails holds image-space geometry.
    /// </summary>
    public sealed class Analysis
    {
        public int Width, Height, Bin, PreviewWidth, PreviewHeight;
        public float[] Preview;
        public string Hash;
        public double Noise;
        public List<Trail> Trails = new List<Trail>();

        public bool FlipPreviewRows;
        /// <summary>
        /// Forwards the full image height and the ROWORDER flag, so row conversion depends on
        /// FlipPreviewRows being set from the image.
        /// </summary>
        public double PreviewRow(double row) { return ImageFiles.PreviewRow(row, Height, FlipPreviewRows); }
    }

    /// <summary>
    /// Holds the complete file in Raw, including the header. Samples are decoded big-endian on each
    /// read. All writes (masking, fill, header card edits) go into the same array.
    /// </summary>
    public sealed class FitsImage
    {
        public readonly byte[] Raw;
        public readonly int Width, Height, Channels, Bitpix, DataOffset, BytesPerPixel, HeaderEnd;
        public readonly double BScale, BZero;
        public readonly string FilePath;
        public readonly bool FlipPreviewRows;
        readonly long? blankSample;
        readonly string sourceHash;
        readonly double[] bayerOffsets;

        /// <summary>
        /// No precomputed hash is passed, so Hash() computes SHA-256 over Raw when called.
        /// </summary>
        public FitsImage(string path) : this(path, ReadFits(path), null) { }

        static byte[] ReadFits(string path)
        {
            FileInfo file = new FileInfo(path);
            // Files over 1,800,000,000 bytes are rejected before any bytes are read.
            if (file.Length > 1800000000L) throw new IOException("Die FITS-Datei überschreitet die Größenbegrenzung von 1,8 GB.");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Accepts bytes already in memory and an optional hash, which Hash() returns in place of
        /// computing one.
        /// </summary>
        internal FitsImage(string path, byte[] bytes, string sourceHash)
        {
            FilePath = path; this.sourceHash = sourceHash; Raw = bytes;
            // A valid file has at least one 2880-byte block and starts with the SIMPLE keyword
            // padded to eight characters.
            if (Raw.Length < 2880 || Encoding.ASCII.GetString(Raw, 0, 8) != "SIMPLE  ") throw new IOException("Keine unkomprimierte Standard-FITS-Datei.");
            Dictionary<string, string> header = new Dictionary<string, string>();
            int end = -1;
            // Scans 80-character cards until END, looking at most 8 MiB into the file. Only cards
            // with '=' in column 9 are kept. Their value is the text after column 10 up to the
            // first '/', trimmed and with quotes stripped. A later duplicate key overwrites an
            // earlier one.
            for (int offset = 0; offset + 80 <= Raw.Length && offset < 8 * 1024 * 1024; offset += 80)
            {
                string card = Encoding.ASCII.GetString(Raw, offset, 80);
                string key = card.Substring(0, 8).Trim();
                if (key == "END") { end = offset; break; }
                if (card[8] == '=') header[key] = card.Substring(10).Split('/')[0].Trim().Trim('\'');
            }
            if (end < 0) throw new IOException("FITS-Header ohne END-Karte.");
            HeaderEnd = end;
            // Data starts at the next 2880-byte boundary after the END card. END at offset 2800
            // gives (2880+2879)/2880*2880 = 2880. END at 2880 gives 5760.
            DataOffset = (end + 80 + 2879) / 2880 * 2880;
            Bitpix = (int)Number(header, "BITPIX", 0);
            int axes = (int)Number(header, "NAXIS", 0);
            string rowOrder;
            FlipPreviewRows = header.TryGetValue("ROWORDER", out rowOrder) && string.Equals(rowOrder.Trim(), "BOTTOM-UP", StringComparison.OrdinalIgnoreCase);
            Width = (int)Number(header, "NAXIS1", 0); Height = (int)Number(header, "NAXIS2", 0);
            // NAXIS3 counts channels only for a three-axis image. Two-axis images are
            // single-channel.
            Channels = axes == 3 ? (int)Number(header, "NAXIS3", 0) : 1;
            if (axes != 2 && axes != 3 || Width < 32 || Height < 32 || Channels != 1 && Channels != 3)
                throw new IOException("Unterstützt werden 2D-Mono- und 3-Kanal-RGB-Bilder im primären FITS-HDU (ab 32 × 32 Pixel).");
            if (Bitpix != 8 && Bitpix != 16 && Bitpix != 32 && Bitpix != 64 && Bitpix != -32 && Bitpix != -64)
                throw new IOException("Nicht unterstütztes FITS-BITPIX: " + Bitpix);
            BScale = Number(header, "BSCALE", 1); BZero = Number(header, "BZERO", 0);
            // A zero BSCALE is rejected because StoredZero divides by it.
            if (!Finite(BScale) || BScale == 0 || !Finite(BZero)) throw new IOException("Ungültige FITS-Skalierung.");
            string blank;
            long parsedBlank;
            // BLANK applies only to integer BITPIX. A value that does not parse as an integer is
            // ignored rather than rejected.
            if (Bitpix > 0 && header.TryGetValue("BLANK", out blank) &&
                long.TryParse(blank, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedBlank))
                blankSample = parsedBlank;
            BytesPerPixel = Math.Abs(Bitpix) / 8;
            long expected = (long)Width * Height * Channels * BytesPerPixel;
            // The data block for all planes must fit after DataOffset. The 100000-px side limit
            // also bounds the bin size used in BinImage.
            if (Width > 100000 || Height > 100000 || (long)Width * Height > 250000000L || expected + DataOffset > Raw.Length) throw new IOException("FITS-Daten unvollständig oder Bild zu groß.");
            string pattern;
            // Bayer offsets are measured only for single-channel images whose BAYERPAT is accepted
            // by FitsBuffer.IsBayer.
            if (Channels == 1 && header.TryGetValue("BAYERPAT", out pattern) && FitsBuffer.IsBayer(pattern.Trim().ToUpperInvariant()))
                bayerOffsets = MeasureBayerOffsets();
        }

        /// <summary>
        /// A missing key returns the fallback, while a present but unparsable value throws. 'D' is
        /// replaced with 'E' so Fortran-style exponents parse: "1.5D2" reads as 150.
        /// </summary>
        static double Number(Dictionary<string, string> header, string key, double fallback)
        {
            string value; if (!header.TryGetValue(key, out value)) return fallback;
            double result;
            if (!double.TryParse(value.Replace('D', 'E'), NumberStyles.Float, CultureInfo.InvariantCulture, out result)) throw new IOException("Ungültiger FITS-Wert: " + key);
            return result;
        }
        public static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Gives the physical value stored * BSCALE + BZERO for a sample index counted across all
        /// planes.
        /// </summary>
        public double Value(int pixel)
        {
            double stored = ReadStoredValue(pixel);
            // A BLANK sample is undefined and reads as NaN, so it is skipped like any non-finite
            // value.
            return blankSample.HasValue && stored == blankSample.Value ? double.NaN : stored * BScale + BZero;
        }

        /// <summary>
        /// Estimates the level of each 2×2 mosaic position as the median of a sparse grid sample.
        /// It then subtracts their mean, so the four offsets sum to zero. The step is always even,
        /// so each grid keeps one parity: a 6000-px side gives step 2*((6000+511)/512) = 24. It
        /// returns null, disabling correction, if any parity has no finite sample.
        /// </summary>
        double[] MeasureBayerOffsets()
        {
            double[] result = new double[4];
            int step = Math.Max(2, 2 * ((Math.Max(Width, Height) + 511) / 512));
            double[] samples = new double[((Width + step - 1) / step) * ((Height + step - 1) / step)];
            for (int grid = 0; grid < result.Length; grid++)
            {
                int found = 0;
                for (int y = grid / 2; y < Height; y += step)
                for (int x = grid % 2; x < Width; x += step)
                {
                    double value = Value(y * Width + x);
                    if (Finite(value)) samples[found++] = value;
                }
                if (found == 0) return null;
                Array.Sort(samples, 0, found);
                result[grid] = samples[found / 2];
            }
            double mean = result.Average();
            for (int i = 0; i < result.Length; i++) result[i] -= mean;
            return result;
        }

        internal bool HasBayerMosaic { get { return bayerOffsets != null; } }
        /// <summary>
        /// Removes the level of the pixel's mosaic position. The index is 2*(y&amp;1)+(x&amp;1),
        /// matching the order used in MeasureBayerOffsets.
        /// </summary>
        internal double AnalysisValue(int pixel, int x, int y)
        {
            double value = Value(pixel);
            return bayerOffsets == null ? value : value - bayerOffsets[2 * (y & 1) + (x & 1)];
        }

        /// <summary>
        /// Returns the raw stored number without BSCALE, BZERO or BLANK handling. 16- and 32-bit
        /// integers are sign-extended, and the float types are rebuilt from their big-endian bit
        /// patterns.
        /// </summary>
        unsafe double ReadStoredValue(int pixel)
        {
            int offset = DataOffset + pixel * BytesPerPixel;
            double stored;
            if (Bitpix == 16) stored = (short)((Raw[offset] << 8) | Raw[offset + 1]);
            else if (Bitpix == 8) stored = Raw[offset];
            else if (Bitpix == 32 || Bitpix == -32)
            {
                uint raw = (uint)((Raw[offset] << 24) | (Raw[offset + 1] << 16) | (Raw[offset + 2] << 8) | Raw[offset + 3]);
                stored = Bitpix == 32 ? (double)(int)raw : *((float*)&raw);
            }
            else
            {
                ulong raw = 0UL; for (int i = 0; i < 8; i++) raw = (raw << 8) | Raw[offset + i];
                stored = Bitpix == 64 ? unchecked((long)raw) : *((double*)&raw);
            }
            return stored;
        }
        /// <summary>
        /// The digest is taken over Raw at call time, so after SaveMasked has edited Raw it no
        /// longer matches the file on disk.
        /// </summary>
        public string Hash()
        {
            if (sourceHash != null) return sourceHash;
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Raw));
        }

        // Every output pixel covers one bin × bin rectangle of the original image.
        // Values are the arithmetic mean of the finite source pixels in that rectangle.
        public float[] BinImage(out int w, out int h, out int bin, CancellationToken token)
        {
            // Uses one worker fewer than ImageWorkers, but never fewer than one.
            return BinImage(out w, out h, out bin, AnalysisThreads.Options(token, Math.Max(1, AnalysisThreads.ImageWorkers - 1)));
        }

        internal float[] BinImage(out int w, out int h, out int bin, ParallelOptions options)
        {
            // The bin is chosen so that the longer side yields at most 2100 output pixels: 6000 px
            // gives bin 3, 2100 gives 1, and 2101 gives 2. Output sizes round up, so edge blocks
            // can be partial.
            bin = Math.Max(1, (Math.Max(Width, Height) + 2099) / 2100);
            w = (Width + bin - 1) / bin; h = (Height + bin - 1) / bin;
            float[] result = new float[w * h];
            int outputWidth = w, step = bin;
            // The fast path covers only mono unsigned 16-bit data in the common BZERO 32768
            // layout without BLANK, as it reads no sample as undefined.
            bool unsigned16 = Channels == 1 && Bitpix == 16 && BScale == 1.0 && BZero == 32768.0 && !blankSample.HasValue;
            Parallel.For(0, h, options, y =>
            {
                int top = y * step, bottom = Math.Min(Height, top + step);
                for (int x = 0; x < outputWidth; x++)
                {
                    int left = x * step, right = Math.Min(Width, left + step);

                    // Unsigned 16-bit data: average the raw samples directly and
                    // subtract the Bayer offsets weighted by each parity's share
                    // of the block.
                    if (unsigned16)
                    {
                        // An int sum cannot overflow here: sides up to 100000 px give a bin of at
                        // most 48, and 48² × 65535 ≈ 151 million.
                        int sum = 0;
                        for (int yy = top; yy < bottom; yy++)
                        {
                            int rowStart = DataOffset + 2 * (yy * Width + left);
                            for (int rowEnd = rowStart + 2 * (right - left), offset = rowStart; offset < rowEnd; offset += 2)
                                sum += ((Raw[offset] ^ 128) << 8) | Raw[offset + 1];
                        }
                        double centred = (double)sum / ((bottom - top) * (right - left));
                        // Blocks with even width and height contain every mosaic position equally,
                        // so the zero-sum offsets cancel. Only odd-sized blocks need a weighted
                        // correction. For width 3, rightFraction = 2/3 is the share of columns
                        // with the left column's parity.
                        if (bayerOffsets != null && ((right - left | bottom - top) & 1) != 0)
                        {
                            double rightFraction = (double)((right - left + 1) / 2) / (right - left),
                                   bottomFraction = (double)((bottom - top + 1) / 2) / (bottom - top);
                            // This is the parity index of the block's top-left pixel. ^1 flips the
                            // column parity, ^2 the row parity, and ^3 both.
                            int block = 2 * (top & 1) + (left & 1);
                            centred -= bottomFraction * (rightFraction * bayerOffsets[block] + (1 - rightFraction) * bayerOffsets[block ^ 1]) +
                                       (1 - bottomFraction) * (rightFraction * bayerOffsets[block ^ 2] + (1 - rightFraction) * bayerOffsets[block ^ 3]);
                        }
                        result[y * outputWidth + x] = (float)centred;
                        continue;
                    }

                    // This general path averages every finite sample over all channels in the
                    // block, and writes NaN when none is finite.
                    double sumValue = 0;
                    int count = 0;
                    for (int yy = top; yy < bottom; yy++)
                    for (int xx = left; xx < right; xx++)
                        for (int ch = 0; ch < Channels; ch++)
                        {
                            double value = AnalysisValue(ch * Width * Height + yy * Width + xx, xx, yy);
                            if (Finite(value)) { sumValue += value; count++; }
                        }
                    result[y * outputWidth + x] = count > 0 ? (float)(sumValue / count) : float.NaN;
                }
            });
            return result;
        }

        /// <summary>
        /// Gives the stored bytes whose physical value is exactly 0, from stored = −BZERO/BSCALE.
        /// Unsigned 16-bit (BZERO 32768, BSCALE 1) gives −32768, written as 0x80 0x00. Integer
        /// types require an in-range whole number, and float types require an exact round trip.
        /// </summary>
        public unsafe byte[] StoredZero()
        {
            double stored = -BZero / BScale;
            byte[] bytes = new byte[BytesPerPixel];
            if (Bitpix > 0)
            {
                double minimum = Bitpix == 8 ? 0 : -Math.Pow(2, Bitpix - 1);
                double maximum = Bitpix == 8 ? 255 : Math.Pow(2, Bitpix - 1) - 1;
                // The separate 64-bit test is needed because 2^63 − 1 rounds to 2^63 as a double,
                // so the maximum comparison alone would let 2^63 through.
                if (!Finite(stored) || stored != Math.Truncate(stored) || stored < minimum || stored > maximum || (Bitpix == 64 && stored >= Math.Pow(2, 63)))
                    throw new IOException("Pixelwert 0 ist mit dieser FITS-Skalierung nicht exakt darstellbar. Bitte als Float-FITS ohne BSCALE/BZERO speichern.");
                ulong raw = unchecked((ulong)(long)stored);
                for (int i = bytes.Length - 1; i >= 0; i--) { bytes[i] = (byte)raw; raw >>= 8; }
            }
            else if (Bitpix == -32)
            {
                float value = (float)stored;
                if (!Finite(value) || value * BScale + BZero != 0) throw new IOException("Pixelwert 0 ist in diesem skalierten Float-FITS nicht exakt darstellbar.");
                uint raw = *((uint*)&value); for (int i = 3; i >= 0; i--) { bytes[i] = (byte)raw; raw >>= 8; }
            }
            else
            {
                if (!Finite(stored) || stored * BScale + BZero != 0) throw new IOException("Pixelwert 0 ist in diesem skalierten FITS nicht exakt darstellbar.");
                ulong raw = unchecked((ulong)*((long*)&stored)); for (int i = 7; i >= 0; i--) { bytes[i] = (byte)raw; raw >>= 8; }
            }
            return bytes;
        }

        public long SaveMasked(string destination, List<Trail> trails, CancellationToken token)
        {
            return SaveMasked(destination, trails, false, token);
        }
        /// <summary>
        /// Masking edits Raw in place, so this object keeps the masked data. A second call masks on
        /// top of the first. The result counts masked pixels, not samples per channel.
        /// </summary>
        public long SaveMasked(string destination, List<Trail> trails, bool fillBackground, CancellationToken token)
        {
            // The paths are compared as full paths, ignoring case, so the source file can never be
            // the destination.
            if (Path.GetFullPath(FilePath).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)) throw new IOException("Originaldateien dürfen nicht überschrieben werden.");
            List<Trail> enabled = trails.Where(t => t.Enabled).ToList(); long changed = 0;
            if (enabled.Count > 0)
            {
                bool[] mask = RasterMask(Width, Height, enabled, token);
                if (fillBackground) changed = FillBackground(mask, token);
                else
                {
                    byte[] zero = StoredZero();
                    for (int i = 0; i < mask.Length; i++)
                    {
                        // Checks for cancellation once every 32 image rows. If cancelled here, Raw
                        // is already partly masked.
                        if (i % (Width * 32) == 0) token.ThrowIfCancellationRequested();
                        if (!mask[i]) continue;
                        changed++;
                        for (int c = 0; c < Channels; c++)
                        {
                            int offset = DataOffset + (c * Width * Height + i) * BytesPerPixel;
                            Buffer.BlockCopy(zero, 0, Raw, offset, zero.Length);
                        }
                    }
                }
                if (changed > 0)
                    for (int offset = 0; offset < HeaderEnd; offset += 80)
                    {
                        string key = Encoding.ASCII.GetString(Raw, offset, 8).Trim();
                        // Checksum cards no longer match the changed data, so each one is replaced
                        // in place by an 80-character COMMENT card. This keeps the header length
                        // and DataOffset unchanged.
                        if (key == "CHECKSUM" || key == "DATASUM")
                            Buffer.BlockCopy(Encoding.ASCII.GetBytes(("COMMENT QUANEDEX TrailCleaner: " + key + " removed after masking.").PadRight(80)), 0, Raw, offset, 80);
                    }
            }
            token.ThrowIfCancellationRequested();
            string directory = Path.GetDirectoryName(Path.GetFullPath(destination)); Directory.CreateDirectory(directory);
            // The temporary file sits in the destination directory, so the final File.Move does
            // not cross volumes. CreateNew fails rather than reuse an existing name.
            string temporary = Path.Combine(directory, ".dn-trail-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(Raw, 0, Raw.Length);
                // File.Move throws if the destination already exists, and the finally block then
                // removes the temporary file.
                token.ThrowIfCancellationRequested(); File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return changed;
        }

        /// <summary>
        /// Describes one masked run along a row or column. End is the first position past the run,
        /// and Before/After are side medians at mean positions BeforeAt/AfterAt. Span ranks how
        /// well the run is supported, with smaller being better.
        /// </summary>
        struct BackgroundRun
        {
            public int End;
            public double Before, After, BeforeAt, AfterAt, Span;
            /// <summary>
            /// Interpolates linearly between the two sides, falls back to whichever side is finite,
            /// and yields NaN when neither is.
            /// </summary>
            public double At(int position)
            {
                if (!Finite(Before)) return After;
                if (!Finite(After)) return Before;
                double f = (position - BeforeAt) / (AfterAt - BeforeAt);
                return Before * (1 - f) + After * f;
            }
        }

        /// <summary>
        /// Each masked pixel gets the better of a horizontal and a vertical interpolation. For mono
        /// images the step is 2, so neighbours share the pixel's mosaic parity. Runs are cached per
        /// parity in line and per column and row parity in column. A run is measured again only
        /// once the position passes its End.
        /// </summary>
        long FillBackground(bool[] mask, CancellationToken token)
        {
            int step = Channels == 1 ? 2 : 1; double[] samples = new double[7]; long changed = 0;
            for (int plane = 0; plane < Channels; plane++)
            {
                int offset = plane * Width * Height; BackgroundRun[] column = new BackgroundRun[Width * step]; BackgroundRun[] line = new BackgroundRun[step];
                for (int y = 0; y < Height; y++)
                {
                    token.ThrowIfCancellationRequested(); Array.Clear(line, 0, line.Length); int row = y * Width, lineSet = (y % step) * Width;
                    for (int x = 0; x < Width; x++)
                    {
                        int pixel = row + x; if (!mask[pixel]) continue;
                        int c = x + lineSet, parity = x % step;
                        if (line[parity].End <= x) line[parity] = MeasureRun(mask, offset, row, 1, x, Width, step, samples);
                        if (column[c].End <= y) column[c] = MeasureRun(mask, offset, x, Width, y, Height, step, samples);
                        BackgroundRun a = line[parity], b = column[c];
                        // The direction with the shorter Span wins. A two-sided run 10 px long
                        // beats a one-sided run whose doubled reach is 14.
                        double value = a.Span <= b.Span ? a.At(x) : b.At(y);
                        if (!Finite(value)) value = DiagonalBackground(mask, offset, x, y, step);
                        if (!Finite(value)) throw new IOException("Für die Hintergrundfüllung fehlen unmaskierte Nachbarpixel. Bitte die Maske verkleinern.");
                        // Estimates are written into Raw while filling continues. Side medians
                        // stop at masked pixels, so filled values never feed later estimates.
                        // Pixels are counted only on the first plane.
                        WriteStoredEstimate(offset + pixel, value); if (plane == 0) changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Extends the run in steps while pixels stay masked, then takes side medians outward from
        /// both ends. With step 1 and pixels 10..12 masked, End is 13. Before is taken at 9..3
        /// (mean 6) and After at 13..19 (mean 16), so Span is 10. Without After, Span would be
        /// 2*(13−6) = 14.
        /// </summary>
        BackgroundRun MeasureRun(bool[] mask, int offset, int origin, int stride, int first, int limit, int step, double[] samples)
        {
            int end = first + step;
            while (end < limit && mask[origin + end * stride]) end += step;
            BackgroundRun run = new BackgroundRun { End = end };
            run.Before = SideMedian(mask, offset, origin, stride, first - step, limit, -step, samples, out run.BeforeAt);
            run.After = SideMedian(mask, offset, origin, stride, end, limit, step, samples, out run.AfterAt);
            bool hasBefore = Finite(run.Before), hasAfter = Finite(run.After);
            if (hasBefore && hasAfter) run.Span = run.AfterAt - run.BeforeAt;
            else if (hasBefore) run.Span = 2 * (end - run.BeforeAt);
            else if (hasAfter) run.Span = 2 * (run.AfterAt - first + step);
            else run.Span = double.PositiveInfinity;
            return run;
        }

        /// <summary>
        /// Reads up to samples.Length (7) stored values outward, stopping at the first masked pixel
        /// or the edge. Non-finite or BLANK samples are skipped but still use a slot. The median
        /// averages the two middle values, so four sorted samples a,b,c,d give (b+c)/2. Values stay
        /// in stored units, matching WriteStoredEstimate.
        /// </summary>
        double SideMedian(bool[] mask, int offset, int origin, int stride, int start, int limit, int step, double[] samples, out double position)
        {
            int found = 0, sumPosition = 0;
            for (int slot = 0, pos = start; slot < samples.Length && pos >= 0 && pos < limit; slot++, pos += step)
            {
                int pixel = origin + pos * stride; if (mask[pixel]) break;
                double value = ReadStoredValue(offset + pixel);
                if (UsableBackgroundSample(value)) { samples[found++] = value; sumPosition += pos; }
            }
            position = found == 0 ? 0 : (double)sumPosition / found;
            if (found == 0) return double.NaN;
            Array.Sort(samples, 0, found);
            return 0.5 * samples[(found - 1) / 2] + 0.5 * samples[found / 2];
        }

        // Nearest usable unmasked sample along the four diagonals.
        double DiagonalBackground(bool[] mask, int offset, int x, int y, int step)
        {
            int best = int.MaxValue;
            double value = double.NaN;
            for (int sy = -step; sy <= step; sy += 2 * step)
            for (int sx = -step; sx <= step; sx += 2 * step)
            {
                int px = x + sx;
                int py = y + sy;
                for (int distance = 1; px >= 0 && px < Width && py >= 0 && py < Height && distance < best; distance++)
                {
                    int pos = py * Width + px;
                    if (!mask[pos])
                    {
                        double sample = ReadStoredValue(offset + pos);
                        if (UsableBackgroundSample(sample))
                        {
                            value = sample;
                            best = distance;
                            break;
                        }
                    }
                    px += sx;
                    py += sy;
                }
            }
            return value;
        }

        bool UsableBackgroundSample(double sample)
        {
            return Finite(sample) && (!blankSample.HasValue || sample != blankSample.Value);
        }

        /// <summary>
        /// Converts an estimate in stored units back to bytes. Floats are clamped to the float
        /// range. Integers are rounded with Math.Round's round-half-to-even and clamped to the type
        /// range, 2^63 being tested directly because long.MaxValue is not exact as a double. A
        /// result equal to BLANK moves one step toward the estimate, or inward at the lower bound:
        /// with BLANK −32768, an estimate of −32768 is written as −32767.
        /// </summary>
        unsafe void WriteStoredEstimate(int pixel, double value)
        {
            ulong raw;
            if (Bitpix == -32)
            {
                float estimate = (float)Math.Max(float.MinValue, Math.Min(float.MaxValue, value));
                raw = *(uint*)&estimate;
            }
            else if (Bitpix == -64)
                raw = unchecked((ulong)*(long*)&value);
            else
            {
                double rounded = Math.Round(value);
                long low = Bitpix == 8 ? 0 : Bitpix == 64 ? long.MinValue : -(1L << (Bitpix - 1));
                long high = Bitpix == 8 ? 255 : unchecked(-(low + 1));
                long stored;
                if (Bitpix == 64) stored = rounded >= 9223372036854775808.0 ? high : (long)Math.Max((double)low, rounded);
                else stored = (long)Math.Max((double)low, Math.Min((double)high, rounded));
                if (blankSample.HasValue && stored == blankSample.Value)
                    stored += (stored == low || stored < high && value > stored) ? 1 : -1;
                raw = unchecked((ulong)stored);
            }

            int offset = DataOffset + pixel * BytesPerPixel;
            for (int i = BytesPerPixel - 1; i >= 0; i--)
            {
                Raw[offset + i] = (byte)raw;
                raw >>= 8;
            }
        }

        /// <summary>
        /// Marks every pixel whose integer coordinate lies within Radius of the segment, giving a
        /// capsule with round ends. Disabled parents are skipped, but a segment's own Enabled flag
        /// is not checked. Near-zero-length parts mask nothing.
        /// </summary>
        public static bool[] RasterMask(int width, int height, IEnumerable<Trail> trails, CancellationToken token)
        {
            bool[] mask = new bool[width * height];
            foreach (Trail trail in trails.Where(parent => parent.Enabled).SelectMany(parent => parent.MaskParts))
            {
                token.ThrowIfCancellationRequested();
                double dx = trail.X2 - trail.X1, dy = trail.Y2 - trail.Y1, lengthSquared = dx * dx + dy * dy, length = Math.Sqrt(lengthSquared), r = trail.Radius;
                if (length < 0.000001) continue;
                // When |dy| ≥ |dx| the outer loop runs over rows and the inner loop over columns,
                // otherwise the reverse, so each line is met once per step along its longer axis.
                bool horizontal = Math.Abs(dy) >= Math.Abs(dx);
                double minimum = horizontal ? trail.Y1 : trail.X1, maximum = horizontal ? trail.Y2 : trail.X2;
                int limit = horizontal ? height : width;
                int from = Math.Max(0, (int)Math.Floor(Math.Min(minimum, maximum) - r - 1));
                int to = Math.Min(limit - 1, (int)Math.Ceiling(Math.Max(minimum, maximum) + r + 1));
                // A perpendicular radius r covers r·length/|major delta| along the minor axis,
                // plus 2 px of slack. A 45° line with dx = dy = 10 and r = 3 gives 3·14.14/10 + 2
                // ≈ 6.24.
                double extra = r * length / Math.Abs(horizontal ? dy : dx) + 2;
                for (int row = from; row <= to; row++)
                {
                    double center = horizontal ? trail.X1 + (row - trail.Y1) * dx / dy : trail.Y1 + (row - trail.X1) * dy / dx;
                    int varying = horizontal ? width : height;
                    int xFrom = Math.Max(0, (int)Math.Floor(center - extra));
                    int xTo = Math.Min(varying - 1, (int)Math.Ceiling(center + extra));
                    for (int varyingCoordinate = xFrom; varyingCoordinate <= xTo; varyingCoordinate++)
                    {
                        int x = horizontal ? varyingCoordinate : row, y = horizontal ? row : varyingCoordinate;
                        // t is clamped to 0..1, so points beyond the ends are measured to the
                        // nearest endpoint, which produces the round caps.
                        double t = Math.Max(0, Math.Min(1, ((x - trail.X1) * dx + (y - trail.Y1) * dy) / lengthSquared));
                        double ox = x - trail.X1 - t * dx, oy = y - trail.Y1 - t * dy;
                        if (ox * ox + oy * oy <= r * r) mask[y * width + x] = true;
                    }
                }
            }
            return mask;
        }
    }
}
