/*
 * Platform framework stand-in: a plain stand-in for the platform framework that cannot be had
 * here, not the real thing. The build compiles this one file into both native libraries the code
 * loads: libIpfCore.so (the core API behind Intel.Ipf.CoreLib.Native's Wrapper) and
 * libClientApi.so (the extensible framework's JSON API behind Ipf.ExtensibleFrameworkWrapper).
 *
 * The platform's state is a text file that a person edits while the service runs: its path is
 * IPF_STUB_STATE (default /tmp/ipf-stub.state), read when the library starts (IpfCore_Init,
 * IpfCreate) and at each new core session. One "KEY = VALUE" a line, '#' starts a comment:
 *   connect = 0                    IpfCore_SessionConnect's return code (1001 refuses the client)
 *   sdk_version = 2.2.10000        SDK version given by IpfCore_SessionCreate and GetProperties("")
 *   111 = 1                        event code = uint
 *   BIOMETRIC_PRESENCE_SENSOR_INSTANCE = 1   "execute-primitive IETM SET_/GET_<NAME>" by NAME
 *   /root/key = 80                 "get-config|set-config|delete-config welnobex /root/key"
 *   Platform.Features.TouchPauseScan = {"Capable":true}          EF node by dotted path = JSON
 *   Platform.Features.TouchPauseScan#COMMAND = {"properties":{"PauseTouchScan":{}}}
 *                                  EF schema (NONE DATA EVENT COMMAND RESULT CONFIG) or CAPABILITIES
 *   Platform.Features.TouchPauseScan.PauseTouchScan#RESULT = {"PauseTouchScan":{"Success":true}}
 *                                  answer to ExecuteCommand(path, {"PauseTouchScan": ...})
 * The file is polled; when a line's value changes, every callback registered for that key (a
 * core event code, or an EF event path) is called with the new value. A callback registered for a
 * key the file holds is called once with its current value at the next poll (the session-terminated
 * event 1400 only on a change). GETs answer the stored
 * value (3000 when a core or config key is missing, JSON null for a missing EF node). SETs (core
 * commands with a request, set-config, delete-config, EF ExecuteCommand and SetValue_*) store
 * what they are given and append "COMMAND ARGUMENT" to IPF_STUB_LOG (default /tmp/ipf-stub.log).
 * As on the real platform, SET_DISPLAY_SOFT_BRIGHTNESS also sets the panel: when IPF_STUB_BACKLIGHT
 * names a backlight device folder, brightness = round(percent * max_brightness / 100) is written.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_ENTRIES 256
#define MAX_REGS 256
#define KEY_LEN 256
#define VAL_LEN 1024
#define MISSING 3000

typedef struct { int used, has_value, in_file; char key[KEY_LEN], value[VAL_LEN], file_value[VAL_LEN]; } entry_t;
typedef void (*core_cb)(uint64_t, uint32_t, const char *, void *, uint64_t);
typedef void (*ef_cb)(const char *, const char *, void *);
typedef struct { int used, ef, pending; uint64_t session, ctx; uint32_t event; void *fn, *ef_ctx; char key[KEY_LEN], participant[KEY_LEN]; } reg_t;
typedef struct { uint32_t type, data_len; void *data; } ipf_data_t;
typedef struct { uint32_t revision; const char *appName, *appVersion, *appDescription, *appIntro, *serverAddr; char sdkVersion[64]; } session_info_t;

static entry_t entries[MAX_ENTRIES];
static reg_t regs[MAX_REGS];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER, reload_mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_t poller;
static volatile int polling;
static char state_path[KEY_LEN], log_path[KEY_LEN], backlight_path[KEY_LEN];
static struct stat last_stat;
static uint64_t next_session;
static __thread char err_msg[512], err_type[128];
static reg_t fire[MAX_REGS];
static char fire_value[MAX_REGS][VAL_LEN];
static int fires;

static void copy(char *dst, const char *src, size_t n) { snprintf(dst, n, "%s", src ? src : ""); }

/* Entry of a key, created when add is set; call with mu held. */
static entry_t *find(const char *key, int add)
{
    entry_t *free_slot = NULL;
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (entries[i].used && strcmp(entries[i].key, key) == 0) return &entries[i];
        if (!entries[i].used && !free_slot) free_slot = &entries[i];
    }
    if (!add || !free_slot) return NULL;
    memset(free_slot, 0, sizeof *free_slot);
    free_slot->used = 1;
    copy(free_slot->key, key, KEY_LEN);
    return free_slot;
}

