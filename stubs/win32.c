/* Stand-in, not Windows: plays user32.dll's raw input, pointer and foreground calls, hid.dll's report
 * parsing and the pen itself on Linux, so that the tool runs under Mono. Only the functions that src/
 * calls are here, with the struct layouts it declares. The pen and the desktop come from the script
 * named by PEN_SCRIPT (see README.md); messages reach the window through Mono's X11 Forms driver, which
 * takes a ClientMessage of type "_SWF_PostMessageAtom" as a posted message. */
#include <X11/Xlib.h>
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SUCCESS 0x00110000
#define USAGE_NOT_FOUND 0xC0110004
#define INCOMPATIBLE_REPORT_ID 0xC011000A
#define BUFFER_TOO_SMALL 0xC0110007
#define FAILED ((unsigned)-1)

typedef struct { uint16_t page, usage; uint32_t flags; uintptr_t target; } Registration;
typedef struct { uint32_t type, id, frame, flags; void *device, *target; int32_t points[8]; uint32_t time, history;
    int32_t data; uint32_t keys; uint64_t perf; uint32_t change; } Info;
typedef struct { Info info; uint32_t flags, mask, pressure, rotation; int32_t tiltX, tiltY; } Pen;
typedef struct { Info info; uint32_t flags, mask; int32_t contact[4], raw[4]; uint32_t orientation, pressure; } Touch;
/* One input field of a parsed descriptor; bit counts from the start of the report after its id byte. */
typedef struct { uint8_t report; uint16_t page, usage, link; uint32_t bit, size; } Field;
typedef struct { uint16_t page, usage; int ids, count; Field fields[256]; } Parsed;
typedef struct { uintptr_t handle; uint32_t len; uint8_t bytes[1024]; } Device;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
/* Each registration starts a play that runs while generation stays as it was. */
static int generation;
static uintptr_t target;
/* The foreground process: -1 is this process, 0 none. The pseudo window handle is the process id. */
static int front = -1;
static Device devices[8];
static uint8_t *packets[1024];
static unsigned packetCount;
/* The pen is pointer 1 and the finger pointer 2. The seen copies are what the message being handled
 * reads, so that a newer line of the script cannot change it halfway. */
static Pen pen, penSeen;
static Touch touch, touchSeen;
static volatile int unread;

static void parse(const uint8_t *d, uint32_t len, Parsed *p)
{
    uint32_t page = 0, size = 0, count = 0, report = 0, offset[256] = {0}, usages[64], n = 0, min = 0;
    int ranged = 0, depth = 0, links = 0, stack[32] = {0};
    memset(p, 0, sizeof *p);
    for (uint32_t i = 0; i < len;)
    {
        uint8_t b = d[i++];
        uint32_t v = 0, bytes = (b & 3) == 3 ? 4 : b & 3;
        if (b == 0xFE) { i += 2 + (i < len ? d[i] : 0); continue; }
        for (uint32_t k = 0; k < bytes && i < len; k++) v |= (uint32_t)d[i++] << 8 * k;
        switch (b & 0xFC)
        {
        case 0x04: page = v; break;
        case 0x74: size = v; break;
        case 0x94: count = v; break;
        case 0x84: report = v & 0xFF; p->ids = 1; break;
        case 0x08: if (n < 64) usages[n++] = v; break;
        case 0x18: min = v; ranged = 1; break;
        case 0xA0:
            // The top-level collection is link 0; nested ones are numbered in the order they open.
            if (depth == 0 && !p->page) { p->page = page; p->usage = n ? usages[0] : 0; }
            if (depth < 32) { stack[depth] = depth ? ++links : 0; depth++; }
            break;
        case 0xC0: if (depth > 0) depth--; break;
        case 0x80:
            if (v & 1) offset[report] += size * count;
            else for (uint32_t k = 0; k < count && p->count < 256; k++, offset[report] += size)
                p->fields[p->count++] = (Field){report, page, ranged ? min + k : n ? usages[k < n ? k : n - 1] : 0,
                    depth ? stack[depth - 1] : 0, offset[report], size};
            break;
        }
        // A main item ends the local items that belong to it.
        if ((b & 0x0C) == 0) { n = 0; ranged = 0; }
    }
}

static void load(const uint8_t *pp, Parsed *p) { uint32_t len; memcpy(&len, pp, 4); parse(pp + 4, len, p); }

