// Stand-in for the machine's PCI hardware: reads the hardware description
// named by the environment variable ALLEREL_HW and keeps it in memory for the
// library stand-ins (PLX SDK, NVML, NVAPI, CUDA, ADL).
//
// Description format, one item per line; '#' starts a comment; numbers are
// decimal or 0x-hex; a value with spaces goes in double quotes:
//   system KEY=VALUE ...            machine-wide values: plx_api=7.2.0,
//                                   nvidia_driver=390.48, cuda_driver=9010, cuda_runtime=9010,
//                                   nvapi_branch=r390_00 (NVAPI's driver build branch)
//   device BB:SS.F KEY=VALUE ...    one PCI function, address in hex as lspci prints it
//       vendor= device= subvendor= subdevice= rev= class= (24-bit class code)
//       header=1 pri= sec= sub=     PCI-PCI bridges and switch ports
//       port= type=upstream|downstream|N width= maxwidth= speed= maxspeed= mps= mrrs=
//                                   PLX switch ports (link speed 1-3 = Gen1-3)
//       GPU readings: the keys each library stand-in lists at its top
//   KEY=VALUE ...                   (indented line) more values for the last device
//   reg OFFSET VALUE                a register of the last device; for a PLX port its
//                                   4 KB window (offset 0x104 of port 3 = mapped 0x3104).
//                                   Registers not given read as the description implies
//                                   (0x00 ids, 0x08 class, 0x0C header type, 0x18 buses,
//                                   0x2C subsystem, PLX port 0x78 link status), others 0.
//   eeprom WORD ...                 16-bit EEPROM words of the last device (switch: upstream port)
//   perf COUNTER VALUE [RATE]       a PLX traffic counter of the last port (names as
//                                   PLX_PERF_PROP: IngressPostedDW, ...) and its rate per second
// No description or an unreadable file is a machine with no devices.
#include "hw.h"
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static const char *perf_names[HW_PERF_COUNTERS] = {   // PLX_PERF_PROP order
    "IngressPostedHeader", "IngressPostedDW", "IngressNonpostedDW", "IngressCplHeader",
    "IngressCplDW", "IngressDllp", "IngressPhy",
    "EgressPostedHeader", "EgressPostedDW", "EgressNonpostedDW", "EgressCplHeader",
    "EgressCplDW", "EgressDllp", "EgressPhy"
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static hw_state *state;        // current description
static char *loaded_from;      // ALLEREL_HW value it was read from
static int loaded;

long hw_parse(const char *s)
{
    int hex = s[0] == '0' && (s[1] == 'x' || s[1] == 'X');
    return (long)strtoul(s, NULL, hex ? 16 : 10);
}

const char *hw_str(hw_kv *kv, const char *key)
{
    for (; kv; kv = kv->next)
        if (!strcmp(kv->key, key))
            return kv->val;
    return NULL;
}

int hw_num(hw_kv *kv, const char *key, double *out)
{
    const char *s = hw_str(kv, key);
    if (!s)
        return 0;
    *out = (s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) ? hw_parse(s) : strtod(s, NULL);
    return 1;
}

long hw_int(hw_kv *kv, const char *key, long dflt)
{
    const char *s = hw_str(kv, key);
    return s ? hw_parse(s) : dflt;
}

void hw_set(hw_kv **kv, const char *key, const char *val)
{
    hw_kv *p;
    for (p = *kv; p; p = p->next)
        if (!strcmp(p->key, key))
            break;
    if (!p) {
        p = calloc(1, sizeof *p);
        p->key = strdup(key);
        p->next = *kv;
        *kv = p;
    } else {
        free(p->val);
    }
    p->val = strdup(val);
}

// Config space of a function: described/written registers first, then what
// the description implies.
uint32_t hw_reg_read(hw_dev *d, uint32_t off)
{
    for (hw_reg *r = d->regs; r; r = r->next)
        if (r->off == off)
            return r->val;
    switch (off) {
    case 0x00: return d->vendor | d->device << 16;
    case 0x08: return d->class_code << 8 | d->rev;
    case 0x0C: return d->header << 16;
    case 0x18: return d->header == 1 ? d->pri | d->sec << 8 | d->sub << 16 : 0;
    case 0x2C: return d->header == 0 ? d->subvendor | d->subdevice << 16 : 0;
    case 0x78:  // PLX ports: PCIe link status (capability at 0x68)
        if (hw_str(d->kv, "port"))
            return (uint32_t)(hw_int(d->kv, "speed", 0) | hw_int(d->kv, "width", 0) << 4) << 16;
    }
    return 0;
}

void hw_reg_write(hw_dev *d, uint32_t off, uint32_t val)
{
    hw_reg *r;
    for (r = d->regs; r; r = r->next)
        if (r->off == off)
            break;
    if (!r) {
        r = calloc(1, sizeof *r);
        r->off = off;
        r->next = d->regs;
        d->regs = r;
    }
    r->val = val;
}

hw_dev *hw_gpu(unsigned vendor, int index)
{
    for (hw_dev *d = hw_get()->devs; d; d = d->next)
        if (d->vendor == vendor && d->class_code >> 16 == 0x03 && index-- == 0)
            return d;
    return NULL;
}

int hw_gpu_count(unsigned vendor)
{
    int n = 0;
    while (hw_gpu(vendor, n))
        n++;
    return n;
}

double hw_now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

// Next whitespace-separated token, quotes removed; "" at the end of the line.
static char *token(char **p)
{
    char *s = *p, *out, *start;
    int quoted = 0;
    while (isspace((unsigned char)*s))
        s++;
    start = out = s;
    while (*s && (quoted || !isspace((unsigned char)*s))) {
        if (*s == '"')
            quoted = !quoted;
        else
            *out++ = *s;
        s++;
    }
    if (*s)
        s++;
    *out = 0;
    *p = s;
    return start;
}

// Adds tok and the key=value tokens left on the line; returns 0 on a token without '='.
static int add_pairs(hw_kv **kv, char *tok, char **p)
{
    for (; *tok; tok = token(p)) {
        char *eq = strchr(tok, '=');
        if (!eq)
            return 0;
        *eq = 0;
        hw_set(kv, tok, eq + 1);
    }
    return 1;
}

static hw_dev *new_device(hw_state *s, const char *addr)
{
    hw_dev *d = calloc(1, sizeof *d), **pos;
    if (sscanf(addr, "%x:%x.%x", &d->bus, &d->slot, &d->fn) != 3) {
        free(d);
        return NULL;
    }
    // keep the list in bus order
    for (pos = &s->devs; *pos; pos = &(*pos)->next) {
        hw_dev *o = *pos;
        if ((o->bus << 8 | o->slot << 3 | o->fn) > (d->bus << 8 | d->slot << 3 | d->fn))
            break;
    }
    d->next = *pos;
    *pos = d;
    return d;
}

// The identity fields every stand-in uses, taken from the key=values.
static void set_identity(hw_dev *d)
{
    d->vendor = hw_int(d->kv, "vendor", 0xFFFF);
    d->device = hw_int(d->kv, "device", 0xFFFF);
    d->subvendor = hw_int(d->kv, "subvendor", 0);
    d->subdevice = hw_int(d->kv, "subdevice", 0);
    d->rev = hw_int(d->kv, "rev", 0);
    d->class_code = hw_int(d->kv, "class", 0);
    d->header = hw_int(d->kv, "header", 0);
    d->pri = hw_int(d->kv, "pri", 0);
    d->sec = hw_int(d->kv, "sec", 0);
    d->sub = hw_int(d->kv, "sub", 0);
}

static hw_state *parse(const char *path)
{
    hw_state *s = calloc(1, sizeof *s);
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    hw_dev *d = NULL;
    int n = 0;
    if (!f)
        return s;
    while (fgets(line, sizeof line, f)) {
        char *p = line, *hash = strchr(line, '#'), *tok;
        int ok = 1;
        n++;
        if (hash)
            *hash = 0;
        tok = token(&p);
        if (!*tok)
            continue;
        if (!strcmp(tok, "system")) {
            ok = add_pairs(&s->kv, token(&p), &p);
        } else if (!strcmp(tok, "device")) {
            d = new_device(s, token(&p));
            ok = d && add_pairs(&d->kv, token(&p), &p);
            if (ok)
                set_identity(d);
        } else if (d && strchr(tok, '=')) {
            ok = add_pairs(&d->kv, tok, &p);
            set_identity(d);
        } else if (d && !strcmp(tok, "reg")) {
            uint32_t off = hw_parse(token(&p));
            hw_reg_write(d, off, hw_parse(token(&p)));
        } else if (d && !strcmp(tok, "eeprom")) {
            while (*(tok = token(&p))) {
                d->eeprom = realloc(d->eeprom, (d->eeprom_words + 1) * sizeof *d->eeprom);
                d->eeprom[d->eeprom_words++] = hw_parse(tok);
            }
        } else if (d && !strcmp(tok, "perf")) {
            char *name = token(&p), *val = token(&p), *rate = token(&p);
            int i;
            for (i = 0; i < HW_PERF_COUNTERS && strcmp(name, perf_names[i]); i++)
                ;
            ok = i < HW_PERF_COUNTERS;
            if (ok) {
                d->perf_base[i] = strtod(val, NULL);
                d->perf_rate[i] = strtod(rate, NULL);
            }
        } else {
            ok = 0;
        }
        if (!ok)
            fprintf(stderr, "%s:%d: not understood\n", path, n);
    }
    fclose(f);
    return s;
}

hw_state *hw_get(void)
{
    const char *path = getenv("ALLEREL_HW");
    hw_state *s;
    pthread_mutex_lock(&lock);
    if (!loaded || (path ? !loaded_from || strcmp(path, loaded_from) : loaded_from != NULL)) {
        // The old description is kept, so handles into it stay valid memory.
        state = parse(path);
        loaded_from = path ? strdup(path) : NULL;
        loaded = 1;
    }
    s = state;
    pthread_mutex_unlock(&lock);
    return s;
}
