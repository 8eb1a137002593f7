/*
 * Stand-in for EzSensorEnuM.dll, the Vatech EzSensor enumerator. It reports one connected sensor
 * whose driver is the stand-in libEzSensor.so beside this library, with an EzSensor.ini
 * ([Settings] RCCutOff=140) and a calibration folder it creates under $TMPDIR/EzSensor.
 * EZSENSOR_DEVICES sets how many sensors are reported (default 1; 0 = none).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libgen.h>
#include <sys/stat.h>

typedef struct {
    int32_t rPID, rStatus, rModelTag, rReservInt[4];
    char rSerialId[32], rModelTit[32], rIniName[192], rDLLName[192], rCalDir[192], rReservStr[64];
} tVDEnu_IOrM;

int VDEIOrM_EnumConnected(int maxEnu, tVDEnu_IOrM *devices)
{
    const char *env = getenv("EZSENSOR_DEVICES"), *tmp = getenv("TMPDIR");
    int count = env ? atoi(env) : 1;
    char self[512], folder[160], ini[192], *dir;
    Dl_info info;

    if (count > maxEnu) count = maxEnu;
    snprintf(folder, sizeof folder, "%s/EzSensor", tmp ? tmp : "/tmp");
    mkdir(folder, 0755);
    snprintf(ini, sizeof ini, "%s/EzSensor.ini", folder);
    FILE *f = fopen(ini, "w");
    if (f) { fputs("[Settings]\nRCCutOff=140\n", f); fclose(f); }
    dladdr((void *)VDEIOrM_EnumConnected, &info);
    snprintf(self, sizeof self, "%s", info.dli_fname);
    dir = dirname(self);

    for (int i = 0; i < count; i++) {
        memset(&devices[i], 0, sizeof devices[i]);
        devices[i].rPID = 0x3500 + i;
        devices[i].rStatus = 1;
        devices[i].rModelTag = 2;
        snprintf(devices[i].rSerialId, 32, "EZ%06d", 41200 + i);
        strcpy(devices[i].rModelTit, "EzSensor Classic");
        strcpy(devices[i].rIniName, ini);
        snprintf(devices[i].rDLLName, 192, "%s/libEzSensor.so", dir);
        strcpy(devices[i].rCalDir, folder);
    }
    return count;
}
