/*
 * Stand-in for the macOS host: AudioToolbox.framework/AudioToolbox.
 * The audio queue plays into nothing at real-time pace: each queue has a thread that holds the
 * buffer at the head of the queue for as long as its samples take to play, then hands it back
 * through the output callback, so a player's position moves, tracks end and the next one starts.
 * Start, Pause, Stop, Flush and Dispose act on that clock. An input queue, on the CoreAudio stand-in's one input, runs on the
 * same clock and hands back each buffer filled with a steady 440 Hz tone, as if it heard one. ExtAudioFile hands decoding on to
 * libsndfile (WAV, AIFF, FLAC, Ogg Vorbis and Opus, MP3, ...), converting to the client format the app sets (interleaved 32-bit
 * float or 16/32-bit integer PCM at the file's rate and channels); a file libsndfile can't read gets 'typ?', as on a Mac.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <errno.h>
#include <math.h>
#include <sndfile.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t OSStatus;

enum {
    noErr = 0,
    paramErr = -50,
    kAudioQueueErr_InvalidBuffer = -66687,
    kAudioQueueErr_DisposalPending = -66685,
    kAudioQueueErr_InvalidProperty = -66684,
    kAudioQueueErr_InvalidPropertySize = -66683,
    kAudioQueueErr_InvalidDevice = -66680,
    kAudioQueueErr_BufferInQueue = -66679,
    kAudioFormatUnsupportedDataFormatError = 0x666d743f,   /* 'fmt?' */
    kAudioFileUnsupportedFileTypeError = 0x7479703f,       /* 'typ?' */
};

#define kAudioFormatLinearPCM 0x6c70636du                  /* 'lpcm' */
#define kAudioQueueProperty_CurrentDevice 0x61716364u      /* 'aqcd' */

/* The one output and the one input the CoreAudio stand-in lists. */
#define STANDIN_OUTPUT_UID "LucentStandInOutput"
#define STANDIN_INPUT_UID "LucentStandInInput"

typedef struct {
    double SampleRate;
    uint32_t FormatID, FormatFlags, BytesPerPacket, FramesPerPacket, BytesPerFrame, ChannelsPerFrame,
             BitsPerChannel, Reserved;
} AudioStreamBasicDescription;

typedef struct {
    const uint32_t AudioDataBytesCapacity;
    void *const AudioData;
    uint32_t AudioDataByteSize;
    void *UserData;
    const uint32_t PacketDescriptionCapacity;
    void *const PacketDescriptions;
    uint32_t PacketDescriptionCount;
} AudioQueueBuffer;

typedef struct queue queue;
typedef void (*output_callback)(void *userData, queue *q, AudioQueueBuffer *buffer);
typedef void (*input_callback)(void *userData, queue *q, AudioQueueBuffer *buffer, const void *startTime,
                               uint32_t packets, const void *descriptions);

/* The public buffer comes first, so the pointer handed out is also the pointer to this. */
typedef struct qbuffer {
    AudioQueueBuffer pub;
    struct qbuffer *next_owned;
    struct qbuffer *next_queued;
    int queued;
} qbuffer;

struct queue {
    AudioStreamBasicDescription format;
    output_callback callback;
    int input;             /* an input queue: buffers come back filled, through an input callback */
    double phase;          /* where the input's tone is, in cycles */
    void *user;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    int running;           /* started and not paused or stopped */
    int disposing;
    int in_callback;
    qbuffer *owned;        /* every buffer allocated on this queue */
    qbuffer *head, *tail;  /* enqueued, not yet played */
    int64_t head_left_ns;  /* what is left to play of the head buffer */
    int64_t head_due_ns;   /* when the head buffer is done, while running; 0 when not timing */
};

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

static int64_t duration_ns(const queue *q, const qbuffer *b)
{
    double frames = q->format.BytesPerFrame ? (double)b->pub.AudioDataByteSize / q->format.BytesPerFrame : 0;
    return (int64_t)(frames / q->format.SampleRate * 1e9);
}

