/*
 * Stand-in for the native core engine (fastcat_core.dll), which drives phones over USB,
 * the iOS and relay transports and the secondary-mode network, and is not part of this
 * repository. It exports the functions that src/FastCatCore.cs declares and plays the log
 * lines a tester gives it:
 *   FASTCAT_CORE_SCRIPT       file of "tag<TAB>text" lines handed to the log callback in order
 *                             ("sleep<TAB>N" waits N ms instead)
 *   FASTCAT_CORE_INTERVAL_MS  pause between lines (500 when unset)
 *   FASTCAT_CORE_DRIVER_BUSY, FASTCAT_CORE_AOA_CANDIDATE, FASTCAT_CORE_IOS_DEVICES
 *                             what the matching queries return (0 when unset)
 * A start call begins a replay when none is running; fastcat_stop_usb and fastcat_stop_all end it.
 * The secondary mode is a small state machine: Idle (0) or Connected (4).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*log_callback)(const char *tag, const char *line);

static log_callback callback;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int replay_running;
static volatile int replay_generation;
static int secondary_state;
static int kill_switch_active;
static char last_error[256];

static void emit(const char *tag, const char *line)
{
    log_callback cb = callback;
    if (cb) cb(tag, line);
}

static void sleep_ms(long ms)
{
    struct timespec ts = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}

static int env_int(const char *name)
{
    const char *value = getenv(name);
    return value ? atoi(value) : 0;
}

static void *replay(void *arg)
{
    int generation = (int)(intptr_t)arg;
    const char *path = getenv("FASTCAT_CORE_SCRIPT");
    const char *interval_text = getenv("FASTCAT_CORE_INTERVAL_MS");
    long interval = interval_text ? atol(interval_text) : 500;
    FILE *script = path ? fopen(path, "r") : NULL;
    char buffer[4096];
    while (script && generation == replay_generation && fgets(buffer, sizeof buffer, script)) {
        buffer[strcspn(buffer, "\r\n")] = 0;
        char *tab = strchr(buffer, '\t');
        if (!tab) continue;
        *tab = 0;
        if (strcmp(buffer, "sleep") == 0) { sleep_ms(atol(tab + 1)); continue; }
        sleep_ms(interval);
        if (generation != replay_generation) break;
        emit(buffer, tab + 1);
    }
    if (script) fclose(script);
    pthread_mutex_lock(&lock);
    if (generation == replay_generation) replay_running = 0;
    pthread_mutex_unlock(&lock);
    return NULL;
}

static void start_replay(void)
{
    pthread_mutex_lock(&lock);
    if (!replay_running) {
        pthread_t thread;
        replay_running = 1;
        if (pthread_create(&thread, NULL, replay, (void *)(intptr_t)replay_generation) == 0) pthread_detach(thread);
        else replay_running = 0;
    }
    pthread_mutex_unlock(&lock);
}

void fastcat_set_log_callback(log_callback cb) { callback = cb; }

int fastcat_start_relay(uint16_t port)
{
    char line[64];
    snprintf(line, sizeof line, "listening on 127.0.0.1:%u", (unsigned)port);
    emit("relay", line);
    start_replay();
    return 0;
}

int fastcat_start_rndis(void) { start_replay(); return 0; }
int fastcat_start_ios(void) { start_replay(); return 0; }
int fastcat_start_usb(void) { start_replay(); return 0; }
static void stop_replay(void)
{
    pthread_mutex_lock(&lock);
    replay_generation++;
    replay_running = 0;
    pthread_mutex_unlock(&lock);
}

void fastcat_stop_usb(void) { stop_replay(); }
void fastcat_stop_all(void) { stop_replay(); }

int fastcat_android_driver_busy(void) { return env_int("FASTCAT_CORE_DRIVER_BUSY"); }
int fastcat_aoa_candidate_present(void) { return env_int("FASTCAT_CORE_AOA_CANDIDATE"); }
int fastcat_ios_device_count(void) { return env_int("FASTCAT_CORE_IOS_DEVICES"); }

int fastcat_secondary_start(const char *gateway_utf8)
{
    if (!gateway_utf8 || !*gateway_utf8) {
        snprintf(last_error, sizeof last_error, "no gateway given");
        return 1;
    }
    secondary_state = 4;
    kill_switch_active = 1;
    last_error[0] = 0;
    return 0;
}

int fastcat_secondary_stop(void) { secondary_state = 0; kill_switch_active = 0; return 0; }
int fastcat_secondary_recover_stale(void) { return fastcat_secondary_stop(); }
int fastcat_secondary_status(void) { return secondary_state; }
uint64_t fastcat_secondary_bytes_up(void) { return 0; }
uint64_t fastcat_secondary_bytes_down(void) { return 0; }
int fastcat_secondary_kill_switch_active(void) { return kill_switch_active; }
int fastcat_secondary_cleanup_pending(void) { return 0; }

size_t fastcat_secondary_last_error(char *buffer, size_t len)
{
    size_t n = strlen(last_error);
    if (buffer && len > 0) {
        size_t copy = n < len - 1 ? n : len - 1;
        memcpy(buffer, last_error, copy);
        buffer[copy] = 0;
    }
    return n;
}
