/*
 * Stand-in for the MIDI output device: the winmm.dll functions that MExcelToMidi calls, built
 * for Mono on Linux as a shared object named winmm.dll (see winmm.targets).
 *
 * It does a stream device's work without sound: a fixed set of output devices; an opened
 * stream is paused; queued headers play in order on a thread of the stream, honouring delta
 * times, the time division and the tempo; an event with the callback flag sends MOM_POSITIONCB
 * with its header and offset; a played header sends MOM_DONE. Stop and reset hand the queued
 * headers back with MOM_DONE before they return, so that the caller sees them in the state it
 * set for them. The stream thread never holds its lock while it calls back, and no call waits
 * for that thread.
 *
 * What a device would sound goes into the file named by WINMM_STUB_LOG, one line per message:
 * "<ms since open> <handle> short|long|immediate <hex bytes>", and "<ms> <handle> tempo <us>".
 *
 * The structures follow the layouts mmsystem.cs declares, not the Windows headers.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MIDIERR_UNPREPARED 64
#define MIDIERR_STILLPLAYING 65

#define MHDR_DONE 0x1
#define MHDR_PREPARED 0x2
#define MHDR_INQUEUE 0x4
#define MHDR_ISSTRM 0x8

#define MOM_OPEN 0x3C7
#define MOM_CLOSE 0x3C8
#define MOM_DONE 0x3C9
#define MOM_POSITIONCB 0x3CA

#define MEVT_F_LONG 0x80000000u
#define MEVT_F_CALLBACK 0x40000000u
#define MEVT_SHORTMSG 0
#define MEVT_TEMPO 1
#define MEVT_LONGMSG 0x80

#define MIDIPROP_SET 0x80000000u
#define MIDIPROP_GET 0x40000000u
#define MIDIPROP_TIMEDIV 1
#define MIDIPROP_TEMPO 2

#define N_DEVICES 2
#define N_STREAMS 16

typedef struct midihdr {
    char *pData;
    uint32_t bufferLength;
    uint32_t bytesRecorded;
    uint32_t user;
    uint32_t flags;
    struct midihdr *next;
    uint32_t reserved;
    uint32_t offset;
    uint32_t reservedForSystem[8];
} midihdr;

typedef struct { uint32_t size; uint32_t value; } midiprop;

typedef void (*callback_t)(int32_t handle, int32_t msg, int32_t instance, int32_t param1, int32_t param2);

typedef struct {
    int used, closing, playing;
    int32_t device, instance;
    callback_t callback;
    uint32_t timeDivision, tempo;
    midihdr *queue;                 /* head plays first; linked through next */
    uint32_t position;              /* byte offset of the next event in the head */
    int64_t waitUs;                 /* delay still due before that event, -1 if not begun */
    struct timespec opened;
    pthread_cond_t wake;
} stream_t;

static const char *deviceNames[N_DEVICES] = { "MExcel stand-in synth", "MExcel stand-in port" };
static stream_t streams[N_STREAMS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t logLock = PTHREAD_MUTEX_INITIALIZER;
static FILE *logFile;
static char logPath[4096];

static double msSince(const struct timespec *start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - start->tv_sec) * 1e3 + (now.tv_nsec - start->tv_nsec) / 1e6;
}

/* Writes one log line; the file is opened again whenever WINMM_STUB_LOG names another one. */
static void logBytes(int32_t handle, const char *kind, const unsigned char *bytes, uint32_t n)
{
    const char *path = getenv("WINMM_STUB_LOG");
    if (!path || !*path)
        return;
    pthread_mutex_lock(&logLock);
    if (!logFile || strcmp(path, logPath)) {
        if (logFile)
            fclose(logFile);
        snprintf(logPath, sizeof logPath, "%s", path);
        logFile = fopen(logPath, "a");
    }
    if (logFile) {
        fprintf(logFile, "%.1f %d %s", msSince(&streams[handle - 1].opened), handle, kind);
        for (uint32_t i = 0; i < n; ++i)
            fprintf(logFile, " %02x", bytes[i]);
        fputc('\n', logFile);
        fflush(logFile);
    }
    pthread_mutex_unlock(&logLock);
}

static void logShort(int32_t handle, const char *kind, uint32_t msg)
{
    unsigned char bytes[3] = { msg & 0xff, (msg >> 8) & 0xff, (msg >> 16) & 0xff };
    uint32_t status = bytes[0] & 0xf0;
    logBytes(handle, kind, bytes, (status == 0xC0 || status == 0xD0) ? 2 : 3);
}

static void logValue(int32_t handle, const char *kind, uint32_t value)
{
    char text[32];
    snprintf(text, sizeof text, "%s %u", kind, value);
    logBytes(handle, text, NULL, 0);
}

static stream_t *getStream(int32_t handle)
{
    if (handle < 1 || N_STREAMS < handle || !streams[handle - 1].used || streams[handle - 1].closing)
        return NULL;
    return &streams[handle - 1];
}

static uint32_t eventSize(const uint32_t *event)
{
    if (event[2] & MEVT_F_LONG)
        return 12 + (((event[2] & 0xffffff) + 3) & ~3u);
    return 12;
}

