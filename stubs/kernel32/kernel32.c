/* A stand-in for Windows' kernel32.dll: the few calls that the program's non-WPF code makes, so
   that Mono can run that code on Linux. Mono looks kernel32.dll imports up among the symbols
   already loaded into its process, so this library is built with gcc and preloaded (LD_PRELOAD)
   into the test host. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef struct { uint32_t Low, High; } FILETIME;
typedef struct { uint32_t Length, Load; uint64_t TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, Extended; } MEMORYSTATUSEX;

/* APPMODEL_ERROR_NO_PACKAGE: this process has no package identity. */
int GetCurrentPackageFullName(uint32_t *length, void *name) { (void)length; (void)name; return 15700; }

static void Set(FILETIME *time, uint64_t ticks) {
  uint64_t value = ticks * 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
  time->Low = (uint32_t)value; time->High = (uint32_t)(value >> 32);
}

/* Times from /proc/stat in 100 ns units; kernel time includes idle time, as on Windows. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user) {
  unsigned long long u = 0, nice = 0, system = 0, quiet = 0, wait = 0, irq = 0, softirq = 0, steal = 0;
  FILE *stat = fopen("/proc/stat", "r");
  if (!stat) return 0;
  int read = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &nice, &system, &quiet, &wait, &irq, &softirq, &steal);
  fclose(stat);
  if (read < 4) return 0;
  Set(idle, quiet + wait);
  Set(kernel, system + irq + softirq + steal + quiet + wait);
  Set(user, u + nice);
  return 1;
}

/* Total and available physical memory from /proc/meminfo; the other fields stay as they were. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *status) {
  char line[256]; unsigned long long value, total = 0, available = 0;
  FILE *info = fopen("/proc/meminfo", "r");
  if (!info) return 0;
  while (fgets(line, sizeof line, info)) {
    if (sscanf(line, "MemTotal: %llu kB", &value) == 1) total = value * 1024;
    else if (sscanf(line, "MemAvailable: %llu kB", &value) == 1) available = value * 1024;
  }
  fclose(info);
  if (total == 0) return 0;
  status->TotalPhys = total; status->AvailPhys = available;
  status->Load = (uint32_t)(100 - available * 100 / total);
  return 1;
}
