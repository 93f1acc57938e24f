/* Native decoders for src/CameraRawFile.cs: camera RAW through LibRaw and Zstandard blocks of
 * XISF files through libzstd. LibRaw's own error codes are negative; this library's are
 * positive. */
#include <stdlib.h>
#include <string.h>
#include <libraw/libraw.h>
#include <zstd.h>

enum { DN_NO_MEMORY = 1, DN_NO_PIXELS = 2, DN_WRONG_LENGTH = 3 };

/* Laid out as CameraRawFile.RawInfo: 3 int, 4 float, char[5], char[64], char[64]. */
typedef struct {
    int Width, Height, Channels;
    float Exposure, Iso, Aperture, FocalLength;
    char Pattern[5], Make[64], Model[64];
} RawInfo;

static void copy_text(char *destination, const char *source, size_t size)
{
    strncpy(destination, source, size - 1);
    destination[size - 1] = 0;
}

/* Channels is 1 for a colour-filter mosaic and 3 for three- or four-colour raw data. */
static int channels(const libraw_data_t *raw)
{
    if (raw->rawdata.raw_image) return 1;
    if (raw->rawdata.color3_image || raw->rawdata.color4_image) return 3;
    return 0;
}

int dn_raw_open(const unsigned char *source, size_t length, void **handle, RawInfo *info)
{
    libraw_data_t *raw = libraw_init(0);
    int error;
    *handle = NULL;
    memset(info, 0, sizeof *info);
    if (!raw) return DN_NO_MEMORY;
    error = libraw_open_buffer(raw, (void *)source, length);
    if (!error) error = libraw_unpack(raw);
    if (!error && !channels(raw)) error = DN_NO_PIXELS;
    if (error) { libraw_close(raw); return error; }
    info->Width = raw->sizes.width;
    info->Height = raw->sizes.height;
    info->Channels = channels(raw);
    info->Exposure = raw->other.shutter;
    info->Iso = raw->other.iso_speed;
    info->Aperture = raw->other.aperture;
    info->FocalLength = raw->other.focal_len;
    copy_text(info->Make, raw->idata.make, sizeof info->Make);
    copy_text(info->Model, raw->idata.model, sizeof info->Model);
    /* The 2x2 colour order at the visible image's top left; the fourth colour counts as G. */
    if (info->Channels == 1 && raw->idata.filters) {
        for (int i = 0; i < 4; i++) {
            int color = libraw_COLOR(raw, i / 2, i % 2);
            info->Pattern[i] = color == 3 ? 'G' : color >= 0 && color < 3 ? raw->idata.cdesc[color] : '?';
        }
    }
    *handle = raw;
    return 0;
}

/* Writes the visible pixels as FITS BITPIX 16 with BZERO 32768: big-endian, top bit flipped,
 * top row first, one plane after another. */
int dn_raw_copy(void *handle, unsigned char *destination, size_t length)
{
    libraw_data_t *raw = handle;
    int width = raw->sizes.width, height = raw->sizes.height, planes = channels(raw);
    size_t pitch = raw->sizes.raw_pitch;
    if (length != (size_t)width * height * planes * 2) return DN_WRONG_LENGTH;
    for (int plane = 0; plane < planes; plane++)
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) {
                size_t row = y + raw->sizes.top_margin, column = x + raw->sizes.left_margin;
                unsigned value;
                if (raw->rawdata.raw_image) value = raw->rawdata.raw_image[row * (pitch / 2) + column];
                else if (raw->rawdata.color3_image) value = raw->rawdata.color3_image[row * (pitch / 6) + column][plane];
                else value = raw->rawdata.color4_image[row * (pitch / 8) + column][plane];
                value ^= 0x8000;
                *destination++ = (unsigned char)(value >> 8);
                *destination++ = (unsigned char)value;
            }
    return 0;
}

void dn_raw_close(void *handle)
{
    if (handle) libraw_close(handle);
}

const char *dn_raw_error(int code)
{
    switch (code) {
    case DN_NO_MEMORY: return "Not enough memory";
    case DN_NO_PIXELS: return "No supported raw pixel data";
    case DN_WRONG_LENGTH: return "Wrong buffer length";
    default: return libraw_strerror(code);
    }
}

/* Returns 0 only when the input decodes to exactly decodedSize bytes. */
int dn_decode_zstd(const unsigned char *input, size_t sourceSize, unsigned char *output, size_t decodedSize)
{
    size_t result = ZSTD_decompress(output, decodedSize, input, sourceSize);
    return ZSTD_isError(result) || result != decodedSize ? 1 : 0;
}
