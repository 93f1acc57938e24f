/*
 * Classifies image paths by extension and routes each to a reader that returns a FitsImage. FITS
 * opens directly, CR2/NEF/NRW go to CameraRawFile, and XISF goes to XisfFile. Shared helpers hash
 * a stream or array with SHA-256 as Base64, read exact byte counts and estimate memory per file.
 * FitsBuffer builds an in-memory FITS file from validated dimensions: a header of 80-character
 * cards padded to 2880-byte blocks, followed by a zero-filled pixel area. Readers such as XisfFile
 * fill that area from PixelOffset on. Extension checks ignore case.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DNTrailCleaner {

// Erstellt und prüft FITS-, XISF- und RAW-Bilder.
internal static class ImageFiles {
    internal const string FitsPatterns = "*.fit;*.fits;*.fts";
    internal const string OtherPatterns = "*.xisf;*.cr2;*.nef;*.nrw";

    internal static bool IsFits(string path) {
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e == ".fit" || e == ".fits" || e == ".fts";
    }
    internal static bool IsCameraRaw(string path) {
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e == ".cr2" || e == ".nef" || e == ".nrw";
    }
    internal static bool IsSupported(string path) {
        return IsFits(path) || IsCameraRaw(path) ||
            string.Equals(Path.GetExtension(path), ".xisf", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// FITS sources keep their own extension, so ".fts" stays ".fts"; XISF and raw sources are
    /// exported as ".fits" because their readers also return a FitsImage.
    /// </summary>
    internal static string ExportExtension(string path) { return IsFits(path) ? Path.GetExtension(path) : ".fits"; }
    /// <summary>
    /// Cancellation is checked once before dispatch. hashSource is only forwarded to the XISF and
    /// raw readers, and any other extension raises an IOException.
    /// </summary>
    internal static FitsImage Open(string path, CancellationToken token, bool hashSource = true) {
        token.ThrowIfCancellationRequested();
        if (IsFits(path)) return new FitsImage(path);
        if (IsCameraRaw(path)) return CameraRawFile.Read(path, token, hashSource);
        if (string.Equals(Path.GetExtension(path), ".xisf", StringComparison.OrdinalIgnoreCase))
            return XisfFile.Read(path, token, hashSource);
        throw new IOException("Unterstützte Formate: FITS, XISF, Canon CR2 und Nikon NEF/NRW.");
    }
    /// <summary>
    /// Returns a rough byte budget for loading a file. The length is capped at 1,800,000,000. FITS
    /// adds 128 MiB, while other formats take three times the length plus 256 MiB, so a
    /// 50,000,000-byte NEF gives 150,000,000 + 268,435,456. If the file can't be inspected, 128 MiB
    /// is returned instead of throwing.
    /// </summary>
    internal static long EstimateBytes(string path) {
        try {
            long compressed = Math.Min(1800000000L, new FileInfo(path).Length);
            return IsFits(path) ? compressed + 128L * 1024 * 1024 : 3L * compressed + 256L * 1024 * 1024;
        } catch (IOException) { return 128L * 1024 * 1024; }
        catch (UnauthorizedAccessException) { return 128L * 1024 * 1024; }
    }
    /// <summary>
    /// Mirrors the row only when flipRows is set: with height 100, row 0 maps to 99 and 99 maps to
    /// 0.
    /// </summary>
    internal static double PreviewRow(double row, int height, bool flipRows) { return flipRows ? height - 1 - row : row; }
    internal static string HashBytes(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes)); }
    /// <summary>
    /// Rewinds to position 0 first, so the whole stream is hashed however far a reader has already
    /// read. Cancellation is checked after each 128 KiB read.
    /// </summary>
    internal static string HashStream(Stream stream, CancellationToken token) {
        stream.Position = 0;
        using (SHA256 sha = SHA256.Create()) {
            byte[] buffer = new byte[128 * 1024]; int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, read, buffer, 0); }
            sha.TransformFinalBlock(buffer, 0, 0); return Convert.ToBase64String(sha.Hash);
        }
    }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. The range data[offset,
    /// offset+size) is filled completely, or EndOfStreamException is thrown at a premature end.
    /// </summary>
    internal static void ReadExact(Stream stream, byte[] data, int offset, int size) {
        int end = offset + size;
        while (offset < end) { int read = stream.Read(data, offset, end - offset); if (read == 0) throw new EndOfStreamException("Die Bilddatei enthält unvollständige Daten."); offset += read; }
    }
}

internal sealed class FitsBuffer {
    internal const int MaxPixelBytes = 768 * 1024 * 1024; internal readonly byte[] Bytes; internal readonly int PixelOffset;
    /// <summary>
    /// Returns width × height × channels × bytesPerSample, for example 6000 × 4000 × 3 × 2 =
    /// 144,000,000. Each side must lie in 32..100000, the area must be at most 250,000,000,
    /// channels must be 1 or 3, and the total must be at most 768 MiB, which keeps the int cast
    /// from overflowing.
    /// </summary>
    internal static int PixelByteCount(int width, int height, int channels, int bytesPerSample) {
        if (width < 32 || height < 32 || width > 100000 || height > 100000 ||
            (long)width * height > 250000000 || (channels != 1 && channels != 3))
            throw new IOException("Unterstützt werden Mono-, Bayer- und RGB-Bilder ab 32 × 32 Pixel.");
        long total = (long)width * height * channels * bytesPerSample;
        if (total > MaxPixelBytes) throw new IOException("Das entpackte Bild überschreitet die Importgrenze von 768 MiB.");
        return (int)total;
    }
    internal FitsBuffer(int width, int height, int channels, int bitpix, bool unsigned,
        System.Collections.Generic.IDictionary<string, string> metadata) {
        int pixels = PixelByteCount(width, height, channels, Math.Abs(bitpix) / 8);
        System.Text.StringBuilder header = new System.Text.StringBuilder();
        Card(header, "SIMPLE", "T"); Card(header, "BITPIX", Integer(bitpix));
        Card(header, "NAXIS", channels == 1 ? "2" : "3"); Card(header, "NAXIS1", Integer(width));
        Card(header, "NAXIS2", Integer(height));
        if (channels == 3) Card(header, "NAXIS3", "3");
        // For unsigned integer data above 8 bits, BZERO is 2^(bitpix−1), for example 32768 for 16
        // bits. The pixel writer must therefore flip each sample's sign bit.
        if (unsigned && bitpix > 8) { Card(header, "BSCALE", "1"); Card(header, "BZERO", (1ul << (bitpix - 1)).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        Card(header, "ROWORDER", "'TOP-DOWN'");
        foreach (var entry in metadata) {
            // Do not copy structure/checksum metadata from XISF into an independent FITS header.
            if (FitsKeyword(entry.Key) && entry.Value.Length <= 70) Card(header, entry.Key, entry.Value);
        }
        header.Append("END".PadRight(80));
        // Both header and pixel area are rounded up to whole 2880-byte blocks, so 9 cards (720
        // characters) become 2880. PadRight fills the header gap with spaces.
        PixelOffset = RoundBlock(header.Length);
        Bytes = new byte[PixelOffset + RoundBlock(pixels)];
        System.Text.Encoding.ASCII.GetBytes(header.ToString().PadRight(PixelOffset), 0, PixelOffset, Bytes, 0);
    }
    /// <summary>
    /// Drops characters outside printable ASCII and doubles each apostrophe, so A'B becomes 'A''B'.
    /// It stops before passing 69 characters, so the result including the closing quote stays
    /// within the 70 that the metadata filter allows.
    /// </summary>
    internal static string FitsString(string text) {
        System.Text.StringBuilder result = new System.Text.StringBuilder("'");
        foreach (char ch in text) {
            if (ch < ' ' || ch > '~') continue;
            if (result.Length + (ch == '\'' ? 2 : 1) > 69) break;
            result.Append(ch);
            if (ch == '\'') result.Append(ch);
        }
        return result.Append('\'').ToString();
    }
    internal static bool IsBayer(string pattern) { return pattern == "RGGB" || pattern == "BGGR" || pattern == "GRBG" || pattern == "GBRG"; }
    private static string Integer(int value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    private static int RoundBlock(int size) { return ((size + 2879) / 2880) * 2880; }
    private static void Card(System.Text.StringBuilder header, string keyword, string value) {
        // A quoted value stays left-aligned after "= ", while any other value is right-aligned in
        // 20 characters.
        string formatted = value.StartsWith("'", StringComparison.Ordinal) ? value : value.PadLeft(20);
        header.Append((keyword.PadRight(8) + "= " + formatted).PadRight(80));
    }
    private static bool FitsKeyword(string key) {
        // Accepts only 1–8 characters from A–Z, 0–9, '_' and '-'. It rejects NAXIS* and the
        // structural, checksum and commentary keywords.
        if (key.Length == 0 || key.Length > 8 || key.StartsWith("NAXIS", StringComparison.Ordinal)) return false;
        switch (key) {
            case "SIMPLE": case "BITPIX": case "BSCALE": case "EXTEND": case "PCOUNT": case "GCOUNT":
            case "XTENSION": case "ROWORDER": case "CONTINUE": case "CHECKSUM": case "BZERO": case "BLANK":
            case "END": case "COMMENT": case "HISTORY": case "DATASUM": return false;
        }
        foreach (char ch in key) if (!((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-')) return false;
        return true;
    }
}

}
