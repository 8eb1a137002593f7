/*
 * Stand-in for the AgentNative sensor library (the vendor's native intraoral sensor driver) that
 * PolarisWorker loads with DllImport. It is not the real driver: it behaves like one connected,
 * working sensor. Arm() arms it, the sensor triggers a moment later, the image is ready a moment
 * after that, and GetImage() fills a synthetic 16-bit gradient of the reported size.
 *
 * Told to fail through the environment: AGENTNATIVE_SENSORS=0 reports no sensor connected
 * (Arm gives -8), AGENTNATIVE_SENSORS=2 reports several (-9).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <time.h>

#define FULL_WIDTH 1500
#define FULL_HEIGHT 1000

static int initialized;
static int armed;
static double armed_at;
static int last_error;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static int sensor_count(void)
{
    const char *value = getenv("AGENTNATIVE_SENSORS");
    return value ? atoi(value) : 1;
}

int GetLastApiError(void) { return last_error; }

int Initialize(const char *libraryDir, const char *correctionDir, uint8_t enableLogging, const char *logPath)
{
    (void)libraryDir; (void)correctionDir;
    if (enableLogging && logPath) {
        FILE *log = fopen(logPath, "a");
        if (log) { fputs("AgentNative stand-in initialized\n", log); fclose(log); }
    }
    initialized = 1;
    last_error = 0;
    return 0;
}

void Free(void) { initialized = 0; armed = 0; }

int GetDeviceCount(int *count)
{
    if (!initialized) return -4;
    *count = sensor_count();
    return 0;
}

int Arm(void)
{
    int count = sensor_count();
    if (!initialized) return -4;
    if (count == 0) { last_error = 0; return -8; }
    if (count > 1) return -9;
    armed = 1;
    armed_at = now_seconds();
    return 0;
}

void Disarm(void) { armed = 0; }

uint8_t IsArmed(void) { return armed ? 1 : 0; }

uint8_t IsTriggered(void) { return armed && now_seconds() - armed_at >= 0.5 ? 1 : 0; }

uint8_t IsImageReady(void) { return armed && now_seconds() - armed_at >= 1.0 ? 1 : 0; }

int GetSensorSerial(char *serial, int size)
{
    if (!initialized || sensor_count() == 0) return -8;
    snprintf(serial, (size_t)size, "%s", "AN-000001");
    return 0;
}

int GetPixelSpacing(int *pixelSpacing)
{
    if (!initialized) return -4;
    *pixelSpacing = 19500;
    return 0;
}

int GetImageSize(int *width, int *height, int binningMode)
{
    if (!initialized) return -4;
    *width = binningMode ? FULL_WIDTH / 2 : FULL_WIDTH;
    *height = binningMode ? FULL_HEIGHT / 2 : FULL_HEIGHT;
    return 0;
}

int GetImage(void *image, int width, int height, int binningMode)
{
    uint16_t *pixels = (uint16_t *)image;
    (void)binningMode;
    if (!initialized) return -4;
    if (!armed) return -7;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            pixels[y * width + x] = (uint16_t)(((x + y) * 65535L) / (width + height));
    armed = 0;
    return 0;
}
