// Stand-in for NVIDIA's NVAPI (nvapi64.dll; here libnvapi64.so, a name Mono probes for it):
// nvapi_QueryInterface and the functions NVAPI.cs looks up by id, answered from the NVIDIA
// GPUs (vendor 0x10DE, class 0x03) of the hardware description (hw.c). Status numbers, struct
// sizes and version checks are NVAPI's. Handles are addresses in this library, one per GPU or
// display, in description order. A reading missing from the description is NOT_SUPPORTED, as
// are voltages and Ventura (notebook power sharing).
//
// GPU keys (lists are numbers separated by ',' or ':'):
//   name= serial=                full name; board number (16 bytes)
//   nvapi_temps=C:MIN:MAX:CUR:TARGET,...   thermal sensors (controller, default min/max, current,
//                                NV_THERMAL_TARGET), at most 3
//   nvapi_tach=RPM  nvapi_fan_level=N      tach reading; NV_EVENT_LEVEL of the fan
//   nvapi_coolers=12 numbers per cooler    type, controller, default min/max, current min/max,
//                                level, default/current policy, target, control type, active
//   nvapi_clocks=SLOT:KHZ,...    slots of NvAPI_GPU_GetAllClocks (0 and 30 are read)
//   nvapi_pstates=PCT,...        utilization domains present; absent: the call is NOT_SUPPORTED
//   nvapi_usages=SLOT:VALUE,...  slots of NvAPI_GPU_GetUsages (2, 6, 10 are read)
//   nvapi_memory=KB,KB,KB,KB,KB  dedicated (also the frame buffer size), available, system,
//                                shared system, current available
//   nvapi_display=NAME           the GPU drives a display of this name
// System keys: nvidia_driver=390.48 (the driver version), nvapi_branch=NAME (build branch).
#include "hw.h"
#include <stdlib.h>
#include <string.h>

#define NVAPI_OK                            0
#define NVAPI_API_NOT_INITIALIZED           -4
#define NVAPI_INVALID_ARGUMENT              -5
#define NVAPI_NVIDIA_DEVICE_NOT_FOUND       -6
#define NVAPI_END_ENUMERATION               -7
#define NVAPI_INCOMPATIBLE_STRUCT_VERSION   -9
#define NVAPI_EXPECTED_PHYSICAL_GPU_HANDLE  -101
#define NVAPI_EXPECTED_DISPLAY_HANDLE       -102
#define NVAPI_NOT_SUPPORTED                 -104

#define NVIDIA      0x10DE
#define MAX_GPUS    64
#define THERMAL_ALL 15      // NVAPI_THERMAL_TARGET_ALL
#define COOLER_ALL  7       // NVAPI_COOLER_TARGET_ALL
#define VER(s, v)   ((unsigned)sizeof(s) | (v) << 16)   // MAKE_NVAPI_VERSION

typedef struct { unsigned version, driver, changelist; char branch[64], adapter[64]; } DriverVersion;
typedef struct { unsigned version; unsigned char boardNum[16]; } BoardInfo;
typedef struct { int controller, defaultMin, defaultMax, current, target; } Sensor;
typedef struct { unsigned version, count; Sensor sensor[3]; } Thermal;          // V2
typedef struct { int v[12]; } Cooler;
typedef struct { unsigned version, count; Cooler cooler[20]; } Coolers;        // V2
typedef struct { unsigned version, clock[288]; } Clocks;                       // V2
typedef struct { unsigned version, flags; struct { unsigned present, pct; } util[8]; } PStates;
typedef struct { unsigned version, usage[33]; } Usages;
typedef struct { unsigned version, values[5]; } MemoryInfo;                     // V2
typedef struct { unsigned version, flags, count, domains[16][3 + 2 * 128]; } Voltages;

static char gpuHandles[MAX_GPUS], displayHandles[MAX_GPUS];
static int initialized;

// The GPU behind a physical handle; NULL for anything else.
static hw_dev *gpu(void *h)
{
    char *p = h;
    if (p < gpuHandles || p >= gpuHandles + MAX_GPUS)
        return NULL;
    return hw_gpu(NVIDIA, p - gpuHandles);
}

// The i-th GPU that drives a display (its GPU index in *index).
static hw_dev *displayGpu(long i, int *index)
{
    hw_dev *d;
    for (int n = 0; i >= 0 && (d = hw_gpu(NVIDIA, n)); n++)
        if (hw_str(d->kv, "nvapi_display") && i-- == 0) {
            *index = n;
            return d;
        }
    return NULL;
}

