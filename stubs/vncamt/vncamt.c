/*
 * Stand-in for the native viewer library vncamt, which is outside code that can't be had here.
 * A small RFB (VNC) client written from the protocol (RFC 6143): versions 3.3, 3.7 and 3.8,
 * security None and VNC authentication, the Raw, CopyRect and RRE encodings and the DesktopSize
 * pseudo-encoding. It fills the function table that VNCViewerSDK.cs binds and calls back through
 * the table that VNCViewer.cs hands to ViewerCreate. Built with gcc into bin/ as vncamt.dll, the
 * file that Mono loads for [DllImport("vncamt.dll")]. There is no licence check here.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <unistd.h>
#include <openssl/bn.h>
#include <openssl/des.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/core_names.h>

#define EXPORT __attribute__((visibility("default")))
#define UNCONVERTIBLE 0xffffffffu

/* VNCViewerStatus, in the managed enum's order */
enum { ST_NONE, ST_DNS, ST_NET_UNREACHABLE, ST_HOST_UNREACHABLE, ST_TIMED_OUT, ST_REFUSED,
       ST_UNSUPPORTED, ST_AUTH_FAILURE, ST_SIGNATURE_FAILURE, ST_DISCONNECTED, ST_EXITED,
       ST_STOPPED, ST_CLOSED };
/* VNCViewerProperty */
enum { P_RUNNING, P_CONNECTED, P_VERSION_MAJOR, P_VERSION_MINOR, P_WIDTH, P_HEIGHT, P_LINE_SPEED,
       P_SECURITY_TYPE, P_LAST_ENCODING, P_UPDATES_ENABLED, P_ROTATION };

#pragma pack(push, 1)
typedef struct {
    uint8_t bitsPerPixel, depth, bigEndian, trueColour;
    uint16_t redMax, greenMax, blueMax;
    uint8_t redShift, greenShift, blueShift, padding[3];
} PixelFormat;
typedef struct { uint16_t x, y, width, height; } Rect;
typedef struct { uint16_t x, y; } Point;
typedef struct { char *reason; uint8_t alertUser; } ConnClose;
typedef struct { uint8_t red, green, blue, padding; } Color;

typedef struct {
    int (*status)(void *, void *, int, void *);
    int (*credentials)(void *, void *, char **, char **);
    void *serverSignature;
    void (*serverInit)(void *, void *, uint16_t, uint16_t, const char *, PixelFormat *);
    void (*pixelFormatChanged)(void *, void *, PixelFormat *);
    void (*colorMapChanged)(void *, void *, Color *, uint32_t);
    void (*imageRectangle)(void *, void *, Rect *, void *, int32_t);
    void (*copyRectangle)(void *, void *, Rect *, Point *);
    void (*fillRectangle)(void *, void *, Rect *, void *, int32_t);
    void (*desktopResize)(void *, void *, uint16_t, uint16_t);
    void *preKeyEvent, *prePointerEvent, *extensionMessage, *rectangleDecode;
    void (*serverCutText)(void *, void *, const char *, uint32_t);
    void (*rotation)(void *, void *, int);
} Callbacks;

typedef struct {
    int32_t versionMajor, versionMinor, versionPatch, versionBuild;
    void *uninitialize, *allocString, *freeString, *generateRSAKeys;
    void *create, *destroy, *start, *stop, *getProperty, *getParameter, *setParameter,
         *iterateParameterNames, *setContext, *getContext, *setPixelFormat;
    void *specialKeyToXKeySymbol, *xKeySymbolToSpecialKey, *unicodeToXKeySymbol,
         *xKeySymbolToUnicode, *wmKeyToUSBScancode, *sendKeyEvent, *sendUSBKeyEvent,
         *sendPointerEvent;
    void *enableDisplayUpdates;
    void *registerProtocolExtension, *unregisterProtocolExtension,
         *getProtocolExtensionByName, *sendExtensionMessage;
    void *registerRectangleDecoder;
    void *sendClientCutText, *rotateDesktop, *transportEvent, *setLicense;
} SDK;
#pragma pack(pop)

typedef struct Parameter { char *name, *value; struct Parameter *next; } Parameter;

typedef struct {
    Callbacks cb;
    void *context;
    pthread_mutex_t lock;       /* guards what the caller's thread and the connection share */
    pthread_cond_t ended;
    int running, stopping, connected, fd;
    pthread_t thread;
    char *server;
    PixelFormat wanted, active;
    int wantedSet, formatPending, requestOutstanding, updatesEnabled;
    int versionMajor, versionMinor, securityType, lastEncoding, rotation;
    uint16_t width, height;
    int pointerX, pointerY;
    Parameter *parameters;
    char *license;
    Color colorMap[256];
} Viewer;