static uint32_t bits(const uint8_t *d, uint32_t len, uint32_t at, uint32_t size)
{
    uint32_t v = 0;
    for (uint32_t i = 0; i < size && i < 32; i++)
        if ((at + i) / 8 < len && (d[(at + i) / 8] >> (at + i) % 8 & 1)) v |= 1u << i;
    return v;
}

int HidP_GetCaps(const uint8_t *pp, uint8_t *caps)
{
    Parsed p;
    uint16_t buttons = 0, values = 0;
    load(pp, &p);
    for (int i = 0; i < p.count; i++) if (p.fields[i].size == 1) buttons++; else values++;
    memset(caps, 0, 64);
    memcpy(caps, &p.usage, 2);
    memcpy(caps + 2, &p.page, 2);
    memcpy(caps + 46, &buttons, 2);
    memcpy(caps + 48, &values, 2);
    return SUCCESS;
}

/* 1-bit fields are button caps and wider ones value caps, one single-usage cap a field. */
static int caps(int buttons, uint8_t *list, uint16_t *n, const uint8_t *pp)
{
    Parsed p;
    uint16_t k = 0;
    load(pp, &p);
    for (int i = 0; i < p.count; i++)
    {
        Field *f = &p.fields[i];
        if ((f->size == 1) != buttons) continue;
        if (k == *n) return BUFFER_TOO_SMALL;
        uint8_t *c = list + 72 * k++;
        memset(c, 0, 72);
        memcpy(c, &f->page, 2);
        c[2] = f->report;
        memcpy(c + 6, &f->link, 2);
        memcpy(c + 56, &f->usage, 2);
    }
    *n = k;
    return SUCCESS;
}

int HidP_GetButtonCaps(int type, uint8_t *list, uint16_t *n, const uint8_t *pp) { return caps(1, list, n, pp); }
int HidP_GetValueCaps(int type, uint8_t *list, uint16_t *n, const uint8_t *pp) { return caps(0, list, n, pp); }

/* A field of the report, of the kind and page asked for; a link of 0 takes any link collection. */
static int fits(const Field *f, uint8_t id, int buttons, uint16_t page, uint16_t link)
{
    return f->report == id && (f->size == 1) == buttons && f->page == page && (!link || f->link == link);
}

/* Tells whether the report in data has any field that fits. */
static int match(const uint8_t *pp, const uint8_t *data, int buttons, uint16_t page, uint16_t link, Parsed *p, uint8_t *id)
{
    int known = 0, found = 0;
    load(pp, p);
    *id = p->ids ? data[0] : 0;
    for (int i = 0; i < p->count; i++)
    {
        Field *f = &p->fields[i];
        known |= f->report == *id;
        found |= fits(f, *id, buttons, page, link);
    }
    return !known ? INCOMPATIBLE_REPORT_ID : !found ? USAGE_NOT_FOUND : SUCCESS;
}

int HidP_GetUsages(int type, uint16_t page, uint16_t link, uint16_t *list, uint32_t *n, const uint8_t *pp,
    const uint8_t *data, uint32_t len)
{
    Parsed p;
    uint8_t id;
    uint32_t k = 0;
    int status = match(pp, data, 1, page, link, &p, &id);
    if (status != SUCCESS) return status;
    for (int i = 0; i < p.count; i++)
    {
        Field *f = &p.fields[i];
        if (!fits(f, id, 1, page, link) || !bits(data, len, f->bit + (p.ids ? 8 : 0), 1)) continue;
        if (k == *n) return BUFFER_TOO_SMALL;
        list[k++] = f->usage;
    }
    *n = k;
    return SUCCESS;
}

int HidP_GetUsageValue(int type, uint16_t page, uint16_t link, uint16_t usage, uint32_t *value, const uint8_t *pp,
    const uint8_t *data, uint32_t len)
{
    Parsed p;
    uint8_t id;
    int status = match(pp, data, 0, page, link, &p, &id);
    if (status != SUCCESS) return status;
    for (int i = 0; i < p.count; i++)
    {
        Field *f = &p.fields[i];
        if (!fits(f, id, 0, page, link) || f->usage != usage) continue;
        *value = bits(data, len, f->bit + (p.ids ? 8 : 0), f->size);
        return SUCCESS;
    }
    return USAGE_NOT_FOUND;
}

static Device *device(uintptr_t handle)
{
    for (int i = 0; i < 8; i++) if (devices[i].handle == handle) return &devices[i];
    return NULL;
}

