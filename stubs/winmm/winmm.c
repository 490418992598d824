/*
 * Stand-in for winmm.dll on systems other than Windows: one capture device, one playback device
 * and joystick 0, driven by files the environment names.
 *   WINMM_STUB_MIC      16-bit mono 8 kHz WAV the capture device plays, looped (unset: silence)
 *   WINMM_STUB_SPEAKER  file the playback device appends what it plays to, raw 16-bit (unset: discarded)
 *   WINMM_STUB_JOYSTICK text file holding joystick 0's button bitmask in decimal (no file: unplugged)
 * The sound variables are read when a device opens, the joystick's at each call. Each open device
 * has a thread that completes its queued buffers in order at real-time pace (8000 samples a
 * second, so a 160-sample buffer every 20 ms). Only the calls and structures the program's C#
 * declarations use are here, laid out as those declare them.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { NOERROR = 0, BADDEVICEID = 2, INVALPARAM = 11, BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34,
       JOYERR_PARMS = 165, JOYERR_UNPLUGGED = 167 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
#define WAVE_MAPPER 0xFFFFFFFFu

typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct WAVEHDR { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; intptr_t dwUser; uint32_t dwFlags, dwLoops; struct WAVEHDR *lpNext; intptr_t reserved; } WAVEHDR;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; uint32_t dwFormats; uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVECAPS;
typedef struct { uint32_t dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos, dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2; } JOYINFOEX;

/* An open device: its queue (chained through lpNext), its clock and its file. */
typedef struct {
    pthread_t thread; pthread_mutex_t mu; pthread_cond_t cv;
    int out, running, quit;
    WAVEHDR *head, *tail;
    struct timespec due;             /* when the head buffer completes */
    int16_t *wav; size_t wavLen, wavPos;
    int fd;
} Dev;

static void after(struct timespec *t, long ns) {
    t->tv_nsec += ns;
    while (t->tv_nsec >= 1000000000L) { t->tv_nsec -= 1000000000L; t->tv_sec++; }
}
static long duration(uint32_t bytes) { return (long)bytes / 2 * 125000L; }   /* 125 us a sample */
static void done(WAVEHDR *h) { __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE); }
static WAVEHDR *pop(Dev *d) { WAVEHDR *h = d->head; if (h) { d->head = h->lpNext; if (!d->head) d->tail = NULL; h->lpNext = NULL; } return h; }

/* One buffer's time has passed: capture fills the head buffer (or drops the samples when none is
   queued), playback writes the head buffer out. */
static void tick(Dev *d) {
    WAVEHDR *h = pop(d);
    if (d->out) {
        if (d->fd >= 0 && write(d->fd, h->lpData, h->dwBufferLength) < 0) perror("WINMM_STUB_SPEAKER");
        done(h);
        if (d->head) after(&d->due, duration(d->head->dwBufferLength)); else d->running = 0;
        return;
    }
    size_t n = h ? h->dwBufferLength / 2 : 160;
    for (size_t i = 0; i < n; i++) {
        int16_t s = d->wavLen ? d->wav[d->wavPos] : 0;
        if (d->wavLen) d->wavPos = (d->wavPos + 1) % d->wavLen;
        if (h) memcpy(h->lpData + 2 * i, &s, 2);
    }
    if (h) { h->dwBytesRecorded = (uint32_t)(n * 2); done(h); }
    after(&d->due, duration((uint32_t)(n * 2)));
}

