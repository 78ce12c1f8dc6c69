/*
 * Stand-in for the one kernel32.dll function the SE1 host calls, SetDllDirectory, for running the host
 * under Mono on Linux. Mono maps kernel32.dll to its own process, so the host's call is found only when this
 * library is preloaded: LD_PRELOAD=<stand-in output>/libkernel32.so mono Ignite.SE1Host.exe ...
 *
 * On Windows the call makes the game's folder a place native DLLs are looked for. Under Mono native
 * libraries are found through the dynamic loader's own paths, so there is nothing to change: the call
 * succeeds, as Windows' does for a folder that exists.
 */
#include <stdint.h>

int SetDllDirectoryW(const uint16_t *path)
{
    (void)path;
    return 1;
}
