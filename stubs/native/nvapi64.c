/* Stand-in for nvapi64.dll, the NVIDIA driver's API: nvapi_QueryInterface hands out the driver
 * settings (DRS) calls NvDrs.cs makes and the custom-display calls GpuRes.cs makes.
 * State under $ZD_STUBS_STATE: `gpus` (no `nvidia` line: Initialize fails; no file: one NVIDIA
 * card), `nvdrs` (the settings database SaveSettings writes and LoadSettings reads, one line each:
 * "P<TAB>profile", "A<TAB>exe", "S<TAB>id<TAB>value<TAB>user 0/1<TAB>predefined
 * value or -"), `custom-modes` (SaveCustomDisplay appends "W H HZ"). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "state.h"

enum { OK = 0, ERR = -1, BAD_ARG = -5, NO_DEVICE = -6, BAD_HANDLE = -8, BAD_VERSION = -9,
       NOT_INIT = -4, NOT_SUPPORTED = -104, SETTING_NOT_FOUND = -160, PROFILE_NOT_FOUND = -163,
       NAME_IN_USE = -164, NAME_EMPTY = -165, EXE_NOT_FOUND = -166, EXE_IN_USE = -167 };
#define VER(size) ((uint32_t)(size) | 1u << 16)
#define STR 2048 /* UTF-16 units in a DRS string */
#define U32(p, off) (*(uint32_t *)((char *)(p) + (off)))

typedef struct { uint32_t id, cur, pre; int user, haspre; } Setting;
typedef struct { char *name; char **apps; int napps; Setting *set; int nset; } Profile;
typedef struct { Profile **p; int n; } Session;

static int inited;

/* UTF-16 (the structs) <-> UTF-8 (the session and the file); BMP code units one by one. */
static char *from16(const uint16_t *s)
{
    int n = 0;
    while (n < STR && s[n]) n++;
    char *o = malloc(3 * n + 1), *q = o;
    for (int i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c < 0x80) *q++ = c;
        else if (c < 0x800) { *q++ = 0xC0 | c >> 6; *q++ = 0x80 | (c & 0x3F); }
        else { *q++ = 0xE0 | c >> 12; *q++ = 0x80 | (c >> 6 & 0x3F); *q++ = 0x80 | (c & 0x3F); }
    }
    *q = 0;
    return o;
}

static void to16(uint16_t *d, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < STR - 1) {
        unsigned c = *p++;
        if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        d[n++] = c;
    }
    d[n] = 0;
}

static const char *base_name(const char *s)
{
    const char *b = s;
    for (; *s; s++) if (*s == '\\' || *s == '/') b = s + 1;
    return b;
}

/* The driver matches an exe without regard to case, and a path by its file name. */
static int exe_match(const char *a, const char *b)
{
    if (a != base_name(a) && b != base_name(b)) return strcasecmp(a, b) == 0;
    return strcasecmp(base_name(a), base_name(b)) == 0;
}

static void free_profile(Profile *p)
{
    for (int j = 0; j < p->napps; j++) free(p->apps[j]);
    free(p->apps); free(p->set); free(p->name); free(p);
}

static void free_db(Session *s)
{
    for (int i = 0; i < s->n; i++) free_profile(s->p[i]);
    free(s->p);
    s->p = NULL; s->n = 0;
}

static Profile *add_profile(Session *s, char *name)
{
    Profile *p = calloc(1, sizeof *p);
    p->name = name;
    s->p = realloc(s->p, (s->n + 1) * sizeof *s->p);
    s->p[s->n++] = p;
    return p;
}

static void add_app(Profile *p, char *exe)
{
    p->apps = realloc(p->apps, (p->napps + 1) * sizeof *p->apps);
    p->apps[p->napps++] = exe;
}

static Setting *find_setting(Profile *p, uint32_t id)
{
    for (int i = 0; i < p->nset; i++) if (p->set[i].id == id) return &p->set[i];
    return NULL;
}

static Setting *put_setting(Profile *p, uint32_t id)
{
    Setting *x = find_setting(p, id);
    if (x) return x;
    p->set = realloc(p->set, (p->nset + 1) * sizeof *p->set);
    x = &p->set[p->nset++];
    *x = (Setting){ .id = id };
    return x;
}

