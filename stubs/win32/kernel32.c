/*
 * Stand-in for two kernel32.dll functions, for running the launcher's tests on Linux.
 * It is not Windows: it gives the launcher's own code, which stays Windows code, what it
 * calls through DllImport("kernel32.dll"), done with the Linux equivalents.
 *   CreateHardLinkW       - link(2), with the UTF-16 paths turned into UTF-8
 *   GlobalMemoryStatusEx  - MemTotal and MemAvailable from /proc/meminfo
 * The test project compiles it with gcc into its output folder as kernel32.dll.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
#include <unistd.h>

typedef int BOOL;

/* UTF-16 to UTF-8, surrogate pairs included. Returns a malloc'd string. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 4 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

BOOL CreateHardLinkW(const uint16_t *newFile, const uint16_t *existingFile, void *security)
{
    (void)security;
    char *to = utf8(newFile), *from = utf8(existingFile);
    int ok = link(from, to) == 0;
    free(to);
    free(from);
    return ok;
}

typedef struct {
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile;
    uint64_t TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MemoryStatusEx;

BOOL GlobalMemoryStatusEx(MemoryStatusEx *m)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    char line[256];
    unsigned long long kb, total = 0, avail = 0, swapTotal = 0, swapFree = 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %llu kB", &kb) == 1) total = kb * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &kb) == 1) avail = kb * 1024;
        else if (sscanf(line, "SwapTotal: %llu kB", &kb) == 1) swapTotal = kb * 1024;
        else if (sscanf(line, "SwapFree: %llu kB", &kb) == 1) swapFree = kb * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    m->MemoryLoad = (uint32_t)(100 - avail * 100 / total);
    m->TotalPhys = total;
    m->AvailPhys = avail;
    m->TotalPageFile = total + swapTotal;
    m->AvailPageFile = avail + swapFree;
    m->TotalVirtual = m->AvailVirtual = 0x7FFFFFFFFFFFULL;
    m->AvailExtendedVirtual = 0;
    return 1;
}