/* Pausing keeps what is left of the head buffer, so resuming plays only the rest. */
static void stop_clock(queue *q)
{
    if (q->head_due_ns) {
        int64_t left = q->head_due_ns - now_ns();
        q->head_left_ns = left > 0 ? left : 0;
        q->head_due_ns = 0;
    }
}

/* What the input hears: a 440 Hz tone at a quarter of full scale on every channel, as 32-bit floats. */
static void hear(queue *q, qbuffer *b)
{
    uint32_t channels = q->format.ChannelsPerFrame, frames = b->pub.AudioDataBytesCapacity / q->format.BytesPerFrame;
    float *samples = b->pub.AudioData;
    for (uint32_t frame = 0; frame < frames; frame++) {
        float level = (float)(0.25 * sin(2 * M_PI * q->phase));
        q->phase = fmod(q->phase + 440 / q->format.SampleRate, 1);
        for (uint32_t channel = 0; channel < channels; channel++) samples[frame * channels + channel] = level;
    }
    b->pub.AudioDataByteSize = frames * q->format.BytesPerFrame;
}

static void *play(void *argument)
{
    queue *q = argument;
    pthread_mutex_lock(&q->lock);
    while (!q->disposing) {
        if (!q->running || q->head == NULL) {
            pthread_cond_wait(&q->wake, &q->lock);
            continue;
        }
        if (q->head_due_ns == 0) q->head_due_ns = now_ns() + q->head_left_ns;
        int64_t due = q->head_due_ns;
        if (now_ns() < due) {
            struct timespec until = { (time_t)(due / 1000000000), (long)(due % 1000000000) };
            pthread_cond_timedwait(&q->wake, &q->lock, &until);
            continue;
        }
        /* Played: the head goes back to its owner, and the next one starts where it ended. */
        qbuffer *done = q->head;
        q->head = done->next_queued;
        if (q->head == NULL) q->tail = NULL;
        done->queued = 0;
        done->next_queued = NULL;
        q->head_due_ns = 0;
        if (q->head != NULL) {
            q->head_left_ns = duration_ns(q, q->head);
            q->head_due_ns = due + q->head_left_ns;
        }
        q->in_callback = 1;
        pthread_mutex_unlock(&q->lock);
        if (q->input) {
            hear(q, done);
            ((input_callback)(void *)q->callback)(q->user, q, &done->pub, NULL, 0, NULL);
        } else
            q->callback(q->user, q, &done->pub);
        pthread_mutex_lock(&q->lock);
        q->in_callback = 0;
        pthread_cond_broadcast(&q->wake);
    }
    pthread_mutex_unlock(&q->lock);
    return NULL;
}

static OSStatus new_queue(const AudioStreamBasicDescription *format, output_callback callback, void *userData, int input,
                          queue **made)
{
    if (made == NULL || format == NULL || callback == NULL) return paramErr;
    *made = NULL;
    if (format->FormatID != kAudioFormatLinearPCM || format->SampleRate <= 0 || format->BytesPerFrame == 0
        || format->ChannelsPerFrame == 0)
        return kAudioFormatUnsupportedDataFormatError;
    queue *q = calloc(1, sizeof *q);
    if (q == NULL) return paramErr;
    q->format = *format;
    q->callback = callback;
    q->input = input;
    q->user = userData;
    pthread_mutex_init(&q->lock, NULL);
    pthread_condattr_t clock;
    pthread_condattr_init(&clock);
    pthread_condattr_setclock(&clock, CLOCK_MONOTONIC);
    pthread_cond_init(&q->wake, &clock);
    pthread_condattr_destroy(&clock);
    if (pthread_create(&q->thread, NULL, play, q) != 0) {
        pthread_cond_destroy(&q->wake);
        pthread_mutex_destroy(&q->lock);
        free(q);
        return paramErr;
    }
    *made = q;
    return noErr;
}

EXPORT OSStatus AudioQueueNewOutput(const AudioStreamBasicDescription *format, output_callback callback, void *userData,
                                    const void *runLoop, const void *runLoopMode, uint32_t flags, queue **made)
{
    (void)runLoop; (void)runLoopMode; (void)flags;
    return new_queue(format, callback, userData, 0, made);
}