static int get_value(const char *key, char *out)
{
    pthread_mutex_lock(&mu);
    entry_t *e = find(key, 0);
    int found = e && e->has_value;
    if (found) copy(out, e->value, VAL_LEN);
    pthread_mutex_unlock(&mu);
    return found;
}

static void set_value(const char *key, const char *value)
{
    pthread_mutex_lock(&mu);
    entry_t *e = find(key, 1);
    if (e) { copy(e->value, value, VAL_LEN); e->has_value = 1; }
    pthread_mutex_unlock(&mu);
}

static void log_line(const char *command, const char *argument)
{
    FILE *f = fopen(log_path, "a");
    if (!f) return;
    fprintf(f, "%s %s\n", command, argument);
    fclose(f);
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = 0;
    return s;
}

/* Calls the callbacks collected in fire; call with reload_mu held and mu not held. */
static void call_fired(void)
{
    for (int i = 0; i < fires; i++) {
        if (fire[i].ef) {
            ((ef_cb)fire[i].fn)(fire[i].key, fire_value[i], fire[i].ef_ctx);
        } else {
            uint32_t v = (uint32_t)strtoul(fire_value[i], NULL, 0);
            ipf_data_t data = { 3 /* UINT32 */, sizeof v, &v };
            ((core_cb)fire[i].fn)(fire[i].session, fire[i].event, fire[i].participant, &data, fire[i].ctx);
        }
    }
    fires = 0;
}

/* Re-reads the state file when its time or size changed, then calls the callbacks of the keys whose value changed. */
static void reload(void)
{
    struct stat st;
    pthread_mutex_lock(&reload_mu);
    FILE *f = NULL;
    if (stat(state_path, &st) == 0 && (st.st_mtim.tv_sec != last_stat.st_mtim.tv_sec
        || st.st_mtim.tv_nsec != last_stat.st_mtim.tv_nsec || st.st_size != last_stat.st_size)) f = fopen(state_path, "r");
    if (!f) { pthread_mutex_unlock(&reload_mu); return; }
    last_stat = st;
    char line[KEY_LEN + VAL_LEN];
    pthread_mutex_lock(&mu);
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        char *key = trim(line);
        if (!eq || *key == '#') continue;
        *eq = 0;
        key = trim(key);
        char *value = trim(eq + 1);
        entry_t *e = find(key, 1);
        if (!e || (e->in_file && strcmp(e->file_value, value) == 0)) continue;
        copy(e->file_value, value, VAL_LEN);
        copy(e->value, value, VAL_LEN);
        e->in_file = e->has_value = 1;
        for (int i = 0; i < MAX_REGS; i++)
            if (regs[i].used && !regs[i].pending && strcmp(regs[i].key, key) == 0 && fires < MAX_REGS) {
                fire[fires] = regs[i];
                copy(fire_value[fires++], value, VAL_LEN);
            }
    }
    pthread_mutex_unlock(&mu);
    fclose(f);
    call_fired();
    pthread_mutex_unlock(&reload_mu);
}

/* Calls each callback registered since the last poll once with the current value of its key, when
 * the state file holds it, as the platform tells a new subscriber the current state. */
static void call_new(void)
{
    pthread_mutex_lock(&reload_mu);
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_REGS; i++) {
        if (!regs[i].used || !regs[i].pending) continue;
        regs[i].pending = 0;
        entry_t *e = find(regs[i].key, 0);
        if (e && e->in_file && e->has_value && fires < MAX_REGS) {
            fire[fires] = regs[i];
            copy(fire_value[fires++], e->value, VAL_LEN);
        }
    }
    pthread_mutex_unlock(&mu);
    call_fired();
    pthread_mutex_unlock(&reload_mu);
}

static void *poll_main(void *arg)
{
    (void)arg;
    while (polling) { reload(); call_new(); usleep(100000); }
    return NULL;
}

/* Takes the file paths from the environment, loads the state and starts polling. */
static void start(void)
{
    const char *s = getenv("IPF_STUB_STATE"), *l = getenv("IPF_STUB_LOG"), *b = getenv("IPF_STUB_BACKLIGHT");
    pthread_mutex_lock(&mu);
    if (strcmp(state_path, s && *s ? s : "/tmp/ipf-stub.state") != 0) {
        memset(entries, 0, sizeof entries);
        memset(&last_stat, 0, sizeof last_stat);
    }
    copy(state_path, s && *s ? s : "/tmp/ipf-stub.state", KEY_LEN);
    copy(log_path, l && *l ? l : "/tmp/ipf-stub.log", KEY_LEN);
    copy(backlight_path, b, KEY_LEN);
    pthread_mutex_unlock(&mu);
    reload();
    if (!polling) { polling = 1; pthread_create(&poller, NULL, poll_main, NULL); }
}

