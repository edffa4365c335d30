// Stand-in for AMD's Display Library on Linux (libatiadlxx.so): the ADL_* and
// ADL2_* calls that ATI_Stuff.cs imports, answered for the AMD GPUs (vendor
// 0x1002, class 0x03) of the hardware description (hw.c), and for other GPUs
// described with adl=1 (display adapters of another vendor that the driver lists
// too, with their own vendor id); adapter index i is the i-th of them in bus order.
// Return codes and records are ADL's (Linux layout).
// GPU keys: name temp (C) fan (%) fan_rpm util_gpu (%) clock_core clock_mem (MHz)
//   vddc (mV) perf_level power (mW) active (0/1, default 1) adl (1: listed).
// A reading that is not described is ADL_ERR_NOT_SUPPORTED.
#define _GNU_SOURCE
#include "hw.h"
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

enum {
    ADL_OK = 0, ADL_ERR = -1, ADL_ERR_NOT_INIT = -2, ADL_ERR_INVALID_PARAM = -3,
    ADL_ERR_INVALID_ADL_IDX = -5, ADL_ERR_INVALID_CONTROLLER_IDX = -6,
    ADL_ERR_NOT_SUPPORTED = -8, ADL_ERR_NULL_POINTER = -9, ADL_ERR_INVALID_CALLBACK = -11
};

#define AMD 0x1002
#define ADL_MAX_PATH 256
#define FANCTRL_SUPPORTS_PERCENT_READ 1
#define FANCTRL_SUPPORTS_RPM_READ 4
#define FANCTRL_SPEED_TYPE_PERCENT 1
#define FANCTRL_SPEED_TYPE_RPM 2

typedef struct {                        // AdapterInfo, Linux (ADLAdapterInfoLinux)
    int iSize, iAdapterIndex;
    char strUDID[ADL_MAX_PATH];
    int iBusNumber, iDeviceNumber, iFunctionNumber, iVendorID;
    char strAdapterName[ADL_MAX_PATH], strDisplayName[ADL_MAX_PATH];
    int iPresent, iXScreenNum, iDrvIndex;
    char strXScreenConfigName[ADL_MAX_PATH];
} AdapterInfo;

typedef struct {
    int iSize, iEngineClock, iMemoryClock, iVddc, iActivityPercent, iCurrentPerformanceLevel,
        iCurrentBusSpeed, iCurrentBusLanes, iMaximumBusLanes, iReserved;
} ADLPMActivity;

typedef struct { int iSize, iTemperature; } ADLTemperature;
typedef struct { int iSize, iFlags, iMinPercent, iMaxPercent, iMinRPM, iMaxRPM; } ADLFanSpeedInfo;
typedef struct { int iSize, iSpeedType, iFanSpeed, iFlags; } ADLFanSpeedValue;

_Static_assert(sizeof(AdapterInfo) == 1060, "ADLAdapterInfoLinux");

static int created;                     // ADL_Main_Control_Create done
static int context;                     // what an ADL2 context handle points to

// The index-th listed adapter in bus order, or NULL.
static hw_dev *listed(int index)
{
    for (hw_dev *d = hw_get()->devs; d; d = d->next)
        if (d->class_code >> 16 == 0x03 && (d->vendor == AMD || hw_int(d->kv, "adl", 0)) && index-- == 0)
            return d;
    return NULL;
}

// The GPU of an adapter index, with the status of the check.
static hw_dev *adapter(int index, int *status)
{
    hw_dev *d = created && index >= 0 ? listed(index) : NULL;
    *status = !created ? ADL_ERR_NOT_INIT : d ? ADL_OK : ADL_ERR_INVALID_ADL_IDX;
    return d;
}

// Adapter and thermal controller (only 0 exists) are checked before any pointer is used.
static hw_dev *controller(int index, int thermalController, int *status)
{
    hw_dev *d = adapter(index, status);
    if (d && thermalController != 0) {
        *status = ADL_ERR_INVALID_CONTROLLER_IDX;
        return NULL;
    }
    return d;
}

int ADL_ConsoleMode_FileDescriptor_Set(int fileDescriptor)
{
    (void)fileDescriptor;               // no display server to bypass here
    return ADL_OK;
}

int ADL_Main_Control_Create(void *(*callback)(int), int enumConnectedAdapters)
{
    (void)enumConnectedAdapters;
    if (!callback)
        return ADL_ERR_INVALID_CALLBACK;
    if (!hw_gpu_count(AMD))
        return ADL_ERR;                 // no AMD GPU, no driver to talk to
    created = 1;
    return ADL_OK;
}

int ADL_Main_Control_Destroy(void)
{
    created = 0;
    return ADL_OK;
}

// 1 when this library exports procName; module 0 means this library.
int ADL_Main_Control_IsFunctionValid(void *module, const char *procName)
{
    Dl_info self, found;
    void *handle = module, *p;
    int valid;
    if (!procName || !dladdr((void *)ADL_Main_Control_IsFunctionValid, &self))
        return 0;
    if (!module)
        handle = dlopen(self.dli_fname, RTLD_LAZY | RTLD_NOLOAD);
    p = handle ? dlsym(handle, procName) : NULL;
    valid = p && dladdr(p, &found) && found.dli_fbase == self.dli_fbase;
    if (!module && handle)
        dlclose(handle);
    return valid;
}

int ADL_Adapter_NumberOfAdapters_Get(int *count)
{
    if (!created)
        return ADL_ERR_NOT_INIT;
    if (!count)
        return ADL_ERR_NULL_POINTER;
    for (*count = 0; listed(*count); ++*count)
        ;
    return ADL_OK;
}

