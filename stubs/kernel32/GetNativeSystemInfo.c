/* Stand-in for kernel32's GetNativeSystemInfo on Linux: built into a shared library that the
 * setup program's start loads with LD_PRELOAD, so Mono finds the symbol in the process. It fills
 * the SYSTEM_INFO layout with this machine's architecture (from uname), page size and processors. */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/utsname.h>

typedef struct {
    uint16_t wProcessorArchitecture;
    uint16_t wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors;
    uint32_t dwProcessorType;
    uint32_t dwAllocationGranularity;
    uint16_t wProcessorLevel;
    uint16_t wProcessorRevision;
} SYSTEM_INFO;

/* The Windows PROCESSOR_ARCHITECTURE codes: 9 AMD64, 12 ARM64, 0 Intel x86, 0xFFFF unknown. */
static uint16_t architecture_code(const char *machine) {
    if (strcmp(machine, "x86_64") == 0) return 9;
    if (strcmp(machine, "aarch64") == 0 || strcmp(machine, "arm64") == 0) return 12;
    if (strcmp(machine, "i386") == 0 || strcmp(machine, "i686") == 0) return 0;
    return 0xFFFF;
}

void GetNativeSystemInfo(SYSTEM_INFO *info) {
    struct utsname name;
    long processors = sysconf(_SC_NPROCESSORS_ONLN);
    memset(info, 0, sizeof *info);
    info->wProcessorArchitecture = uname(&name) == 0 ? architecture_code(name.machine) : 0xFFFF;
    info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->dwAllocationGranularity = 65536;
    info->dwNumberOfProcessors = processors > 0 ? (uint32_t)processors : 1;
    info->dwActiveProcessorMask = processors >= (long)(8 * sizeof(uintptr_t)) ? UINTPTR_MAX : ((uintptr_t)1 << info->dwNumberOfProcessors) - 1;
}