static int add_reg(int ef, uint64_t session, uint32_t event, const char *key, const char *participant, void *fn, uint64_t ctx, void *ef_ctx)
{
    pthread_mutex_lock(&mu);
    int i = 0;
    while (i < MAX_REGS && regs[i].used) i++;
    if (i < MAX_REGS) {
        /* The session-terminated event 1400 is called on a change only. */
        reg_t r = { 1, ef, ef || event != 1400, session, ctx, event, fn, ef_ctx };
        copy(r.key, key, KEY_LEN);
        copy(r.participant, participant, KEY_LEN);
        regs[i] = r;
    }
    pthread_mutex_unlock(&mu);
    return i < MAX_REGS ? 0 : 1;
}

/* ---- Core API (libIpfCore.so) ---- */

static int is_text(uint32_t type) { return type == 8 || type == 9 || type == 38 || type == 42; }

static size_t width(uint32_t type)
{
    switch (type) {
    case 1: case 11: return 1;
    case 2: case 12: case 28: case 30: return 2;
    case 4: case 14: case 15: case 18: case 40: return 8;
    default: return 4;
    }
}

static void data_to_text(const ipf_data_t *d, char *out, size_t n)
{
    if (is_text(d->type)) {
        size_t len = d->data_len < n - 1 ? d->data_len : n - 1;
        memcpy(out, d->data, len);
        out[len] = 0;
    } else {
        unsigned long long v = 0;
        for (size_t i = d->data_len < 8 ? d->data_len : 8; i > 0; i--) v = v << 8 | ((unsigned char *)d->data)[i - 1];
        snprintf(out, n, "%llu", v);
    }
}

/* Writes a stored value into a response of the type the caller asks for; 1300 with the size needed when it does not fit. */
static uint32_t text_to_data(const char *text, ipf_data_t *d)
{
    size_t need = is_text(d->type) ? strlen(text) + 1 : width(d->type);
    if (d->data_len < need) { d->data_len = (uint32_t)need; return 1300; }
    if (is_text(d->type)) {
        memcpy(d->data, text, need);
    } else {
        unsigned long long v = strcmp(text, "true") == 0 ? 1 : strtoull(text, NULL, 0);
        for (size_t i = 0; i < need; i++) ((unsigned char *)d->data)[i] = (unsigned char)(v >> (8 * i));
    }
    d->data_len = (uint32_t)need;
    return 0;
}

uint32_t IpfCore_Init(void) { start(); return 0; }

void IpfCore_Exit(void)
{
    if (polling) { polling = 0; pthread_join(poller, NULL); }
    pthread_mutex_lock(&mu);
    memset(regs, 0, sizeof regs);
    state_path[0] = 0;
    pthread_mutex_unlock(&mu);
}

uint64_t IpfCore_SessionCreate(session_info_t *info)
{
    char version[VAL_LEN];
    start();
    if (info && get_value("sdk_version", version)) copy(info->sdkVersion, version, sizeof info->sdkVersion);
    return __sync_add_and_fetch(&next_session, 1);
}

uint32_t IpfCore_SessionConnect(uint64_t session)
{
    char code[VAL_LEN];
    (void)session;
    return get_value("connect", code) ? (uint32_t)strtoul(code, NULL, 0) : 0;
}

uint32_t IpfCore_SessionDisconnect(uint64_t session) { (void)session; return 0; }

uint32_t IpfCore_SessionDestroy(uint64_t session)
{
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_REGS; i++)
        if (!regs[i].ef && regs[i].session == session) regs[i].used = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

uint32_t IpfCore_SessionRegisterEvent(uint64_t session, uint32_t event, const char *participant, void *fn, uint64_t ctx)
{
    char key[16];
    snprintf(key, sizeof key, "%u", event);
    return add_reg(0, session, event, key, participant, fn, ctx, NULL);
}

uint32_t IpfCore_SessionUnregisterEvent(uint64_t session, uint32_t event, const char *participant, void *fn, uint64_t ctx)
{
    (void)participant;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_REGS; i++)
        if (!regs[i].ef && regs[i].session == session && regs[i].event == event && regs[i].fn == fn && regs[i].ctx == ctx) regs[i].used = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