static void *run(void *p) {
    Dev *d = p;
    pthread_mutex_lock(&d->mu);
    while (!d->quit) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (!d->running) pthread_cond_wait(&d->cv, &d->mu);
        else if (now.tv_sec < d->due.tv_sec || (now.tv_sec == d->due.tv_sec && now.tv_nsec < d->due.tv_nsec))
            pthread_cond_timedwait(&d->cv, &d->mu, &d->due);
        else tick(d);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

/* Loads the data chunk of a 16-bit mono 8 kHz PCM WAV; -1 when the file is missing or not that. */
static int loadWav(Dev *d, const char *path) {
    FILE *f = fopen(path, "rb");
    if (!f) { perror(path); return -1; }
    unsigned char h[12];
    WAVEFORMATEX fmt = {0};
    int ok = fread(h, 1, 12, f) == 12 && !memcmp(h, "RIFF", 4) && !memcmp(h + 8, "WAVE", 4);
    while (ok && fread(h, 1, 8, f) == 8) {
        long len = h[4] | h[5] << 8 | h[6] << 16 | (long)h[7] << 24;
        if (!memcmp(h, "data", 4)) {
            ok = fmt.wFormatTag == 1 && fmt.nChannels == 1 && fmt.nSamplesPerSec == 8000 && fmt.wBitsPerSample == 16;
            d->wav = ok ? malloc(len + 2) : NULL;
            d->wavLen = d->wav ? fread(d->wav, 1, len, f) / 2 : 0;   /* a file cut short gives what it has */
            break;
        }
        if (!memcmp(h, "fmt ", 4)) { if (len < 16 || fread(&fmt, 1, 16, f) != 16) break; len -= 16; }
        fseek(f, len + (len & 1), SEEK_CUR);
    }
    fclose(f);
    if (!d->wav) { fprintf(stderr, "%s: not a 16-bit mono 8 kHz WAV\n", path); return -1; }
    return 0;
}

static uint32_t openDev(void **h, uint32_t id, const WAVEFORMATEX *fmt, int out) {
    *h = NULL;
    if (id != 0 && id != WAVE_MAPPER) return BADDEVICEID;
    if (fmt->wFormatTag != 1 || fmt->nChannels != 1 || fmt->nSamplesPerSec != 8000 || fmt->wBitsPerSample != 16) return BADFORMAT;
    Dev *d = calloc(1, sizeof *d);
    d->out = out; d->fd = -1;
    const char *path = getenv(out ? "WINMM_STUB_SPEAKER" : "WINMM_STUB_MIC");
    if (path && *path && (out ? (d->fd = open(path, O_WRONLY | O_APPEND | O_CREAT, 0644)) < 0 : loadWav(d, path) < 0)) {
        if (out) perror(path);
        free(d->wav); free(d);
        return 1;   /* MMSYSERR_ERROR */
    }
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    pthread_mutex_init(&d->mu, NULL);
    pthread_create(&d->thread, NULL, run, d);
    *h = d;
    return NOERROR;
}

static uint32_t queue(Dev *d, WAVEHDR *h) {
    if (!d || !h) return INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&d->mu);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    if (d->out && !d->running) {   /* playback starts with the first buffer written */
        clock_gettime(CLOCK_MONOTONIC, &d->due);
        after(&d->due, duration(h->dwBufferLength));
        d->running = 1;
        pthread_cond_signal(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

/* Stops the device and hands back every queued buffer, marked done. */
static uint32_t reset(Dev *d) {
    if (!d) return INVALPARAM;
    pthread_mutex_lock(&d->mu);
    for (WAVEHDR *h; (h = pop(d)); ) { if (!d->out) h->dwBytesRecorded = 0; done(h); }
    d->running = 0;
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

static uint32_t closeDev(Dev *d) {
    if (!d) return INVALPARAM;
    pthread_mutex_lock(&d->mu);
    int busy = d->head != NULL;
    if (!busy) { d->quit = 1; pthread_cond_signal(&d->cv); }
    pthread_mutex_unlock(&d->mu);
    if (busy) return STILLPLAYING;
    pthread_join(d->thread, NULL);
    if (d->fd >= 0) close(d->fd);
    pthread_mutex_destroy(&d->mu); pthread_cond_destroy(&d->cv);
    free(d->wav); free(d);
    return NOERROR;
}

static uint32_t prepare(WAVEHDR *h) { if (!h) return INVALPARAM; h->dwFlags |= WHDR_PREPARED; return NOERROR; }
static uint32_t unprepare(WAVEHDR *h) {
    if (!h) return INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return NOERROR;
}

static uint32_t caps(uintptr_t id, WAVECAPS *c, uint32_t size, const char *name) {
    if (id != 0 && id != WAVE_MAPPER) return BADDEVICEID;
    if (!c) return INVALPARAM;
    WAVECAPS w = { .wMid = 1, .wChannels = 1, .dwFormats = 0x2 /* WAVE_FORMAT_1M16 */ };
    for (int i = 0; name[i] && i < 31; i++) w.szPname[i] = (uint16_t)name[i];
    memcpy(c, &w, size < sizeof w ? size : sizeof w);
    return NOERROR;
}

uint32_t waveInGetNumDevs(void) { return 1; }
uint32_t waveInGetDevCapsW(uintptr_t id, WAVECAPS *c, uint32_t size) { return caps(id, c, size < offsetof(WAVECAPS, dwSupport) ? size : offsetof(WAVECAPS, dwSupport), "Stand-in microphone"); }
uint32_t waveInOpen(void **h, uint32_t id, const WAVEFORMATEX *fmt, intptr_t cb, intptr_t inst, uint32_t flags) { return openDev(h, id, fmt, 0); }
uint32_t waveInPrepareHeader(void *d, WAVEHDR *h, uint32_t size) { return prepare(h); }
uint32_t waveInUnprepareHeader(void *d, WAVEHDR *h, uint32_t size) { return unprepare(h); }
uint32_t waveInAddBuffer(void *d, WAVEHDR *h, uint32_t size) { return queue(d, h); }
uint32_t waveInReset(void *d) { return reset(d); }
uint32_t waveInClose(void *d) { return closeDev(d); }
uint32_t waveInStart(void *p) {
    Dev *d = p;
    if (!d) return INVALPARAM;
    pthread_mutex_lock(&d->mu);
    if (!d->running) {
        clock_gettime(CLOCK_MONOTONIC, &d->due);
        after(&d->due, duration(320));
        d->running = 1;
        pthread_cond_signal(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

uint32_t waveOutGetNumDevs(void) { return 1; }
uint32_t waveOutGetDevCapsW(uintptr_t id, WAVECAPS *c, uint32_t size) { return caps(id, c, size, "Stand-in speaker"); }
uint32_t waveOutOpen(void **h, uint32_t id, const WAVEFORMATEX *fmt, intptr_t cb, intptr_t inst, uint32_t flags) { return openDev(h, id, fmt, 1); }
uint32_t waveOutPrepareHeader(void *d, WAVEHDR *h, uint32_t size) { return prepare(h); }
uint32_t waveOutUnprepareHeader(void *d, WAVEHDR *h, uint32_t size) { return unprepare(h); }
uint32_t waveOutWrite(void *d, WAVEHDR *h, uint32_t size) { return queue(d, h); }
uint32_t waveOutReset(void *d) { return reset(d); }
uint32_t waveOutClose(void *d) { return closeDev(d); }

uint32_t joyGetPosEx(uint32_t id, JOYINFOEX *ji) {
    if (!ji || ji->dwSize < sizeof *ji) return JOYERR_PARMS;
    const char *path = getenv("WINMM_STUB_JOYSTICK");
    FILE *f = id == 0 && path && *path ? fopen(path, "r") : NULL;
    if (!f) return JOYERR_UNPLUGGED;
    unsigned long b = 0;
    if (fscanf(f, "%lu", &b) != 1) b = 0;
    fclose(f);
    ji->dwButtons = (uint32_t)b;
    ji->dwButtonNumber = (uint32_t)__builtin_popcountl(b);
    return NOERROR;
}
