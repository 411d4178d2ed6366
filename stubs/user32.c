/*
 * Stand-in for the three user32.dll calls Program makes, for Mono on Linux, which has no user32.
 * A registered message is a stable number in 0xC000-0xFFFF made from its name; the other two do
 * nothing and report success.
 */
#include <stdint.h>

int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 5381;
    while (*name) hash = hash * 33 + *name++;
    return 0xC000 + hash % 0x4000;
}

int SetProcessDPIAware(void) { return 1; }

int PostMessage(void *window, int message, void *w, void *l) { return 1; }