// The GPU behind a display handle; NULL for anything else.
static hw_dev *display(void *h, int *index)
{
    char *p = h;
    if (p < displayHandles || p >= displayHandles + MAX_GPUS)
        return NULL;
    return displayGpu(p - displayHandles, index);
}

// The numbers of a list key, at most max; -1 when the key is absent.
static int nums(hw_dev *d, const char *key, long *out, int max)
{
    const char *s = hw_str(d->kv, key);
    char *end;
    int n = 0;
    if (!s)
        return -1;
    while (*s && n < max) {
        out[n++] = strtol(s, &end, s[0] == '0' && (s[1] == 'x' || s[1] == 'X') ? 16 : 10);
        s = *end ? end + 1 : end;
    }
    return n;
}

static int NvAPI_Initialize(void)
{
    initialized = hw_gpu_count(NVIDIA) > 0;
    return initialized ? NVAPI_OK : NVAPI_NVIDIA_DEVICE_NOT_FOUND;
}

// Checks common to the per-GPU calls: initialized, a GPU handle, an argument.
#define GPU_CALL(h, arg) \
    hw_dev *d = gpu(h); \
    if (!initialized) return NVAPI_API_NOT_INITIALIZED; \
    if (!d) return NVAPI_EXPECTED_PHYSICAL_GPU_HANDLE; \
    if (!(arg)) return NVAPI_INVALID_ARGUMENT;
#define CHECK_VERSION(p, type, v) \
    if ((p)->version != VER(type, v)) return NVAPI_INCOMPATIBLE_STRUCT_VERSION;

static int EnumPhysicalGPUs(void **handles, int *count)
{
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (!handles || !count)
        return NVAPI_INVALID_ARGUMENT;
    *count = hw_gpu_count(NVIDIA);
    if (*count > MAX_GPUS)
        *count = MAX_GPUS;
    for (int i = 0; i < *count; i++)
        handles[i] = gpuHandles + i;
    return *count ? NVAPI_OK : NVAPI_NVIDIA_DEVICE_NOT_FOUND;
}

static int EnumNvidiaDisplayHandle(int i, void **handle)
{
    int index;
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (!handle || i < 0)
        return NVAPI_INVALID_ARGUMENT;
    if (i >= MAX_GPUS || !displayGpu(i, &index))
        return NVAPI_END_ENUMERATION;
    *handle = displayHandles + i;
    return NVAPI_OK;
}

static int GetPhysicalGPUsFromDisplay(void *h, void **handles, int *count)
{
    int index;
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (!display(h, &index))
        return NVAPI_EXPECTED_DISPLAY_HANDLE;
    if (!handles || !count)
        return NVAPI_INVALID_ARGUMENT;
    handles[0] = gpuHandles + index;
    *count = 1;
    return NVAPI_OK;
}

// NvAPI_ShortString: 64 bytes with the terminating NUL.
static int shortString(const char *s, char *out)
{
    if (!s)
        return NVAPI_NOT_SUPPORTED;
    strncpy(out, s, 63);
    out[63] = 0;
    return NVAPI_OK;
}

static int GPU_GetFullName(void *h, char *name)
{
    GPU_CALL(h, name)
    return shortString(hw_str(d->kv, "name"), name);
}

static int GetAssociatedNvidiaDisplayName(void *h, char *name)
{
    int index;
    hw_dev *d = display(h, &index);
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (!d)
        return NVAPI_EXPECTED_DISPLAY_HANDLE;
    if (!name)
        return NVAPI_INVALID_ARGUMENT;
    return shortString(hw_str(d->kv, "nvapi_display"), name);
}

// A display handle or NVAPI_DEFAULT_HANDLE (0).
static int GetDisplayDriverVersion(void *h, DriverVersion *v)
{
    int index;
    hw_dev *d = h ? display(h, &index) : displayGpu(0, &index);
    const char *driver = hw_str(hw_get()->kv, "nvidia_driver"), *branch = hw_str(hw_get()->kv, "nvapi_branch");
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (h && !d)
        return NVAPI_EXPECTED_DISPLAY_HANDLE;
    if (!v)
        return NVAPI_INVALID_ARGUMENT;
    CHECK_VERSION(v, DriverVersion, 1)
    if (!driver)
        return NVAPI_NVIDIA_DEVICE_NOT_FOUND;
    // 390.48 is 39048
    v->driver = (unsigned)atoi(driver) * 100 + (strchr(driver, '.') ? atoi(strchr(driver, '.') + 1) : 0);
    v->changelist = 0;
    shortString(branch ? branch : "", v->branch);
    shortString(d && hw_str(d->kv, "name") ? hw_str(d->kv, "name") : "", v->adapter);
    return NVAPI_OK;
}

