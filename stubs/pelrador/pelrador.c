/*
 * Stand-in for the pelrador native audio engine (libpelrador.so), which drives the
 * machine's audio output device and is not available here. It opens no device and
 * makes no sound; everything else is done for real: it reads the file headers
 * (WAV, FLAC, DSF), runs the play position on a clock, keeps volume and EQ settings,
 * reads peaks from WAV samples and packs DSF into DoP WAV files.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    int32_t is_playing, is_exclusive, sample_rate, channels;
    double position_seconds, duration_seconds;
    int32_t device_sample_rate, is_bit_perfect, backend, is_native_dsd, is_paused;
    float volume, peak_left, peak_right;
} pelrador_state;

typedef struct {
    double frequency, gain_db, q;
    int32_t shape;
} pelrador_eq_band;

typedef struct {
    int rate, channels, bits, is_dsd, is_wav;
    long data_offset;
    double duration;
} audio_info;

static const char *device_names[] = { "Speakers (stand-in output)", "Headphones (stand-in output)" };
static int initialized, device_count;
static pelrador_state state = { .volume = 1.0f };
static audio_info playing;
static FILE *playing_file;
static double clock_start, position_base;
static int eq_enabled, eq_count;
static pelrador_eq_band *eq_bands;
static double eq_preamp;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint64_t le64(const unsigned char *p) { return le32(p) | (uint64_t)le32(p + 4) << 32; }
static void put32(unsigned char *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = v >> (8 * i); }

/* Reads rate, channels and length from a WAV, FLAC or DSF header; -1 when the file is none of them. */
static int read_info(FILE *f, audio_info *info)
{
    unsigned char h[64];
    memset(info, 0, sizeof *info);
    if (fread(h, 1, 12, f) != 12) return -1;
    if (!memcmp(h, "RIFF", 4) && !memcmp(h + 8, "WAVE", 4)) {
        int have_fmt = 0;
        while (fread(h, 1, 8, f) == 8) {
            uint32_t size = le32(h + 4);
            if (!memcmp(h, "fmt ", 4) && size >= 16) {
                unsigned char fmt[40] = { 0 };
                if (fread(fmt, 1, size < 40 ? size : 40, f) < 16) return -1;
                int tag = fmt[0] | fmt[1] << 8;
                /* WAVE_FORMAT_EXTENSIBLE names the real format in its subformat GUID. */
                if (tag == 0xFFFE && size >= 26) tag = fmt[24] | fmt[25] << 8;
                if (tag != 1) return -1;
                info->channels = fmt[2] | fmt[3] << 8;
                info->rate = le32(fmt + 4);
                info->bits = fmt[14] | fmt[15] << 8;
                have_fmt = 1;
                fseek(f, (long)((size > 40 ? size - 40 : 0) + (size & 1)), SEEK_CUR);
            } else if (!memcmp(h, "data", 4) && have_fmt) {
                if (info->rate <= 0 || info->channels <= 0 || info->bits < 8) return -1;
                info->is_wav = 1;
                info->data_offset = ftell(f);
                info->duration = (double)size / (info->channels * (info->bits / 8)) / info->rate;
                return 0;
            } else {
                fseek(f, (long)(size + (size & 1)), SEEK_CUR);
            }
        }
        return -1;
    }
    if (!memcmp(h, "fLaC", 4)) {
        /* The first metadata block is STREAMINFO: rate (20 bits), channels-1 (3), bits-1 (5), samples (36). */
        if ((h[4] & 0x7F) != 0 || fseek(f, 8 + 10, SEEK_SET) || fread(h, 1, 8, f) != 8) return -1;
        info->rate = h[0] << 12 | h[1] << 4 | h[2] >> 4;
        info->channels = ((h[2] >> 1) & 7) + 1;
        info->bits = ((h[2] & 1) << 4 | h[3] >> 4) + 1;
        uint64_t samples = (uint64_t)(h[3] & 0x0F) << 32 | (uint64_t)h[4] << 24 | h[5] << 16 | h[6] << 8 | h[7];
        if (info->rate <= 0) return -1;
        info->duration = (double)samples / info->rate;
        return 0;
    }
    if (!memcmp(h, "DSD ", 4)) {
        /* DSD chunk (28 bytes), then the fmt chunk (52 bytes), then the data chunk header (12 bytes). */
        if (fseek(f, 28, SEEK_SET) || fread(h, 1, 52, f) != 52 || memcmp(h, "fmt ", 4)) return -1;
        info->channels = le32(h + 24);
        info->rate = le32(h + 28);
        info->bits = le32(h + 32);
        info->is_dsd = 1;
        info->data_offset = 28 + 52 + 12;
        if (info->rate <= 0 || info->channels <= 0) return -1;
        info->duration = (double)le64(h + 36) / info->rate;
        return 0;
    }
    return -1;
}

