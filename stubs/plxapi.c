// Stand-in for the PLX SDK user library (PlxApi, libPlxApi.so) and the PLX
// switches behind it: the PlxPci_* calls that plx.cs and plxSwitch.cs import,
// answered from the hardware description (hw.c). Structures are laid out as
// those C# files declare them; status numbers are plx.plxStatus.
#include "hw.h"
#include <math.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
    ApiSuccess = 512, ApiFailed, ApiNullParam, ApiUnsupportedFunction, ApiNoActiveDriver,
    ApiConfigAccessFailed, ApiInvalidDeviceInfo, ApiInvalidDriverVersion, ApiInvalidOffset,
    ApiInvalidData, ApiInvalidSize, ApiInvalidAddress, ApiInvalidAccessType, ApiInvalidIndex
};

#define PLX_VENDOR        0x10B5
#define PLX_TAG_VALID     0x5F504C58    // "_PLX"
#define PLX_TAG_INVALID   0x564F4944    // "VOID"
#define PORT_UPSTREAM     5
#define PORT_DOWNSTREAM   6
#define PORT_UNKNOWN      0xFF
#define EEPROM_BYTES      0x10000

typedef struct {                        // plx.deviceKey (Pack = 4)
    uint32_t IsValidTag;
    uint8_t domain, bus, slot, function;
    uint16_t VendorId, DeviceId, SubVendorId, SubDeviceId;
    uint8_t Revision;
    uint16_t PlxChip;
    uint8_t PlxRevision, PlxFamily, ApiIndex, DeviceNumber, ApiMode, PlxPort, NTPortType,
            NTPortNum, DeviceMode;
    uint32_t ApiInternal[2];
} PLX_DEVICE_KEY;

typedef struct {                        // plx.plxPhysicalMem
    uint64_t UserAddr, PhysicalAddr, CpuPhysical;
    uint32_t Size;
} PLX_PHYSICAL_MEM;

#pragma pack(push, 4)
typedef struct {                        // plx.deviceObject (Pack = 4)
    uint32_t IsValidTag;
    PLX_DEVICE_KEY Key;
    void *hDevice;
    uint8_t PciBar[192];
    uint64_t PciBarVa[6];
    uint8_t BarMapRef[6];
    PLX_PHYSICAL_MEM CommonBuffer;
    uint32_t Reserved[8];
} PLX_DEVICE_OBJECT;
#pragma pack(pop)

typedef struct {                        // plx.portProp
    uint8_t PortType, PortNumber, LinkWidth, MaxLinkWidth, LinkSpeed, MaxLinkSpeed;
    uint16_t MaxReadReqSize, MaxPayloadSize;
    int32_t bNonPcieDevice;             // C# bool = 4-byte BOOL
} PLX_PORT_PROP;

#pragma pack(push, 1)
typedef struct {                        // plxSwitch.perfProp (Pack = 1)
    uint32_t IsValidTag;
    uint8_t Unknown, PortNumber, LinkWidth, LinkSpeed, Station;
    uint32_t Counter[HW_PERF_COUNTERS]; // IngressPostedHeader ... EgressPhy, as declared
    uint32_t Prev[HW_PERF_COUNTERS];
} PLX_PERF_PROP;
#pragma pack(pop)

typedef struct {                        // one direction of plxSwitch.perfStatsLinux
    uint64_t TotalBytes, pad0;          // 0
    double TotalByteRate;               // 16
    uint64_t pad1;
    uint64_t CplAvgPerReadReq;          // 32
    uint64_t CplAvgBytesPerTlp;         // 40
    uint64_t PayloadReadBytes;          // 48
    uint64_t PayloadReadBytesAvg;       // 56
    uint64_t PayloadWriteBytes;         // 64
    uint64_t PayloadWriteBytesAvg;      // 72
    uint64_t PayloadTotalBytes;         // 80
    double PayloadAvgPerTlp;            // 88
    double PayloadByteRate;             // 96
    uint64_t pad2;
    uint64_t LinkUtilFraction;          // 112: x87 extended value, 64-bit significand
    int64_t LinkUtilExponent;           // 120: its sign and biased exponent
} PERF_DIR_STATS;

typedef struct {
    PERF_DIR_STATS Ingress, Egress;     // 0, 128
} PLX_PERF_STATS;

