/* Substitut de /usr/lib/libSystem.B.dylib (macOS) per a Linux: les crides de Mach que fa
 * HardwareMonitorMac, calculades de /proc/stat i /proc/meminfo d'aquesta màquina. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PROCESSOR_CPU_LOAD_INFO 2
#define HOST_VM_INFO64 4

/* Mateixa disposició que VmStatistics64 a HardwareMonitorMac.cs */
typedef struct {
    uint32_t free_count, active_count, inactive_count, wire_count;
    uint64_t zero_fill_count, reactivations, pageins, pageouts, faults, cow_faults, lookups, hits, purges;
    uint32_t purgeable_count, speculative_count;
    uint64_t decompressions, compressions, swapins, swapouts;
    uint32_t compressor_page_count, throttled_count, external_page_count, internal_page_count;
    uint64_t total_uncompressed_pages_in_compressor;
} vm_statistics64;

int mach_host_self(void) { return 1; }
int mach_task_self(void) { return 2; }

/* Per cada nucli: user, system, idle, nice (ticks de /proc/stat) */
int host_processor_info(int host, int flavor, uint32_t *count, uint32_t **info, uint32_t *infoCount)
{
    (void)host;
    if (flavor != PROCESSOR_CPU_LOAD_INFO) return 4;
    FILE *f = fopen("/proc/stat", "r");
    if (f == NULL) return 5;
    char line[512];
    uint32_t n = 0, cap = 16;
    uint32_t *ticks = malloc(cap * 4 * sizeof(uint32_t));
    while (fgets(line, sizeof line, f)) {
        unsigned long long user, nice, sys, idle, iowait = 0, irq = 0, softirq = 0;
        if (strncmp(line, "cpu", 3) != 0 || line[3] < '0' || line[3] > '9') continue;
        if (sscanf(line, "%*s %llu %llu %llu %llu %llu %llu %llu", &user, &nice, &sys, &idle, &iowait, &irq, &softirq) < 4) continue;
        if (n == cap) ticks = realloc(ticks, (cap *= 2) * 4 * sizeof(uint32_t));
        ticks[n * 4] = (uint32_t)user;
        ticks[n * 4 + 1] = (uint32_t)(sys + irq + softirq);
        ticks[n * 4 + 2] = (uint32_t)(idle + iowait);
        ticks[n * 4 + 3] = (uint32_t)nice;
        n++;
    }
    fclose(f);
    *count = n;
    *info = ticks;
    *infoCount = n * 4;
    return 0;
}

int vm_deallocate(int task, void *addr, size_t size)
{
    (void)task; (void)size;
    free(addr);
    return 0;
}

static unsigned long long meminfoKb(const char *key)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (f == NULL) return 0;
    char line[256];
    unsigned long long kb = 0;
    size_t len = strlen(key);
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, len) == 0 && line[len] == ':') { sscanf(line + len + 1, "%llu", &kb); break; }
    fclose(f);
    return kb;
}

int host_statistics64(int host, int flavor, vm_statistics64 *info, int *count)
{
    (void)host;
    if (flavor != HOST_VM_INFO64) return 4;
#if defined(__aarch64__)
    const unsigned long long pageKb = 16;
#else
    const unsigned long long pageKb = 4;
#endif
    memset(info, 0, sizeof *info);
    info->free_count = (uint32_t)(meminfoKb("MemFree") / pageKb);
    info->internal_page_count = (uint32_t)(meminfoKb("AnonPages") / pageKb);
    info->wire_count = (uint32_t)(meminfoKb("SUnreclaim") / pageKb);
    *count = sizeof *info / 4;
    return 0;
}