/* A profile handle is valid while its profile is in the session. */
static int check(Session *s, Profile *p)
{
    if (!s) return BAD_HANDLE;
    for (int i = 0; i < s->n; i++) if (s->p[i] == p) return OK;
    return BAD_HANDLE;
}

static int Initialize(void) { return gpu_listed("nvidia") ? (inited = 1, OK) : NO_DEVICE; }

static int CreateSession(Session **out)
{
    if (!inited) return NOT_INIT;
    if (!out) return BAD_ARG;
    *out = calloc(1, sizeof **out);
    return OK;
}

static int DestroySession(Session *s)
{
    if (!s) return BAD_HANDLE;
    free_db(s); free(s);
    return OK;
}

static int LoadSettings(Session *s)
{
    if (!s) return BAD_HANDLE;
    free_db(s);
    char line[16384];
    FILE *f = state_file("nvdrs", "r");
    if (!f) return OK; /* nothing saved yet: an empty database */
    Profile *p = NULL;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *f1 = strchr(line, '\t');
        if (!f1) continue;
        *f1++ = 0;
        if (!strcmp(line, "P")) p = add_profile(s, strdup(f1));
        else if (p && !strcmp(line, "A")) {
            f1[strcspn(f1, "\t")] = 0; /* a friendly name after it goes unread */
            add_app(p, strdup(f1));
        } else if (p && !strcmp(line, "S")) {
            char pre[32] = "-";
            long id, cur; int user = 1;
            if (sscanf(f1, "%li\t%li\t%d\t%31s", &id, &cur, &user, pre) < 2) continue;
            Setting *x = put_setting(p, id);
            x->cur = cur; x->user = user;
            if ((x->haspre = strcmp(pre, "-") != 0)) x->pre = strtoul(pre, NULL, 0);
        }
    }
    fclose(f);
    return OK;
}

static int SaveSettings(Session *s)
{
    if (!s) return BAD_HANDLE;
    FILE *f = state_file("nvdrs", "w");
    if (!f) return ERR;
    for (int i = 0; i < s->n; i++) {
        Profile *p = s->p[i];
        fprintf(f, "P\t%s\n", p->name);
        for (int j = 0; j < p->napps; j++) fprintf(f, "A\t%s\n", p->apps[j]);
        for (int j = 0; j < p->nset; j++) {
            Setting *x = &p->set[j];
            fprintf(f, "S\t0x%08X\t%u\t%d\t", x->id, x->cur, x->user);
            x->haspre ? fprintf(f, "%u\n", x->pre) : fprintf(f, "-\n");
        }
    }
    fclose(f);
    return OK;
}

static Profile *by_name(Session *s, const char *name)
{
    for (int i = 0; i < s->n; i++) if (!strcasecmp(s->p[i]->name, name)) return s->p[i];
    return NULL;
}

/* NVDRS_PROFILE v1, 4116 bytes: version, name[2048], gpuSupport, isPredefined, numOfApps, numOfSettings. */
static int CreateProfile(Session *s, void *info, Profile **out)
{
    if (!s || !info || !out) return BAD_ARG;
    if (U32(info, 0) != VER(4116)) return BAD_VERSION;
    char *name = from16((uint16_t *)((char *)info + 4));
    if (!*name) { free(name); return NAME_EMPTY; }
    if (by_name(s, name)) { free(name); return NAME_IN_USE; }
    *out = add_profile(s, name);
    return OK;
}

static int DeleteProfile(Session *s, Profile *p)
{
    int r = check(s, p);
    if (r) return r;
    int i = 0;
    while (s->p[i] != p) i++;
    memmove(&s->p[i], &s->p[i + 1], (s->n - i - 1) * sizeof *s->p);
    s->n--;
    free_profile(p);
    return OK;
}

static int GetProfileInfo(Session *s, Profile *p, void *info)
{
    int r = check(s, p);
    if (r) return r;
    if (!info) return BAD_ARG;
    if (U32(info, 0) != VER(4116)) return BAD_VERSION;
    to16((uint16_t *)((char *)info + 4), p->name);
    return OK;
}

static int FindProfileByName(Session *s, uint16_t *name, Profile **out)
{
    if (!s || !name || !out) return BAD_ARG;
    char *n = from16(name);
    *out = by_name(s, n);
    free(n);
    return *out ? OK : PROFILE_NOT_FOUND;
}

/* NVDRS_APPLICATION v1, 12296 bytes: version, isPredefined, appName[2048] at 8,
 * userFriendlyName[2048] at 4104, launcher[2048] at 8200. */