_Static_assert(sizeof(PLX_DEVICE_KEY) == 40, "deviceKey");
_Static_assert(sizeof(PLX_DEVICE_OBJECT) == 364, "deviceObject");
_Static_assert(sizeof(PLX_PORT_PROP) == 16, "portProp");
_Static_assert(sizeof(PLX_PERF_PROP) == 121, "perfProp");
_Static_assert(offsetof(PERF_DIR_STATS, LinkUtilFraction) == 112, "perfStatsLinux");
_Static_assert(sizeof(PLX_PERF_STATS) == 256, "perfStatsLinux");

static void set_status(int *status, int value)
{
    if (status)
        *status = value;
}

static int port_type(hw_dev *d)
{
    const char *t = hw_str(d->kv, "type");
    if (!t)
        return PORT_UNKNOWN;
    if (!strcmp(t, "upstream"))
        return PORT_UPSTREAM;
    if (!strcmp(t, "downstream"))
        return PORT_DOWNSTREAM;
    return hw_parse(t);
}

static int is_port(hw_dev *d)
{
    return d->vendor == PLX_VENDOR && hw_str(d->kv, "port");
}

// Upstream port of the switch a port belongs to (its own internal bus).
static hw_dev *chip_of(hw_dev *d)
{
    if (port_type(d) == PORT_UPSTREAM)
        return d;
    for (hw_dev *u = hw_get()->devs; u; u = u->next)
        if (is_port(u) && port_type(u) == PORT_UPSTREAM && u->sec == d->pri)
            return u;
    return d;
}

// The port of the same switch with the given port number, or NULL.
static hw_dev *chip_port(hw_dev *d, int port)
{
    hw_dev *up = chip_of(d);
    for (hw_dev *p = hw_get()->devs; p; p = p->next)
        if (is_port(p) && hw_int(p->kv, "port", -1) == port && chip_of(p) == up)
            return p;
    return NULL;
}

static hw_dev *find(int bus, int slot, int fn)
{
    for (hw_dev *d = hw_get()->devs; d; d = d->next)
        if (d->bus == bus && d->slot == slot && d->fn == fn)
            return d;
    return NULL;
}

// The described function of an open device object, or NULL with the status.
static hw_dev *opened(PLX_DEVICE_OBJECT *dev, int *status)
{
    hw_dev *d;
    if (!dev) {
        set_status(status, ApiNullParam);
        return NULL;
    }
    d = dev->IsValidTag == PLX_TAG_VALID ? find(dev->Key.bus, dev->Key.slot, dev->Key.function) : NULL;
    set_status(status, d ? ApiSuccess : ApiInvalidDeviceInfo);
    return d;
}

int PlxPci_ApiVersion(uint8_t *major, uint8_t *minor, uint8_t *revision)
{
    const char *v = hw_str(hw_get()->kv, "plx_api");
    unsigned a = 0, b = 0, c = 0;
    if (!major || !minor || !revision)
        return ApiNullParam;
    if (!v || sscanf(v, "%u.%u.%u", &a, &b, &c) < 2)
        return ApiNoActiveDriver;       // no PLX driver described
    *major = a;
    *minor = b;
    *revision = c;
    return ApiSuccess;
}

// The n-th described function matching the key's non-wildcard fields.
int PlxPci_DeviceFind(PLX_DEVICE_KEY *key, uint16_t n)
{
    if (!key)
        return ApiNullParam;
    for (hw_dev *d = hw_get()->devs; d; d = d->next) {
        if ((key->bus != 0xFF && key->bus != d->bus) ||
            (key->slot != 0xFF && key->slot != d->slot) ||
            (key->function != 0xFF && key->function != d->fn) ||
            (key->VendorId != 0xFFFF && key->VendorId != d->vendor) ||
            (key->DeviceId != 0xFFFF && key->DeviceId != d->device) ||
            (key->SubVendorId != 0xFFFF && key->SubVendorId != d->subvendor) ||
            (key->SubDeviceId != 0xFFFF && key->SubDeviceId != d->subdevice) ||
            (key->Revision != 0xFF && key->Revision != d->rev) ||
            n-- > 0)
            continue;
        memset(key, 0, sizeof *key);
        key->IsValidTag = PLX_TAG_VALID;
        key->bus = d->bus;
        key->slot = d->slot;
        key->function = d->fn;
        key->VendorId = d->vendor;
        key->DeviceId = d->device;
        key->SubVendorId = d->subvendor;
        key->SubDeviceId = d->subdevice;
        key->Revision = d->rev;
        if (d->vendor == PLX_VENDOR) {
            key->PlxChip = d->device;
            key->PlxRevision = d->rev;
            key->PlxPort = hw_int(d->kv, "port", 0);
        }
        return ApiSuccess;
    }
    return ApiInvalidDeviceInfo;
}

