// Stand-in for the CUDA driver API library (libcuda.so.1, cuda.h signatures and
// numbers): devices are the NVIDIA GPUs (vendor 0x10DE, class 0x03) of the
// hardware description (hw.c), in bus order. Device memory is host memory, copies
// are real memcpy (the async ones done at once) and events take real timestamps,
// so elapsed times and bandwidths are measured.
// GPU keys: name mem_total (MiB) sm_count cc=MAJOR.MINOR ecc tcc (0/1).
#include "hw.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef enum {
    CUDA_SUCCESS = 0, CUDA_ERROR_INVALID_VALUE = 1, CUDA_ERROR_OUT_OF_MEMORY = 2,
    CUDA_ERROR_NOT_INITIALIZED = 3, CUDA_ERROR_NO_DEVICE = 100, CUDA_ERROR_INVALID_DEVICE = 101,
    CUDA_ERROR_INVALID_CONTEXT = 201, CUDA_ERROR_INVALID_HANDLE = 400
} CUresult;

typedef int CUdevice;
typedef unsigned long long CUdeviceptr;
typedef struct CUctx_st { CUdevice dev; } *CUcontext;
typedef struct CUevent_st { unsigned flags; int recorded; double time; } *CUevent;
typedef struct CUstream_st *CUstream;

#define NVIDIA 0x10DE
#define CU_EVENT_DISABLE_TIMING 0x2

static int initialized;
static __thread CUcontext current;      // the calling thread's context

static CUresult check_device(CUdevice dev)
{
    if (!initialized)
        return CUDA_ERROR_NOT_INITIALIZED;
    return dev >= 0 && hw_gpu(NVIDIA, dev) ? CUDA_SUCCESS : CUDA_ERROR_INVALID_DEVICE;
}

// Memory and event calls need a current context.
static CUresult check_context(void)
{
    if (!initialized)
        return CUDA_ERROR_NOT_INITIALIZED;
    return current ? CUDA_SUCCESS : CUDA_ERROR_INVALID_CONTEXT;
}

CUresult cuInit(unsigned flags)
{
    if (flags != 0)
        return CUDA_ERROR_INVALID_VALUE;
    if (!hw_gpu_count(NVIDIA))
        return CUDA_ERROR_NO_DEVICE;
    initialized = 1;
    return CUDA_SUCCESS;
}

// The described driver version (0 when none is described); needs no cuInit.
CUresult cuDriverGetVersion(int *version)
{
    if (!version)
        return CUDA_ERROR_INVALID_VALUE;
    *version = hw_int(hw_get()->kv, "cuda_driver", 0);
    return CUDA_SUCCESS;
}

CUresult cuDeviceGetCount(int *count)
{
    if (!initialized)
        return CUDA_ERROR_NOT_INITIALIZED;
    if (!count)
        return CUDA_ERROR_INVALID_VALUE;
    *count = hw_gpu_count(NVIDIA);
    return CUDA_SUCCESS;
}

CUresult cuDeviceGet(CUdevice *device, int ordinal)
{
    CUresult r = check_device(ordinal);
    if (r == CUDA_SUCCESS && !device)
        r = CUDA_ERROR_INVALID_VALUE;
    if (r == CUDA_SUCCESS)
        *device = ordinal;
    return r;
}

CUresult cuDeviceGetName(char *name, int len, CUdevice dev)
{
    CUresult r = check_device(dev);
    const char *value;
    if (r != CUDA_SUCCESS)
        return r;
    if (!name || len <= 0)
        return CUDA_ERROR_INVALID_VALUE;
    value = hw_str(hw_gpu(NVIDIA, dev)->kv, "name");
    snprintf(name, len, "%s", value ? value : "");
    return CUDA_SUCCESS;
}

CUresult cuDeviceGetAttribute(int *value, int attrib, CUdevice dev)
{
    CUresult r = check_device(dev);
    hw_dev *d;
    double cc = 0;
    if (r != CUDA_SUCCESS)
        return r;
    if (!value)
        return CUDA_ERROR_INVALID_VALUE;
    d = hw_gpu(NVIDIA, dev);
    hw_num(d->kv, "cc", &cc);
    switch (attrib) {
    case 16: *value = hw_int(d->kv, "sm_count", 0); break;    // MULTIPROCESSOR_COUNT
    case 32: *value = hw_int(d->kv, "ecc", 0); break;         // ECC_ENABLED
    case 33: *value = d->bus; break;                          // PCI_BUS_ID
    case 34: *value = d->slot; break;                         // PCI_DEVICE_ID
    case 35: *value = hw_int(d->kv, "tcc", 0); break;         // TCC_DRIVER
    case 75: *value = (int)cc; break;                         // COMPUTE_CAPABILITY_MAJOR
    case 76: *value = (int)(cc * 10 + 0.5) % 10; break;       // COMPUTE_CAPABILITY_MINOR
    default: return CUDA_ERROR_INVALID_VALUE;
    }
    return CUDA_SUCCESS;
}

CUresult cuDeviceTotalMem_v2(size_t *bytes, CUdevice dev)
{
    CUresult r = check_device(dev);
    double mib = 0;
    if (r != CUDA_SUCCESS)
        return r;
    if (!bytes)
        return CUDA_ERROR_INVALID_VALUE;
    hw_num(hw_gpu(NVIDIA, dev)->kv, "mem_total", &mib);
    *bytes = (size_t)(mib * 1048576);
    return CUDA_SUCCESS;
}