static int CreateApplication(Session *s, Profile *p, void *app)
{
    int r = check(s, p);
    if (r) return r;
    if (!app) return BAD_ARG;
    if (U32(app, 0) != VER(12296)) return BAD_VERSION;
    char *exe = from16((uint16_t *)((char *)app + 8));
    if (!*exe) { free(exe); return BAD_ARG; }
    for (int i = 0; i < s->n; i++)
        for (int j = 0; j < s->p[i]->napps; j++)
            if (!strcasecmp(s->p[i]->apps[j], exe)) { free(exe); return EXE_IN_USE; }
    add_app(p, exe);
    return OK;
}

static int FindApplicationByName(Session *s, uint16_t *name, Profile **out, void *app)
{
    if (!s || !name || !out || !app) return BAD_ARG;
    if (U32(app, 0) != VER(12296)) return BAD_VERSION;
    char *n = from16(name);
    *out = NULL;
    for (int i = 0; i < s->n; i++)
        for (int j = 0; j < s->p[i]->napps; j++)
            if (exe_match(s->p[i]->apps[j], n)) {
                *out = s->p[i];
                free(n);
                return OK;
            }
    free(n);
    return EXE_NOT_FOUND;
}

/* NVDRS_SETTING v1, 12320 bytes: version, settingName[2048] at 4, settingId 4100, settingType 4104
 * (0 = DWORD), settingLocation 4108 (0 = this profile), isCurrentPredefined 4112,
 * isPredefinedValid 4116, predefinedValue 4120, currentValue 8220. */
static int SetSetting(Session *s, Profile *p, void *set)
{
    int r = check(s, p);
    if (r) return r;
    if (!set) return BAD_ARG;
    if (U32(set, 0) != VER(12320)) return BAD_VERSION;
    if (U32(set, 4104) != 0) return NOT_SUPPORTED; /* only DWORD settings here */
    Setting *x = put_setting(p, U32(set, 4100));
    x->cur = U32(set, 8220); x->user = 1;
    return OK;
}

static int GetSetting(Session *s, Profile *p, uint32_t id, void *set)
{
    int r = check(s, p);
    if (r) return r;
    if (!set) return BAD_ARG;
    if (U32(set, 0) != VER(12320)) return BAD_VERSION;
    Setting *x = find_setting(p, id);
    if (!x) return SETTING_NOT_FOUND;
    memset((char *)set + 4, 0, 12320 - 4);
    /* Predefined: the driver's own value, or a user's equal to it */
    U32(set, 4100) = id; U32(set, 4112) = !x->user || (x->haspre && x->cur == x->pre); U32(set, 8220) = x->cur;
    return OK;
}

/* Drops the user's value: a setting with a predefined value goes back to it, others leave the profile. */
static int DeleteProfileSetting(Session *s, Profile *p, uint32_t id)
{
    int r = check(s, p);
    if (r) return r;
    Setting *x = find_setting(p, id);
    if (!x || !x->user) return SETTING_NOT_FOUND;
    if (x->haspre) { x->cur = x->pre; x->user = 0; return OK; }
    *x = p->set[--p->nset];
    return OK;
}

/* ---- custom display (GpuRes.cs): the managed layouts, sequential with natural alignment. */
typedef struct { uint32_t flag; uint16_t rr; uint32_t rrx1k, aspect; uint16_t rep; uint32_t status; uint8_t name[40]; } TimingExt; /* 64 */
typedef struct {
    uint16_t HVisible, HBorder, HFrontPorch, HSyncWidth, HTotal; uint8_t HSyncPol;
    uint16_t VVisible, VBorder, VFrontPorch, VSyncWidth, VTotal; uint8_t VSyncPol;
    uint16_t interlaced; uint32_t pclk; TimingExt etc;
} Timing; /* 96 */
typedef struct { uint32_t version, width, height; float rr; uint32_t flag0, flag1, flag2; int32_t type; } TimingInput; /* 32 */
typedef struct {
    uint32_t version, width, height, depth; int32_t colorFormat;
    float srcX, srcY, srcW, srcH, xRatio, yRatio; Timing timing; uint32_t hwModeSetOnly;
} CustomDisplay; /* 144 */
_Static_assert(sizeof(Timing) == 96 && sizeof(TimingInput) == 32 && sizeof(CustomDisplay) == 144, "GpuRes layouts");