/* Sets the backlight device folder named by IPF_STUB_BACKLIGHT to a soft brightness percentage. */
static void set_panel(const char *percent)
{
    char path[KEY_LEN + 32], text[32] = "";
    if (!backlight_path[0]) return;
    snprintf(path, sizeof path, "%s/max_brightness", backlight_path);
    FILE *f = fopen(path, "r");
    if (!f) return;
    long max = fgets(text, sizeof text, f) ? strtol(text, NULL, 0) : 0;
    fclose(f);
    snprintf(path, sizeof path, "%s/brightness", backlight_path);
    if ((f = fopen(path, "w"))) { fprintf(f, "%ld\n", (strtol(percent, NULL, 0) * max + 50) / 100); fclose(f); }
}

/* "execute-primitive IETM SET_X" and "GET_X" share the key X; "*-config welnobex /a/b" use /a/b; others the whole command. */
uint32_t IpfCore_SessionExecute(uint64_t session, ipf_data_t *cmd, ipf_data_t *req, ipf_data_t *resp)
{
    char command[VAL_LEN], verb[64] = "", word[64] = "", key[KEY_LEN] = "", arg[VAL_LEN] = "", value[VAL_LEN];
    (void)session;
    data_to_text(cmd, command, sizeof command);
    int words = sscanf(command, "%63s %63s %255s", verb, word, key);
    if (words == 3 && strcmp(verb, "execute-primitive") == 0 && (strncmp(key, "SET_", 4) == 0 || strncmp(key, "GET_", 4) == 0))
        memmove(key, key + 4, strlen(key + 4) + 1);
    else if (words != 3 || !strstr(verb, "-config"))
        copy(key, command, KEY_LEN);
    if (strcmp(verb, "delete-config") == 0) {
        pthread_mutex_lock(&mu);
        entry_t *e = find(key, 0);
        int found = e && e->has_value;
        if (found) e->has_value = 0;
        pthread_mutex_unlock(&mu);
        if (!found) return MISSING;
    }
    if (req) {
        data_to_text(req, arg, sizeof arg);
        set_value(key, arg);
        if (strcmp(verb, "execute-primitive") == 0 && strcmp(key, "DISPLAY_SOFT_BRIGHTNESS") == 0) set_panel(arg);
    }
    if (req || !resp) log_line(command, arg);
    if (!resp) return 0;
    return get_value(key, value) ? text_to_data(value, resp) : MISSING;
}

/* ---- Extensible framework JSON API (libClientApi.so) ---- */

typedef void (*result_cb)(const char *);
enum { IPF_ERR_OK = 0, IPF_ERR_EXECCMD = 9 };

static int answer(const char *key, result_cb cb)
{
    char value[VAL_LEN];
    cb(get_value(key, value) ? value : "null");
    return IPF_ERR_OK;
}

static int store(const char *path, const char *value)
{
    set_value(path, value);
    log_line(path, value);
    return IPF_ERR_OK;
}

int IpfCreate(const char *config, void **handle)
{
    (void)config;
    start();
    *handle = malloc(1);
    return IPF_ERR_OK;
}

void IpfDestroy(void *handle) { free(handle); }

int IpfGetPropertiesWithCallback(void *h, const char *config, result_cb cb)
{
    char version[VAL_LEN], json[VAL_LEN + 64];
    (void)h; (void)config;
    if (!get_value("sdk_version", version)) { cb("null"); return IPF_ERR_OK; }
    snprintf(json, sizeof json, "{\"body\":{\"sdk_version\":\"%s\"}}", version);
    cb(json);
    return IPF_ERR_OK;
}

int IpfGetNodeWithCallback(void *h, const char *path, result_cb cb) { (void)h; return answer(path, cb); }

int IpfGetValueWithCallback(void *h, const char *path, result_cb cb) { (void)h; return answer(path, cb); }

int IpfGetSchemaWithCallback(void *h, const char *path, int type, result_cb cb)
{
    static const char *names[] = { "NONE", "DATA", "EVENT", "COMMAND", "RESULT", "CONFIG" };
    char key[KEY_LEN];
    (void)h;
    snprintf(key, sizeof key, "%s#%s", path, type >= 0 && type < 6 ? names[type] : "NONE");
    return answer(key, cb);
}