/* Records from the stand-in's one input, 32-bit floats only, as the app asks for. */
EXPORT OSStatus AudioQueueNewInput(const AudioStreamBasicDescription *format, void *callback, void *userData,
                                   const void *runLoop, const void *runLoopMode, uint32_t flags, queue **made)
{
    (void)runLoop; (void)runLoopMode; (void)flags;
    if (format != NULL && format->BitsPerChannel != 32) return kAudioFormatUnsupportedDataFormatError;
    return new_queue(format, (output_callback)callback, userData, 1, made);
}

EXPORT OSStatus AudioQueueAllocateBuffer(queue *q, uint32_t byteSize, AudioQueueBuffer **buffer)
{
    if (q == NULL || buffer == NULL) return paramErr;
    qbuffer *b = calloc(1, sizeof *b);
    void *data = calloc(1, byteSize ? byteSize : 1);
    if (b == NULL || data == NULL) { free(b); free(data); return paramErr; }
    *(uint32_t *)&b->pub.AudioDataBytesCapacity = byteSize;
    *(void **)&b->pub.AudioData = data;
    pthread_mutex_lock(&q->lock);
    b->next_owned = q->owned;
    q->owned = b;
    pthread_mutex_unlock(&q->lock);
    *buffer = &b->pub;
    return noErr;
}

EXPORT OSStatus AudioQueueEnqueueBuffer(queue *q, AudioQueueBuffer *buffer, uint32_t packetDescriptions, const void *descriptions)
{
    (void)packetDescriptions; (void)descriptions;
    if (q == NULL || buffer == NULL) return paramErr;
    qbuffer *b = (qbuffer *)buffer;
    pthread_mutex_lock(&q->lock);
    /* An input buffer is enqueued to be filled, so it takes as long as its whole room to hear. */
    if (q->input) b->pub.AudioDataByteSize = b->pub.AudioDataBytesCapacity;
    OSStatus status = noErr;
    qbuffer *mine = q->owned;
    while (mine != NULL && mine != b) mine = mine->next_owned;
    if (q->disposing) status = kAudioQueueErr_DisposalPending;
    else if (mine == NULL || b->pub.AudioDataByteSize > b->pub.AudioDataBytesCapacity) status = kAudioQueueErr_InvalidBuffer;
    else if (b->queued) status = kAudioQueueErr_BufferInQueue;
    else {
        b->queued = 1;
        b->next_queued = NULL;
        if (q->tail) q->tail->next_queued = b; else { q->head = b; q->head_left_ns = duration_ns(q, b); q->head_due_ns = 0; }
        q->tail = b;
        pthread_cond_broadcast(&q->wake);
    }
    pthread_mutex_unlock(&q->lock);
    return status;
}

EXPORT OSStatus AudioQueueStart(queue *q, const void *startTime)
{
    (void)startTime;
    if (q == NULL) return paramErr;
    pthread_mutex_lock(&q->lock);
    OSStatus status = q->disposing ? kAudioQueueErr_DisposalPending : noErr;
    if (status == noErr && !q->running) {
        q->running = 1;
        q->head_due_ns = 0;
        pthread_cond_broadcast(&q->wake);
    }
    pthread_mutex_unlock(&q->lock);
    return status;
}

EXPORT OSStatus AudioQueuePause(queue *q)
{
    if (q == NULL) return paramErr;
    pthread_mutex_lock(&q->lock);
    if (q->running) { stop_clock(q); q->running = 0; }
    pthread_cond_broadcast(&q->wake);
    pthread_mutex_unlock(&q->lock);
    return noErr;
}

/* Drops whatever is enqueued; the buffers stay the caller's to enqueue again. */
static void reset(queue *q)
{
    for (qbuffer *b = q->head; b != NULL;) {
        qbuffer *next = b->next_queued;
        b->queued = 0;
        b->next_queued = NULL;
        b = next;
    }
    q->head = q->tail = NULL;
    q->head_left_ns = 0;
    q->head_due_ns = 0;
}