// Clears the inputSize bytes of the buffer and fills as many adapter records as they hold.
int ADL_Adapter_AdapterInfo_Get(AdapterInfo *info, int inputSize)
{
    hw_dev *d;
    if (!created)
        return ADL_ERR_NOT_INIT;
    if (!info)
        return ADL_ERR_NULL_POINTER;
    if (inputSize > 0)
        memset(info, 0, inputSize);
    for (int i = 0; (i + 1) * (int)sizeof *info <= inputSize && (d = listed(i)); i++) {
        const char *name = hw_str(d->kv, "name");
        AdapterInfo *a = &info[i];
        a->iSize = sizeof *a;
        a->iAdapterIndex = i;
        snprintf(a->strUDID, ADL_MAX_PATH, "PCI:%d:%d:%d", d->bus, d->slot, d->fn);
        a->iBusNumber = d->bus;
        a->iDeviceNumber = d->slot;
        a->iFunctionNumber = d->fn;
        a->iVendorID = d->vendor;
        snprintf(a->strAdapterName, ADL_MAX_PATH, "%s", name ? name : "");
        a->iPresent = 1;
        a->iXScreenNum = -1;            // no X screen
        a->iDrvIndex = i;
    }
    return ADL_OK;
}

int ADL_Adapter_Active_Get(int adapterIndex, int *status)
{
    int r;
    hw_dev *d = adapter(adapterIndex, &r);
    if (!d)
        return r;
    if (!status)
        return ADL_ERR_NULL_POINTER;
    *status = hw_int(d->kv, "active", 1);
    return ADL_OK;
}

int ADL_Overdrive5_CurrentActivity_Get(int adapterIndex, ADLPMActivity *activity)
{
    int r;
    hw_dev *d = adapter(adapterIndex, &r);
    if (!d)
        return r;
    if (!activity)
        return ADL_ERR_NULL_POINTER;
    if (!hw_str(d->kv, "util_gpu"))
        return ADL_ERR_NOT_SUPPORTED;
    activity->iEngineClock = hw_int(d->kv, "clock_core", 0) * 100;   // 10 kHz units
    activity->iMemoryClock = hw_int(d->kv, "clock_mem", 0) * 100;
    activity->iVddc = hw_int(d->kv, "vddc", 0);
    activity->iActivityPercent = hw_int(d->kv, "util_gpu", 0);
    activity->iCurrentPerformanceLevel = hw_int(d->kv, "perf_level", 0);
    return ADL_OK;
}

int ADL_Overdrive5_Temperature_Get(int adapterIndex, int thermalControllerIndex, ADLTemperature *temperature)
{
    int r;
    double t;
    hw_dev *d = controller(adapterIndex, thermalControllerIndex, &r);
    if (!d)
        return r;
    if (!temperature)
        return ADL_ERR_NULL_POINTER;
    if (!hw_num(d->kv, "temp", &t))
        return ADL_ERR_NOT_SUPPORTED;
    temperature->iTemperature = (int)(t * 1000 + 0.5);   // millidegrees
    return ADL_OK;
}

int ADL_Overdrive5_FanSpeedInfo_Get(int adapterIndex, int thermalControllerIndex, ADLFanSpeedInfo *info)
{
    int r;
    hw_dev *d = controller(adapterIndex, thermalControllerIndex, &r);
    if (!d)
        return r;
    if (!info)
        return ADL_ERR_NULL_POINTER;
    if (!hw_str(d->kv, "fan"))
        return ADL_ERR_NOT_SUPPORTED;
    info->iFlags = FANCTRL_SUPPORTS_PERCENT_READ | (hw_str(d->kv, "fan_rpm") ? FANCTRL_SUPPORTS_RPM_READ : 0);
    info->iMinPercent = 0;
    info->iMaxPercent = 100;
    info->iMinRPM = info->iMaxRPM = 0;
    return ADL_OK;
}

// The caller picks percent or RPM in iSpeedType.
int ADL_Overdrive5_FanSpeed_Get(int adapterIndex, int thermalControllerIndex, ADLFanSpeedValue *value)
{
    int r;
    const char *key;
    hw_dev *d = controller(adapterIndex, thermalControllerIndex, &r);
    if (!d)
        return r;
    if (!value)
        return ADL_ERR_NULL_POINTER;
    if (value->iSpeedType == FANCTRL_SPEED_TYPE_PERCENT)
        key = "fan";
    else if (value->iSpeedType == FANCTRL_SPEED_TYPE_RPM)
        key = "fan_rpm";
    else
        return ADL_ERR_INVALID_PARAM;
    if (!hw_str(d->kv, key))
        return ADL_ERR_NOT_SUPPORTED;
    value->iFanSpeed = hw_int(d->kv, key, 0);
    value->iFlags = 0;
    return ADL_OK;
}

int ADL2_Main_Control_Create(void *(*callback)(int), int enumConnectedAdapters, void **ctx)
{
    int r;
    if (!ctx)
        return ADL_ERR_NULL_POINTER;
    r = ADL_Main_Control_Create(callback, enumConnectedAdapters);
    if (r == ADL_OK)
        *ctx = &context;
    return r;
}

// Power of type 0 (total) in watts as 8.8 fixed point; types 0-3 exist.
int ADL2_Overdrive6_CurrentPower_Get(void *ctx, int adapterIndex, int powerType, int *value)
{
    int r;
    double mw;
    hw_dev *d = adapter(adapterIndex, &r);
    (void)ctx;
    if (!d)
        return r;
    if (powerType < 0 || powerType > 3)
        return ADL_ERR_INVALID_PARAM;
    if (!value)
        return ADL_ERR_NULL_POINTER;
    if (powerType != 0 || !hw_num(d->kv, "power", &mw))
        return ADL_ERR_NOT_SUPPORTED;
    *value = (int)(mw * 256 / 1000);
    return ADL_OK;
}