int IpfGetCapabilitiesWithCallback(void *h, const char *path, result_cb cb)
{
    char key[KEY_LEN];
    (void)h;
    snprintf(key, sizeof key, "%s#CAPABILITIES", path);
    return answer(key, cb);
}

/* Answers the EF paths at and under path as a JSON array. */
int IpfQueryNodeWithCallback(void *h, const char *path, result_cb cb)
{
    static char json[MAX_ENTRIES * KEY_LEN];
    size_t n = strlen(path), len = 0;
    (void)h;
    len += snprintf(json, sizeof json, "[");
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_ENTRIES; i++)
        if (entries[i].used && entries[i].has_value && strchr(entries[i].key, '.') && !strchr(entries[i].key, '#')
            && strncmp(entries[i].key, path, n) == 0 && (entries[i].key[n] == 0 || entries[i].key[n] == '.'))
            len += snprintf(json + len, sizeof json - len, "%s\"%s\"", len > 1 ? "," : "", entries[i].key);
    pthread_mutex_unlock(&mu);
    snprintf(json + len, sizeof json - len, "]");
    cb(json);
    return IPF_ERR_OK;
}

/* Stores the command's value under path.NAME, logs it and answers path.NAME#RESULT; fails when that answer is missing. */
int IpfExecuteCommandWithCallback(void *h, const char *path, const char *command, result_cb cb)
{
    char flat[VAL_LEN], name[KEY_LEN] = "", key[KEY_LEN], value[VAL_LEN] = "";
    size_t j = 0;
    (void)h;
    for (size_t i = 0; command[i] && j < sizeof flat - 1; i++) {
        char c = command[i] == '\n' || command[i] == '\r' || command[i] == '\t' ? ' ' : command[i];
        if (c != ' ' || (j > 0 && flat[j - 1] != ' ')) flat[j++] = c;
    }
    flat[j] = 0;
    const char *colon = strchr(flat, ':'), *close = strrchr(flat, '}');
    sscanf(flat, " { \"%255[^\"]\"", name);
    if (colon && close > colon) {
        snprintf(value, sizeof value, "%.*s", (int)(close - colon - 1), colon + 1);
        char *t = trim(value);
        memmove(value, t, strlen(t) + 1);
    }
    snprintf(key, sizeof key, "%s.%s", path, name);
    store(key, value);
    snprintf(key, sizeof key, "%s.%s#RESULT", path, name);
    char result[VAL_LEN];
    if (!get_value(key, result)) {
        snprintf(err_msg, sizeof err_msg, "No provider answers %s at %s", name, path);
        copy(err_type, "class Ipf::ProviderNotFoundException", sizeof err_type);
        return IPF_ERR_EXECCMD;
    }
    cb(result);
    return IPF_ERR_OK;
}

int IpfRegisterEventWithSettings(void *h, const char *path, ef_cb cb, void *ctx, const char *settings)
{
    (void)h; (void)settings;
    return add_reg(1, 0, 0, path, NULL, (void *)cb, 0, ctx) ? 10 /* IPF_ERR_REGISTER */ : IPF_ERR_OK;
}

int IpfUnregisterEvent(void *h, const char *path, ef_cb cb)
{
    (void)h;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_REGS; i++)
        if (regs[i].ef && regs[i].fn == (void *)cb && strcmp(regs[i].key, path) == 0) regs[i].used = 0;
    pthread_mutex_unlock(&mu);
    return IPF_ERR_OK;
}

int IpfSetValue_bool(void *h, const char *path, int value) { (void)h; return store(path, value ? "true" : "false"); }

int IpfSetValue_int(void *h, const char *path, long long value)
{
    char text[32];
    (void)h;
    snprintf(text, sizeof text, "%lld", value);
    return store(path, text);
}

int IpfSetValue_uint(void *h, const char *path, unsigned long long value)
{
    char text[32];
    (void)h;
    snprintf(text, sizeof text, "%llu", value);
    return store(path, text);
}

int IpfSetValue_double(void *h, const char *path, double value)
{
    char text[32];
    (void)h;
    snprintf(text, sizeof text, "%.17g", value);
    return store(path, text);
}

int IpfSetValue_string(void *h, const char *path, const char *value)
{
    char text[VAL_LEN];
    (void)h;
    snprintf(text, sizeof text, "\"%s\"", value);
    return store(path, text);
}

const char *IpfGetLastErrorMessage(void) { return err_msg; }

const char *IpfGetLastExceptionType(void) { return err_type; }