unsigned GetRawInputDeviceInfoW(void *handle, unsigned cmd, uint8_t *data, unsigned *size)
{
    unsigned result = FAILED;
    pthread_mutex_lock(&lock);
    Device *d = cmd == 0x20000005 && handle ? device((uintptr_t)handle) : NULL;
    if (d && !data) { *size = 4 + d->len; result = 0; }
    else if (d && *size >= 4 + d->len) { memcpy(data, &d->len, 4); memcpy(data + 4, d->bytes, d->len); result = 4 + d->len; }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The lParam of WM_INPUT is the packet's place in the ring plus one. */
unsigned GetRawInputData(uintptr_t input, unsigned cmd, uint8_t *data, unsigned *size, unsigned header)
{
    unsigned result = FAILED, need;
    pthread_mutex_lock(&lock);
    uint8_t *p = cmd == 0x10000003 && header == 8 + 2 * sizeof(void *) && input && input <= 1024 ? packets[input - 1] : NULL;
    if (p)
    {
        memcpy(&need, p + 4, 4);
        if (!data) { *size = need; result = 0; }
        else if (*size >= need) { memcpy(data, p, need); result = need; }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

void *GetForegroundWindow(void) { return (void *)(intptr_t)(front < 0 ? getpid() : front); }

unsigned GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    *pid = (uint32_t)(uintptr_t)window;
    return *pid;
}

int GetPointerInfo(uint32_t id, Info *info)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (id == 1 && pen.info.id) { penSeen = pen; *info = pen.info; ok = 1; }
    if (id == 2 && touch.info.id) { touchSeen = touch; *info = touch.info; ok = 1; }
    unread = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetPointerPenInfo(uint32_t id, Pen *out)
{
    if (id != 1 || !penSeen.info.id) return 0;
    *out = penSeen;
    return 1;
}

int GetPointerTouchInfo(uint32_t id, Touch *out)
{
    if (id != 2 || !touchSeen.info.id) return 0;
    *out = touchSeen;
    return 1;
}

static int named(const char *name)
{
    DIR *dir = opendir("/proc");
    struct dirent *e;
    int pid = 0;
    char path[300], comm[64];
    while (dir && !pid && (e = readdir(dir)))
    {
        snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
        FILE *f = atoi(e->d_name) > 0 ? fopen(path, "r") : NULL;
        if (!f) continue;
        if (fgets(comm, sizeof comm, f) && (comm[strcspn(comm, "\n")] = 0, !strcmp(comm, name))) pid = atoi(e->d_name);
        fclose(f);
    }
    if (dir) closedir(dir);
    return pid;
}

static uint32_t hex(const char *s, uint8_t *out, uint32_t room)
{
    uint32_t n = 0;
    unsigned b;
    for (; n < room && sscanf(s, "%2x", &b) == 1; s += 2) out[n++] = b;
    return n;
}

typedef struct { Display *x; Atom atom; int mine; Window window; } Play;

/* Posts a message to the registered window, or where at is given, to the deepest window under that
 * client point. It does nothing, and says so, once the registration is removed or replaced. */
static int post(Play *p, const int *at, long msg, long wparam, long lparam)
{
    XEvent e;
    Window to = p->window, child;
    int x, y, live;
    pthread_mutex_lock(&lock);
    live = generation == p->mine;
    if (live)
    {
        while (at && XTranslateCoordinates(p->x, p->window, to, at[0], at[1], &x, &y, &child) && child) to = child;
        memset(&e, 0, sizeof e);
        e.xclient.type = ClientMessage;
        e.xclient.window = to;
        e.xclient.message_type = p->atom;
        e.xclient.format = 32;
        e.xclient.data.l[0] = to;
        e.xclient.data.l[1] = msg;
        e.xclient.data.l[2] = wparam;
        e.xclient.data.l[3] = lparam;
        XSendEvent(p->x, to, False, NoEventMask, &e);
        XFlush(p->x);
    }
    pthread_mutex_unlock(&lock);
    return live;
}

/* Waits until the pointer message before has been read, or for a second, before the next frame. */
static void settle(void) { for (int i = 0; unread && i < 1000; i++) usleep(1000); }

static void *play(void *arg)
{
    Play p = {NULL, 0, (int)(intptr_t)arg, 0};
    const char *path = getenv("PEN_SCRIPT");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[65536], *save, *word, *a[4096];
    int live = 1;
    p.x = f ? XOpenDisplay(NULL) : NULL;
    if (!p.x) { if (f) fclose(f); return NULL; }
    p.atom = XInternAtom(p.x, "_SWF_PostMessageAtom", False);
    pthread_mutex_lock(&lock);
    p.window = target;
    front = -1;
    pthread_mutex_unlock(&lock);
    while (live && fgets(line, sizeof line, f))
    {
        int n = 0, at[2] = {0, 0};
        line[strcspn(line, "#")] = 0;
        if (!(word = strtok_r(line, " \t\r\n", &save))) continue;
        while (n < 4096 && (a[n] = strtok_r(NULL, " \t\r\n", &save))) n++;
        if (n > 1) { at[0] = atoi(a[0]); at[1] = atoi(a[1]); }
        if (!strcmp(word, "wait") && n) usleep(atoi(a[0]) * 1000);
        else if (!strcmp(word, "focus") && n) front = named(a[0]);
        else if (!strcmp(word, "remove") && n) live = post(&p, NULL, 0x00FE, 2, strtoul(a[0], NULL, 0));
        else if (!strcmp(word, "device") && n)
        {
            // The descriptor may be written with spaces between its bytes.
            uintptr_t h = strtoul(a[0], NULL, 0);
            pthread_mutex_lock(&lock);
            Device *d = device(h) ? device(h) : device(0);
            if (d) { d->handle = h; d->len = 0; }
            for (int i = 1; d && i < n; i++) d->len += hex(a[i], d->bytes + d->len, sizeof d->bytes - d->len);
            pthread_mutex_unlock(&lock);
        }
        else if (!strcmp(word, "raw") && n > 1)
        {
            // RAWINPUTHEADER, then RAWHID's report size and count, then the reports back to back.
            uint32_t header = 8 + 2 * sizeof(void *), len = strlen(a[1]) / 2, count = n - 1, type = 2;
            uint32_t size = header + 8 + count * len;
            uintptr_t h = strtoul(a[0], NULL, 0), sink = 1;
            uint8_t *packet = calloc(1, size);
            memcpy(packet, &type, 4);
            memcpy(packet + 4, &size, 4);
            memcpy(packet + 8, &h, sizeof h);
            memcpy(packet + 8 + sizeof h, &sink, sizeof sink);
            memcpy(packet + header, &len, 4);
            memcpy(packet + header + 4, &count, 4);
            for (int i = 1; i < n; i++) hex(a[i], packet + header + 8 + (i - 1) * len, len);
            pthread_mutex_lock(&lock);
            unsigned slot = packetCount++ % 1024;
            free(packets[slot]);
            packets[slot] = packet;
            pthread_mutex_unlock(&lock);
            live = post(&p, NULL, 0x00FF, sink, slot + 1);
        }
        else if (!strcmp(word, "pen") && n >= 5)
        {
            settle();
            pthread_mutex_lock(&lock);
            pen = (Pen){{.type = 3, .id = 1, .flags = strtoul(a[3], NULL, 16)}, strtoul(a[4], NULL, 16), n > 5, n > 5 ? atoi(a[5]) : 0};
            unread = 1;
            pthread_mutex_unlock(&lock);
            live = post(&p, at, strtoul(a[2], NULL, 16), 1, 0);
        }
        else if (!strcmp(word, "touch") && n >= 4)
        {
            // The contact area is centred on the point.
            int w = n > 5 ? atoi(a[4]) : 0, h = n > 5 ? atoi(a[5]) : 0;
            settle();
            pthread_mutex_lock(&lock);
            touch = (Touch){{.type = 2, .id = 2, .flags = strtoul(a[3], NULL, 16)}, 0, n > 5,
                {at[0] - w / 2, at[1] - h / 2, at[0] - w / 2 + w, at[1] - h / 2 + h}};
            unread = 1;
            pthread_mutex_unlock(&lock);
            live = post(&p, at, strtoul(a[2], NULL, 16), 2, 0);
        }
    }
    fclose(f);
    XCloseDisplay(p.x);
    return NULL;
}

int RegisterRawInputDevices(const Registration *r, unsigned n, unsigned size)
{
    const uint32_t RIDEV_REMOVE = 1;
    pthread_t thread;
    if (n != 1 || size != sizeof(Registration)) { errno = 87; return 0; }
    pthread_mutex_lock(&lock);
    generation++;
    target = r->flags & RIDEV_REMOVE ? 0 : r->target;
    if (target && !pthread_create(&thread, NULL, play, (void *)(intptr_t)generation)) pthread_detach(thread);
    pthread_mutex_unlock(&lock);
    return 1;
}
