/* Stands in for user32.dll's display calls (libuser32.dll.so) that Ccd and Display make:
 * GetDisplayConfigBufferSizes, QueryDisplayConfig, SetDisplayConfig, EnumDisplaySettingsW and
 * EnumDisplayDevicesW. One adapter (\\.\DISPLAY1) with one monitor, native 1920x1080 @ 144 Hz.
 * Desktop modes: the built-in list below plus every "W H HZ" line of $ZD_STUBS_STATE/custom-modes
 * (the driver stand-ins append them). $ZD_STUBS_STATE/display holds one line: desktop W H,
 * signal W H HZ, scaling, and the mode saved for the next sign-in W H HZ. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "state.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BAD_CONFIGURATION 1610
#define QDC_ONLY_ACTIVE_PATHS 2
#define SDC_SUPPLIED 0x20
#define SDC_VALIDATE 0x40
#define SDC_APPLY 0x80
#define SDC_SAVE 0x200
#define ADAPTER_LOW 0x1d2a0u
#define TARGET_ID 0x1100u

typedef struct { uint32_t low; int32_t high; } LUID;
typedef struct { uint32_t num, den; } RATIONAL;
typedef struct { LUID adapter; uint32_t id, mode, status; } PSRC;
typedef struct {
    LUID adapter; uint32_t id, mode, tech, rotation, scaling; RATIONAL refresh;
    uint32_t scanline; int32_t available; uint32_t status;
} PTGT;
typedef struct { PSRC src; PTGT tgt; uint32_t flags; } PATH;
typedef struct { uint64_t pixelRate; RATIONAL hsync, vsync; uint32_t acx, acy, tcx, tcy, standard, scanline; } SIGNAL;
typedef struct { uint32_t w, h, format; int32_t x, y; } SOURCE;
typedef struct { uint32_t type, id; LUID adapter; union { SIGNAL t; SOURCE s; } u; } MODE;
typedef struct {
    uint16_t name[32], spec, drv, size, extra; uint32_t fields;
    int32_t x, y; uint32_t orientation, fixedOutput;
    int16_t color, duplex, yres, tt, collate; uint16_t form[32], logPixels;
    uint32_t bpp, w, h, flags, freq, rest[8];
} DEVMODEW;
typedef struct { uint32_t cb; uint16_t name[32], string[128]; uint32_t flags; uint16_t id[128], key[128]; } DISPLAY_DEVICEW;
_Static_assert(sizeof(PATH) == 72 && sizeof(MODE) == 64, "layouts as Ccd.cs");
_Static_assert(sizeof(DEVMODEW) == 220 && sizeof(DISPLAY_DEVICEW) == 840, "layouts as Windows'");

/* The monitor's own modes (signals it takes), native first. */
static const int builtin[][3] = {
    {1920, 1080, 144}, {1920, 1080, 120}, {1920, 1080, 100}, {1920, 1080, 60}, {1680, 1050, 60},
    {1600, 900, 60}, {1366, 768, 60}, {1280, 1024, 75}, {1280, 1024, 60}, {1280, 960, 60},
    {1280, 720, 60}, {1152, 864, 75}, {1024, 768, 75}, {1024, 768, 60}, {800, 600, 60}, {640, 480, 60}};
#define NBUILTIN ((int)(sizeof builtin / sizeof builtin[0]))
#define MAXMODES 256
#define NDEPTHS 3 /* 8, 16 and 32 bits a pixel */

typedef struct { int dw, dh, tw, th, hz, scaling, sw, sh, shz; } STATE;

static STATE load(void)
{
    STATE s = {1920, 1080, 1920, 1080, 144, 1, 1920, 1080, 144}, t;
    FILE *f = state_file("display", "r");
    if (!f) return s;
    if (fscanf(f, "%d %d %d %d %d %d %d %d %d", &t.dw, &t.dh, &t.tw, &t.th, &t.hz, &t.scaling,
               &t.sw, &t.sh, &t.shz) == 9) s = t;
    fclose(f);
    return s;
}