static char *copy_string(const char *s, size_t n)
{
    char *c = malloc(n + 1);
    memcpy(c, s, n);
    c[n] = 0;
    return c;
}

/* The length is the managed character count; the copy takes the whole terminated string, which
   is longer when Mono's ANSI encoding (UTF-8) needs several bytes for a character. */
static char *AllocString(const char *s, uint32_t length)
{
    if (!s)
        return NULL;
    size_t n = strlen(s);
    return copy_string(s, n > length ? n : length);
}

static void FreeString(char *s) { free(s); }

static void Uninitialize(void) {}

/* ---- parameters ---- */

static const char *parameter(Viewer *v, const char *name)
{
    for (Parameter *p = v->parameters; p; p = p->next)
        if (strcmp(p->name, name) == 0)
            return p->value;
    return NULL;
}

static char *GetParameter(Viewer *v, const char *name)
{
    if (!name)
        return NULL;
    pthread_mutex_lock(&v->lock);
    const char *value = parameter(v, name);
    char *result = value ? AllocString(value, 0) : NULL;
    pthread_mutex_unlock(&v->lock);
    return result;
}

static int32_t SetParameter(Viewer *v, const char *name, const char *value)
{
    if (!name)
        return 1;
    pthread_mutex_lock(&v->lock);
    Parameter *p = v->parameters;
    while (p && strcmp(p->name, name) != 0)
        p = p->next;
    if (!p) {
        p = calloc(1, sizeof *p);
        p->name = AllocString(name, 0);
        p->next = v->parameters;
        v->parameters = p;
    }
    free(p->value);
    p->value = AllocString(value ? value : "", 0);
    pthread_mutex_unlock(&v->lock);
    return 0;
}

/* ---- sending ---- */

static int write_all(Viewer *v, const void *data, size_t n)
{
    const uint8_t *b = data;
    while (n > 0) {
        ssize_t w = send(v->fd, b, n, MSG_NOSIGNAL);
        if (w <= 0) {
            if (w < 0 && errno == EINTR)
                continue;
            return -1;
        }
        b += w;
        n -= (size_t)w;
    }
    return 0;
}

static void put16(uint8_t *b, uint16_t x) { b[0] = x >> 8; b[1] = x & 0xff; }
static void put32(uint8_t *b, uint32_t x) { put16(b, x >> 16); put16(b + 2, x & 0xffff); }

/* Called with the lock held, as every send is. */
static void request_update(Viewer *v, int incremental)
{
    uint8_t m[10] = { 3, (uint8_t)incremental };
    put16(m + 6, v->width);
    put16(m + 8, v->height);
    if (write_all(v, m, sizeof m) == 0)
        v->requestOutstanding = 1;
}

/* Sends the wanted pixel format, reports it and asks for the whole screen in it. */
static void apply_pixel_format(Viewer *v)
{
    uint8_t m[20] = { 0 };
    PixelFormat f = v->wanted;
    memcpy(m + 4, &f, sizeof f);
    put16(m + 8, f.redMax);
    put16(m + 10, f.greenMax);
    put16(m + 12, f.blueMax);
    write_all(v, m, sizeof m);
    v->active = f;
    v->formatPending = 0;
    if (v->cb.pixelFormatChanged)
        v->cb.pixelFormatChanged(v, v->context, &v->active);
    if (v->updatesEnabled)
        request_update(v, 0);
}

static int encoding_by_name(const char *s)
{
    if (!s || !*s)
        return -1;
    if (strcasecmp(s, "Raw") == 0) return 0;
    if (strcasecmp(s, "CopyRect") == 0) return 1;
    if (strcasecmp(s, "RRE") == 0) return 2;
    char *end;
    long e = strtol(s, &end, 10);
    return (*end == 0 && e >= 0 && e <= 2) ? (int)e : -1;
}

static void send_encodings(Viewer *v)
{
    static const int32_t decoded[4] = { 0, 1, 2, -223 };
    int preferred = encoding_by_name(parameter(v, "PreferredEncoding"));
    uint8_t m[4 + 4 * 4] = { 2 };
    int n = 0;
    if (preferred >= 0)
        put32(m + 4 + 4 * n++, (uint32_t)preferred);
    for (int i = 0; i < 4; i++)
        if (decoded[i] != preferred)
            put32(m + 4 + 4 * n++, (uint32_t)decoded[i]);
    put16(m + 2, (uint16_t)n);
    write_all(v, m, sizeof m);
}