static int GPU_GetBusId(void *h, unsigned *bus)
{
    GPU_CALL(h, bus)
    *bus = d->bus;
    return NVAPI_OK;
}

static int GPU_GetBusSlotId(void *h, unsigned *slot)
{
    GPU_CALL(h, slot)
    *slot = d->slot;
    return NVAPI_OK;
}

static int GPU_GetBoardInfo(void *h, BoardInfo *info)
{
    GPU_CALL(h, info)
    CHECK_VERSION(info, BoardInfo, 1)
    const char *serial = hw_str(d->kv, "serial");
    if (!serial)
        return NVAPI_NOT_SUPPORTED;
    memset(info->boardNum, 0, sizeof info->boardNum);
    memcpy(info->boardNum, serial, strlen(serial) < 16 ? strlen(serial) : 16);
    return NVAPI_OK;
}

// sensorIndex: one sensor, or THERMAL_ALL for all of them.
static int GPU_GetThermalSettings(void *h, int sensorIndex, Thermal *t)
{
    long v[15];
    GPU_CALL(h, t)
    CHECK_VERSION(t, Thermal, 2)
    int n = nums(d, "nvapi_temps", v, 15), first = sensorIndex == THERMAL_ALL ? 0 : sensorIndex;
    if (n < 0)
        return NVAPI_NOT_SUPPORTED;
    n /= 5;
    if (sensorIndex != THERMAL_ALL && (first < 0 || first >= n))
        return NVAPI_INVALID_ARGUMENT;
    t->count = sensorIndex == THERMAL_ALL ? n : 1;
    for (unsigned i = 0; i < t->count; i++) {
        long *s = v + 5 * (first + i);
        t->sensor[i] = (Sensor){ s[0], s[1], s[2], s[3], s[4] };
    }
    return NVAPI_OK;
}

static int GPU_GetTachReading(void *h, unsigned *rpm)
{
    GPU_CALL(h, rpm)
    if (!hw_str(d->kv, "nvapi_tach"))
        return NVAPI_NOT_SUPPORTED;
    *rpm = hw_int(d->kv, "nvapi_tach", 0);
    return NVAPI_OK;
}

static int GPU_GetCurrentFanSpeedLevel(void *h, int *level)
{
    GPU_CALL(h, level)
    if (!hw_str(d->kv, "nvapi_fan_level"))
        return NVAPI_NOT_SUPPORTED;
    *level = hw_int(d->kv, "nvapi_fan_level", 0);
    return NVAPI_OK;
}

static int SYS_GetVenturaState(int *state)
{
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    return state ? NVAPI_NOT_SUPPORTED : NVAPI_INVALID_ARGUMENT;
}

static int SYS_GetVenturaPowerReading(int device, unsigned *power)
{
    (void)device;
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    return power ? NVAPI_NOT_SUPPORTED : NVAPI_INVALID_ARGUMENT;
}

static int GPU_GetCoolerSettings(void *h, int coolerIndex, Coolers *c)
{
    long v[240];
    GPU_CALL(h, c)
    CHECK_VERSION(c, Coolers, 2)
    int n = nums(d, "nvapi_coolers", v, 240), first = coolerIndex == COOLER_ALL ? 0 : coolerIndex;
    if (n < 0)
        return NVAPI_NOT_SUPPORTED;
    n /= 12;
    if (coolerIndex != COOLER_ALL && (first < 0 || first >= n))
        return NVAPI_INVALID_ARGUMENT;
    c->count = coolerIndex == COOLER_ALL ? n : 1;
    for (unsigned i = 0; i < c->count; i++)
        for (int j = 0; j < 12; j++)
            c->cooler[i].v[j] = v[12 * (first + i) + j];
    return NVAPI_OK;
}

// SLOT:VALUE pairs into a zeroed array of size slots.
static int slots(hw_dev *d, const char *key, unsigned *out, int size)
{
    long v[2 * 288];
    int n = nums(d, key, v, 2 * 288);
    if (n < 0)
        return NVAPI_NOT_SUPPORTED;
    memset(out, 0, size * sizeof *out);
    for (int i = 0; i + 1 < n; i += 2)
        if (v[i] >= 0 && v[i] < size)
            out[v[i]] = v[i + 1];
    return NVAPI_OK;
}

