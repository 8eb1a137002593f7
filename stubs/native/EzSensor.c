/*
 * Stand-in for EzSensor.dll, the Vatech EzSensor acquisition and correction library the
 * enumerator points at. It behaves like one working sensor: after VDACQ_StartFrame the exposure
 * comes two seconds later, filling the caller's frame buffer with a 1000 x 1500 16-bit gradient
 * and setting rCapturePercent to 0xff; every correction pass (VDC_Process) finishes at once.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pthread.h>

#define WIDTH 1000
#define HEIGHT 1500

typedef void (*Callback)(void *record);

typedef struct {
    int32_t rFlags, rType, rEvent, rSocket;
    char rMsg[256];
    int32_t rFrameWidth, rFrameHeight;
    void *rFrameBuffer;
    int32_t rCapture, rCapturePercent;
    void *rUserCallBackProc, *rUserParam;
    int32_t rAborted;
    void *rPacketData;
    int32_t rFGControl;
} tVDACQ_CallBackRec;

typedef struct {
    int32_t rFlags, rType, rEvent;
    char rMsg[256];
    int32_t rFrameWidth, rFrameHeight, rStoredWidth, rStoredHeight, rCalibPercent;
    void *rFrameBuffer, *rImageBuffer, *rUserCallBackProc, *rUserParam;
    int32_t rAborted;
} tVDC_CallBackRec;

void VDACQ_GetFrameDim(int *width, int *height) { *width = WIDTH; *height = HEIGHT; }

int VDC_GetImageDim(int *width, int *height) { *width = WIDTH; *height = HEIGHT; return 1; }

int VDC_SetCalibrationDirectory(const uint16_t *directory) { (void)directory; return 1; }

tVDACQ_CallBackRec *VDACQ_Connect(int flags, Callback callback, void *userParams, void *frameBuffer, int mode)
{
    tVDACQ_CallBackRec *record = calloc(1, sizeof *record);
    record->rFlags = flags;
    record->rFrameWidth = WIDTH;
    record->rFrameHeight = HEIGHT;
    record->rFrameBuffer = frameBuffer;
    record->rUserParam = userParams;
    strcpy(record->rMsg, "Connected. SerialID EZ041200");
    if (callback) callback(record);
    return record;
}

static void *expose(void *argument)
{
    tVDACQ_CallBackRec *record = argument;
    uint16_t *frame = record->rFrameBuffer;
    for (int i = 0; i < 20 && !record->rAborted; i++) usleep(100000);
    if (record->rAborted) return NULL;
    for (int y = 0; y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++) frame[y * WIDTH + x] = (uint16_t)((40 + 180 * (x + y) / (WIDTH + HEIGHT)) * 257);
    record->rCapturePercent = 0xff;
    return NULL;
}

int VDACQ_StartFrame(tVDACQ_CallBackRec *record)
{
    pthread_t thread;
    record->rAborted = 0;
    record->rCapturePercent = 0;
    if (pthread_create(&thread, NULL, expose, record) != 0) return 0;
    pthread_detach(thread);
    return 1;
}

int VDACQ_Abort(tVDACQ_CallBackRec *record) { record->rAborted = 1; return 1; }

/* The exposure thread may still read the record for up to 100 ms after an abort, so it is kept. */
int VDACQ_Close(tVDACQ_CallBackRec *record) { record->rAborted = 1; return 1; }

tVDC_CallBackRec *VDC_Process(int flag, Callback callback, void *userParams, void *frameBuffer)
{
    static tVDC_CallBackRec record;
    memset(&record, 0, sizeof record);
    record.rFlags = flag;
    record.rFrameWidth = record.rStoredWidth = WIDTH;
    record.rFrameHeight = record.rStoredHeight = HEIGHT;
    record.rFrameBuffer = frameBuffer;
    record.rUserParam = userParams;
    record.rCalibPercent = 0xff;
    snprintf(record.rMsg, sizeof record.rMsg, "Correction pass %d done", flag);
    if (callback) callback(&record);
    return &record;
}

void *VDC_CutImage(void *frameBuffer, void *imageBuffer) { return memcpy(imageBuffer, frameBuffer, WIDTH * HEIGHT * 2); }

int VDC_Close(tVDC_CallBackRec *record) { (void)record; return 1; }
