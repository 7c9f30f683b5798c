/*
 * Stand-in for the NDI runtime library (Native\DratebexNdiRuntime64.dll), which can't be had here.
 * Exports only the NDIlib_* functions the desktop's P/Invoke (NativeNdiLib) declares, with the same
 * struct layouts. Senders live in this process: a test announces one with ndistub_send_create and
 * hands it BGRX frames with ndistub_send_video; finders list the announced senders and receivers
 * hand out each new frame as BGRX with a padded row stride, in a buffer freed by
 * NDIlib_recv_free_video_v2.
 * Build: gcc -shared -fPIC -O2 -o stubs/ndi/bin/libndistub.so stubs/ndi/ndi_stub.c -lpthread
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_SENDERS 32
#define STRIDE_PADDING 64
#define PADDING_BYTE 0xAB
#define FOURCC_BGRX ((uint32_t)'B' | ((uint32_t)'G' << 8) | ((uint32_t)'R' << 16) | ((uint32_t)'X' << 24))

typedef struct { bool show_local_sources; const char *p_groups; const char *p_extra_ips; } NDIlib_find_create_t;
typedef struct { const char *p_ndi_name; const char *p_url_address; } NDIlib_source_t;
typedef struct {
    NDIlib_source_t source_to_connect_to;
    int color_format;
    int bandwidth;
    bool allow_video_fields;
    const char *p_ndi_recv_name;
} NDIlib_recv_create_v3_t;
typedef struct {
    int xres, yres;
    uint32_t FourCC;
    int frame_rate_N, frame_rate_D;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    uint8_t *p_data;
    int line_stride_in_bytes;
    const char *p_metadata;
    int64_t timestamp;
} NDIlib_video_frame_v2_t;

typedef struct {
    char *name;
    uint8_t *frame;      /* last frame sent, packed BGRX */
    int xres, yres;
    uint64_t seq;        /* grows with every frame sent */
} sender_t;

typedef struct { uint64_t seen_generation; NDIlib_source_t *list; uint32_t count; } finder_t;
typedef struct { char *name; uint64_t seen_seq; } receiver_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static sender_t *senders[MAX_SENDERS];
static uint64_t generation;  /* grows whenever a sender comes or goes */

static struct timespec deadline_after(uint32_t ms)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec += ms / 1000;
    ts.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
    return ts;
}

static sender_t *find_sender(const char *name)
{
    for (int i = 0; i < MAX_SENDERS; i++)
        if (senders[i] && name && strcmp(senders[i]->name, name) == 0) return senders[i];
    return NULL;
}

static void free_list(finder_t *f)
{
    for (uint32_t i = 0; i < f->count; i++) free((char *)f->list[i].p_ndi_name);
    free(f->list);
    f->list = NULL;
    f->count = 0;
}

EXPORT bool NDIlib_initialize(void) { return true; }

EXPORT void *NDIlib_find_create_v2(const NDIlib_find_create_t *settings)
{
    (void)settings;
    return calloc(1, sizeof(finder_t));
}

EXPORT void NDIlib_find_destroy(void *instance)
{
    finder_t *f = instance;
    if (!f) return;
    free_list(f);
    free(f);
}

/* Answers true as soon as the set of senders differs from the one this finder last listed. */
EXPORT bool NDIlib_find_wait_for_sources(void *instance, uint32_t timeout_in_ms)
{
    finder_t *f = instance;
    struct timespec until = deadline_after(timeout_in_ms);
    pthread_mutex_lock(&lock);
    int rc = 0;
    while (generation == f->seen_generation && rc == 0) rc = pthread_cond_timedwait(&changed, &lock, &until);
    bool moved = generation != f->seen_generation;
    pthread_mutex_unlock(&lock);
    return moved;
}

EXPORT const NDIlib_source_t *NDIlib_find_get_current_sources(void *instance, uint32_t *p_no_sources)
{
    finder_t *f = instance;
    free_list(f);
    pthread_mutex_lock(&lock);
    f->list = calloc(MAX_SENDERS, sizeof(NDIlib_source_t));
    for (int i = 0; i < MAX_SENDERS; i++)
    {
        if (!senders[i]) continue;
        f->list[f->count].p_ndi_name = strdup(senders[i]->name);
        f->list[f->count].p_url_address = "127.0.0.1:0";
        f->count++;
    }
    f->seen_generation = generation;
    pthread_mutex_unlock(&lock);
    *p_no_sources = f->count;
    return f->list;
}

