/* Shared by the C stand-ins: where they keep their state ($ZD_STUBS_STATE, else
 * /tmp/zerodrag-stubs), which graphics cards its `gpus` file lists, and the one display's GDI name. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define DISPLAY1 "\\\\.\\DISPLAY1"

static inline FILE *state_file(const char *name, const char *mode)
{
    char path[4096];
    const char *d = getenv("ZD_STUBS_STATE");
    snprintf(path, sizeof path, "%s/%s", d && *d ? d : "/tmp/zerodrag-stubs", name);
    return fopen(path, mode);
}

/* Whether a line of `gpus` names the vendor; without the file the machine has one NVIDIA card. */
static inline int gpu_listed(const char *vendor)
{
    char line[64];
    int found = 0;
    FILE *f = state_file("gpus", "r");
    if (!f) return strcasecmp(vendor, "nvidia") == 0;
    while (fgets(line, sizeof line, f)) found |= strncasecmp(line, vendor, strlen(vendor)) == 0;
    fclose(f);
    return found;
}
