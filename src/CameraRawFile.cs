/*
 * Loads a camera RAW file into memory and decodes it through a native library, returning the
 * 16-bit pixels and shooting data as a FitsImage with FITS header keywords. Read pins the bytes,
 * opens a native handle, copies the samples into a FitsBuffer and closes the handle once it has
 * been opened. Decoder errors become IOException through Check, and a missing or mismatched
 * library becomes IOException through MissingLibrary. DecodeZstd uses the same library to decode
 * Zstandard blocks for XISF files.
 */
using System;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace DNTrailCleaner
{
    static class CameraRawFile
    {
        private const string NativeLibrary = "dntrailnative";
        /// <summary>
        /// Upper size limit in bytes, reported as 512 MiB because the message shifts it right by
        /// 20; files under 16 bytes are also rejected.
        /// </summary>
        private const int MaxFileSize = 536870912;

        [DllImport(NativeLibrary, EntryPoint = "dn_raw_open", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int Open(byte* source, UIntPtr length, out IntPtr handle, out RawInfo info);

        [DllImport(NativeLibrary, EntryPoint = "dn_raw_copy", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int Copy(IntPtr handle, byte* destination, UIntPtr length);

        [DllImport(NativeLibrary, EntryPoint = "dn_raw_close", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Close(IntPtr handle);

        [DllImport(NativeLibrary, EntryPoint = "dn_raw_error", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Error(int code);

        [DllImport(NativeLibrary, EntryPoint = "dn_decode_zstd", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int DecodeZstd(byte* input, UIntPtr sourceSize, byte* output, UIntPtr decodedSize);

        /// <summary>
        /// Field order and types mirror the structure filled by dn_raw_open, so reordering or
        /// retyping a field breaks marshalling. Each ByValTStr is a fixed inline ANSI buffer whose
        /// last byte holds the terminator, so Pattern carries at most four characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct RawInfo
        {
            internal int Width;
            internal int Height;
            internal int Channels;
            internal float Exposure;
            internal float Iso;
            internal float Aperture;
            internal float FocalLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string Pattern;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] internal string Make;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] internal string Model;
        }

        internal static unsafe FitsImage Read(string path, CancellationToken token, bool hashSource)
        {
            byte[] source;
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Length < 16 || stream.Length > MaxFileSize)
                    throw new IOException("Die RAW-Datei ist unvollständig oder größer als " + (MaxFileSize >> 20) + " MiB.");
                source = new byte[(int)stream.Length];
                ImageFiles.ReadExact(stream, source, 0, source.Length);
            }
            token.ThrowIfCancellationRequested();
            try
            {
                FitsBuffer image;
                fixed (byte* input = source)
                {
                    IntPtr handle;
                    RawInfo info;
                    // Check throws before the try is entered, so Close runs only for a handle that
                    // Open returned.
                    Check(Open(input, (UIntPtr)source.Length, out handle, out info));
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        var metadata = new System.Collections.Generic.Dictionary<string, string>();
                        // If Model already begins with Make, Model is used alone; otherwise the
                        // two are joined and trimmed. Make "X" with Model "100" gives "X 100", as
                        // does Model "X 100". An empty Make matches every Model.
                        string camera = info.Model.StartsWith(info.Make, StringComparison.OrdinalIgnoreCase) ? info.Model : (info.Make + " " + info.Model).Trim();
                        if (camera.Length != 0) metadata["INSTRUME"] = FitsBuffer.FitsString(camera);
                        if (FitsBuffer.IsBayer(info.Pattern))
                        {
                            metadata["BAYERPAT"] = FitsBuffer.FitsString(info.Pattern);
                            metadata["XBAYROFF"] = "0";
                            metadata["YBAYROFF"] = "0";
                        }
                        RecordPositive(metadata, "EXPTIME", info.Exposure);
                        RecordPositive(metadata, "ISOSPEED", info.Iso);
                        RecordPositive(metadata, "APERTURE", info.Aperture);
                        RecordPositive(metadata, "FOCALLEN", info.FocalLength);
                        // Two bytes per sample, matching the 16-bit depth passed to FitsBuffer;
                        // the same count is given to Copy as the destination length.
                        int pixelBytes = FitsBuffer.PixelByteCount(info.Width, info.Height, info.Channels, 2);
                        image = new FitsBuffer(info.Width, info.Height, info.Channels, 16, true, metadata);
                        fixed (byte* destination = &image.Bytes[image.PixelOffset])
                            Check(Copy(handle, destination, (UIntPtr)pixelBytes));
                    }
                    finally { Close(handle); }
                }
                token.ThrowIfCancellationRequested();
                // The hash covers the raw file bytes, not the decoded pixels, and is computed only
                // when hashSource is set.
                return new FitsImage(path, image.Bytes, hashSource ? ImageFiles.HashBytes(source) : null);
            }
            catch (DllNotFoundException ex) { throw MissingLibrary(ex); }
            catch (BadImageFormatException ex) { throw MissingLibrary(ex); }
            catch (EntryPointNotFoundException ex) { throw MissingLibrary(ex); }
        }

        /// <summary>
        /// Skips values that are zero, negative or rejected by FitsImage.Finite, so the keyword
        /// stays absent. G9 gives enough digits to round-trip a float.
        /// </summary>
        private static void RecordPositive(System.Collections.Generic.IDictionary<string, string> metadata, string key, float value)
        {
            if (value > 0 && FitsImage.Finite(value))
                metadata[key] = value.ToString("G9", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zero means success; any other code is turned into text by the native Error function.
        /// </summary>
        private static void Check(int error)
        {
            if (error != 0)
                throw new IOException("Das Kamerabild konnte nicht dekodiert werden (LibRaw: " + Marshal.PtrToStringAnsi(Error(error)) + ").");
        }

        private static IOException MissingLibrary(Exception inner)
        {
            return new IOException("Die Decoder-Bibliothek fehlt oder passt nicht zu dieser Programmversion. Bitte das vollständige Programmpaket entpacken.", inner);
        }

        /// <summary>
        /// Decodes count compressed bytes from input at start into size bytes of output at offset;
        /// a nonzero native result means the block is invalid.
        /// </summary>
        internal static unsafe void DecodeZstd(byte[] input, int start, int count, byte[] output, int offset, int size)
        {
            try
            {
                fixed (byte* source = &input[start])
                fixed (byte* target = &output[offset])
                    if (DecodeZstd(source, (UIntPtr)count, target, (UIntPtr)size) != 0)
                        throw new IOException("Ungültiger Zstandard-Block in der XISF-Datei.");
            }
            catch (DllNotFoundException ex) { throw MissingLibrary(ex); }
            catch (BadImageFormatException ex) { throw MissingLibrary(ex); }
            catch (EntryPointNotFoundException ex) { throw MissingLibrary(ex); }
        }
    }
}
