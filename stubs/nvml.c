// Stand-in for NVIDIA's NVML library (libnvidia-ml.so.1): the nvml* calls that
// nvml.cs imports, answered for the NVIDIA GPUs (vendor 0x10DE, class 0x03) of
// the hardware description (hw.c), in bus order. Return codes are NVML's.
// GPU keys: name serial temp (C) fan (%) util_gpu util_mem (%) mem_total mem_used (MiB)
//   power (mW) clock_core clock_sm clock_mem max_clock_core max_clock_sm max_clock_mem
//   app_clock_core app_clock_mem (MHz) clocks=MEM:GR/GR/..,MEM:GR/.. (supported clocks)
//   driver_model (0 WDDM, 1 TCC) inforom_oem inforom_ecc inforom_power.
// A reading that is not described is NVML_ERROR_NOT_SUPPORTED.
#include "hw.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
    NVML_SUCCESS = 0, NVML_ERROR_UNINITIALIZED = 1, NVML_ERROR_INVALID_ARGUMENT = 2,
    NVML_ERROR_NOT_SUPPORTED = 3, NVML_ERROR_NOT_FOUND = 6, NVML_ERROR_INSUFFICIENT_SIZE = 7,
    NVML_ERROR_DRIVER_NOT_LOADED = 9
};

#define NVIDIA 0x10DE

typedef struct {                // nvmlPciInfo_t of nvmlDeviceGetPciInfo (v1)
    char busId[16];
    unsigned domain, bus, device, pciDeviceId, pciSubSystemId;
    unsigned reserved0, reserved1, reserved2, reserved3;
} nvmlPciInfo_t;

typedef struct {
    unsigned long long total, free, used;
} nvmlMemory_t;

typedef struct {
    unsigned gpu, memory;
} nvmlUtilization_t;

static const char *clock_names[] = { "core", "sm", "mem", "video" };   // nvmlClockType_t
static const char *inforom_keys[] = { "inforom_oem", "inforom_ecc", "inforom_power" };
static int init_count;          // nvmlInit calls not yet shut down

// The GPU a handle names, with the status of the check.
static hw_dev *gpu(void *handle, int *status)
{
    hw_dev *d;
    *status = NVML_ERROR_UNINITIALIZED;
    if (!init_count)
        return NULL;
    for (int i = 0; (d = hw_gpu(NVIDIA, i)); i++)
        if (d == handle) {
            *status = NVML_SUCCESS;
            return d;
        }
    *status = NVML_ERROR_INVALID_ARGUMENT;
    return NULL;
}

static int copy_str(const char *value, char *buf, unsigned length)
{
    if (!value)
        return NVML_ERROR_NOT_SUPPORTED;
    if (!buf)
        return NVML_ERROR_INVALID_ARGUMENT;
    if (strlen(value) + 1 > length)
        return NVML_ERROR_INSUFFICIENT_SIZE;
    strcpy(buf, value);
    return NVML_SUCCESS;
}

// A described number as unsigned, or NOT_SUPPORTED.
static int get_uint(hw_dev *d, const char *key, unsigned *out)
{
    double v;
    if (!out)
        return NVML_ERROR_INVALID_ARGUMENT;
    if (!hw_num(d->kv, key, &v))
        return NVML_ERROR_NOT_SUPPORTED;
    *out = (unsigned)v;
    return NVML_SUCCESS;
}

// A clock of one type: prefix "clock_", "max_clock_" or "app_clock_".
static int get_clock(void *device, const char *prefix, unsigned type, unsigned *clock)
{
    int status;
    char key[32];
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (type >= sizeof clock_names / sizeof *clock_names)
        return NVML_ERROR_INVALID_ARGUMENT;
    snprintf(key, sizeof key, "%s%s", prefix, clock_names[type]);
    return get_uint(d, key, clock);
}