int PlxPci_DeviceOpen(PLX_DEVICE_KEY *key, PLX_DEVICE_OBJECT *dev)
{
    if (!key || !dev)
        return ApiNullParam;
    if (key->IsValidTag != PLX_TAG_VALID || !find(key->bus, key->slot, key->function))
        return ApiInvalidDeviceInfo;
    memset(dev, 0, sizeof *dev);
    dev->IsValidTag = PLX_TAG_VALID;
    dev->Key = *key;
    return ApiSuccess;
}

int PlxPci_DeviceClose(PLX_DEVICE_OBJECT *dev)
{
    if (!dev)
        return ApiNullParam;
    if (dev->IsValidTag != PLX_TAG_VALID)
        return ApiInvalidDeviceInfo;
    dev->IsValidTag = PLX_TAG_INVALID;
    return ApiSuccess;
}

int PlxPci_ChipTypeGet(PLX_DEVICE_OBJECT *dev, uint16_t *chip, uint8_t *revision)
{
    int status;
    hw_dev *d = opened(dev, &status);
    if (!d)
        return status;
    if (!chip || !revision)
        return ApiNullParam;
    *chip = d->vendor == PLX_VENDOR ? d->device : 0;
    *revision = d->vendor == PLX_VENDOR ? d->rev : 0;
    return ApiSuccess;
}

int PlxPci_GetPortProperties(PLX_DEVICE_OBJECT *dev, PLX_PORT_PROP *prop)
{
    int status;
    hw_dev *d = opened(dev, &status);
    if (!d)
        return status;
    if (!prop)
        return ApiNullParam;
    memset(prop, 0, sizeof *prop);
    prop->PortType = port_type(d);
    prop->PortNumber = hw_int(d->kv, "port", 0);
    prop->LinkWidth = hw_int(d->kv, "width", 0);
    prop->MaxLinkWidth = hw_int(d->kv, "maxwidth", prop->LinkWidth);
    prop->LinkSpeed = hw_int(d->kv, "speed", 0);
    prop->MaxLinkSpeed = hw_int(d->kv, "maxspeed", prop->LinkSpeed);
    prop->MaxReadReqSize = hw_int(d->kv, "mrrs", 512);   // PCIe defaults
    prop->MaxPayloadSize = hw_int(d->kv, "mps", 128);
    return ApiSuccess;
}

uint32_t PlxPci_PciRegisterReadFast(PLX_DEVICE_OBJECT *dev, uint16_t offset, int *status)
{
    hw_dev *d = opened(dev, status);
    if (!d)
        return 0xFFFFFFFF;
    if (offset & 3 || offset >= 0x1000) {
        set_status(status, ApiInvalidOffset);
        return 0xFFFFFFFF;
    }
    return hw_reg_read(d, offset);
}

uint32_t PlxPci_PciRegisterRead(uint8_t bus, uint8_t slot, uint8_t fn, uint16_t offset, int *status)
{
    hw_dev *d = find(bus, slot, fn);
    if (!d) {
        set_status(status, ApiConfigAccessFailed);   // nothing answers at that address
        return 0xFFFFFFFF;
    }
    if (offset & 3 || offset >= 0x1000) {
        set_status(status, ApiInvalidOffset);
        return 0xFFFFFFFF;
    }
    set_status(status, ApiSuccess);
    return hw_reg_read(d, offset);
}

// The switch's mapped registers: port N's 4 KB window at N * 0x1000 is that
// port's register set; offsets of ports not described stay with the upstream port.
static hw_dev *mapped(PLX_DEVICE_OBJECT *dev, uint32_t *offset, int *status)
{
    hw_dev *d = opened(dev, status), *p;
    if (!d)
        return NULL;
    if (!is_port(d)) {
        set_status(status, ApiUnsupportedFunction);
        return NULL;
    }
    if (*offset & 3) {
        set_status(status, ApiInvalidOffset);
        return NULL;
    }
    p = chip_port(d, *offset >> 12);
    if (!p)
        return chip_of(d);
    *offset &= 0xFFF;
    return p;
}

uint32_t PlxPci_PlxMappedRegisterRead(PLX_DEVICE_OBJECT *dev, uint32_t offset, int *status)
{
    hw_dev *d = mapped(dev, &offset, status);
    if (!d)
        return 0;
    uint32_t value = hw_reg_read(d, offset);
    // The rx error, bad TLP and bad DLLP counters reset when read.
    if (offset == 0xBF0 || offset == 0xFAC || offset == 0xFB0)
        hw_reg_write(d, offset, 0);
    return value;
}