static void store(const STATE *s)
{
    FILE *f = state_file("display", "w");
    if (!f) return;
    fprintf(f, "%d %d %d %d %d %d %d %d %d\n", s->dw, s->dh, s->tw, s->th, s->hz, s->scaling, s->sw, s->sh, s->shz);
    fclose(f);
}

/* Desktop modes: built-in, then the drivers' custom ones. */
static int modes(int (*m)[3])
{
    int n = 0;
    for (; n < NBUILTIN; n++) memcpy(m[n], builtin[n], sizeof m[n]);
    FILE *f = state_file("custom-modes", "r");
    if (!f) return n;
    int w, h, hz;
    while (n < MAXMODES && fscanf(f, "%d %d %d", &w, &h, &hz) == 3)
        if (w > 0 && h > 0 && hz > 0) { m[n][0] = w; m[n][1] = h; m[n][2] = hz; n++; }
    fclose(f);
    return n;
}

static int offered(int w, int h)
{
    int m[MAXMODES][3], n = modes(m);
    for (int i = 0; i < n; i++) if (m[i][0] == w && m[i][1] == h) return 1;
    return 0;
}

/* A reduced-blanking timing for a signal mode. */
static SIGNAL timing(int w, int h, int hz)
{
    SIGNAL t = {0};
    uint32_t ht = w + 160, vt = h + 45;
    t.pixelRate = (uint64_t)ht * vt * hz;
    t.hsync = (RATIONAL){(uint32_t)t.pixelRate, ht};
    t.vsync = (RATIONAL){(uint32_t)t.pixelRate, ht * vt};
    t.acx = w; t.acy = h; t.tcx = ht; t.tcy = vt;
    t.standard = 255; t.scanline = 1;
    return t;
}

int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *numPaths, uint32_t *numModes)
{
    if (flags != QDC_ONLY_ACTIVE_PATHS || !numPaths || !numModes) return ERROR_INVALID_PARAMETER;
    *numPaths = 1;
    *numModes = 2;
    return 0;
}

int32_t QueryDisplayConfig(uint32_t flags, uint32_t *numPaths, PATH *paths, uint32_t *numModes, MODE *modes, void *topology)
{
    if (flags != QDC_ONLY_ACTIVE_PATHS || topology || !numPaths || !paths || !numModes || !modes) return ERROR_INVALID_PARAMETER;
    if (*numPaths < 1 || *numModes < 2) return ERROR_INSUFFICIENT_BUFFER;
    STATE s = load();
    LUID a = {ADAPTER_LOW, 0};
    memset(paths, 0, sizeof *paths);
    memset(modes, 0, 2 * sizeof *modes);
    SIGNAL t = timing(s.tw, s.th, s.hz);
    paths->src = (PSRC){a, 0, 0, 1};
    paths->tgt = (PTGT){a, TARGET_ID, 1, 10 /* DisplayPort */, 1, (uint32_t)s.scaling, t.vsync, 1, 1, 1};
    paths->flags = 1; /* active */
    modes[0].type = 1; modes[0].id = 0; modes[0].adapter = a;
    modes[0].u.s = (SOURCE){(uint32_t)s.dw, (uint32_t)s.dh, 4 /* 32 bpp */, 0, 0};
    modes[1].type = 2; modes[1].id = TARGET_ID; modes[1].adapter = a;
    modes[1].u.t = t;
    *numPaths = 1;
    *numModes = 2;
    return 0;
}

static int ours(LUID a) { return a.low == ADAPTER_LOW && a.high == 0; }