#define DISPLAY_ID 0x80061001u
static struct { int on; unsigned w, h, hz; } trial;

static int GetGDIPrimaryDisplayId(uint32_t *id)
{
    if (!inited) return NOT_INIT;
    if (!id) return BAD_ARG;
    *id = DISPLAY_ID;
    return OK;
}

/* A reduced-blanking timing for the size and rate asked for; pclk in 10 kHz units. */
static int GetTiming(uint32_t id, TimingInput *in, Timing *t)
{
    if (!inited) return NOT_INIT;
    if (!in || !t || id != DISPLAY_ID) return BAD_ARG;
    if (in->version != VER(sizeof *in)) return BAD_VERSION;
    if (!in->width || !in->height || in->width > 16384 || in->height > 16384 || in->rr <= 0 || in->type < 0 || in->type > 12) return BAD_ARG;
    unsigned hz = (unsigned)(in->rr + 0.5f);
    memset(t, 0, sizeof *t);
    t->HVisible = in->width; t->HTotal = in->width + 160;
    t->VVisible = in->height; t->VTotal = in->height + in->height / 25 + 8;
    t->pclk = (uint32_t)((uint64_t)t->HTotal * t->VTotal * hz / 10000);
    t->etc.rr = hz; t->etc.rrx1k = hz * 1000;
    return OK;
}

static int ids_ok(uint32_t *ids, uint32_t n)
{
    if (!ids || n != 1) return 0;
    return ids[0] == DISPLAY_ID;
}

/* Tries the desktop size on the display's own signal until Save or Revert. */
static int TryCustomDisplay(uint32_t *ids, uint32_t n, CustomDisplay *cd)
{
    if (!inited) return NOT_INIT;
    if (!ids_ok(ids, n) || !cd) return BAD_ARG;
    if (cd->version != VER(sizeof *cd)) return BAD_VERSION;
    Timing *t = &cd->timing;
    if (!cd->width || !cd->height || (cd->depth != 16 && cd->depth != 32) || !t->HVisible || !t->VVisible
        || cd->width > t->HVisible || cd->height > t->VVisible || t->HTotal <= t->HVisible || t->VTotal <= t->VVisible
        || !t->pclk || !t->etc.rr || cd->srcW <= 0 || cd->srcH <= 0) return BAD_ARG;
    trial.on = 1; trial.w = cd->width; trial.h = cd->height; trial.hz = t->etc.rr;
    return OK;
}

static int SaveCustomDisplay(uint32_t *ids, uint32_t n, uint32_t outputOnly, uint32_t monitorOnly)
{
    (void)outputOnly; (void)monitorOnly;
    if (!inited) return NOT_INIT;
    if (!ids_ok(ids, n)) return BAD_ARG;
    if (!trial.on) return ERR;
    trial.on = 0;
    FILE *f = state_file("custom-modes", "a");
    if (!f) return ERR;
    fprintf(f, "%u %u %u\n", trial.w, trial.h, trial.hz);
    fclose(f);
    return OK;
}

static int RevertCustomDisplayTrial(uint32_t *ids, uint32_t n)
{
    if (!ids_ok(ids, n)) return BAD_ARG;
    trial.on = 0;
    return OK;
}

void *nvapi_QueryInterface(unsigned int id)
{
    switch (id) {
    case 22079528u: return Initialize; /* 0x0150E828, the id both callers use */
    case 110417198u: return CreateSession;
    case 3671707640u: return DestroySession;
    case 928890219u: return LoadSettings;
    case 4240211476u: return SaveSettings;
    case 3424084072u: return CreateProfile;
    case 386478598u: return DeleteProfile;
    case 1640853462u: return GetProfileInfo;
    case 2118818315u: return FindProfileByName;
    case 1128770014u: return CreateApplication;
    case 4008011442u: return FindApplicationByName;
    case 1467863554u: return SetSetting;
    case 1941930808u: return GetSetting;
    case 3835847522u: return DeleteProfileSetting;
    case 0x1E9D8A31u: return GetGDIPrimaryDisplayId;
    case 0x175167E9u: return GetTiming;
    case 0x1F7DB630u: return TryCustomDisplay;
    case 0x49882876u: return SaveCustomDisplay;
    case 0xCBBD40F0u: return RevertCustomDisplayTrial;
    default: return NULL;
    }
}