/* Plays one event of the head header; returns the offset of a position callback, or -1. */
static int64_t playEvent(int32_t handle, stream_t *s)
{
    midihdr *hdr = s->queue;
    const uint32_t *event = (const uint32_t *)(hdr->pData + s->position);
    uint32_t offset = s->position;
    uint32_t type = (event[2] >> 24) & ~(MEVT_F_CALLBACK >> 24);
    if (event[2] & MEVT_F_LONG) {
        if (type == MEVT_LONGMSG)
            logBytes(handle, "long", (const unsigned char *)(event + 3), event[2] & 0xffffff);
    } else if (type == MEVT_SHORTMSG) {
        logShort(handle, "short", event[2]);
    } else if (type == MEVT_TEMPO) {
        s->tempo = event[2] & 0xffffff;
        logValue(handle, "tempo", s->tempo);
    }
    s->position += eventSize(event);
    s->waitUs = -1;
    return (event[2] & MEVT_F_CALLBACK) ? (int64_t)offset : -1;
}

/* Takes the head header off the queue and marks it done. */
static midihdr *popDone(stream_t *s)
{
    midihdr *hdr = s->queue;
    s->queue = hdr->next;
    hdr->next = NULL;
    hdr->flags = (hdr->flags & ~MHDR_INQUEUE) | MHDR_DONE;
    s->position = 0;
    s->waitUs = -1;
    return hdr;
}

static void *streamThread(void *arg)
{
    stream_t *s = arg;
    int32_t handle = (int32_t)(s - streams) + 1;
    pthread_mutex_lock(&lock);
    callback_t callback = s->callback;
    int32_t instance = s->instance;
    pthread_mutex_unlock(&lock);
    callback(handle, MOM_OPEN, instance, 0, 0);

    pthread_mutex_lock(&lock);
    while (!s->closing) {
        if (!s->playing || !s->queue) {
            pthread_cond_wait(&s->wake, &lock);
            continue;
        }
        midihdr *hdr = s->queue;
        if (hdr->bytesRecorded <= s->position) {
            popDone(s);
            pthread_mutex_unlock(&lock);
            callback(handle, MOM_DONE, instance, (int32_t)(intptr_t)hdr, 0);
            pthread_mutex_lock(&lock);
            continue;
        }
        if (s->waitUs < 0) {
            uint32_t delta = *(const uint32_t *)(hdr->pData + s->position);
            s->waitUs = (int64_t)delta * s->tempo / (s->timeDivision ? s->timeDivision : 96);
        }
        if (0 < s->waitUs) {
            struct timespec start, until;
            clock_gettime(CLOCK_MONOTONIC, &start);
            until = start;
            until.tv_sec += s->waitUs / 1000000;
            until.tv_nsec += (s->waitUs % 1000000) * 1000;
            if (1000000000 <= until.tv_nsec) {
                until.tv_sec++;
                until.tv_nsec -= 1000000000;
            }
            pthread_cond_timedwait(&s->wake, &lock, &until);
            if (s->waitUs < 0 || s->queue != hdr)
                continue;   /* stopped or reset meanwhile */
            s->waitUs -= (int64_t)(msSince(&start) * 1000);
            if (0 < s->waitUs)
                continue;   /* paused, or woken early */
        }
        int64_t offset = playEvent(handle, s);
        if (0 <= offset) {
            hdr->offset = (uint32_t)offset;
            pthread_mutex_unlock(&lock);
            callback(handle, MOM_POSITIONCB, instance, (int32_t)(intptr_t)hdr, 0);
            pthread_mutex_lock(&lock);
        }
    }
    pthread_mutex_unlock(&lock);
    callback(handle, MOM_CLOSE, instance, 0, 0);

    pthread_mutex_lock(&lock);
    pthread_cond_destroy(&s->wake);
    s->used = 0;
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Hands every queued header back with MOM_DONE, on the calling thread. */
static uint32_t returnHeaders(int32_t handle, int stop)
{
    pthread_mutex_lock(&lock);
    stream_t *s = getStream(handle);
    if (!s) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALHANDLE;
    }
    if (stop)
        s->playing = 0;
    midihdr *done = NULL, **tail = &done;
    while (s->queue) {
        *tail = popDone(s);
        tail = &(*tail)->next;
    }
    callback_t callback = s->callback;
    int32_t instance = s->instance;
    pthread_cond_signal(&s->wake);
    pthread_mutex_unlock(&lock);
    while (done) {
        midihdr *hdr = done;
        done = hdr->next;
        hdr->next = NULL;
        callback(handle, MOM_DONE, instance, (int32_t)(intptr_t)hdr, 0);
    }
    return MMSYSERR_NOERROR;
}

uint32_t midiOutGetNumDevs(void)
{
    return N_DEVICES;
}