/* ---- receiving ---- */

static int read_all(Viewer *v, void *data, size_t n)
{
    uint8_t *b = data;
    while (n > 0) {
        ssize_t r = recv(v->fd, b, n, 0);
        if (r <= 0) {
            if (r < 0 && errno == EINTR)
                continue;
            return -1;
        }
        b += r;
        n -= (size_t)r;
    }
    return 0;
}

static uint16_t get16(const uint8_t *b) { return (uint16_t)(b[0] << 8 | b[1]); }
static uint32_t get32(const uint8_t *b) { return (uint32_t)get16(b) << 16 | get16(b + 2); }

static int read32(Viewer *v, uint32_t *x)
{
    uint8_t b[4];
    if (read_all(v, b, 4))
        return -1;
    *x = get32(b);
    return 0;
}

/* Reads a length-prefixed reason string; NULL when the connection fails. */
static char *read_reason(Viewer *v)
{
    uint32_t n;
    if (read32(v, &n) || n > 65536)
        return NULL;
    char *s = malloc(n + 1);
    if (read_all(v, s, n)) {
        free(s);
        return NULL;
    }
    s[n] = 0;
    return s;
}

static int connect_status(int error)
{
    switch (error) {
    case ECONNREFUSED: return ST_REFUSED;
    case EHOSTUNREACH: return ST_HOST_UNREACHABLE;
    case ENETUNREACH: return ST_NET_UNREACHABLE;
    case ETIMEDOUT: return ST_TIMED_OUT;
    default: return ST_REFUSED;
    }
}

/* "host" or "host:port"; 5900 when no port is given. */
static int open_connection(Viewer *v)
{
    char host[256], port[16] = "5900";
    snprintf(host, sizeof host, "%s", v->server);
    char *colon = strrchr(host, ':');
    if (colon && strchr(host, ':') == colon) {
        *colon = 0;
        snprintf(port, sizeof port, "%s", colon + 1);
    }
    struct addrinfo hints = { 0 }, *addresses;
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &addresses) != 0)
        return ST_DNS;
    int status = ST_REFUSED;
    for (struct addrinfo *a = addresses; a; a = a->ai_next) {
        int fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0)
            continue;
        fcntl(fd, F_SETFL, O_NONBLOCK);
        int error = 0;
        if (connect(fd, a->ai_addr, a->ai_addrlen) < 0 && errno != EINPROGRESS)
            error = errno;
        /* Waits in short steps, so that Stop is not held up by a slow host. */
        for (int waited = 0; !error; waited += 200) {
            struct pollfd p = { fd, POLLOUT, 0 };
            if (poll(&p, 1, 200) > 0) {
                socklen_t len = sizeof error;
                getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &len);
                break;
            }
            if (v->stopping || waited >= 15000)
                error = ETIMEDOUT;
        }
        if (!error) {
            fcntl(fd, F_SETFL, 0);
            int one = 1;
            setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
            pthread_mutex_lock(&v->lock);
            v->fd = fd;
            if (v->stopping)
                shutdown(fd, SHUT_RDWR);
            pthread_mutex_unlock(&v->lock);
            freeaddrinfo(addresses);
            return ST_NONE;
        }
        status = connect_status(error);
        close(fd);
    }
    freeaddrinfo(addresses);
    return status;
}

/* VNC authentication: the challenge encrypted with DES, keyed by the password's first 8 bytes
   with the bits of each byte reversed. */
static void vnc_encrypt(const char *password, uint8_t challenge[16])
{
    DES_cblock key = { 0 };
    for (int i = 0; i < 8 && password[i]; i++) {
        uint8_t c = (uint8_t)password[i], r = 0;
        for (int bit = 0; bit < 8; bit++)
            if (c & (1 << bit))
                r |= (uint8_t)(0x80 >> bit);
        key[i] = r;
    }
    DES_key_schedule schedule;
    DES_set_key_unchecked(&key, &schedule);
    DES_ecb_encrypt((DES_cblock *)challenge, (DES_cblock *)challenge, &schedule, DES_ENCRYPT);
    DES_ecb_encrypt((DES_cblock *)(challenge + 8), (DES_cblock *)(challenge + 8), &schedule, DES_ENCRYPT);
}

