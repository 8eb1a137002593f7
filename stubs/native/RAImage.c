/*
 * Stand-in for RAImage.dll, the library the CS Imaging bridge reads image files with. It reads the files of the
 * CS Imaging stand-in (stubs/Bridges/BridgePrograms): "RAI1", int32 image type, 64 bytes of ASCII teeth numbers, then
 * a packed DIB. RALoadImage gives the type and teeth (UTF-16) and fails on any other file; RAConvertToHGlobal returns
 * a copy of the DIB (malloc'd, never freed, as the caller never frees the global memory either).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t type; uint16_t teeth[64]; } ImageInfo;

/* Reads the whole file named by a UTF-16 path; NULL unless it is a stand-in image. */
static unsigned char *load(const uint16_t *name, long *size)
{
    char path[4096];
    size_t n = 0;
    for (; *name && n + 4 < sizeof path; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else { path[n++] = (char)(0xF0 | c >> 18); path[n++] = (char)(0x80 | (c >> 12 & 0x3F)); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[n] = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *data = *size > 72 + 40 ? malloc(*size) : NULL;
    if (data && (fread(data, 1, *size, f) != (size_t)*size || memcmp(data, "RAI1", 4) != 0)) { free(data); data = NULL; }
    fclose(f);
    return data;
}

int RALoadImage(const uint16_t *fileName, ImageInfo *info)
{
    long size;
    unsigned char *data = load(fileName, &size);
    if (!data) return 0;
    memcpy(&info->type, data + 4, 4);
    memset(info->teeth, 0, sizeof info->teeth);
    for (int i = 0; i < 63 && data[8 + i]; i++) info->teeth[i] = data[8 + i];
    free(data);
    return 1;
}

void *RAConvertToHGlobal(const uint16_t *fileName, int subFileType)
{
    long size;
    unsigned char *data = load(fileName, &size);
    if (!data) return NULL;
    memmove(data, data + 72, size - 72);
    return data;
}