/* Immediate stops at once; otherwise what is enqueued plays out first (the thread keeps going). */
EXPORT OSStatus AudioQueueStop(queue *q, uint8_t immediate)
{
    if (q == NULL) return paramErr;
    pthread_mutex_lock(&q->lock);
    if (immediate) {
        q->running = 0;
        reset(q);
    }
    pthread_cond_broadcast(&q->wake);
    pthread_mutex_unlock(&q->lock);
    return noErr;
}

/* Everything enqueued is already on its way to the (silent) output. */
EXPORT OSStatus AudioQueueFlush(queue *q)
{
    return q == NULL ? paramErr : noErr;
}

EXPORT OSStatus AudioQueueSetProperty(queue *q, uint32_t propertyId, const void *data, uint32_t size)
{
    if (q == NULL || data == NULL) return paramErr;
    if (propertyId != kAudioQueueProperty_CurrentDevice) return kAudioQueueErr_InvalidProperty;
    if (size != sizeof(void *)) return kAudioQueueErr_InvalidPropertySize;
    /* The value is a CFString holding a device UID; only the stand-in's output and input are there. */
    const void *uid = *(const void *const *)data;
    const void *ours = cf_text(q->input ? STANDIN_INPUT_UID : STANDIN_OUTPUT_UID);
    bool known = cf_equal(uid, ours);
    CFRelease(ours);
    return known ? noErr : kAudioQueueErr_InvalidDevice;
}

EXPORT OSStatus AudioQueueDispose(queue *q, uint8_t immediate)
{
    (void)immediate;
    if (q == NULL) return paramErr;
    pthread_mutex_lock(&q->lock);
    if (q->disposing) { pthread_mutex_unlock(&q->lock); return kAudioQueueErr_DisposalPending; }
    q->disposing = 1;
    q->running = 0;
    reset(q);
    pthread_cond_broadcast(&q->wake);
    bool own_thread = pthread_equal(pthread_self(), q->thread);
    pthread_mutex_unlock(&q->lock);
    if (own_thread) {
        /* Disposed from its own callback: the thread ends by itself; the memory is left to it. */
        pthread_detach(q->thread);
        return noErr;
    }
    pthread_join(q->thread, NULL);
    for (qbuffer *b = q->owned; b != NULL;) {
        qbuffer *next = b->next_owned;
        free(b->pub.AudioData);
        free(b);
        b = next;
    }
    pthread_cond_destroy(&q->wake);
    pthread_mutex_destroy(&q->lock);
    free(q);
    return noErr;
}

/* ---- ExtAudioFile, read through libsndfile. ---- */

enum {
    kExtAudioFileError_InvalidProperty = -66561,
    kExtAudioFileError_InvalidPropertySize = -66562,
    kExtAudioFileError_InvalidSeek = -66568,
};

#define kExtAudioFileProperty_FileDataFormat 0x66666d74u    /* 'ffmt' */
#define kExtAudioFileProperty_ClientDataFormat 0x63666d74u  /* 'cfmt' */
#define kExtAudioFileProperty_FileLengthFrames 0x2366726du  /* '#frm' */
#define kAudioFormatFlagIsFloat 1u
#define kAudioFormatFlagIsBigEndian 2u
#define kAudioFormatFlagIsSignedInteger 4u
#define kAudioFormatFlagIsPacked 8u
#define kAudioFormatFlagIsNonInterleaved 32u

typedef struct { uint32_t NumberChannels, DataByteSize; void *Data; } AudioBuffer;
typedef struct { uint32_t NumberBuffers; AudioBuffer Buffers[1]; } AudioBufferList;

typedef struct {
    SNDFILE *sound;
    SF_INFO info;
    AudioStreamBasicDescription client;   /* what reads hand back; 32-bit float until set */
} ext_file;

static AudioStreamBasicDescription pcm_format(double rate, uint32_t channels, uint32_t bits, uint32_t flags)
{
    uint32_t frame = bits / 8 * channels;
    return (AudioStreamBasicDescription){ rate, kAudioFormatLinearPCM, flags, frame, 1, frame, channels, bits, 0 };
}

