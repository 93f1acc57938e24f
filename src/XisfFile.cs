/*
 * Reads a monolithic XISF 1.0 file and turns its main image into an in-memory FITS file.
 * ReadHeader checks the 16-byte prefix and parses the XML header. Read then validates geometry,
 * color space, sample format, storage and byte order. ReadData fetches the attached or embedded
 * block, checks its checksum and decompresses it. CopyPixels rearranges the bytes into the zeroed
 * pixel area of a FitsBuffer whose keywords come from ReadMetadata. Stream position matters:
 * headerEnd is taken right after the header, and the optional source hash rewinds the stream at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace DNTrailCleaner {

// Parses monolithic XISF headers, embedded FITS keywords, and uncompressed/raw, zlib,
// LZ4, LZ4HC, and verified Zstandard pixel blocks.
internal static class XisfFile {
    /// <summary>
    /// Caps both the declared header length and the characters the XML reader accepts.
    /// </summary>
    private const int MaxHeaderSize = 16 * 1024 * 1024;

    /// <summary>
    /// ReadHeader must run first, because the stream position it leaves becomes headerEnd, the
    /// lowest allowed attachment offset. Every integer format is declared unsigned (bitpix &gt; 0),
    /// but the sign-bit flip applies only above 8 bits, matching the BZERO card FitsBuffer writes.
    /// </summary>
    internal static FitsImage Read(string path, CancellationToken token, bool hashSource) {
        using (FileStream stream = File.OpenRead(path)) {
            XElement xml = ReadHeader(stream);
            long headerEnd = stream.Position;
            XNamespace ns = xml.Name.Namespace;
            XElement image = xml.Element(ns + "Image")
                ?? throw new IOException("Die XISF-Datei enthält kein Hauptbild.");
            // geometry reads width:height:channels, for example 4096:2048:1, and any other number
            // of fields is rejected.
            string[] geometry = Attribute(image, "geometry", "").Split(':');
            if (geometry.Length != 3) throw new IOException("Unterstützt werden zweidimensionale XISF-Bilder.");
            int width = PositiveInt(geometry[0]), height = PositiveInt(geometry[1]);
            int channelCount = PositiveInt(geometry[2]);
            // A missing colorSpace defaults to the one matching the channel count, so only
            // 1-channel Gray and 3-channel RGB pass.
            string colorSpace = Attribute(image, "colorSpace", channelCount == 1 ? "Gray" : "RGB");
            if (!(channelCount == 1 && colorSpace == "Gray") && !(channelCount == 3 && colorSpace == "RGB"))
                throw new IOException("Unterstützt werden XISF-Bilder in Mono, Bayer und RGB ohne Alphakanal.");
            int bitpix = Bitpix(Attribute(image, "sampleFormat", ""));
            int bytes = Math.Abs(bitpix) / 8;
            int pixelBytes = FitsBuffer.PixelByteCount(width, height, channelCount, bytes);
            string storage = Attribute(image, "pixelStorage", "Planar");
            if (storage != "Planar" && storage != "Normal")
                throw new IOException("Unbekannte XISF-Kanalanordnung: " + storage);
            string byteOrder = Attribute(image, "byteOrder", "little");
            if (byteOrder != "little" && byteOrder != "big")
                throw new IOException("Unbekannte XISF-Byte-Reihenfolge: " + byteOrder);
            int itemSize;
            byte[] raw = ReadData(stream, image, headerEnd, pixelBytes, token, out itemSize);
            FitsBuffer destination = new FitsBuffer(
                width, height, channelCount, bitpix, bitpix > 0, ReadMetadata(image, channelCount));
            CopyPixels(raw, destination, width * height, channelCount, bytes,
                storage == "Normal", byteOrder == "little", bitpix > 8, itemSize, token);
            // HashStream rewinds the still-open stream, so the hash covers the whole file rather
            // than only the pixel block.
            return new FitsImage(path, destination.Bytes, hashSource ? ImageFiles.HashStream(stream, token) : null);
        }
    }
    /// <summary>
    /// The prefix holds 8 signature bytes, a little-endian 32-bit header length and 4 unchecked
    /// bytes; for example, bytes 00 10 00 00 give 4096. The length must fit in the file after the
    /// prefix. DTDs are rejected and no resolver is used, and the root must be xisf with version
    /// 1.0.
    /// </summary>
    private static XElement ReadHeader(FileStream stream) {
        byte[] prefix = new byte[16];
        ImageFiles.ReadExact(stream, prefix, 0, prefix.Length);
        if (Encoding.ASCII.GetString(prefix, 0, 8) != "XISF0100")
            throw new IOException("Keine gültige monolithische XISF-1.0-Datei.");
        int length = prefix[8] | (prefix[9] << 8) | (prefix[10] << 16) | (prefix[11] << 24);
        if (length < 1 || length > MaxHeaderSize || length > stream.Length - 16)
            throw new IOException("Ungültige XISF-Headerlänge.");
        byte[] headerBytes = new byte[length]; ImageFiles.ReadExact(stream, headerBytes, 0, length);
        XmlReaderSettings settings = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxHeaderSize };
        using (MemoryStream memory = new MemoryStream(headerBytes))
        using (XmlReader reader = XmlReader.Create(memory, settings)) {
            XElement xml = XElement.Load(reader);
            if (xml.Name.LocalName != "xisf" || Attribute(xml, "version", "") != "1.0")
                throw new IOException("Unterstützt wird XISF 1.0.");
            return xml;
        }
    }
    /// <summary>
    /// Unsigned integers map to positive BITPIX and floats to negative, so Math.Abs(bitpix) / 8 is
    /// the bytes per sample.
    /// </summary>
    private static int Bitpix(string sampleFormat) {
        switch (sampleFormat) {
            case "UInt8": return 8;
            case "UInt16": return 16;
            case "UInt32": return 32;
            case "UInt64": return 64;
            case "Float32": return -32;
            case "Float64": return -64;
            default: throw new IOException("Nicht unterstützter XISF-Pixeltyp: " + sampleFormat);
        }
    }
    /// <summary>
    /// Returns exactly pixelBytes decoded bytes. itemSize reports the byte-shuffle item size for
    /// CopyPixels, or 1 without shuffling.
    /// </summary>
    private static byte[] ReadData(FileStream stream, XElement image, long headerEnd, int pixelBytes,
        CancellationToken token, out int itemSize) {
        XElement data = image;
        string location = Attribute(image, "location", "");
        string[] locationParts = location.Split(':');
        byte[] encoded;
        // An attachment reads attachment:offset:size, for example attachment:8192:4194304. The
        // block must start at or after the header end, lie wholly inside the file and be at most
        // 784 MiB.
        if (locationParts.Length == 3 && (locationParts[0] == "attachment" || locationParts[0] == "attached")) {
            int size = PositiveInt(locationParts[2]); long offset;
            if (!long.TryParse(locationParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out offset) ||
                offset < headerEnd || offset > stream.Length - size || size > 784 * 1024 * 1024)
                throw new IOException("Das XISF-Bild verweist auf einen ungültigen Datenblock.");
            stream.Position = offset; encoded = new byte[size];
            ImageFiles.ReadExact(stream, encoded, 0, size);
        } else if (location == "embedded") {
            // For embedded data, the Data child becomes the element whose checksum, compression
            // and subblocks attributes are read first, falling back to the image.
            data = image.Element(image.Name.Namespace + "Data")
                ?? throw new IOException("Eingebettete XISF-Pixeldaten fehlen.");
            string encoding = Attribute(data, "encoding", "base64");
            if (encoding == "base64") encoded = Convert.FromBase64String(data.Value);
            else if (encoding == "hex") encoded = DecodeHex(data.Value);
            else throw new IOException("Unbekannte XISF-Datenkodierung: " + encoding);
        } else throw new IOException("Unterstützt werden XISF-Dateien mit enthaltenen Pixeldaten.");
        if (encoded.Length == 0) throw new IOException("Der XISF-Datenblock ist leer.");
        // The checksum covers the encoded, still compressed bytes.
        token.ThrowIfCancellationRequested(); VerifyChecksum(encoded, Attribute(data, "checksum", Attribute(image, "checksum", "")));
        string compression = Attribute(data, "compression", Attribute(image, "compression", ""));
        itemSize = 1;
        if (compression.Length == 0) {
            if (encoded.Length != pixelBytes) throw new IOException("Die Größe des XISF-Datenblocks stimmt nicht.");
            return encoded;
        }
        // Compression reads codec:size or codec+sh:size:itemSize, where size must equal
        // pixelBytes, for example zlib+sh:8388608:2. The item size must be at most 32 and divide
        // pixelBytes.
        string[] parts = compression.Split(':');
        bool shuffled = parts[0].EndsWith("+sh", StringComparison.Ordinal);
        if (parts.Length != (shuffled ? 3 : 2) || PositiveInt(parts[1]) != pixelBytes)
            throw new IOException("Die Größe des entpackten XISF-Datenblocks stimmt nicht.");
        if (shuffled) {
            itemSize = PositiveInt(parts[2]);
            if (itemSize > 32 || pixelBytes % itemSize != 0)
                throw new IOException("Ungültige Byte-Shuffle-Blockgröße in der XISF-Datei.");
        }
        string codec = shuffled ? parts[0].Substring(0, parts[0].Length - 3) : parts[0];
        if (codec != "zlib" && codec != "lz4" && codec != "lz4hc" && codec != "zstd")
            throw new IOException("Nicht unterstützte XISF-Kompression: " + codec);
        byte[] result = new byte[pixelBytes];
        string subblocks = Attribute(data, "subblocks", Attribute(image, "subblocks", ""));
        int encodedOffset = 0, resultOffset = 0;
        // Each subblock advances both offsets and is checked against the remaining input and
        // output. The check after the loop requires both buffers to be used up exactly.
        foreach (Block block in Blocks(subblocks, encoded.Length, pixelBytes)) {
            token.ThrowIfCancellationRequested();
            if (block.EncodedSize > encoded.Length - encodedOffset || block.DecodedSize > pixelBytes - resultOffset)
                throw new IOException("Ungültige XISF-Subblockgrößen.");
            // Only with an explicit subblock list is a block whose two sizes match treated as
            // stored and copied as is.
            if (subblocks.Length != 0 && block.EncodedSize == block.DecodedSize) {
                Buffer.BlockCopy(encoded, encodedOffset, result, resultOffset, block.DecodedSize);
            } else Inflate(codec, encoded, encodedOffset, block.EncodedSize, result, resultOffset, block.DecodedSize);
            encodedOffset += block.EncodedSize; resultOffset += block.DecodedSize;
        }
        if (encodedOffset != encoded.Length || resultOffset != pixelBytes)
            throw new IOException("Die XISF-Subblöcke füllen den Bilddatenblock nicht aus.");
        return result;
    }
    private struct Block { internal int EncodedSize; internal int DecodedSize; }
    private static IEnumerable<Block> Blocks(string subblocks, int encodedSize, int pixelBytes) {
        // An empty list yields one block spanning all input and output. Otherwise colon-separated
        // encoded,decoded pairs are used, so 1000,4096:900,4096 gives two blocks.
        if (subblocks.Length == 0) { yield return new Block { EncodedSize = encodedSize, DecodedSize = pixelBytes }; yield break; }
        foreach (string part in subblocks.Split(':')) {
            string[] sizes = part.Split(',');
            if (sizes.Length != 2) throw new IOException("Ungültige XISF-Subblockliste.");
            yield return new Block { EncodedSize = PositiveInt(sizes[0]), DecodedSize = PositiveInt(sizes[1]) };
        }
    }
    // Dispatches one encoded XISF subblock to the codec named in its header.
    private static void Inflate(string codec, byte[] data, int start, int count, byte[] output, int offset, int size) {
        // lz4hc uses the plain LZ4 decoder. Any other codec except zstd goes to zlib, the only
        // remaining name ReadData allows.
        if (codec == "lz4" || codec == "lz4hc") { DecodeLz4(data, start, count, output, offset, size); return; }
        if (codec == "zstd") { CameraRawFile.DecodeZstd(data, start, count, output, offset, size); return; }
        DecodeZlib(data, start, count, output, offset, size);
    }
    private static void DecodeZlib(byte[] data, int start, int count, byte[] output, int offset, int size) {
        // Checks the two-byte zlib header: deflate method, window field at most 7, no preset
        // dictionary and a header value divisible by 31. The raw deflate data between that header
        // and the 4-byte trailer must inflate to exactly size bytes.
        if (count < 6 || (data[start] & 0x0F) != 8 || (data[start] >> 4) > 7 ||
            (data[start + 1] & 0x20) != 0 || ((data[start] << 8) + data[start + 1]) % 31 != 0)
            throw new IOException("Ungültiger Zlib-Block in der XISF-Datei.");
        using (MemoryStream compressed = new MemoryStream(data, start + 2, count - 6))
        using (DeflateStream inflate = new DeflateStream(compressed, CompressionMode.Decompress)) {
            ImageFiles.ReadExact(inflate, output, offset, size);
            if (inflate.ReadByte() != -1) throw new IOException("Der entpackte XISF-Zlib-Block ist zu groß.");
        }
        int end = start + count;
        uint expected = ((uint)data[end - 4] << 24) | ((uint)data[end - 3] << 16) | ((uint)data[end - 2] << 8) | data[end - 1];
        uint s1 = 1, s2 = 0;
        int last = offset + size;
        while (offset < last) {
            // Adler-32 sums are reduced modulo 65521 every 5552 bytes, the longest run the 32-bit
            // sums can take without overflowing.
            int chunkEnd = Math.Min(last, offset + 5552);
            while (offset < chunkEnd) { s1 += output[offset++]; s2 += s1; }
            s1 %= 65521; s2 %= 65521;
        }
        if (((s2 << 16) | s1) != expected) throw new IOException("Fehlerhafte XISF-Zlib-Prüfsumme.");
    }
    private static void DecodeLz4(byte[] data, int start, int count, byte[] output, int offset, int size) {
        // The token's high nibble is the literal length and its low nibble the match length minus
        // 4, and either is extended by Lz4Length when it is 15. A two-byte little-endian back
        // distance follows the literals. The last sequence ends after its literals, and the output
        // must end exactly full.
        int end = start + count, last = offset + size, read = start, write = offset;
        while (read < end) {
            int token = data[read++];
            int literal = Lz4Length(data, ref read, end, token >> 4);
            if (literal > end - read || literal > last - write) throw new IOException("Ungültiger LZ4-Datenblock in der XISF-Datei.");
            Buffer.BlockCopy(data, read, output, write, literal); read += literal; write += literal;
            if (read == end) break;
            if (end - read < 2) throw new IOException("Unvollständiger XISF-LZ4-Block.");
            int distance = data[read] | (data[read + 1] << 8); read += 2;
            // The distance may reach back only to this subblock's own output start, not into
            // earlier subblocks.
            if (distance == 0 || distance > write - offset) throw new IOException("Ungültiger Verweis im XISF-LZ4-Block.");
            int match = Lz4Length(data, ref read, end, token & 15);
            if (match > last - write - 4) throw new IOException("Der entpackte XISF-LZ4-Block ist zu groß.");
            int copyEnd = write + match + 4;
            // Overlapping matches are copied in pieces of at most distance bytes, and distance
            // grows by each piece so the source start stays fixed. For example, distance 1 with 8
            // bytes copies pieces of 1, 2, 4 and 1.
            while (write < copyEnd) { int part = Math.Min(distance, copyEnd - write); Buffer.BlockCopy(output, write - distance, output, write, part); write += part; distance += part; }
        }
        if (write != last) throw new IOException("Der entpackte XISF-LZ4-Block ist unvollständig.");
    }
    /// <summary>
    /// A nibble of 15 is followed by bytes that are added until one is below 255, so 15, 255, 10
    /// gives 280. The cap stops the sum before it can overflow.
    /// </summary>
    private static int Lz4Length(byte[] data, ref int offset, int end, int length) {
        if (length != 15) return length;
        int extra;
        do {
            if (offset == end || length > FitsBuffer.MaxPixelBytes) throw new IOException("Ungültige Abschnittslänge im XISF-LZ4-Block.");
            extra = data[offset++]; length += extra;
        } while (extra == 255);
        return length;
    }
    private static byte[] DecodeHex(string hex) {
        // Whitespace is ignored; an odd digit count or a non-hex character throws, and either
        // letter case is accepted.
        hex = new string(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (hex.Length % 2 != 0) throw new IOException("Ungültige Hex-Daten in der XISF-Datei.");
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)((HexDigit(hex[2 * i]) << 4) | HexDigit(hex[2 * i + 1]));
        return bytes;
    }
    private static int HexDigit(char digit) {
        if (digit >= '0' && digit <= '9') return digit - '0';
        digit = char.ToLowerInvariant(digit);
        if (digit >= 'a' && digit <= 'f') return digit - 'a' + 10;
        throw new IOException("Ungültige Hex-Daten in der XISF-Datei.");
    }
    /// <summary>
    /// An empty value skips checking. Otherwise the value reads algorithm:hexdigest, and for sha1,
    /// sha256 or sha512 (with or without a hyphen) the computed digest must match byte for byte.
    /// </summary>
    private static void VerifyChecksum(byte[] bytes, string checksum) {
        if (checksum.Length == 0) return;
        string[] parts = checksum.Split(':');
        if (parts.Length != 2) throw new IOException("Ungültige XISF-Prüfsummenangabe.");
        using (HashAlgorithm hash = parts[0] == "sha1" || parts[0] == "sha-1" ? (HashAlgorithm)SHA1.Create() :
            parts[0] == "sha256" || parts[0] == "sha-256" ? SHA256.Create() : parts[0] == "sha512" || parts[0] == "sha-512" ? SHA512.Create() : null) {
            if (hash != null && !hash.ComputeHash(bytes).SequenceEqual(DecodeHex(parts[1])))
                throw new IOException("Die Prüfsumme des XISF-Datenblocks stimmt nicht.");
        }
    }
    /// <summary>
    /// Writes samples in planar order (all of channel 0, then 1, then 2) and in big-endian order.
    /// sample indexes the most significant input byte, which is the last byte of a little-endian
    /// sample or the first of a big-endian one, and reads step toward the least significant byte.
    /// </summary>
    private static void CopyPixels(byte[] pixels, FitsBuffer fits, int area, int channels, int size,
        bool interleaved, bool littleEndian, bool unsignedShift, int itemSize, CancellationToken token) {
        byte[] output = fits.Bytes; int write = fits.PixelOffset; int items = pixels.Length / itemSize;
        int firstByte = littleEndian ? size - 1 : 0;
        int sampleStep = littleEndian ? -1 : 1, shuffleStep = itemSize == 1 ? sampleStep : items * sampleStep;
        for (int channel = 0; channel < channels; channel++) {
            for (int pixel = 0; pixel < area; pixel++) {
                if ((pixel & 65535) == 0) token.ThrowIfCancellationRequested();
                int sample = (interleaved ? pixel * channels + channel : channel * area + pixel) * size + firstByte;
                // With shuffling, byte j of item i sits at j × items + i. When itemSize equals the
                // sample size, each next byte is one plane away: little-endian UInt16 with
                // itemSize 2 reads pixel p from N + p and then p, where N is the item count. Other
                // item sizes map each byte separately.
                if (itemSize == 1 || itemSize == size) {
                    int read = itemSize == 1 ? sample : (sample % itemSize) * items + (sample / itemSize);
                    for (int b = 0; b < size; b++, read += shuffleStep) output[write + b] = pixels[read];
                } else {
                    for (int b = 0, read = sample; b < size; b++, read += sampleStep)
                        output[write + b] = pixels[(read % itemSize) * items + (read / itemSize)];
                }
                // Flipping the top bit subtracts 2^(bitpix−1), which BZERO adds back: a 16-bit 0
                // becomes 0x8000, read as −32768 plus 32768.
                if (unsignedShift) output[write] ^= 0x80;
                write += size;
            }
        }
    }
    /// <summary>
    /// Copies keywords with uppercased names and printable values, and a later duplicate overwrites
    /// an earlier one. A mono image with a color filter array must use a 2×2 RGGB, BGGR, GRBG or
    /// GBRG pattern, which is stored as BAYERPAT with zero offsets; for RGB the array is ignored.
    /// </summary>
    private static IDictionary<string, string> ReadMetadata(XElement image, int channels) {
        XNamespace ns = image.Name.Namespace;
        var result = new Dictionary<string, string>();
        foreach (XElement keyword in image.Elements(ns + "FITSKeyword")) {
            string name = Attribute(keyword, "name", "").Trim().ToUpperInvariant();
            string value = Attribute(keyword, "value", "").Trim();
            if (name.Length > 0 && value.Length > 0 && value.All(ch => ch >= ' ' && ch <= '~')) result[name] = value;
        }
        XElement cfa = image.Element(ns + "ColorFilterArray");
        if (channels == 1 && cfa != null) {
            string pattern = Attribute(cfa, "pattern", "");
            if (Attribute(cfa, "width", "") != "2" || Attribute(cfa, "height", "") != "2" || !FitsBuffer.IsBayer(pattern))
                throw new IOException("Diese Version unterstützt XISF-Farbfiltermuster mit einem 2×2-Bayer-Raster.");
            result["BAYERPAT"] = FitsBuffer.FitsString(pattern); result["XBAYROFF"] = "0"; result["YBAYROFF"] = "0";
        }
        return result;
    }
    private static string Attribute(XElement element, string name, string fallback = "") {
        return (string)element.Attribute(name) ?? fallback;
    }
    /// <summary>
    /// Accepts only plain digits, with no sign or spaces, greater than zero and within int range.
    /// </summary>
    private static int PositiveInt(string text) {
        int value;
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value <= 0)
            throw new IOException("Ungültiger Zahlenwert im XISF-Header.");
        return value;
    }
}

}