uint32_t midiOutGetDevCaps(uint32_t deviceId, unsigned char *caps, int32_t size)
{
    if (N_DEVICES <= deviceId)
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, size);
    if (50 <= size) {
        strncpy((char *)caps + 8, deviceNames[deviceId], 31);   /* pName */
        caps[40] = 7;                                           /* technology: MOD_SWSYNTH */
        caps[46] = caps[47] = 0xff;                             /* channelMask */
        caps[48] = 0x08;                                        /* support: MIDICAPS_STREAM */
    }
    return MMSYSERR_NOERROR;
}

uint32_t midiStreamOpen(int32_t *handle, int32_t *deviceID, int32_t cMidi, void *proc, int32_t instance, uint32_t flags)
{
    if (*deviceID < 0 || N_DEVICES <= *deviceID)
        return MMSYSERR_BADDEVICEID;
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < N_STREAMS && streams[i].used)
        ++i;
    if (N_STREAMS == i) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_NOMEM;
    }
    stream_t *s = &streams[i];
    memset(s, 0, sizeof *s);
    s->used = 1;
    s->device = *deviceID;
    s->instance = instance;
    s->callback = (callback_t)proc;
    s->timeDivision = 96;
    s->tempo = 500000;
    s->waitUs = -1;
    clock_gettime(CLOCK_MONOTONIC, &s->opened);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&s->wake, &attr);
    pthread_condattr_destroy(&attr);
    pthread_t thread;
    pthread_create(&thread, NULL, streamThread, s);
    pthread_detach(thread);
    *handle = i + 1;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

uint32_t midiStreamClose(int32_t handle)
{
    pthread_mutex_lock(&lock);
    stream_t *s = getStream(handle);
    if (!s) {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALHANDLE;
    }
    if (s->queue) {
        pthread_mutex_unlock(&lock);
        return MIDIERR_STILLPLAYING;
    }
    s->closing = 1;
    pthread_cond_signal(&s->wake);
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

uint32_t midiOutPrepareHeader(int32_t handle, midihdr *hdr, int32_t size)
{
    pthread_mutex_lock(&lock);
    uint32_t result = getStream(handle) ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
    if (!result)
        hdr->flags |= MHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t midiOutUnprepareHeader(int32_t handle, midihdr *hdr, int32_t size)
{
    pthread_mutex_lock(&lock);
    uint32_t result = getStream(handle) ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
    if (!result && (hdr->flags & MHDR_INQUEUE))
        result = MIDIERR_STILLPLAYING;
    if (!result)
        hdr->flags &= ~MHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t midiStreamOut(int32_t handle, midihdr *hdr, int32_t size)
{
    pthread_mutex_lock(&lock);
    stream_t *s = getStream(handle);
    uint32_t result = MMSYSERR_NOERROR;
    if (!s)
        result = MMSYSERR_INVALHANDLE;
    else if (!(hdr->flags & MHDR_PREPARED))
        result = MIDIERR_UNPREPARED;
    else if (hdr->flags & MHDR_INQUEUE)
        result = MIDIERR_STILLPLAYING;
    else {
        hdr->flags = (hdr->flags & ~MHDR_DONE) | MHDR_INQUEUE | MHDR_ISSTRM;
        hdr->next = NULL;
        hdr->offset = 0;
        midihdr **tail = &s->queue;
        while (*tail)
            tail = &(*tail)->next;
        *tail = hdr;
        pthread_cond_signal(&s->wake);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static uint32_t setPlaying(int32_t handle, int playing)
{
    pthread_mutex_lock(&lock);
    stream_t *s = getStream(handle);
    if (s) {
        s->playing = playing;
        pthread_cond_signal(&s->wake);
    }
    pthread_mutex_unlock(&lock);
    return s ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

uint32_t midiStreamPause(int32_t handle)
{
    return setPlaying(handle, 0);
}

uint32_t midiStreamRestart(int32_t handle)
{
    return setPlaying(handle, 1);
}

uint32_t midiStreamStop(int32_t handle)
{
    return returnHeaders(handle, 1);
}

uint32_t midiOutReset(int32_t handle)
{
    return returnHeaders(handle, 0);
}

uint32_t midiStreamProperty(int32_t handle, midiprop *p, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    stream_t *s = getStream(handle);
    if (s && (flags & MIDIPROP_SET)) {
        if (flags & MIDIPROP_TIMEDIV)
            s->timeDivision = p->value;
        if (flags & MIDIPROP_TEMPO)
            s->tempo = p->value;
    } else if (s && (flags & MIDIPROP_GET)) {
        p->value = (flags & MIDIPROP_TIMEDIV) ? s->timeDivision : s->tempo;
    }
    pthread_mutex_unlock(&lock);
    if (s && (flags & MIDIPROP_SET))
        logValue(handle, (flags & MIDIPROP_TIMEDIV) ? "timediv" : "tempo", p->value);
    return s ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

uint32_t midiOutShortMsg(int32_t handle, uint32_t msg)
{
    pthread_mutex_lock(&lock);
    stream_t *s = getStream(handle);
    pthread_mutex_unlock(&lock);
    if (!s)
        return MMSYSERR_INVALHANDLE;
    logShort(handle, "immediate", msg);
    return MMSYSERR_NOERROR;
}