// The "clocks" table: with mem == 0 its memory clocks, else the graphics clocks
// supported with that memory clock; all n are counted, at most max stored; -1 when
// the table or the memory clock is not described.
static int clock_list(hw_dev *d, unsigned mem, unsigned *out, unsigned max)
{
    const char *s = hw_str(d->kv, "clocks");
    char *e;
    unsigned n = 0;
    int found = 0;
    while (s && *s) {
        unsigned m = strtoul(s, &e, 10);
        if (mem == 0) {
            if (out && n < max)
                out[n] = m;
            n++;
        }
        for (s = e; *s == ':' || *s == '/'; s = e) {
            unsigned g = strtoul(s + 1, &e, 10);
            if (m == mem) {
                if (out && n < max)
                    out[n] = g;
                n++;
            }
        }
        found |= mem == 0 || m == mem;
        if (*s++ != ',')
            break;
    }
    return found ? (int)n : -1;
}

// Copies a clock list to the caller's array of *count entries.
static int return_list(int n, unsigned *count, int missing)
{
    unsigned room = *count;
    if (n < 0)
        return missing;
    *count = n;
    return (unsigned)n > room ? NVML_ERROR_INSUFFICIENT_SIZE : NVML_SUCCESS;
}

int nvmlInit(void)
{
    if (!hw_gpu_count(NVIDIA))
        return NVML_ERROR_DRIVER_NOT_LOADED;    // no NVIDIA GPU, no driver
    init_count++;
    return NVML_SUCCESS;
}

int nvmlShutdown(void)
{
    if (!init_count)
        return NVML_ERROR_UNINITIALIZED;
    init_count--;
    return NVML_SUCCESS;
}

int nvmlSystemGetDriverVersion(char *version, unsigned length)
{
    if (!init_count)
        return NVML_ERROR_UNINITIALIZED;
    return copy_str(hw_str(hw_get()->kv, "nvidia_driver"), version, length);
}

int nvmlDeviceGetCount(unsigned *count)
{
    if (!init_count)
        return NVML_ERROR_UNINITIALIZED;
    if (!count)
        return NVML_ERROR_INVALID_ARGUMENT;
    *count = hw_gpu_count(NVIDIA);
    return NVML_SUCCESS;
}

int nvmlDeviceGetHandleByIndex(unsigned index, void **device)
{
    hw_dev *d;
    if (!init_count)
        return NVML_ERROR_UNINITIALIZED;
    if (!device || !(d = hw_gpu(NVIDIA, index)))
        return NVML_ERROR_INVALID_ARGUMENT;
    *device = d;
    return NVML_SUCCESS;
}

int nvmlDeviceGetName(void *device, char *name, unsigned length)
{
    int status;
    hw_dev *d = gpu(device, &status);
    return d ? copy_str(hw_str(d->kv, "name"), name, length) : status;
}

int nvmlDeviceGetPciInfo(void *device, nvmlPciInfo_t *pci)
{
    int status;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!pci)
        return NVML_ERROR_INVALID_ARGUMENT;
    memset(pci, 0, sizeof *pci);
    snprintf(pci->busId, sizeof pci->busId, "0000:%02X:%02X.%X", d->bus, d->slot, d->fn);
    pci->bus = d->bus;
    pci->device = d->slot;
    pci->pciDeviceId = d->device << 16 | d->vendor;
    pci->pciSubSystemId = d->subdevice << 16 | d->subvendor;
    return NVML_SUCCESS;
}

int nvmlDeviceGetSerial(void *device, char *serial, unsigned length)
{
    int status;
    hw_dev *d = gpu(device, &status);
    return d ? copy_str(hw_str(d->kv, "serial"), serial, length) : status;
}

int nvmlDeviceGetTemperature(void *device, unsigned sensor, unsigned *temp)
{
    int status;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (sensor != 0)    // NVML_TEMPERATURE_GPU only
        return NVML_ERROR_INVALID_ARGUMENT;
    return get_uint(d, "temp", temp);
}

int nvmlDeviceGetFanSpeed(void *device, unsigned *speed)
{
    int status;
    hw_dev *d = gpu(device, &status);
    return d ? get_uint(d, "fan", speed) : status;
}