static int handshake(Viewer *v, char **reason)
{
    char version[13] = { 0 };
    int major, minor;
    if (read_all(v, version, 12))
        return ST_CLOSED;
    if (sscanf(version, "RFB %3d.%3d\n", &major, &minor) != 2 || major != 3)
        return ST_UNSUPPORTED;
    minor = minor >= 8 ? 8 : minor == 7 ? 7 : 3;
    v->versionMajor = 3;
    v->versionMinor = minor;
    snprintf(version, sizeof version, "RFB 003.%03d\n", minor);
    if (write_all(v, version, 12))
        return ST_CLOSED;

    uint8_t type = 0;
    if (minor == 3) {
        uint32_t t;
        if (read32(v, &t))
            return ST_CLOSED;
        type = (uint8_t)t;
        if (t == 0 || t > 2) {
            *reason = t == 0 ? read_reason(v) : NULL;
            return t == 0 ? ST_CLOSED : ST_UNSUPPORTED;
        }
    }
    else {
        uint8_t count, types[255];
        if (read_all(v, &count, 1))
            return ST_CLOSED;
        if (count == 0) {
            *reason = read_reason(v);
            return ST_CLOSED;
        }
        if (read_all(v, types, count))
            return ST_CLOSED;
        for (int i = 0; i < count; i++)
            if (types[i] == 1 || (types[i] == 2 && type != 1))
                type = types[i];
        if (type == 0)
            return ST_UNSUPPORTED;
        if (write_all(v, &type, 1))
            return ST_CLOSED;
    }
    v->securityType = type;

    if (type == 2) {
        uint8_t challenge[16];
        if (read_all(v, challenge, 16))
            return ST_CLOSED;
        char *password = NULL;
        if (!v->cb.credentials || v->cb.credentials(v, v->context, NULL, &password) != 0 || !password) {
            *reason = AllocString("No password was given", 0);
            return ST_AUTH_FAILURE;
        }
        vnc_encrypt(password, challenge);
        free(password);
        if (write_all(v, challenge, 16))
            return ST_CLOSED;
    }
    if (type == 2 || minor == 8) {
        uint32_t result;
        if (read32(v, &result))
            return ST_CLOSED;
        if (result != 0) {
            *reason = minor == 8 ? read_reason(v) : NULL;
            if (!*reason)
                *reason = AllocString("Authentication failed", 0);
            return ST_AUTH_FAILURE;
        }
    }

    uint8_t shared = 1, init[24];
    if (write_all(v, &shared, 1) || read_all(v, init, 24))
        return ST_CLOSED;
    uint32_t nameLength = get32(init + 20);
    char *name = malloc(nameLength + 1);
    if (nameLength > 65536 || read_all(v, name, nameLength)) {
        free(name);
        return ST_CLOSED;
    }
    name[nameLength] = 0;
    PixelFormat server;
    memcpy(&server, init + 4, sizeof server);
    server.redMax = get16(init + 8);
    server.greenMax = get16(init + 10);
    server.blueMax = get16(init + 12);
    v->width = get16(init);
    v->height = get16(init + 2);
    v->pointerX = v->pointerY = 0;
    if (v->cb.serverInit)
        v->cb.serverInit(v, v->context, v->width, v->height, name, &server);
    free(name);

    pthread_mutex_lock(&v->lock);
    v->connected = 1;
    v->active = server;
    v->requestOutstanding = 0;
    send_encodings(v);
    if (v->wantedSet) {
        apply_pixel_format(v);
    }
    else {
        if (v->cb.pixelFormatChanged)
            v->cb.pixelFormatChanged(v, v->context, &v->active);
        if (v->updatesEnabled)
            request_update(v, 0);
    }
    pthread_mutex_unlock(&v->lock);
    return ST_NONE;
}