EXPORT void *NDIlib_recv_create_v3(const NDIlib_recv_create_v3_t *settings)
{
    if (!settings || !settings->source_to_connect_to.p_ndi_name) return NULL;
    receiver_t *r = calloc(1, sizeof(receiver_t));
    r->name = strdup(settings->source_to_connect_to.p_ndi_name);
    return r;
}

EXPORT void NDIlib_recv_destroy(void *instance)
{
    receiver_t *r = instance;
    if (!r) return;
    free(r->name);
    free(r);
}

/* Hands out the sender's newest frame not yet given to this receiver, waiting up to the timeout. */
EXPORT int NDIlib_recv_capture_v2(void *instance, NDIlib_video_frame_v2_t *video, void *audio, void *metadata, uint32_t timeout_in_ms)
{
    (void)audio; (void)metadata;
    receiver_t *r = instance;
    struct timespec until = deadline_after(timeout_in_ms);
    pthread_mutex_lock(&lock);
    sender_t *s;
    int rc = 0;
    while (!((s = find_sender(r->name)) && s->frame && s->seq != r->seen_seq) && rc == 0)
        rc = pthread_cond_timedwait(&changed, &lock, &until);
    if (!(s && s->frame && s->seq != r->seen_seq))
    {
        pthread_mutex_unlock(&lock);
        return 0; /* none */
    }
    int row = s->xres * 4, stride = row + STRIDE_PADDING;
    uint8_t *data = malloc((size_t)stride * s->yres);
    memset(data, PADDING_BYTE, (size_t)stride * s->yres);
    for (int y = 0; y < s->yres; y++) memcpy(data + (size_t)y * stride, s->frame + (size_t)y * row, row);
    memset(video, 0, sizeof(*video));
    video->xres = s->xres;
    video->yres = s->yres;
    video->FourCC = FOURCC_BGRX;
    video->frame_rate_N = 30000;
    video->frame_rate_D = 1001;
    video->picture_aspect_ratio = (float)s->xres / (float)s->yres;
    video->frame_format_type = 1; /* progressive */
    video->timecode = (int64_t)s->seq;
    video->p_data = data;
    video->line_stride_in_bytes = stride;
    video->timestamp = (int64_t)s->seq;
    r->seen_seq = s->seq;
    pthread_mutex_unlock(&lock);
    return 1; /* video */
}

EXPORT void NDIlib_recv_free_video_v2(void *instance, const NDIlib_video_frame_v2_t *video)
{
    (void)instance;
    if (video) free(video->p_data);
}

/* Test side: announce a sender under a name; answers NULL when the name is taken or no slot is free. */
EXPORT void *ndistub_send_create(const char *name)
{
    pthread_mutex_lock(&lock);
    sender_t *s = NULL;
    for (int i = 0; i < MAX_SENDERS && name && !find_sender(name); i++)
    {
        if (senders[i]) continue;
        s = calloc(1, sizeof(sender_t));
        s->name = strdup(name);
        senders[i] = s;
        generation++;
        pthread_cond_broadcast(&changed);
        break;
    }
    pthread_mutex_unlock(&lock);
    return s;
}

/* Test side: the sender's next frame, packed BGRX rows of xres * 4 bytes. */
EXPORT void ndistub_send_video(void *sender, int xres, int yres, const uint8_t *bgrx)
{
    sender_t *s = sender;
    size_t size = (size_t)xres * 4 * yres;
    pthread_mutex_lock(&lock);
    s->frame = realloc(s->frame, size);
    memcpy(s->frame, bgrx, size);
    s->xres = xres;
    s->yres = yres;
    s->seq++;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
}

EXPORT void ndistub_send_destroy(void *sender)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SENDERS; i++)
    {
        if (senders[i] != sender) continue;
        senders[i] = NULL;
        generation++;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    sender_t *s = sender;
    if (!s) return;
    free(s->name);
    free(s->frame);
    free(s);
}