int PlxPci_PlxMappedRegisterWrite(PLX_DEVICE_OBJECT *dev, uint32_t offset, uint32_t value)
{
    int status;
    hw_dev *d = mapped(dev, &offset, &status);
    if (!d)
        return status;
    // Error status bits clear when written with 1 (the callers count each detection once):
    // device status 0x70 bits 16-19 and the AER correctable error status at 0xFC4.
    if (offset == 0x70)
        value = (value & 0xFFFF) | (hw_reg_read(d, offset) & 0xFFFF0000 & ~(value & 0x000F0000));
    else if (offset == 0xFC4)
        value = hw_reg_read(d, offset) & ~value;
    hw_reg_write(d, offset, value);
    return ApiSuccess;
}

// EEPROM of the switch (kept with its upstream port); unprogrammed words read 0xFFFF.
int PlxPci_EepromReadByOffset_16(PLX_DEVICE_OBJECT *dev, uint32_t offset, uint16_t *value)
{
    int status;
    hw_dev *d = opened(dev, &status);
    if (!d)
        return status;
    if (!value)
        return ApiNullParam;
    if (offset & 1 || offset >= EEPROM_BYTES)
        return ApiInvalidOffset;
    d = chip_of(d);
    *value = offset / 2 < (uint32_t)d->eeprom_words ? d->eeprom[offset / 2] : 0xFFFF;
    return ApiSuccess;
}

int PlxPci_EepromWriteByOffset_16(PLX_DEVICE_OBJECT *dev, uint32_t offset, uint16_t value)
{
    int status;
    hw_dev *d = opened(dev, &status);
    if (!d)
        return status;
    if (offset & 1 || offset >= EEPROM_BYTES)
        return ApiInvalidOffset;
    d = chip_of(d);
    while ((uint32_t)d->eeprom_words <= offset / 2) {
        d->eeprom = realloc(d->eeprom, (d->eeprom_words + 1) * sizeof *d->eeprom);
        d->eeprom[d->eeprom_words++] = 0xFFFF;
    }
    d->eeprom[offset / 2] = value;
    return ApiSuccess;
}

// Hardware counter i of a port now: its value at perf_t0 plus the described rate
// while monitoring runs; 32 bits wide as in the chip.
static uint32_t counter(hw_dev *p, int i)
{
    double v = p->perf_base[i];
    if (p->perf_on)
        v += p->perf_rate[i] * (hw_now() - p->perf_t0);
    return (uint32_t)(uint64_t)v;
}

int PlxPci_PerformanceInitializeProperties(PLX_DEVICE_OBJECT *dev, PLX_PERF_PROP *perf)
{
    int status;
    hw_dev *d = opened(dev, &status);
    if (!d)
        return status;
    if (!perf)
        return ApiNullParam;
    if (!is_port(d))
        return ApiUnsupportedFunction;
    memset(perf, 0, sizeof *perf);
    perf->IsValidTag = PLX_TAG_VALID;
    perf->PortNumber = hw_int(d->kv, "port", 0);
    perf->LinkWidth = hw_int(d->kv, "width", 0);
    perf->LinkSpeed = hw_int(d->kv, "speed", 0);
    perf->Station = perf->PortNumber / 4;
    return ApiSuccess;
}

// Start (0) or stop (1) the counters of every port of the switch.
int PlxPci_PerformanceMonitorControl(PLX_DEVICE_OBJECT *dev, uint32_t command)
{
    int status;
    hw_dev *d = opened(dev, &status), *up;
    if (!d)
        return status;
    if (!is_port(d))
        return ApiUnsupportedFunction;
    if (command > 1)
        return ApiInvalidData;
    up = chip_of(d);
    for (hw_dev *p = hw_get()->devs; p; p = p->next) {
        if (!is_port(p) || chip_of(p) != up || p->perf_on == (command == 0))
            continue;
        for (int i = 0; i < HW_PERF_COUNTERS; i++)
            p->perf_base[i] = counter(p, i);
        p->perf_t0 = hw_now();
        p->perf_on = command == 0;
    }
    return ApiSuccess;
}

