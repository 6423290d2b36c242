/* Stand-in for atiadlxx.dll, the AMD display library (ADL): the calls GpuRes.cs makes. One
 * adapter driving \\.\DISPLAY1 with one connected, mapped display; a customized mode that
 * validates is appended by Add to $ZD_STUBS_STATE/custom-modes as "W H HZ". Without an `amd`
 * line in $ZD_STUBS_STATE/gpus, ADL_Main_Control_Create fails as on a PC without AMD graphics. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "state.h"

enum { ADL_OK = 0, ADL_ERR = -1, ADL_ERR_NOT_INIT = -2, ADL_ERR_INVALID_PARAM = -3,
       ADL_ERR_INVALID_PARAM_SIZE = -4, ADL_ERR_INVALID_ADL_IDX = -5, ADL_ERR_NULL_POINTER = -9 };

typedef void *(*AllocFn)(int size);
typedef struct {
    int iSize, iAdapterIndex; char strUDID[256];
    int iBusNumber, iDeviceNumber, iFunctionNumber, iVendorID;
    char strAdapterName[256], strDisplayName[256];
    int iPresent, iExist; char strDriverPath[256], strDriverPathExt[256], strPNPString[256];
    int iOSDisplayIndex;
} AdapterInfo;
typedef struct { int iDisplayLogicalIndex, iDisplayPhysicalIndex, iDisplayLogicalAdapterIndex, iDisplayPhysicalAdapterIndex; } ADLDisplayID;
typedef struct {
    ADLDisplayID displayID; int iDisplayControllerIndex;
    char strDisplayName[256], strDisplayManufacturerName[256];
    int iDisplayType, iDisplayOutputType, iDisplayConnector, iDisplayInfoMask, iDisplayInfoValue;
} ADLDisplayInfo;
typedef struct { int iFlags, iModeWidth, iModeHeight, iBaseModeWidth, iBaseModeHeight, iRefreshRate; } ADLCustomMode;

static AllocFn alloc_cb;

/* Only an `amd` line in gpus means an AMD card; no file means the machine's one NVIDIA card. */
int ADL_Main_Control_Create(AllocFn callback, int enumConnectedAdapters)
{
    (void)enumConnectedAdapters;
    if (!callback) return ADL_ERR_NULL_POINTER;
    alloc_cb = gpu_listed("amd") ? callback : NULL;
    return alloc_cb ? ADL_OK : ADL_ERR;
}

int ADL_Main_Control_Destroy(void)
{
    if (!alloc_cb) return ADL_ERR_NOT_INIT;
    alloc_cb = NULL;
    return ADL_OK;
}

int ADL_Adapter_NumberOfAdapters_Get(int *count)
{
    if (!alloc_cb) return ADL_ERR_NOT_INIT;
    if (!count) return ADL_ERR_NULL_POINTER;
    *count = 1;
    return ADL_OK;
}

int ADL_Adapter_AdapterInfo_Get(AdapterInfo *info, int size)
{
    if (!alloc_cb) return ADL_ERR_NOT_INIT;
    if (!info) return ADL_ERR_NULL_POINTER;
    if (size < (int)sizeof *info) return ADL_ERR_INVALID_PARAM_SIZE;
    memset(info, 0, sizeof *info); /* adapter index 0 */
    strcpy(info->strDisplayName, DISPLAY1);
    return ADL_OK;
}

int ADL_Display_DisplayInfo_Get(int adapter, int *num, ADLDisplayInfo **info, int forceDetect)
{
    (void)forceDetect;
    if (!alloc_cb) return ADL_ERR_NOT_INIT;
    if (!num || !info) return ADL_ERR_NULL_POINTER;
    if (adapter != 0) return ADL_ERR_INVALID_ADL_IDX;
    ADLDisplayInfo *d = alloc_cb(sizeof *d); /* the caller frees it */
    if (!d) return ADL_ERR;
    memset(d, 0, sizeof *d);
    d->iDisplayInfoValue = 3; /* connected, mapped to an adapter */
    *num = 1; *info = d;
    return ADL_OK;
}

/* A mode is valid on the one display when it fits inside its base (native) mode. */
static int valid(int adapter, ADLDisplayID id, ADLCustomMode m)
{
    return adapter == 0 && id.iDisplayLogicalIndex == 0 && id.iDisplayLogicalAdapterIndex == 0
        && m.iModeWidth > 0 && m.iModeHeight > 0 && m.iRefreshRate > 0
        && m.iModeWidth <= m.iBaseModeWidth && m.iModeHeight <= m.iBaseModeHeight;
}

int ADL_Display_CustomizedMode_Validate(int adapter, ADLDisplayID id, ADLCustomMode mode, int *ok)
{
    if (!alloc_cb) return ADL_ERR_NOT_INIT;
    if (!ok) return ADL_ERR_NULL_POINTER;
    if (adapter != 0) return ADL_ERR_INVALID_ADL_IDX;
    *ok = valid(adapter, id, mode);
    return ADL_OK;
}

int ADL_Display_CustomizedMode_Add(int adapter, ADLDisplayID id, ADLCustomMode mode)
{
    if (!alloc_cb) return ADL_ERR_NOT_INIT;
    if (adapter != 0) return ADL_ERR_INVALID_ADL_IDX;
    if (!valid(adapter, id, mode)) return ADL_ERR_INVALID_PARAM;
    FILE *f = state_file("custom-modes", "a");
    if (!f) return ADL_ERR;
    fprintf(f, "%d %d %d\n", mode.iModeWidth, mode.iModeHeight, mode.iRefreshRate);
    fclose(f);
    return ADL_OK;
}
