/* Stand-in for the screen and input device (libprxcapturing): a stream of messages in the
   module's own format (8-byte header: little-endian size including the header, then opcode).
   Start queues a checkpoint, a blank frame sized from the attributes and "screen completed";
   refresh queues another such checkpoint. While capturing, an unchanged-screen update (a small
   SCREEN_DATA and "screen completed") follows refresh_rate times a second. Keyboard and mouse
   events are printed on stderr. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define PRXCAP_ETIMEDOUT 60 /* the value the caller compares with (macOS errno.h) */
#define PRXCAP_ERR_CLOSED 1003
#define PRXCAP_BAD_PARAMS 1004
enum { OP_CHECKPOINT = 2, OP_SCREEN_DATA = 3, OP_SCREEN_COMPLETED = 4 };

typedef struct { int protocol_version, codec_id, compression_rate, refresh_rate; } prxcap_attr_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cond = PTHREAD_COND_INITIALIZER;
static unsigned char *queue;
static size_t queued, capacity;
static int running, closed;
static prxcap_attr_t attr;
static struct timespec next_update;

static void schedule_update(void)
{
    long ms = attr.refresh_rate > 0 ? 1000 / attr.refresh_rate : 1000;
    clock_gettime(CLOCK_REALTIME, &next_update);
    next_update.tv_sec += ms / 1000;
    next_update.tv_nsec += (ms % 1000) * 1000000L;
    if (next_update.tv_nsec >= 1000000000L) { next_update.tv_sec++; next_update.tv_nsec -= 1000000000L; }
}

static int before(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

static void put(const void *data, size_t size)
{
    if (queued + size > capacity) {
        capacity = (queued + size) * 2;
        queue = realloc(queue, capacity);
    }
    memcpy(queue + queued, data, size);
    queued += size;
}

static void put_message(int opcode, size_t payload)
{
    uint32_t header[2] = { (uint32_t)(8 + payload), (uint32_t)opcode };
    put(header, sizeof header);
    if (payload) {
        unsigned char *blank = calloc(1, payload);
        put(blank, payload);
        free(blank);
    }
}

/* One checkpoint: the whole (blank) screen again. */
static void queue_checkpoint(void)
{
    put_message(OP_CHECKPOINT, 0);
    put_message(OP_SCREEN_DATA, (size_t)(64 + 16 * (attr.compression_rate > 0 ? attr.compression_rate : 1)));
    put_message(OP_SCREEN_COMPLETED, 0);
    schedule_update();
    pthread_cond_broadcast(&cond);
}

int prxcap_load(void) { return 0; }

int prxcap_unload(void)
{
    pthread_mutex_lock(&lock);
    free(queue);
    queue = NULL;
    queued = capacity = 0;
    running = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int prxcap_start(prxcap_attr_t *a, int wake_screen)
{
    if (!a)
        return PRXCAP_BAD_PARAMS;
    pthread_mutex_lock(&lock);
    attr = *a;
    queued = 0;
    running = 1;
    closed = 0;
    if (wake_screen)
        fprintf(stderr, "prxcap: screen woken\n");
    queue_checkpoint();
    pthread_mutex_unlock(&lock);
    return 0;
}

int prxcap_set_attr(prxcap_attr_t *a, int refresh)
{
    if (!a)
        return PRXCAP_BAD_PARAMS;
    pthread_mutex_lock(&lock);
    attr = *a;
    fprintf(stderr, "prxcap: attributes codec %d compression %d refresh %d\n", a->codec_id, a->compression_rate, a->refresh_rate);
    if (refresh && running)
        queue_checkpoint();
    pthread_mutex_unlock(&lock);
    return 0;
}

int prxcap_refresh(void)
{
    pthread_mutex_lock(&lock);
    if (running)
        queue_checkpoint();
    pthread_mutex_unlock(&lock);
    return 0;
}

int prxcap_stop(void)
{
    pthread_mutex_lock(&lock);
    running = 0;
    closed = 1;
    queued = 0;
    pthread_cond_broadcast(&cond);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* 0 when data is waiting, ETIMEDOUT when none came within wait_ms, 1003 once stopped. */
int prxcap_has_data(int wait_ms)
{
    int rc;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += wait_ms / 1000;
    until.tv_nsec += (long)(wait_ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&lock);
    while (!closed && queued == 0) {
        int update = running && before(&next_update, &until);
        if (pthread_cond_timedwait(&cond, &lock, update ? &next_update : &until) == ETIMEDOUT) {
            if (!update)
                break;
            put_message(OP_SCREEN_DATA, 16);
            put_message(OP_SCREEN_COMPLETED, 0);
            schedule_update();
        }
    }
    rc = closed ? PRXCAP_ERR_CLOSED : queued ? 0 : PRXCAP_ETIMEDOUT;
    pthread_mutex_unlock(&lock);
    return rc;
}

int prxcap_read_no_wait(unsigned char *dest, int offset, int space_avail, int *ret_size)
{
    size_t n;
    if (!dest || !ret_size || offset < 0 || space_avail < 0)
        return PRXCAP_BAD_PARAMS;
    pthread_mutex_lock(&lock);
    if (closed) {
        pthread_mutex_unlock(&lock);
        return PRXCAP_ERR_CLOSED;
    }
    n = queued < (size_t)space_avail ? queued : (size_t)space_avail;
    memcpy(dest + offset, queue, n);
    memmove(queue, queue + n, queued - n);
    queued -= n;
    *ret_size = (int)n;
    pthread_mutex_unlock(&lock);
    return n ? 0 : PRXCAP_ETIMEDOUT;
}

void prxcap_trigger_screen_recording(void)
{
    fprintf(stderr, "prxcap: screen recording permission requested\n");
}

int prxcap_post_keyboard_event(uint16_t ax, uint16_t bx)
{
    fprintf(stderr, "prxcap: keyboard ax=0x%04x bx=0x%04x\n", ax, bx);
    return 0;
}

int prxcap_post_mouse_event(uint16_t ax, uint16_t bx, uint16_t cx, uint16_t dx)
{
    fprintf(stderr, "prxcap: mouse ax=0x%04x bx=0x%04x cx=0x%04x dx=0x%04x\n", ax, bx, cx, dx);
    return 0;
}