static int read_update(Viewer *v)
{
    uint8_t header[3];
    if (read_all(v, header, 3))
        return -1;
    int count = get16(header + 1);
    for (int i = 0; i < count; i++) {
        uint8_t b[12];
        if (read_all(v, b, 12))
            return -1;
        Rect r = { get16(b), get16(b + 2), get16(b + 4), get16(b + 6) };
        int32_t encoding = (int32_t)get32(b + 8);
        int bytes = v->active.bitsPerPixel / 8;
        if (encoding == 0) {
            size_t n = (size_t)r.width * r.height * (size_t)bytes;
            uint8_t *pixels = malloc(n ? n : 1);
            if (read_all(v, pixels, n)) {
                free(pixels);
                return -1;
            }
            if (v->cb.imageRectangle && n)
                v->cb.imageRectangle(v, v->context, &r, pixels, (int32_t)n);
            free(pixels);
        }
        else if (encoding == 1) {
            uint8_t s[4];
            if (read_all(v, s, 4))
                return -1;
            Point source = { get16(s), get16(s + 2) };
            if (v->cb.copyRectangle)
                v->cb.copyRectangle(v, v->context, &r, &source);
        }
        else if (encoding == 2) {
            uint8_t pixel[4];
            uint32_t subrectangles;
            if (read32(v, &subrectangles) || read_all(v, pixel, (size_t)bytes))
                return -1;
            if (v->cb.fillRectangle)
                v->cb.fillRectangle(v, v->context, &r, pixel, bytes);
            for (uint32_t s = 0; s < subrectangles; s++) {
                uint8_t g[8];
                if (read_all(v, pixel, (size_t)bytes) || read_all(v, g, 8))
                    return -1;
                Rect sub = { (uint16_t)(r.x + get16(g)), (uint16_t)(r.y + get16(g + 2)), get16(g + 4), get16(g + 6) };
                if (v->cb.fillRectangle)
                    v->cb.fillRectangle(v, v->context, &sub, pixel, bytes);
            }
        }
        else if (encoding == -223) {
            pthread_mutex_lock(&v->lock);
            v->width = r.width;
            v->height = r.height;
            pthread_mutex_unlock(&v->lock);
            if (v->cb.desktopResize)
                v->cb.desktopResize(v, v->context, r.width, r.height);
            continue;
        }
        else {
            return -2;
        }
        v->lastEncoding = encoding;
    }
    /* A pixel format asked for during the update takes effect between updates, so that no
       update is read in the wrong format. */
    pthread_mutex_lock(&v->lock);
    v->requestOutstanding = 0;
    if (v->formatPending)
        apply_pixel_format(v);
    else if (v->updatesEnabled)
        request_update(v, 1);
    pthread_mutex_unlock(&v->lock);
    return 0;
}

static int read_colour_map(Viewer *v)
{
    uint8_t b[5];
    if (read_all(v, b, 5))
        return -1;
    int first = get16(b + 1), count = get16(b + 3);
    for (int i = 0; i < count; i++) {
        uint8_t c[6];
        if (read_all(v, c, 6))
            return -1;
        if (first + i < 256) {
            Color *colour = &v->colorMap[first + i];
            colour->red = c[0];
            colour->green = c[2];
            colour->blue = c[4];
        }
    }
    if (v->cb.colorMapChanged)
        v->cb.colorMapChanged(v, v->context, v->colorMap, 256);
    return 0;
}

static int read_cut_text(Viewer *v)
{
    uint8_t b[3];
    uint32_t n;
    if (read_all(v, b, 3) || read32(v, &n) || n > (1u << 24))
        return -1;
    char *text = malloc(n + 1);
    if (read_all(v, text, n)) {
        free(text);
        return -1;
    }
    text[n] = 0;
    if (v->cb.serverCutText)
        v->cb.serverCutText(v, v->context, text, n);
    free(text);
    return 0;
}

static int serve(Viewer *v, char **reason)
{
    int status = open_connection(v);
    if (status != ST_NONE)
        return status;
    status = handshake(v, reason);
    if (status != ST_NONE)
        return status;
    for (;;) {
        uint8_t type;
        int result;
        if (read_all(v, &type, 1))
            return ST_CLOSED;
        switch (type) {
        case 0: result = read_update(v); break;
        case 1: result = read_colour_map(v); break;
        case 2: result = 0; break;
        case 3: result = read_cut_text(v); break;
        default: result = -2; break;
        }
        if (result == -2)
            return ST_UNSUPPORTED;
        if (result)
            return ST_CLOSED;
    }
}

static void *run(void *arg)
{
    Viewer *v = arg;
    char *reason = NULL;
    int status = serve(v, &reason);
    pthread_mutex_lock(&v->lock);
    if (v->fd >= 0)
        close(v->fd);
    v->fd = -1;
    v->connected = 0;
    v->requestOutstanding = 0;
    if (v->stopping)
        status = ST_STOPPED;
    pthread_mutex_unlock(&v->lock);

    if (v->cb.status) {
        if (status == ST_CLOSED) {
            ConnClose close = { reason ? reason : "The server closed the connection", 0 };
            v->cb.status(v, v->context, status, &close);
        }
        else {
            v->cb.status(v, v->context, status, status == ST_AUTH_FAILURE ? reason : NULL);
        }
    }
    free(reason);
    pthread_mutex_lock(&v->lock);
    v->running = 0;
    pthread_cond_broadcast(&v->ended);
    pthread_mutex_unlock(&v->lock);
    return NULL;
}