int nvmlDeviceGetUtilizationRates(void *device, nvmlUtilization_t *util)
{
    int status;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!util)
        return NVML_ERROR_INVALID_ARGUMENT;
    if ((status = get_uint(d, "util_gpu", &util->gpu)) != NVML_SUCCESS)
        return status;
    util->memory = hw_int(d->kv, "util_mem", 0);
    return NVML_SUCCESS;
}

int nvmlDeviceGetMemoryInfo(void *device, nvmlMemory_t *memory)
{
    int status;
    double total, used = 0;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!memory)
        return NVML_ERROR_INVALID_ARGUMENT;
    if (!hw_num(d->kv, "mem_total", &total))
        return NVML_ERROR_NOT_SUPPORTED;
    hw_num(d->kv, "mem_used", &used);
    memory->total = (unsigned long long)(total * 1048576);
    memory->used = (unsigned long long)(used * 1048576);
    memory->free = memory->total - memory->used;
    return NVML_SUCCESS;
}

int nvmlDeviceGetDriverModel(void *device, int *current, int *pending)
{
    int status;
    unsigned model;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!current || !pending)
        return NVML_ERROR_INVALID_ARGUMENT;
    if ((status = get_uint(d, "driver_model", &model)) == NVML_SUCCESS)
        *current = *pending = model;
    return status;
}

int nvmlDeviceGetPowerUsage(void *device, unsigned *power)
{
    int status;
    hw_dev *d = gpu(device, &status);
    return d ? get_uint(d, "power", power) : status;
}

int nvmlDeviceGetInforomVersion(void *device, unsigned object, char *version, unsigned length)
{
    int status;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (object >= sizeof inforom_keys / sizeof *inforom_keys)
        return NVML_ERROR_INVALID_ARGUMENT;
    return copy_str(hw_str(d->kv, inforom_keys[object]), version, length);
}

int nvmlDeviceGetClockInfo(void *device, unsigned type, unsigned *clock)
{
    return get_clock(device, "clock_", type, clock);
}

int nvmlDeviceGetMaxClockInfo(void *device, unsigned type, unsigned *clock)
{
    return get_clock(device, "max_clock_", type, clock);
}

int nvmlDeviceGetApplicationsClock(void *device, unsigned type, unsigned *clock)
{
    return get_clock(device, "app_clock_", type == 1 ? 0 : type, clock);   // SM runs at graphics
}

int nvmlDeviceGetSupportedMemoryClocks(void *device, unsigned *count, unsigned *clocks)
{
    int status;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!count)
        return NVML_ERROR_INVALID_ARGUMENT;
    return return_list(clock_list(d, 0, clocks, *count), count, NVML_ERROR_NOT_SUPPORTED);
}

int nvmlDeviceGetSupportedGraphicsClocks(void *device, unsigned memory, unsigned *count, unsigned *clocks)
{
    int status;
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!count)
        return NVML_ERROR_INVALID_ARGUMENT;
    if (!hw_str(d->kv, "clocks"))
        return NVML_ERROR_NOT_SUPPORTED;
    return return_list(memory ? clock_list(d, memory, clocks, *count) : -1, count, NVML_ERROR_NOT_FOUND);
}

int nvmlDeviceSetApplicationsClocks(void *device, unsigned memory, unsigned graphics)
{
    int status, n;
    unsigned list[64];
    char value[16];
    hw_dev *d = gpu(device, &status);
    if (!d)
        return status;
    if (!hw_str(d->kv, "clocks"))
        return NVML_ERROR_NOT_SUPPORTED;
    n = memory ? clock_list(d, memory, list, 64) : -1;
    if (n > 64)
        n = 64;
    while (--n >= 0 && list[n] != graphics)
        ;
    if (n < 0)
        return NVML_ERROR_INVALID_ARGUMENT;   // not a supported pair
    snprintf(value, sizeof value, "%u", memory);
    hw_set(&d->kv, "app_clock_mem", value);
    snprintf(value, sizeof value, "%u", graphics);
    hw_set(&d->kv, "app_clock_core", value);
    return NVML_SUCCESS;
}