static double current_position(void)
{
    if (!state.is_playing) return state.position_seconds;
    double pos = state.is_paused ? position_base : position_base + now_seconds() - clock_start;
    return pos < playing.duration ? pos : playing.duration;
}

/* Largest sample per channel over about 20 ms of WAV data at the position, 0 to 1. */
static void read_peaks(double position)
{
    state.peak_left = state.peak_right = 0;
    if (!playing_file || !playing.is_wav) return;
    int bytes = playing.bits / 8, frame = bytes * playing.channels, frames = playing.rate / 50;
    unsigned char *buf = malloc((size_t)frame * frames);
    if (!buf) return;
    fseek(playing_file, playing.data_offset + (long)(position * playing.rate) * frame, SEEK_SET);
    size_t got = fread(buf, frame, frames, playing_file);
    for (size_t i = 0; i < got; i++) {
        for (int c = 0; c < playing.channels && c < 2; c++) {
            const unsigned char *s = buf + i * frame + c * bytes;
            double v;
            if (bytes == 1) {
                v = (s[0] - 128) / 128.0;
            } else {
                /* Signed little-endian: the top two bytes carry the level. */
                v = (int16_t)(s[bytes - 2] | s[bytes - 1] << 8) / 32768.0;
            }
            if (v < 0) v = -v;
            float *peak = c == 0 ? &state.peak_left : &state.peak_right;
            if (v > *peak) *peak = (float)v;
        }
    }
    if (playing.channels == 1) state.peak_right = state.peak_left;
    free(buf);
}

int pelrador_version(void) { return 1; }

int pelrador_init(int flags)
{
    /* Flag 1 opens no output at init; the stand-in has none to open either way. */
    (void)flags;
    initialized = 1;
    device_count = 2;
    return 0;
}

void pelrador_stop(void)
{
    if (playing_file) fclose(playing_file);
    playing_file = NULL;
    state.is_playing = state.is_paused = 0;
    state.position_seconds = 0;
    state.peak_left = state.peak_right = 0;
}

void pelrador_shutdown(void)
{
    pelrador_stop();
    initialized = 0;
}

int pelrador_device_count(void) { return initialized ? device_count : -1; }

int pelrador_device_name(int index, char *buffer, int size)
{
    if (!initialized || index < 0 || index >= device_count || size <= 0) return -1;
    snprintf(buffer, (size_t)size, "%s", device_names[index]);
    return 0;
}

int pelrador_refresh_devices(void)
{
    if (!initialized) return -1;
    device_count = sizeof device_names / sizeof device_names[0];
    return 0;
}

static const char *asio_error = "";

int pelrador_asio_driver_count(void) { return 0; }
int pelrador_asio_driver_name(int index, char *buffer, int size) { (void)index; (void)buffer; (void)size; return -1; }
const char *pelrador_asio_last_error(void) { return asio_error; }

int pelrador_play_file_asio(const char *path, int driver)
{
    (void)path; (void)driver;
    asio_error = "no ASIO driver is installed on this machine";
    return -1;
}

int pelrador_play_file(const char *path, int device_index, int want_exclusive)
{
    if (!initialized) return -1;
    if (device_index < -1 || device_index >= device_count) return -2;
    FILE *f = fopen(path, "rb");
    if (!f) return -3;
    audio_info info;
    if (read_info(f, &info) != 0) {
        fclose(f);
        return -4;
    }
    pelrador_stop();
    playing = info;
    playing_file = f;
    state.is_playing = 1;
    state.is_exclusive = want_exclusive != 0;
    state.sample_rate = info.rate;
    state.channels = info.channels;
    state.duration_seconds = info.duration;
    state.device_sample_rate = state.is_exclusive ? info.rate : 48000;
    state.is_bit_perfect = state.is_exclusive && !eq_enabled && state.volume == 1.0f;
    state.backend = 0;
    state.is_native_dsd = info.is_dsd;
    position_base = 0;
    clock_start = now_seconds();
    return 0;
}

int pelrador_pause(int paused)
{
    if (!state.is_playing) return -1;
    if (paused && !state.is_paused) {
        position_base = current_position();
    } else if (!paused && state.is_paused) {
        clock_start = now_seconds();
    }
    state.is_paused = paused != 0;
    return 0;
}

int pelrador_seek(double seconds)
{
    if (!state.is_playing) return -1;
    position_base = seconds < 0 ? 0 : seconds > playing.duration ? playing.duration : seconds;
    clock_start = now_seconds();
    return 0;
}

int pelrador_set_volume(double volume)
{
    if (!(volume >= 0 && volume <= 1)) return -1;
    state.volume = (float)volume;
    return 0;
}

