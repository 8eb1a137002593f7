/*
 * Stand-in for PmBridge.dll, the bridge into a running Planmeca Romexis. It behaves like Romexis
 * with its own patient list: an unknown patient gives 3 (PMB_PATIENT_NOT_FOUND) until inserted;
 * two seconds after an acquisition module is selected the selected patient gets one new image:
 * intraoral (module 4 and others, an 8-bit BMP), CBCT (module 5, a multi-frame DICOM, BMP overview)
 * or surface model (module 7, an ASCII STL). Calls return 0 (PMB_OK) for success.
 * PMBRIDGE_DEVICES=0 means Romexis is not running: calls return 1 (PMB_DX_NOT_RUNNING).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <time.h>

#define MAX_PATIENTS 64
#define MAX_IMAGES 64
#define PMB_OK 0
#define PMB_DX_NOT_RUNNING 1
#define PMB_PATIENT_NOT_FOUND 3
#define PMB_INVALID 4
#define PMB_WRITE_IMAGE_FAILED 14

typedef struct { int id, type; } Image;
typedef struct { char id[64]; int count; Image images[MAX_IMAGES]; } Patient;

static Patient patients[MAX_PATIENTS];
static int patient_count, next_image_id = 1000, pending_type;
static Patient *selected;
static double pending_at;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static int running(void)
{
    const char *devices = getenv("PMBRIDGE_DEVICES");
    return !devices || atoi(devices) != 0;
}

/* Names come as NUL-terminated ASCII bytes. */
static void copy_ascii(char *to, const char *from, size_t size)
{
    size_t i = 0;
    while (i + 1 < size && from[i]) { to[i] = from[i]; i++; }
    to[i] = 0;
}

static Patient *find(const char *id)
{
    for (int i = 0; i < patient_count; i++)
        if (strcmp(patients[i].id, id) == 0) return &patients[i];
    return NULL;
}

static Image *find_image(int id)
{
    for (int p = 0; p < patient_count; p++)
        for (int i = 0; i < patients[p].count; i++)
            if (patients[p].images[i].id == id) return &patients[p].images[i];
    return NULL;
}

static void take_pending_image(void)
{
    if (!pending_type || !selected || now() < pending_at || selected->count == MAX_IMAGES) return;
    selected->images[selected->count].id = next_image_id++;
    selected->images[selected->count++].type = pending_type;
    pending_type = 0;
}

static int gray(int x, int y, int w, int h) { return 40 + 180 * (x + y) / (w + h); }

static int write_bmp(const char *path, int w, int h)
{
    int stride = (w + 3) & ~3;
    uint32_t offset = 14 + 40 + 1024, size = offset + stride * h;
    uint32_t header[13] = { 0, 0, offset, 40, (uint32_t)w, (uint32_t)h, 1 | 8 << 16, 0, (uint32_t)(stride * h), 2835, 2835, 256, 0 };
    FILE *f = fopen(path, "wb");
    if (!f) return PMB_WRITE_IMAGE_FAILED;
    fwrite("BM", 1, 2, f);
    fwrite(&size, 4, 1, f);
    fwrite(&header[1], 4, 12, f);
    for (int i = 0; i < 256; i++) { uint8_t c[4] = { i, i, i, 0 }; fwrite(c, 1, 4, f); }
    uint8_t *row = calloc(stride, 1);
    for (int y = h - 1; y >= 0; y--) {
        for (int x = 0; x < w; x++) row[x] = (uint8_t)gray(x, y, w, h);
        fwrite(row, 1, stride, f);
    }
    free(row);
    fclose(f);
    return PMB_OK;
}