/* ---- the viewer interface ---- */

static Viewer *Create(Callbacks *callbacks, uint32_t size, int32_t createDesktopWindow)
{
    (void)createDesktopWindow;
    Viewer *v = calloc(1, sizeof *v);
    memcpy(&v->cb, callbacks, size < sizeof v->cb ? size : sizeof v->cb);
    pthread_mutexattr_t attributes;
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&v->lock, &attributes);
    pthread_cond_init(&v->ended, NULL);
    v->fd = -1;
    v->updatesEnabled = 1;
    return v;
}

static void Stop(Viewer *v)
{
    pthread_mutex_lock(&v->lock);
    if (v->running) {
        v->stopping = 1;
        if (v->fd >= 0)
            shutdown(v->fd, SHUT_RDWR);
        /* A callback on the connection's own thread can't wait for that thread to end. */
        if (!pthread_equal(pthread_self(), v->thread)) {
            while (v->running)
                pthread_cond_wait(&v->ended, &v->lock);
        }
    }
    pthread_mutex_unlock(&v->lock);
}

static void Start(Viewer *v, const char *serverName)
{
    Stop(v);
    pthread_mutex_lock(&v->lock);
    free(v->server);
    v->server = AllocString(serverName ? serverName : "", 0);
    v->stopping = 0;
    v->running = 1;
    v->lastEncoding = 0;
    pthread_attr_t attributes;
    pthread_attr_init(&attributes);
    pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&v->thread, &attributes, run, v) != 0)
        v->running = 0;
    pthread_mutex_unlock(&v->lock);
}

static void Destroy(Viewer *v)
{
    Stop(v);
    while (v->parameters) {
        Parameter *p = v->parameters;
        v->parameters = p->next;
        free(p->name);
        free(p->value);
        free(p);
    }
    free(v->server);
    free(v->license);
    pthread_mutex_destroy(&v->lock);
    pthread_cond_destroy(&v->ended);
    free(v);
}

static int32_t GetProperty(Viewer *v, int32_t property)
{
    switch (property) {
    case P_RUNNING: return v->running;
    case P_CONNECTED: return v->connected;
    case P_VERSION_MAJOR: return v->versionMajor;
    case P_VERSION_MINOR: return v->versionMinor;
    case P_WIDTH: return v->width;
    case P_HEIGHT: return v->height;
    case P_LINE_SPEED: return 0;
    case P_SECURITY_TYPE: return v->securityType;
    case P_LAST_ENCODING: return v->lastEncoding;
    case P_UPDATES_ENABLED: return v->updatesEnabled;
    case P_ROTATION: return v->rotation;
    default: return 0;
    }
}

static void SetPixelFormat(Viewer *v, PixelFormat *format)
{
    pthread_mutex_lock(&v->lock);
    v->wanted = *format;
    v->wantedSet = 1;
    if (v->connected) {
        v->formatPending = 1;
        if (!v->requestOutstanding)
            apply_pixel_format(v);
        else
            request_update(v, 0);   /* an answer soon, after which the format changes */
    }
    pthread_mutex_unlock(&v->lock);
}

static void EnableDisplayUpdates(Viewer *v, uint8_t enable)
{
    pthread_mutex_lock(&v->lock);
    v->updatesEnabled = enable != 0;
    if (enable && v->connected)
        request_update(v, 0);
    pthread_mutex_unlock(&v->lock);
}

static void SendKeyEvent(Viewer *v, uint8_t down, uint32_t keySymbol)
{
    uint8_t m[8] = { 4, down ? 1 : 0 };
    put32(m + 4, keySymbol);
    pthread_mutex_lock(&v->lock);
    if (v->connected)
        write_all(v, m, sizeof m);
    pthread_mutex_unlock(&v->lock);
}

/* RFB has no USB key message: 0 tells the caller that it is not supported. */
static uint8_t SendUSBKeyEvent(Viewer *v, uint8_t down, uint32_t usbScancode)
{
    (void)v; (void)down; (void)usbScancode;
    return 0;
}

