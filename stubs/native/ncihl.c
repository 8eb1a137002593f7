/*
 * Stand-in for ncihl.dll, the KaVo / PaloDEx NCI library (IAM) that the agent loads from
 * NciLibraryPath for KaVo pan/ceph units, the KaVo plate scanner and CBCT. It behaves like one
 * working unit: two seconds after NCI_Show it writes an 8-bit grey TIFF (Image0001.tif) into the
 * image folder named in the NCI_Open XML and reports it (event 1), then writes a CT volume
 * (Slice0001.dcm ...) into the volume folder and reports its last slice. NCI_Open returns -2
 * while a session is open; NCI_DEVICES=0 means no unit: NCI_Open returns -1.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define SLICES 32
#define SIZE 128

typedef struct { int32_t event_id; uint32_t datasize; const char *data; } NciEvent;
typedef int (*NciEventCallback)(int eventId, NciEvent *event, void *appData);

static NciEventCallback callback;
static void *app_data;
static char image_path[512], volume_path[512];
static int opened, capturing;
static volatile int closing;
static pthread_t session;

static void path_of(const char *xml, const char *element, char *value, size_t size)
{
    const char *start = strstr(xml, element), *path = start ? strstr(start, "path=\"") : NULL;
    value[0] = 0;
    if (path) snprintf(value, size, "%.*s", (int)strcspn(path + 6, "\""), path + 6);
}

static void report(const char *file)
{
    NciEvent event = { 1, (uint32_t)strlen(file) + 1, file };
    if (!closing) callback(1, &event, app_data);
}

static uint8_t grey(int x, int y, int width, int height) { return (uint8_t)(40 + 180 * (x + y) / (width + height)); }

static void write_tiff(const char *file, uint32_t width, uint32_t height)
{
    static const uint16_t tags[] = { 256, 257, 258, 259, 262, 273, 277, 278, 279 }, types[] = { 4, 4, 3, 3, 3, 4, 3, 4, 4 };
    uint32_t values[] = { width, height, 8, 1, 1, 8 + 2 + 9 * 12 + 4, 1, height, width * height }, one = 1, first = 8, next = 0;
    uint16_t entries = 9;
    FILE *f = fopen(file, "wb");
    if (!f) return;
    fwrite("II*\0", 1, 4, f); fwrite(&first, 4, 1, f); fwrite(&entries, 2, 1, f);
    for (int i = 0; i < entries; i++) { fwrite(&tags[i], 2, 1, f); fwrite(&types[i], 2, 1, f); fwrite(&one, 4, 1, f); fwrite(&values[i], 4, 1, f); }
    fwrite(&next, 4, 1, f);
    for (uint32_t y = 0; y < height; y++)
        for (uint32_t x = 0; x < width; x++) fputc(grey(x, y, width, height), f);
    fclose(f);
}

static void element(FILE *f, uint16_t group, uint16_t number, const char *vr, const void *value, uint32_t length)
{
    uint32_t padded = length + (length & 1);
    uint16_t short_length = (uint16_t)padded, reserved = 0;
    fwrite(&group, 2, 1, f); fwrite(&number, 2, 1, f); fwrite(vr, 1, 2, f);
    if (vr[0] == 'O') { fwrite(&reserved, 2, 1, f); fwrite(&padded, 4, 1, f); }
    else fwrite(&short_length, 2, 1, f);
    fwrite(value, 1, length, f);
    if (length & 1) fputc(strcmp(vr, "UI") ? ' ' : 0, f);
}

static void text(FILE *f, uint16_t group, uint16_t number, const char *vr, const char *value) { element(f, group, number, vr, value, strlen(value)); }

static void unsigned16(FILE *f, uint16_t group, uint16_t number, uint16_t value) { element(f, group, number, "US", &value, 2); }

/* One explicit-VR little-endian CT slice with 16-bit MONOCHROME2 pixels. */
static void write_slice(const char *file, const char *series, int slice)
{
    static const char ct[] = "1.2.840.10008.5.1.4.1.1.2", preamble[128];
    static uint16_t pixels[SIZE * SIZE];
    char uid[64], number[12], position[32], *meta;
    size_t meta_size;
    snprintf(uid, sizeof uid, "%s.%d", series, slice);
    snprintf(number, sizeof number, "%d", slice);
    snprintf(position, sizeof position, "0\\0\\%d", slice);
    FILE *m = open_memstream(&meta, &meta_size);
    element(m, 2, 1, "OB", "\0\1", 2); text(m, 2, 2, "UI", ct); text(m, 2, 3, "UI", uid); text(m, 2, 0x10, "UI", "1.2.840.10008.1.2.1");
    fclose(m);
    FILE *f = fopen(file, "wb");
    if (!f) { free(meta); return; }
    uint32_t group_length = (uint32_t)meta_size;
    fwrite(preamble, 1, 128, f); fwrite("DICM", 1, 4, f);
    element(f, 2, 0, "UL", &group_length, 4); fwrite(meta, 1, meta_size, f); free(meta);
    text(f, 8, 0x16, "UI", ct); text(f, 8, 0x18, "UI", uid); text(f, 8, 0x60, "CS", "CT"); text(f, 8, 0x1090, "LO", "Stand-in CBCT");
    text(f, 0x20, 0xE, "UI", series); text(f, 0x20, 0x13, "IS", number); text(f, 0x20, 0x32, "DS", position);
    unsigned16(f, 0x28, 2, 1); text(f, 0x28, 4, "CS", "MONOCHROME2"); unsigned16(f, 0x28, 0x10, SIZE); unsigned16(f, 0x28, 0x11, SIZE);
    text(f, 0x28, 0x30, "DS", "0.25\\0.25"); unsigned16(f, 0x28, 0x100, 16); unsigned16(f, 0x28, 0x101, 16); unsigned16(f, 0x28, 0x102, 15); unsigned16(f, 0x28, 0x103, 0);
    for (int y = 0; y < SIZE; y++)
        for (int x = 0; x < SIZE; x++) pixels[y * SIZE + x] = (uint16_t)(grey(x, y, SIZE, SIZE) * 16 + slice);
    element(f, 0x7FE0, 0x10, "OW", pixels, sizeof pixels);
    fclose(f);
}