// Runs fn on each valid perf property's port of the device's switch.
static int each_port(PLX_DEVICE_OBJECT *dev, PLX_PERF_PROP *perf, uint8_t count,
                     void (*fn)(hw_dev *, PLX_PERF_PROP *))
{
    int status;
    hw_dev *d = opened(dev, &status), *p;
    if (!d)
        return status;
    if (!perf)
        return ApiNullParam;
    for (int i = 0; i < count; i++) {
        if (perf[i].IsValidTag != PLX_TAG_VALID)
            return ApiInvalidData;
        if (!(p = chip_port(d, perf[i].PortNumber)))
            return ApiInvalidIndex;
        fn(p, &perf[i]);
    }
    return ApiSuccess;
}

static void reset_port(hw_dev *p, PLX_PERF_PROP *perf)
{
    memset(p->perf_base, 0, sizeof p->perf_base);
    p->perf_t0 = hw_now();
    memset(perf->Counter, 0, sizeof perf->Counter);
    memset(perf->Prev, 0, sizeof perf->Prev);
}

static void read_port(hw_dev *p, PLX_PERF_PROP *perf)
{
    memcpy(perf->Prev, perf->Counter, sizeof perf->Prev);
    for (int i = 0; i < HW_PERF_COUNTERS; i++)
        perf->Counter[i] = counter(p, i);
}

int PlxPci_PerformanceResetCounters(PLX_DEVICE_OBJECT *dev, PLX_PERF_PROP *perf, uint8_t count)
{
    return each_port(dev, perf, count, reset_port);
}

int PlxPci_PerformanceGetCounters(PLX_DEVICE_OBJECT *dev, PLX_PERF_PROP *perf, uint8_t count)
{
    return each_port(dev, perf, count, read_port);
}

// Statistics of one direction from the counter differences (PLX SDK formulas:
// a TLP header with overhead is 5 DW, a DLLP 8 bytes).
static void calc_dir(const uint32_t *cur, const uint32_t *prev, uint32_t ms, double max_bps,
                     PERF_DIR_STATS *s)
{
    uint64_t c[7];
    for (int i = 0; i < 7; i++)
        c[i] = (uint32_t)(cur[i] - prev[i]);   // one counter wrap is fine
    uint64_t ph = c[0], pdw = c[1], npdw = c[2], cplh = c[3], cpldw = c[4], dllp = c[5];
    s->TotalBytes = (pdw + npdw + cpldw) * 4 + dllp * 8;
    s->PayloadWriteBytes = pdw * 4 > ph * 20 ? pdw * 4 - ph * 20 : 0;
    s->PayloadReadBytes = cpldw * 4 > cplh * 20 ? cpldw * 4 - cplh * 20 : 0;
    s->PayloadTotalBytes = s->PayloadWriteBytes + s->PayloadReadBytes;
    s->PayloadWriteBytesAvg = ph ? s->PayloadWriteBytes / ph : 0;
    s->PayloadReadBytesAvg = cplh ? s->PayloadReadBytes / cplh : 0;
    s->CplAvgBytesPerTlp = cplh ? cpldw * 4 / cplh : 0;
    s->PayloadAvgPerTlp = ph + cplh ? (double)s->PayloadTotalBytes / (ph + cplh) : 0;
    s->TotalByteRate = ms ? s->TotalBytes * 1000.0 / ms : 0;
    s->PayloadByteRate = ms ? s->PayloadTotalBytes * 1000.0 / ms : 0;
    // link utilization in percent, stored as an x87 extended value
    double util = max_bps > 0 ? fmin(s->TotalByteRate * 100 / max_bps, 100) : 0;
    int e;
    double m = frexp(util, &e);        // util = m * 2^e, 0.5 <= m < 1
    s->LinkUtilFraction = util > 0 ? (uint64_t)ldexp(m, 64) : 0;
    s->LinkUtilExponent = util > 0 ? e - 1 + 0x3FFF : 0;
}

int PlxPci_PerformanceCalcStatistics(PLX_PERF_PROP *perf, PLX_PERF_STATS *stats, uint32_t elapsedMs)
{
    static const double lane_bps[] = { 0, 250e6, 500e6, 1e9, 2e9 };   // bytes/s per lane, Gen1-4
    double max_bps;
    if (!perf || !stats)
        return ApiNullParam;
    if (perf->IsValidTag != PLX_TAG_VALID)
        return ApiInvalidData;
    max_bps = perf->LinkSpeed <= 4 ? lane_bps[perf->LinkSpeed] * perf->LinkWidth : 0;
    memset(stats, 0, sizeof *stats);
    calc_dir(perf->Counter, perf->Prev, elapsedMs, max_bps, &stats->Ingress);
    calc_dir(perf->Counter + 7, perf->Prev + 7, elapsedMs, max_bps, &stats->Egress);
    return ApiSuccess;
}
