/*
 * Stand-in for the joystick part of winmm.dll (joyGetNumDevs, joyGetPos), which intraoral
 * cameras with a joystick-style capture button use. It behaves like one connected joystick whose
 * button 1 is pressed for half a second every five seconds. JOYSTICK_DEVICES=0 means none:
 * joyGetNumDevs gives 0 and joyGetPos JOYERR_UNPLUGGED.
 */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define JOYERR_NOERROR 0
#define JOYERR_UNPLUGGED 167

typedef struct { uint32_t wXpos, wYpos, wZpos, wButtons; } JOYINFO;

static int connected(void)
{
    const char *devices = getenv("JOYSTICK_DEVICES");
    return !devices || atoi(devices) != 0;
}

uint32_t joyGetNumDevs(void) { return connected() ? 16 : 0; }

uint32_t joyGetPos(int32_t joyId, JOYINFO *info)
{
    struct timespec ts;
    if (!connected() || joyId != 0) return JOYERR_UNPLUGGED;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    info->wXpos = info->wYpos = info->wZpos = 32767;
    info->wButtons = ts.tv_sec % 5 == 0 && ts.tv_nsec < 500000000 ? 1 : 0;
    return JOYERR_NOERROR;
}