static int write_stl(const char *path)
{
    FILE *f = fopen(path, "w");
    if (!f) return PMB_WRITE_IMAGE_FAILED;
    static const float v[4][3] = { {0, 0, 0}, {10, 0, 0}, {0, 10, 0}, {0, 0, 10} };
    static const int t[4][3] = { {0, 2, 1}, {0, 1, 3}, {0, 3, 2}, {1, 2, 3} };
    fprintf(f, "solid model\n");
    for (int i = 0; i < 4; i++) {
        fprintf(f, " facet normal 0 0 0\n  outer loop\n");
        for (int j = 0; j < 3; j++) fprintf(f, "   vertex %g %g %g\n", v[t[i][j]][0], v[t[i][j]][1], v[t[i][j]][2]);
        fprintf(f, "  endloop\n endfacet\n");
    }
    fprintf(f, "endsolid model\n");
    fclose(f);
    return PMB_OK;
}

static void element(FILE *f, uint16_t group, uint16_t elem, const char *vr, const void *value, uint32_t length)
{
    static const uint8_t zero = 0;
    uint32_t padded = length + (length & 1);
    fwrite(&group, 2, 1, f);
    fwrite(&elem, 2, 1, f);
    fwrite(vr, 1, 2, f);
    if (vr[0] == 'O') { uint16_t reserved = 0; fwrite(&reserved, 2, 1, f); fwrite(&padded, 4, 1, f); }
    else { uint16_t l = (uint16_t)padded; fwrite(&l, 2, 1, f); }
    fwrite(value, 1, length, f);
    if (length & 1) fwrite(vr[1] == 'I' ? &zero : (const uint8_t *)" ", 1, 1, f);
}

static void text(FILE *f, uint16_t group, uint16_t elem, const char *vr, const char *value) { element(f, group, elem, vr, value, strlen(value)); }

static void ushort_element(FILE *f, uint16_t group, uint16_t elem, uint16_t value) { element(f, group, elem, "US", &value, 2); }