static int GPU_GetAllClocks(void *h, Clocks *c)
{
    GPU_CALL(h, c)
    CHECK_VERSION(c, Clocks, 2)
    return slots(d, "nvapi_clocks", c->clock, 288);
}

static int GPU_GetUsages(void *h, Usages *u)
{
    GPU_CALL(h, u)
    CHECK_VERSION(u, Usages, 1)
    return slots(d, "nvapi_usages", u->usage, 33);
}

static int GPU_GetDynamicPstatesInfoEx(void *h, PStates *p)
{
    long v[8];
    GPU_CALL(h, p)
    CHECK_VERSION(p, PStates, 1)
    int n = nums(d, "nvapi_pstates", v, 8);
    if (n < 0)
        return NVAPI_NOT_SUPPORTED;
    p->flags = 1;   // dynamic P-states enabled
    for (int i = 0; i < 8; i++) {
        p->util[i].present = i < n;
        p->util[i].pct = i < n ? v[i] : 0;
    }
    return NVAPI_OK;
}

static int GPU_GetPhysicalFrameBufferSize(void *h, unsigned *kb)
{
    long v[1];
    GPU_CALL(h, kb)
    if (nums(d, "nvapi_memory", v, 1) != 1)
        return NVAPI_NOT_SUPPORTED;
    *kb = v[0];
    return NVAPI_OK;
}

static int GetDisplayDriverMemoryInfo(void *h, MemoryInfo *m)
{
    long v[5];
    int index;
    hw_dev *d = display(h, &index);
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (!d)
        return NVAPI_EXPECTED_DISPLAY_HANDLE;
    if (!m)
        return NVAPI_INVALID_ARGUMENT;
    CHECK_VERSION(m, MemoryInfo, 2)
    if (nums(d, "nvapi_memory", v, 5) != 5)
        return NVAPI_NOT_SUPPORTED;
    for (int i = 0; i < 5; i++)
        m->values[i] = v[i];
    return NVAPI_OK;
}

static int GPU_GetVoltages(void *h, Voltages *v)
{
    GPU_CALL(h, v)
    CHECK_VERSION(v, Voltages, 1)
    (void)d;
    return NVAPI_NOT_SUPPORTED;
}

// Device id: device << 16 | vendor; subsystem alike; the external id is the device id alone.
static int GPU_GetPCIIdentifiers(void *h, unsigned *device, unsigned *sub, unsigned *rev, unsigned *ext)
{
    GPU_CALL(h, device && sub && rev && ext)
    *device = d->device << 16 | d->vendor;
    *sub = d->subdevice << 16 | d->subvendor;
    *rev = d->rev;
    *ext = d->device;
    return NVAPI_OK;
}

__attribute__((visibility("default"))) void *nvapi_QueryInterface(unsigned id)
{
    switch (id) {
    case 0x0150E828: return NvAPI_Initialize;
    case 0xE5AC921F: return EnumPhysicalGPUs;
    case 0x9ABDD40D: return EnumNvidiaDisplayHandle;
    case 0x34EF9506: return GetPhysicalGPUsFromDisplay;
    case 0xCEEE8E9F: return GPU_GetFullName;
    case 0x22A78B05: return GetAssociatedNvidiaDisplayName;
    case 0xF951A4D1: return GetDisplayDriverVersion;
    case 0x1BE0B8E5: return GPU_GetBusId;
    case 0x2A0A350F: return GPU_GetBusSlotId;
    case 0x22D54523: return GPU_GetBoardInfo;
    case 0xE3640A56: return GPU_GetThermalSettings;
    case 0x5F608315: return GPU_GetTachReading;
    case 0xBD71F0C9: return GPU_GetCurrentFanSpeedLevel;
    case 0xCB7C208D: return SYS_GetVenturaState;
    case 0x63685979: return SYS_GetVenturaPowerReading;
    case 0xDA141340: return GPU_GetCoolerSettings;
    case 0x1BD69F49: return GPU_GetAllClocks;
    case 0x60DED2ED: return GPU_GetDynamicPstatesInfoEx;
    case 0x189A1FDF: return GPU_GetUsages;
    case 0x46FBEB03: return GPU_GetPhysicalFrameBufferSize;
    case 0x774AA982: return GetDisplayDriverMemoryInfo;
    case 0x7D656244: return GPU_GetVoltages;
    case 0x2DDFB66E: return GPU_GetPCIIdentifiers;
    }
    return NULL;
}