int32_t SetDisplayConfig(uint32_t numPaths, PATH *paths, uint32_t numModes, MODE *modes, uint32_t flags)
{
    int validate = !!(flags & SDC_VALIDATE), apply = !!(flags & SDC_APPLY);
    if ((flags & ~(SDC_SUPPLIED | SDC_VALIDATE | SDC_APPLY | SDC_SAVE)) || !(flags & SDC_SUPPLIED) ||
        validate == apply || ((flags & SDC_SAVE) && !apply) || !numPaths || !paths || !numModes || !modes)
        return ERROR_INVALID_PARAMETER;
    if (numPaths > 1) return ERROR_BAD_CONFIGURATION; /* one monitor: no target for a second path */
    PATH *p = paths;
    if (p->src.mode >= numModes || p->tgt.mode >= numModes) return ERROR_INVALID_PARAMETER;
    MODE *sm = &modes[p->src.mode], *tm = &modes[p->tgt.mode];
    /* Modes that don't match their path (what a wrong struct size reads as) */
    if (sm->type != 1 || tm->type != 2 || sm->id != p->src.id || tm->id != p->tgt.id ||
        !ours(sm->adapter) || !ours(tm->adapter) || tm->u.t.vsync.den == 0)
        return ERROR_INVALID_PARAMETER;
    uint32_t sc = p->tgt.scaling;
    if (!(sc >= 1 && sc <= 5) && sc != 128) return ERROR_INVALID_PARAMETER;
    if (!(p->flags & 1) || !ours(p->src.adapter) || !ours(p->tgt.adapter) || p->src.id != 0 ||
        p->tgt.id != TARGET_ID || p->tgt.rotation != 1 || sc == 5 /* custom */)
        return ERROR_BAD_CONFIGURATION;
    SOURCE s = sm->u.s;
    SIGNAL t = tm->u.t;
    int hz = (int)((t.vsync.num + t.vsync.den / 2) / t.vsync.den), signal = 0;
    for (int i = 0; i < NBUILTIN; i++)
        if (builtin[i][0] == (int)t.acx && builtin[i][1] == (int)t.acy && builtin[i][2] == hz) signal = 1;
    if (!signal) return ERROR_BAD_CONFIGURATION;
    if (s.w == 0 || s.h == 0 || s.w > 65535 || s.h > 65535 || !offered(s.w, s.h)) return ERROR_INVALID_PARAMETER;
    int same = s.w == t.acx && s.h == t.acy;
    if (s.w > t.acx || s.h > t.acy || (sc == 1 && !same) || s.x != 0 || s.y != 0) return ERROR_BAD_CONFIGURATION;
    if (validate) return 0;

    STATE st = load();
    st.dw = s.w; st.dh = s.h; st.tw = t.acx; st.th = t.acy; st.hz = hz;
    /* Preferred resolves to what the display does with it */
    st.scaling = sc == 128 ? (same ? 1 : 4) : (int)sc;
    if (flags & SDC_SAVE) { st.sw = st.dw; st.sh = st.dh; st.shz = hz; }
    store(&st);
    return 0;
}

static void put(uint16_t *dst, int max, const char *s)
{
    int i = 0;
    for (; s[i] && i < max - 1; i++) dst[i] = (unsigned char)s[i];
    dst[i] = 0;
}

#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu
#define ENUM_REGISTRY_SETTINGS 0xFFFFFFFEu

int32_t EnumDisplaySettingsW(const uint16_t *device, uint32_t modeNum, DEVMODEW *dm)
{
    if (device || !dm || dm->size < offsetof(DEVMODEW, rest)) return 0; /* Display asks for the primary (NULL) only */
    int w, h, hz;
    STATE s = load();
    if (modeNum == ENUM_CURRENT_SETTINGS) { w = s.dw; h = s.dh; hz = s.hz; }
    else if (modeNum == ENUM_REGISTRY_SETTINGS) { w = s.sw; h = s.sh; hz = s.shz; }
    else
    {
        /* Each mode at each colour depth, as Windows lists them */
        int m[MAXMODES][3], n = modes(m);
        if (modeNum >= (uint32_t)(n * NDEPTHS)) return 0;
        w = m[modeNum / NDEPTHS][0]; h = m[modeNum / NDEPTHS][1]; hz = m[modeNum / NDEPTHS][2];
    }
    dm->w = w; dm->h = h; dm->freq = hz;
    return 1;
}

/* The program asks only for the adapters (device NULL): one, the primary. */
int32_t EnumDisplayDevicesW(const uint16_t *device, uint32_t devNum, DISPLAY_DEVICEW *dd, uint32_t flags)
{
    (void)flags;
    if (device || devNum != 0 || !dd || dd->cb < sizeof *dd) return 0;
    put(dd->name, 32, DISPLAY1);
    dd->flags = 1 | 4; /* attached to the desktop, primary */
    return 1;
}