CUresult cuCtxCreate_v2(CUcontext *pctx, unsigned flags, CUdevice dev)
{
    CUresult r = check_device(dev);
    (void)flags;                        // scheduling flags change nothing here
    if (r != CUDA_SUCCESS)
        return r;
    if (!pctx)
        return CUDA_ERROR_INVALID_VALUE;
    *pctx = current = calloc(1, sizeof **pctx);
    (*pctx)->dev = dev;
    return CUDA_SUCCESS;
}

CUresult cuCtxDestroy_v2(CUcontext ctx)
{
    if (!initialized)
        return CUDA_ERROR_NOT_INITIALIZED;
    if (!ctx)
        return CUDA_ERROR_INVALID_CONTEXT;
    if (current == ctx)
        current = NULL;
    free(ctx);
    return CUDA_SUCCESS;
}

// All work is done when it is issued, so there is nothing to wait for.
CUresult cuCtxSynchronize(void)
{
    return check_context();
}

CUresult cuCtxGetCurrent(CUcontext *pctx)
{
    if (!initialized)
        return CUDA_ERROR_NOT_INITIALIZED;
    if (!pctx)
        return CUDA_ERROR_INVALID_VALUE;
    *pctx = current;
    return CUDA_SUCCESS;
}

static CUresult alloc(void **p, size_t bytes)
{
    CUresult r = check_context();
    if (r != CUDA_SUCCESS)
        return r;
    if (!p || !bytes)
        return CUDA_ERROR_INVALID_VALUE;
    *p = malloc(bytes);
    return *p ? CUDA_SUCCESS : CUDA_ERROR_OUT_OF_MEMORY;
}

CUresult cuMemAlloc_v2(CUdeviceptr *dptr, size_t bytes)
{
    void *p = NULL;
    CUresult r = dptr ? alloc(&p, bytes) : CUDA_ERROR_INVALID_VALUE;
    if (r == CUDA_SUCCESS)
        *dptr = (CUdeviceptr)(uintptr_t)p;
    return r;
}

CUresult cuMemFree_v2(CUdeviceptr dptr)
{
    CUresult r = check_context();
    if (r == CUDA_SUCCESS)
        free((void *)(uintptr_t)dptr);
    return r;
}

CUresult cuMemAllocHost_v2(void **pp, size_t bytes)
{
    return alloc(pp, bytes);
}

CUresult cuMemFreeHost(void *p)
{
    CUresult r = check_context();
    if (r == CUDA_SUCCESS)
        free(p);
    return r;
}

CUresult cuMemsetD8_v2(CUdeviceptr dst, unsigned char value, size_t n)
{
    CUresult r = check_context();
    if (r == CUDA_SUCCESS && !dst)
        r = CUDA_ERROR_INVALID_VALUE;
    if (r == CUDA_SUCCESS)
        memset((void *)(uintptr_t)dst, value, n);
    return r;
}

static CUresult copy(void *dst, const void *src, size_t n)
{
    CUresult r = check_context();
    if (r == CUDA_SUCCESS && (!dst || !src))
        r = CUDA_ERROR_INVALID_VALUE;
    if (r == CUDA_SUCCESS)
        memcpy(dst, src, n);
    return r;
}

CUresult cuMemcpyHtoD_v2(CUdeviceptr dst, const void *src, size_t n)
{
    return copy((void *)(uintptr_t)dst, src, n);
}

CUresult cuMemcpyDtoH_v2(void *dst, CUdeviceptr src, size_t n)
{
    return copy(dst, (const void *)(uintptr_t)src, n);
}

CUresult cuMemcpyHtoDAsync_v2(CUdeviceptr dst, const void *src, size_t n, CUstream stream)
{
    (void)stream;
    return copy((void *)(uintptr_t)dst, src, n);
}

CUresult cuMemcpyDtoHAsync_v2(void *dst, CUdeviceptr src, size_t n, CUstream stream)
{
    (void)stream;
    return copy(dst, (const void *)(uintptr_t)src, n);
}

CUresult cuEventCreate(CUevent *event, unsigned flags)
{
    CUresult r = check_context();
    if (r != CUDA_SUCCESS)
        return r;
    if (!event)
        return CUDA_ERROR_INVALID_VALUE;
    *event = calloc(1, sizeof **event);
    (*event)->flags = flags;
    return CUDA_SUCCESS;
}

CUresult cuEventRecord(CUevent event, CUstream stream)
{
    CUresult r = check_context();
    (void)stream;
    if (r != CUDA_SUCCESS)
        return r;
    if (!event)
        return CUDA_ERROR_INVALID_HANDLE;
    event->time = hw_now();
    event->recorded = 1;
    return CUDA_SUCCESS;
}

CUresult cuEventSynchronize(CUevent event)
{
    return event ? check_context() : CUDA_ERROR_INVALID_HANDLE;
}

CUresult cuEventElapsedTime(float *ms, CUevent start, CUevent end)
{
    CUresult r = check_context();
    if (r != CUDA_SUCCESS)
        return r;
    if (!ms)
        return CUDA_ERROR_INVALID_VALUE;
    if (!start || !end || !start->recorded || !end->recorded ||
        (start->flags | end->flags) & CU_EVENT_DISABLE_TIMING)
        return CUDA_ERROR_INVALID_HANDLE;
    *ms = (float)((end->time - start->time) * 1000);
    return CUDA_SUCCESS;
}

CUresult cuEventDestroy_v2(CUevent event)
{
    if (!initialized)
        return CUDA_ERROR_NOT_INITIALIZED;
    if (!event)
        return CUDA_ERROR_INVALID_HANDLE;
    free(event);
    return CUDA_SUCCESS;
}
