/*
 * Stand-in for VistaScan.dll, the Duerr / Air Techniques ScanX plate scanner driver. It behaves
 * like one working scanner: once opened and activated, a scanned plate is stored two seconds
 * later (and again two seconds after each stored image is deleted), a 776 x 1024 16-bit gradient
 * named IMG00001, IMG00002, ... It offers scan modes 0-9 (the agent opens 2, 5 and 8 by default).
 * Calls return 0 for success and a negative code for failure.
 * VISTASCAN_DEVICES=0 means no scanner: Open_Scanner returns -1.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <time.h>

#define WIDTH 776
#define HEIGHT 1024
#define NUM_IMAGES 0x000000FFu
#define ACTIVATED 0x04000000u
#define DATA_AVAIL 0x08000000u

typedef struct {
    int32_t Sizeof, Pixel_X, Pixel_Y, Res_X, Res_Y;
    uint8_t Grauwerte;
    int32_t Start_Slot;
    uint8_t Slot;
    uint16_t time_year;
    uint8_t time_month, time_day, time_h, time_m, time_s;
    char SN[32];
    char Res[16];
    uint8_t Rotation;
    int32_t Pixelsize;
    float Scale;
    uint16_t MaxPix, AvgPix;
    uint8_t ParamNr;
    uint16_t MaxPixValue;
    uint64_t ExtensionSize;
} ImageInfo;

static int opened = -1, activated, stored, counter;
static double next_plate;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void update(void)
{
    if (activated && !stored && now() >= next_plate) { stored = 1; counter++; }
}

static int known(const char *name)
{
    char current[16];
    snprintf(current, sizeof current, "IMG%05d", counter);
    return stored && name && strcmp(name, current) == 0;
}

int Open_Scanner(int paramNumber)
{
    const char *devices = getenv("VISTASCAN_DEVICES");
    if (devices && atoi(devices) == 0) return -1;
    if (paramNumber < 0 || paramNumber > 9) return -2;
    opened = paramNumber;
    return 0;
}

int Close_Scanner(void) { opened = -1; activated = 0; return 0; }

int Aktivate_Scanner(void)
{
    if (opened < 0) return -3;
    activated = 1;
    next_plate = now() + 2;
    return 0;
}

int Run_Beltdrive(uint8_t speed) { (void)speed; return opened < 0 ? -3 : 0; }

int Deaktivate_Scanner(void) { activated = 0; return 0; }

int Get_Status(void)
{
    update();
    return (int)((activated ? ACTIVATED : 0) | (stored ? DATA_AVAIL | 1u : 0));
}

int Set_Prescanmode(int length) { (void)length; return opened < 0 ? -3 : 0; }

int Get_Prescanline(void *scanline) { (void)scanline; return 0; }

int Get_ImageName(char *name)
{
    update();
    if (!stored) return -4;
    sprintf(name, "IMG%05d", counter);
    return 0;
}

int Get_ImageInfo(ImageInfo *info, const char *name)
{
    time_t t = time(NULL);
    struct tm *tm = localtime(&t);
    if (!known(name)) return -4;
    memset(info, 0, sizeof *info);
    info->Sizeof = sizeof *info;
    info->Pixel_X = WIDTH;
    info->Pixel_Y = HEIGHT;
    info->Res_X = info->Res_Y = 40;
    info->Grauwerte = 16;
    info->time_year = tm->tm_year + 1900;
    info->time_month = tm->tm_mon + 1;
    info->time_day = tm->tm_mday;
    info->time_h = tm->tm_hour;
    info->time_m = tm->tm_min;
    info->time_s = tm->tm_sec;
    strcpy(info->SN, "SX-0041723");
    strcpy(info->Res, "HR");
    info->Pixelsize = 40;
    info->Scale = 1.0f;
    info->MaxPix = info->MaxPixValue = 65535;
    info->AvgPix = 32768;
    info->ParamNr = (uint8_t)opened;
    return 0;
}

int Delete_Image(const char *name)
{
    if (!known(name)) return -4;
    stored = 0;
    next_plate = now() + 2;
    return 0;
}

int Read_DiskImage(uint16_t *image, const char *name)
{
    if (!known(name)) return -4;
    for (int y = 0; y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++)
            image[y * WIDTH + x] = (uint16_t)(10000 + 50000L * (x + y) / (WIDTH + HEIGHT));
    return 0;
}

int Set_ImageExtraHeader(uint64_t extensionSize, void *extraHeader) { (void)extensionSize; (void)extraHeader; return 0; }

/* Stretches the samples between limitLow and limitHigh over the full 16-bit range. */
int Opt_ImageGreyscale(uint16_t *image, int width, int height, int limitLow, int limitHigh, int type)
{
    (void)type;
    if (limitHigh <= limitLow) return -2;
    for (long i = 0; i < (long)width * height; i++) {
        long v = ((long)image[i] - limitLow) * 65535 / (limitHigh - limitLow);
        image[i] = (uint16_t)(v < 0 ? 0 : v > 65535 ? 65535 : v);
    }
    return 0;
}

int Invert_Image(uint16_t *image, int width, int height)
{
    for (long i = 0; i < (long)width * height; i++) image[i] = 65535 - image[i];
    return 0;
}