static void *capture(void *unused)
{
    char file[600], part[610], series[40];
    (void)unused;
    for (int i = 0; i < 20 && !closing; i++) usleep(100000);
    if (closing) return NULL;
    snprintf(file, sizeof file, "%s/Image0001.tif", image_path);
    snprintf(part, sizeof part, "%s.part", file);
    write_tiff(part, 2400, 1200);
    rename(part, file);
    report(file);
    snprintf(series, sizeof series, "2.25.%lu", (unsigned long)time(NULL));
    for (int slice = 1; slice <= SLICES && !closing; slice++) {
        snprintf(file, sizeof file, "%s/Slice%04d.dcm", volume_path, slice);
        write_slice(file, series, slice);
    }
    report(file);
    return NULL;
}

int NCI_Open(const char *xml, int interpretation, NciEventCallback eventCallback, void *appData)
{
    const char *devices = getenv("NCI_DEVICES");
    (void)interpretation;
    if (devices && atoi(devices) == 0) return -1;
    if (opened) return -2;
    path_of(xml, "<image ", image_path, sizeof image_path);
    path_of(xml, "<volume ", volume_path, sizeof volume_path);
    callback = eventCallback;
    app_data = appData;
    closing = 0;
    opened = 1;
    return 0;
}

int NCI_Show(int argument)
{
    (void)argument;
    if (!opened || capturing) return -1;
    capturing = pthread_create(&session, NULL, capture, NULL) == 0;
    return capturing ? 0 : -1;
}

int NCI_ClientActivity(int argument) { (void)argument; return opened ? 0 : -1; }

int NCI_Close(int argument)
{
    (void)argument;
    closing = 1;
    if (capturing) pthread_join(session, NULL);
    capturing = 0;
    opened = 0;
    return 0;
}