double pelrador_get_volume(void) { return state.volume; }

int pelrador_eq_set_profile(const pelrador_eq_band *bands, int count, double preamp_db)
{
    if (count < 0) return -1;
    for (int i = 0; i < count; i++)
        if (bands[i].frequency <= 0 || bands[i].q <= 0 || bands[i].shape < 0 || bands[i].shape > 2) return -1;
    pelrador_eq_band *copy = malloc(sizeof *copy * (size_t)(count > 0 ? count : 1));
    if (!copy) return -2;
    if (count > 0) memcpy(copy, bands, sizeof *copy * (size_t)count);
    free(eq_bands);
    eq_bands = copy;
    eq_count = count;
    eq_preamp = preamp_db;
    return 0;
}

void pelrador_eq_set_enabled(int enabled) { eq_enabled = enabled != 0; }

int pelrador_get_state(pelrador_state *out)
{
    if (!initialized) return -1;
    state.position_seconds = current_position();
    if (state.is_playing && !state.is_paused && state.position_seconds >= playing.duration) {
        /* The track reached its end: playback is over and the app moves on to the next one. */
        pelrador_stop();
        state.position_seconds = playing.duration;
    }
    read_peaks(state.position_seconds);
    *out = state;
    return 0;
}

static unsigned char reverse_bits(unsigned char b)
{
    b = (unsigned char)((b & 0xF0) >> 4 | (b & 0x0F) << 4);
    b = (unsigned char)((b & 0xCC) >> 2 | (b & 0x33) << 2);
    return (unsigned char)((b & 0xAA) >> 1 | (b & 0x55) << 1);
}

/*
 * DoP: every 24-bit PCM frame per channel carries 16 DSD bits (oldest first) under a marker
 * byte that alternates 0x05 / 0xFA from frame to frame; the PCM rate is the DSD rate / 16.
 */
int pelrador_dop_pack(const char *dsf_path, char *out_path, int out_size)
{
    FILE *in = fopen(dsf_path, "rb");
    if (!in) return -1;
    audio_info info;
    unsigned char fmt[52];
    if (read_info(in, &info) != 0 || !info.is_dsd || fseek(in, 28, SEEK_SET) || fread(fmt, 1, 52, in) != 52) {
        fclose(in);
        return -2;
    }
    uint64_t samples = le64(fmt + 36);
    uint32_t block = le32(fmt + 44);
    int channels = info.channels, lsb_first = info.bits == 1;
    if (block == 0 || block % 2) {
        fclose(in);
        return -2;
    }
    const char *tmp = getenv("TMPDIR");
    char path[1024];
    snprintf(path, sizeof path, "%s/pelrador-dop-XXXXXX.wav", tmp && *tmp ? tmp : "/tmp");
    int fd = mkstemps(path, 4);
    if (fd < 0 || (int)strlen(path) >= out_size) {
        if (fd >= 0) { close(fd); unlink(path); }
        fclose(in);
        return -3;
    }
    FILE *out = fdopen(fd, "wb");
    uint32_t frames = (uint32_t)(samples / 16), written = 0;
    unsigned char header[44] = "RIFF\0\0\0\0WAVEfmt \x10\0\0\0\x01\0";
    header[22] = (unsigned char)channels;
    put32(header + 24, info.rate / 16);
    put32(header + 28, info.rate / 16 * 3 * channels);
    header[32] = (unsigned char)(3 * channels);
    header[34] = 24;
    memcpy(header + 36, "data", 4);
    fwrite(header, 1, 44, out);

    unsigned char *group = malloc((size_t)block * channels);
    fseek(in, info.data_offset, SEEK_SET);
    while (written < frames) {
        /* DSF stores one block per channel in turn. */
        memset(group, 0, (size_t)block * channels);
        if (fread(group, 1, (size_t)block * channels, in) == 0) break;
        for (uint32_t i = 0; i < block / 2 && written < frames; i++, written++) {
            unsigned char marker = written % 2 ? 0xFA : 0x05;
            for (int c = 0; c < channels; c++) {
                unsigned char a = group[c * block + 2 * i], b = group[c * block + 2 * i + 1];
                if (lsb_first) { a = reverse_bits(a); b = reverse_bits(b); }
                unsigned char frame[3] = { b, a, marker };
                fwrite(frame, 1, 3, out);
            }
        }
    }
    free(group);
    fclose(in);
    /* The sizes go in last, so a DSF shorter than its header says still gives a valid WAV. */
    put32(header + 4, 36 + written * 3 * channels);
    put32(header + 40, written * 3 * channels);
    rewind(out);
    fwrite(header, 1, 44, out);
    fclose(out);
    snprintf(out_path, (size_t)out_size, "%s", path);
    return 0;
}
