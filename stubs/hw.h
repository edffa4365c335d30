// Stand-in for the machine's PCI hardware: the in-memory hardware description
// shared by the library stand-ins (format and loading in hw.c).
#ifndef HW_H
#define HW_H

#include <stdint.h>

#pragma GCC visibility push(hidden)   // internal: not exported by the libraries

#define HW_PERF_COUNTERS 14           // PLX traffic counters per port

typedef struct hw_kv {                // one key=value pair
    char *key, *val;
    struct hw_kv *next;
} hw_kv;

typedef struct hw_reg {               // one register value
    uint32_t off, val;
    struct hw_reg *next;
} hw_reg;

typedef struct hw_dev {               // one PCI function
    int bus, slot, fn;
    unsigned vendor, device, subvendor, subdevice, rev, class_code, header;
    unsigned pri, sec, sub;           // bridge bus numbers
    hw_kv *kv;                        // every key=value of the device
    hw_reg *regs;                     // written or described registers
    uint16_t *eeprom;                 // EEPROM words
    int eeprom_words;
    double perf_base[HW_PERF_COUNTERS];  // counter value at perf_t0
    double perf_rate[HW_PERF_COUNTERS];  // counts per second while monitoring
    double perf_t0;
    int perf_on;
    struct hw_dev *next;              // next function in bus order
} hw_dev;

typedef struct hw_state {
    hw_kv *kv;                        // "system" values
    hw_dev *devs;                     // functions in bus order
} hw_state;

hw_state *hw_get(void);               // current description, re-read when ALLEREL_HW changes
const char *hw_str(hw_kv *kv, const char *key);         // NULL when absent
int hw_num(hw_kv *kv, const char *key, double *out);    // 0 when absent
long hw_int(hw_kv *kv, const char *key, long dflt);
void hw_set(hw_kv **kv, const char *key, const char *val);
long hw_parse(const char *s);         // decimal or 0x-hex
uint32_t hw_reg_read(hw_dev *d, uint32_t off);
void hw_reg_write(hw_dev *d, uint32_t off, uint32_t val);
hw_dev *hw_gpu(unsigned vendor, int index);   // index-th GPU (class 0x03) of a vendor
int hw_gpu_count(unsigned vendor);
double hw_now(void);                  // monotonic clock, seconds

#pragma GCC visibility pop

#endif