EXPORT OSStatus ExtAudioFileOpenURL(const void *url, void **file)
{
    if (file != NULL) *file = NULL;
    const cf_url *location = (const cf_url *)cf_as(url, CF_URL);
    if (location == NULL || file == NULL) return paramErr;
    ext_file *opened = calloc(1, sizeof *opened);
    if (opened == NULL) return paramErr;
    opened->sound = sf_open(location->path, SFM_READ, &opened->info);
    if (opened->sound == NULL || opened->info.channels <= 0 || opened->info.samplerate <= 0) {
        if (opened->sound != NULL) sf_close(opened->sound);
        free(opened);
        return kAudioFileUnsupportedFileTypeError;
    }
    opened->client = pcm_format(opened->info.samplerate, (uint32_t)opened->info.channels, 32,
                                kAudioFormatFlagIsFloat | kAudioFormatFlagIsPacked);
    *file = opened;
    return noErr;
}

EXPORT OSStatus ExtAudioFileDispose(void *file)
{
    ext_file *opened = file;
    if (opened == NULL) return paramErr;
    sf_close(opened->sound);
    free(opened);
    return noErr;
}

/* The file's own format: PCM with its sample size, or the codec's four-character code. */
static AudioStreamBasicDescription file_format(const SF_INFO *info)
{
    uint32_t channels = (uint32_t)info->channels, big = (info->format & SF_FORMAT_ENDMASK) == SF_ENDIAN_BIG
        || (info->format & SF_FORMAT_TYPEMASK) == SF_FORMAT_AIFF ? kAudioFormatFlagIsBigEndian : 0;
    uint32_t integer = kAudioFormatFlagIsSignedInteger | kAudioFormatFlagIsPacked | big;
    if ((info->format & SF_FORMAT_TYPEMASK) == SF_FORMAT_FLAC)
        return (AudioStreamBasicDescription){ info->samplerate, 0x666c6163u, 0, 0, 0, 0, channels, 0, 0 };   /* 'flac' */
    switch (info->format & SF_FORMAT_SUBMASK) {
    case SF_FORMAT_PCM_S8: case SF_FORMAT_PCM_U8: return pcm_format(info->samplerate, channels, 8, integer);
    case SF_FORMAT_PCM_16: return pcm_format(info->samplerate, channels, 16, integer);
    case SF_FORMAT_PCM_24: return pcm_format(info->samplerate, channels, 24, integer);
    case SF_FORMAT_PCM_32: return pcm_format(info->samplerate, channels, 32, integer);
    case SF_FORMAT_FLOAT: return pcm_format(info->samplerate, channels, 32, kAudioFormatFlagIsFloat | kAudioFormatFlagIsPacked | big);
    case SF_FORMAT_DOUBLE: return pcm_format(info->samplerate, channels, 64, kAudioFormatFlagIsFloat | kAudioFormatFlagIsPacked | big);
    }
    uint32_t code = 0;
    switch (info->format & SF_FORMAT_SUBMASK) {
    case SF_FORMAT_MPEG_LAYER_III: code = 0x2e6d7033u; break;   /* '.mp3' */
    case SF_FORMAT_MPEG_LAYER_II: code = 0x2e6d7032u; break;    /* '.mp2' */
    case SF_FORMAT_VORBIS: code = 0x766f7262u; break;           /* 'vorb' */
    case SF_FORMAT_OPUS: code = 0x6f707573u; break;             /* 'opus' */
    case SF_FORMAT_ALAW: code = 0x616c6177u; break;             /* 'alaw' */
    case SF_FORMAT_ULAW: code = 0x756c6177u; break;             /* 'ulaw' */
    }
    return (AudioStreamBasicDescription){ info->samplerate, code, 0, 0, 0, 0, channels, 0, 0 };
}

EXPORT OSStatus ExtAudioFileGetProperty(void *file, uint32_t id, uint32_t *size, void *data)
{
    ext_file *opened = file;
    if (opened == NULL || size == NULL || data == NULL) return paramErr;
    if (id == kExtAudioFileProperty_FileDataFormat || id == kExtAudioFileProperty_ClientDataFormat) {
        if (*size < sizeof(AudioStreamBasicDescription)) return kExtAudioFileError_InvalidPropertySize;
        AudioStreamBasicDescription format = id == kExtAudioFileProperty_FileDataFormat ? file_format(&opened->info) : opened->client;
        memcpy(data, &format, sizeof format);
        *size = sizeof format;
        return noErr;
    }
    if (id == kExtAudioFileProperty_FileLengthFrames) {
        if (*size < sizeof(int64_t)) return kExtAudioFileError_InvalidPropertySize;
        int64_t frames = opened->info.frames;
        memcpy(data, &frames, sizeof frames);
        *size = sizeof frames;
        return noErr;
    }
    return kExtAudioFileError_InvalidProperty;
}