static void SendPointerEvent(Viewer *v, int32_t buttons, uint16_t x, uint16_t y)
{
    pthread_mutex_lock(&v->lock);
    const char *relative = parameter(v, "RelativePtr");
    if (relative && strcmp(relative, "1") == 0) {
        /* x and y are movements: signed, added to a position kept within the desktop */
        v->pointerX += (int16_t)x;
        v->pointerY += (int16_t)y;
        if (v->pointerX < 0) v->pointerX = 0;
        if (v->pointerY < 0) v->pointerY = 0;
        if (v->pointerX >= v->width) v->pointerX = v->width ? v->width - 1 : 0;
        if (v->pointerY >= v->height) v->pointerY = v->height ? v->height - 1 : 0;
    }
    else {
        v->pointerX = x;
        v->pointerY = y;
    }
    uint8_t m[6] = { 5, (uint8_t)buttons };
    put16(m + 2, (uint16_t)v->pointerX);
    put16(m + 4, (uint16_t)v->pointerY);
    if (v->connected)
        write_all(v, m, sizeof m);
    pthread_mutex_unlock(&v->lock);
}

static void SendClientCutText(Viewer *v, const char *text, uint32_t length)
{
    uint8_t m[8] = { 6 };
    put32(m + 4, length);
    pthread_mutex_lock(&v->lock);
    if (v->connected && write_all(v, m, sizeof m) == 0)
        write_all(v, text, length);
    pthread_mutex_unlock(&v->lock);
}

static void RotateDesktop(Viewer *v, int32_t rotation)
{
    v->rotation = rotation & 3;
    if (v->cb.rotation)
        v->cb.rotation(v, v->context, v->rotation);
}

/* The caller's word on the connection's transport: Close (3) shuts the connection down, which
   then ends as a connection closed by the server would; the connection's own thread reads and
   writes, so ready needs nothing. */
static void TransportEvent(Viewer *v, int32_t status)
{
    pthread_mutex_lock(&v->lock);
    if (status == 3 && v->fd >= 0)
        shutdown(v->fd, SHUT_RDWR);
    pthread_mutex_unlock(&v->lock);
}

/* Keeps the key that it is given; nothing here checks it. */
static void SetLicense(Viewer *v, const char *key, uint32_t length)
{
    free(v->license);
    v->license = key ? AllocString(key, length) : NULL;
}

/* ---- keys ---- */

static uint32_t UnicodeToXKeySymbol(uint32_t c)
{
    if (c < 0x20 || (c >= 0x7f && c < 0xa0) || c > 0x10ffff)
        return UNCONVERTIBLE;
    if (c <= 0xff)
        return c;
    return 0x01000000u + c;
}

/* Windows virtual-key codes to X key symbols. */
static uint32_t SpecialKeyToXKeySymbol(uint32_t vk)
{
    static const uint32_t table[][2] = {
        { 0x08, 0xff08 }, { 0x09, 0xff09 }, { 0x0c, 0xff0b }, { 0x0d, 0xff0d },
        { 0x10, 0xffe1 }, { 0x11, 0xffe3 }, { 0x12, 0xffe9 }, { 0x13, 0xff13 },
        { 0x14, 0xffe5 }, { 0x1b, 0xff1b }, { 0x21, 0xff55 }, { 0x22, 0xff56 },
        { 0x23, 0xff57 }, { 0x24, 0xff50 }, { 0x25, 0xff51 }, { 0x26, 0xff52 },
        { 0x27, 0xff53 }, { 0x28, 0xff54 }, { 0x29, 0xff60 }, { 0x2a, 0xff61 },
        { 0x2b, 0xff62 }, { 0x2c, 0xff61 }, { 0x2d, 0xff63 }, { 0x2e, 0xffff },
        { 0x2f, 0xff6a }, { 0x5b, 0xffeb }, { 0x5c, 0xffec }, { 0x5d, 0xff67 },
        { 0x6a, 0xffaa }, { 0x6b, 0xffab }, { 0x6c, 0xffac }, { 0x6d, 0xffad },
        { 0x6e, 0xffae }, { 0x6f, 0xffaf }, { 0x90, 0xff7f }, { 0x91, 0xff14 },
        { 0xa0, 0xffe1 }, { 0xa1, 0xffe2 }, { 0xa2, 0xffe3 }, { 0xa3, 0xffe4 },
        { 0xa4, 0xffe9 }, { 0xa5, 0xffea },
    };
    if (vk >= 0x60 && vk <= 0x69)           /* keypad digits */
        return 0xffb0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87)           /* F1 to F24 */
        return 0xffbe + (vk - 0x70);
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i][0] == vk)
            return table[i][1];
    return UNCONVERTIBLE;
}

/* A key message's lParam (scan code in bits 16-23, extended-key flag in bit 24) to the key's USB
   HID usage (keyboard page). */