/* A 64 x 64 x 32 CT volume as one multi-frame DICOM file, explicit VR little endian. */
static int write_dicom(const char *path, const char *patient_id, int image_id)
{
    enum { SIZE = 64, FRAMES = 32 };
    char uid[64], meta[256];
    FILE *f = fopen(path, "wb");
    if (!f) return PMB_WRITE_IMAGE_FAILED;
    snprintf(uid, sizeof uid, "2.25.%d%ld", image_id, (long)time(NULL));
    FILE *m = fmemopen(meta, sizeof meta, "wb");
    element(m, 0x0002, 0x0001, "OB", "\0\1", 2);
    text(m, 0x0002, 0x0002, "UI", "1.2.840.10008.5.1.4.1.1.2");
    text(m, 0x0002, 0x0003, "UI", uid);
    text(m, 0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1");
    uint32_t meta_length = (uint32_t)ftell(m);
    fclose(m);
    static const uint8_t preamble[128];
    fwrite(preamble, 1, 128, f);
    fwrite("DICM", 1, 4, f);
    element(f, 0x0002, 0x0000, "UL", &meta_length, 4);
    fwrite(meta, 1, meta_length, f);
    text(f, 0x0008, 0x0016, "UI", "1.2.840.10008.5.1.4.1.1.2");
    text(f, 0x0008, 0x0018, "UI", uid);
    text(f, 0x0008, 0x0060, "CS", "CT");
    text(f, 0x0008, 0x1090, "LO", "Stand-in CBCT");
    text(f, 0x0010, 0x0010, "PN", patient_id);
    text(f, 0x0010, 0x0020, "LO", patient_id);
    ushort_element(f, 0x0028, 0x0002, 1);
    text(f, 0x0028, 0x0004, "CS", "MONOCHROME2");
    text(f, 0x0028, 0x0008, "IS", "32");
    ushort_element(f, 0x0028, 0x0010, SIZE);
    ushort_element(f, 0x0028, 0x0011, SIZE);
    text(f, 0x0028, 0x0030, "DS", "0.25\\0.25");
    ushort_element(f, 0x0028, 0x0100, 16);
    ushort_element(f, 0x0028, 0x0101, 16);
    ushort_element(f, 0x0028, 0x0102, 15);
    ushort_element(f, 0x0028, 0x0103, 0);
    uint16_t *pixels = malloc(SIZE * SIZE * FRAMES * 2);
    for (int z = 0; z < FRAMES; z++)
        for (int y = 0; y < SIZE; y++)
            for (int x = 0; x < SIZE; x++) pixels[(z * SIZE + y) * SIZE + x] = (uint16_t)(gray(x, y + z, SIZE, SIZE + FRAMES) * 257);
    element(f, 0x7FE0, 0x0010, "OW", pixels, SIZE * SIZE * FRAMES * 2);
    free(pixels);
    fclose(f);
    return PMB_OK;
}

uint64_t DxStart(void) { return running() ? PMB_OK : PMB_DX_NOT_RUNNING; }

short DxExit(void) { selected = NULL; pending_type = 0; return PMB_OK; }

typedef struct { short nImageCount; } ImageCount;

short DxSelectPatient_Ext(const char *id, ImageCount *count)
{
    if (!running()) return PMB_DX_NOT_RUNNING;
    take_pending_image();
    Patient *patient = find(id);
    if (!patient) return PMB_PATIENT_NOT_FOUND;
    if (patient != selected) pending_type = 0;
    selected = patient;
    count->nImageCount = (short)patient->count;
    return PMB_OK;
}

short DxInsertPatientW(const char *id, const uint16_t *family, const uint16_t *first, const char *birth, const uint16_t *doctor)
{
    char key[64];
    if (!running()) return PMB_DX_NOT_RUNNING;
    copy_ascii(key, id, sizeof key);
    if (find(key) || patient_count == MAX_PATIENTS) return PMB_INVALID;
    selected = &patients[patient_count++];
    strcpy(selected->id, key);
    return PMB_OK;
}

short DxUpdatePatientW(const char *id, const uint16_t *family, const uint16_t *first, const char *birth, const uint16_t *doctor)
{
    char key[64];
    if (!running()) return PMB_DX_NOT_RUNNING;
    copy_ascii(key, id, sizeof key);
    return find(key) ? PMB_OK : PMB_PATIENT_NOT_FOUND;
}

short DxDeselectPatient(void) { selected = NULL; return PMB_OK; }

short DxSetWindowPlacement(uint32_t placement) { return running() ? PMB_OK : PMB_DX_NOT_RUNNING; }

short DxSelectRmxModule(int module)
{
    if (!running()) return PMB_DX_NOT_RUNNING;
    if (!selected) return PMB_PATIENT_NOT_FOUND;
    pending_type = module == 5 ? 7 : module == 7 ? 8 : 2;
    pending_at = now() + 2;
    return PMB_OK;
}

short DxInquireImage(short index, int32_t *params, int16_t *toothMask)
{
    if (!selected || index < 0 || index >= selected->count) return PMB_INVALID;
    memset(params, 0, 20 * sizeof *params);
    memset(toothMask, 0, 33 * sizeof *toothMask);
    params[1] = selected->images[index].type;
    params[10] = selected->images[index].id;
    toothMask[8] = toothMask[9] = 1;
    return PMB_OK;
}

short DxGetOverviewImageByID(int imageId, short format, const char *fileName)
{
    char path[4096];
    if (!find_image(imageId)) return PMB_INVALID;
    copy_ascii(path, fileName, sizeof path);
    return write_bmp(path, 800, 600);
}

short DxGetImageByID(int imageId, short convertTo8bit, short enhance, short format, const char *fileName)
{
    char path[4096];
    Image *image = find_image(imageId);
    if (!image) return PMB_INVALID;
    copy_ascii(path, fileName, sizeof path);
    if (image->type == 7) return write_dicom(path, selected ? selected->id : "", imageId);
    if (image->type == 8) return write_stl(path);
    return write_bmp(path, 1000, 1400);
}

short DxOpenImage(short index, int imageId) { return !running() ? PMB_DX_NOT_RUNNING : find_image(imageId) ? PMB_OK : PMB_INVALID; }
