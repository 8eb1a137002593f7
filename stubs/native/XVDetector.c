/*
 * Stand-in for XVDetector.dll, the Acuity intraoral sensor driver. It behaves like one working
 * sensor: XVD_Expose arms it (EVENT_WAIT_EXPOSURE at once), two seconds later the image arrives
 * through the image callback (1000 x 1500, 4 bytes per pixel, grey in byte 1) followed by
 * EVENT_IMAGE_VALID and EVENT_IMAGE_RECV_COMPLETED, all from the sensor's own thread. Calls return
 * 0 (XVD_API_SUCCESS) for success. XVDETECTOR_DEVICES=0 means the detector is disconnected:
 * XVD_Expose returns 1 (XVD_API_ERROR_DETECTOR_DISCONNECTED).
 */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <pthread.h>

#define WIDTH 1000
#define HEIGHT 1500
enum { EVENT_WAIT_EXPOSURE = 4, EVENT_IMAGE_VALID = 5, EVENT_IMAGE_RECV_COMPLETED = 6, EVENT_STOP_EXPOSURE = 13 };

typedef struct {
    int nWidth, nHeight, nBits, nImageSize;
    double nAvgGray;
    uint32_t nExposureTime;
    void *pImageBuf;
} CallbackImageFuncParam;

typedef void (*EventCallback)(int eventId, void *data);
typedef void (*ImageValidCallback)(CallbackImageFuncParam *param, void *data);

static EventCallback event_callback;
static ImageValidCallback image_callback;
static void *event_data, *image_data;
static int initialized;
static volatile int exposing;
static pthread_t exposure;

void XVD_RegisterEventCallback(EventCallback callback, void *data) { event_callback = callback; event_data = data; }

void XVD_RegisterImageValidCallback(ImageValidCallback callback, void *data) { image_callback = callback; image_data = data; }

int XVD_InitDetector(const char *configPath) { (void)configPath; initialized = 1; return 0; }

int XVD_SetCalibrationMode(int enable) { (void)enable; return initialized; }

int XVD_SetImageProcessOptions(int denoising, int sharpness, int contrast) { return initialized; }

static void *expose(void *unused)
{
    for (int i = 0; i < 20 && exposing; i++) usleep(100000);
    if (!exposing) return NULL;
    uint8_t *buffer = calloc(WIDTH * HEIGHT, 4);
    for (int y = 0; y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++) buffer[(y * WIDTH + x) * 4 + 1] = (uint8_t)(40 + 180 * (x + y) / (WIDTH + HEIGHT));
    CallbackImageFuncParam param = { WIDTH, HEIGHT, 8, WIDTH * HEIGHT * 4, 128.0, 100, buffer };
    if (image_callback) image_callback(&param, image_data);
    free(buffer);
    exposing = 0;
    if (event_callback) event_callback(EVENT_IMAGE_VALID, event_data);
    if (event_callback) event_callback(EVENT_IMAGE_RECV_COMPLETED, event_data);
    return NULL;
}

int XVD_Expose(void)
{
    const char *devices = getenv("XVDETECTOR_DEVICES");
    if (!initialized || (devices && atoi(devices) == 0)) return 1;
    if (exposing) return 3;
    exposing = 1;
    if (pthread_create(&exposure, NULL, expose, NULL) != 0) { exposing = 0; return 8; }
    pthread_detach(exposure);
    if (event_callback) event_callback(EVENT_WAIT_EXPOSURE, event_data);
    return 0;
}

int XVD_StopExpose(void)
{
    if (!exposing) return 2;
    exposing = 0;
    if (event_callback) event_callback(EVENT_STOP_EXPOSURE, event_data);
    return 0;
}

int XVD_ReleaseDetector(void) { exposing = 0; initialized = 0; return 0; }