static uint32_t WMKeyToUSBScancode(uint32_t lParam)
{
    static const uint8_t plain[0x59] = {
        0, 0x29, 0x1e, 0x1f, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x2d, 0x2e, 0x2a, 0x2b,
        0x14, 0x1a, 0x08, 0x15, 0x17, 0x1c, 0x18, 0x0c, 0x12, 0x13, 0x2f, 0x30, 0x28, 0xe0, 0x04, 0x16,
        0x07, 0x09, 0x0a, 0x0b, 0x0d, 0x0e, 0x0f, 0x33, 0x34, 0x35, 0xe1, 0x31, 0x1d, 0x1b, 0x06, 0x19,
        0x05, 0x11, 0x10, 0x36, 0x37, 0x38, 0xe5, 0x55, 0xe2, 0x2c, 0x39, 0x3a, 0x3b, 0x3c, 0x3d, 0x3e,
        0x3f, 0x40, 0x41, 0x42, 0x43, 0x53, 0x47, 0x5f, 0x60, 0x61, 0x56, 0x5c, 0x5d, 0x5e, 0x57, 0x59,
        0x5a, 0x5b, 0x62, 0x63, 0, 0, 0x64, 0x44, 0x45,
    };
    static const uint8_t extended[][2] = {
        { 0x1c, 0x58 }, { 0x1d, 0xe4 }, { 0x35, 0x54 }, { 0x37, 0x46 }, { 0x38, 0xe6 },
        { 0x47, 0x4a }, { 0x48, 0x52 }, { 0x49, 0x4b }, { 0x4b, 0x50 }, { 0x4d, 0x4f },
        { 0x4f, 0x4d }, { 0x50, 0x51 }, { 0x51, 0x4e }, { 0x52, 0x49 }, { 0x53, 0x4c },
        { 0x5b, 0xe3 }, { 0x5c, 0xe7 }, { 0x5d, 0x65 },
    };
    uint32_t scan = (lParam >> 16) & 0xff;
    if (lParam & (1u << 24)) {
        for (size_t i = 0; i < sizeof extended / sizeof extended[0]; i++)
            if (extended[i][0] == scan)
                return extended[i][1];
        return UNCONVERTIBLE;
    }
    if (scan < sizeof plain && plain[scan])
        return plain[scan];
    return UNCONVERTIBLE;
}

/* A 1024-bit RSA key, made once; its modulus as hex pairs. */
static char *GenerateRSAKeys(void)
{
    static char *modulus;
    static pthread_mutex_t once = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&once);
    if (!modulus) {
        EVP_PKEY *key = EVP_RSA_gen(1024);
        BIGNUM *n = NULL;
        if (key && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_RSA_N, &n)) {
            char *hex = BN_bn2hex(n);
            modulus = AllocString(hex, 0);
            OPENSSL_free(hex);
            BN_free(n);
        }
        EVP_PKEY_free(key);
    }
    pthread_mutex_unlock(&once);
    return modulus ? AllocString(modulus, 0) : NULL;
}

EXPORT int VNCViewerSDKInitialize(SDK *sdk, int32_t size)
{
    if (!sdk || size != (int32_t)sizeof(SDK))
        return 1;
    memset(sdk, 0, sizeof *sdk);
    sdk->versionMajor = 1;
    sdk->versionMinor = 0;
    sdk->uninitialize = Uninitialize;
    sdk->allocString = AllocString;
    sdk->freeString = FreeString;
    sdk->generateRSAKeys = GenerateRSAKeys;
    sdk->create = Create;
    sdk->destroy = Destroy;
    sdk->start = Start;
    sdk->stop = Stop;
    sdk->getProperty = GetProperty;
    sdk->getParameter = GetParameter;
    sdk->setParameter = SetParameter;
    sdk->setPixelFormat = SetPixelFormat;
    sdk->specialKeyToXKeySymbol = SpecialKeyToXKeySymbol;
    sdk->unicodeToXKeySymbol = UnicodeToXKeySymbol;
    sdk->wmKeyToUSBScancode = WMKeyToUSBScancode;
    sdk->sendKeyEvent = SendKeyEvent;
    sdk->sendUSBKeyEvent = SendUSBKeyEvent;
    sdk->sendPointerEvent = SendPointerEvent;
    sdk->enableDisplayUpdates = EnableDisplayUpdates;
    sdk->sendClientCutText = SendClientCutText;
    sdk->rotateDesktop = RotateDesktop;
    sdk->transportEvent = TransportEvent;
    sdk->setLicense = SetLicense;
    return 0;
}