/* The client format: interleaved, packed, native-endian PCM at the file's rate and channels. */
EXPORT OSStatus ExtAudioFileSetProperty(void *file, uint32_t id, uint32_t size, const void *data)
{
    ext_file *opened = file;
    if (opened == NULL || data == NULL) return paramErr;
    if (id != kExtAudioFileProperty_ClientDataFormat) return kExtAudioFileError_InvalidProperty;
    if (size != sizeof(AudioStreamBasicDescription)) return kExtAudioFileError_InvalidPropertySize;
    AudioStreamBasicDescription wanted;
    memcpy(&wanted, data, sizeof wanted);
    uint32_t kind = wanted.FormatFlags & (kAudioFormatFlagIsFloat | kAudioFormatFlagIsSignedInteger);
    bool readable = wanted.FormatID == kAudioFormatLinearPCM
        && !(wanted.FormatFlags & (kAudioFormatFlagIsBigEndian | kAudioFormatFlagIsNonInterleaved))
        && ((kind == kAudioFormatFlagIsFloat && wanted.BitsPerChannel == 32)
            || (kind == kAudioFormatFlagIsSignedInteger && (wanted.BitsPerChannel == 16 || wanted.BitsPerChannel == 32)))
        && wanted.ChannelsPerFrame == (uint32_t)opened->info.channels && wanted.SampleRate == opened->info.samplerate
        && wanted.BytesPerFrame == wanted.BitsPerChannel / 8 * wanted.ChannelsPerFrame;
    if (!readable) return kAudioFormatUnsupportedDataFormatError;
    opened->client = wanted;
    return noErr;
}

/* Reads up to *frames frames into the one interleaved buffer; *frames becomes what was read, 0 at the end. */
EXPORT OSStatus ExtAudioFileRead(void *file, uint32_t *frames, void *data)
{
    ext_file *opened = file;
    AudioBufferList *list = data;
    if (opened == NULL || frames == NULL || list == NULL || list->NumberBuffers != 1 || list->Buffers[0].Data == NULL) {
        if (frames != NULL) *frames = 0;
        return paramErr;
    }
    uint32_t frame = opened->client.BytesPerFrame, room = list->Buffers[0].DataByteSize / frame;
    sf_count_t wanted = *frames < room ? *frames : room, got;
    if (opened->client.FormatFlags & kAudioFormatFlagIsFloat) got = sf_readf_float(opened->sound, list->Buffers[0].Data, wanted);
    else if (opened->client.BitsPerChannel == 16) got = sf_readf_short(opened->sound, list->Buffers[0].Data, wanted);
    else got = sf_readf_int(opened->sound, list->Buffers[0].Data, wanted);
    if (got < 0) got = 0;
    *frames = (uint32_t)got;
    list->Buffers[0].DataByteSize = (uint32_t)got * frame;
    return noErr;
}

EXPORT OSStatus ExtAudioFileSeek(void *file, int64_t frame)
{
    ext_file *opened = file;
    if (opened == NULL) return paramErr;
    return frame < 0 || sf_seek(opened->sound, frame, SEEK_SET) < 0 ? kExtAudioFileError_InvalidSeek : noErr;
}

EXPORT OSStatus ExtAudioFileTell(void *file, int64_t *frame)
{
    ext_file *opened = file;
    if (frame != NULL) *frame = 0;
    if (opened == NULL || frame == NULL) return paramErr;
    sf_count_t at = sf_seek(opened->sound, 0, SEEK_CUR);
    if (at < 0) return kExtAudioFileError_InvalidSeek;
    *frame = at;
    return noErr;
}
