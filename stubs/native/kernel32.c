/*
 * Stand-in for the kernel32.dll calls the agent's device code makes: LoadLibrary(Ex),
 * GetProcAddress and FreeLibrary on dlopen/dlsym/dlclose, and GlobalLock/GlobalUnlock for global
 * memory handles, which here are plain pointers (Marshal.AllocHGlobal). The other kernel32 calls
 * stay missing (EntryPointNotFoundException), which their callers catch.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* The names come as UTF-16 (CharSet.Unicode); library paths here are ASCII. */
void *LoadLibraryEx(const uint16_t *fileName, void *file, uint32_t flags)
{
    size_t length = 0;
    (void)file; (void)flags;
    while (fileName[length]) length++;
    char *path = malloc(length + 1);
    for (size_t i = 0; i <= length; i++) path[i] = (char)fileName[i];
    void *module = dlopen(path, RTLD_NOW);
    free(path);
    return module;
}

void *LoadLibrary(const uint16_t *fileName) { return LoadLibraryEx(fileName, NULL, 0); }

void *GetProcAddress(void *module, const char *procName) { return dlsym(module, procName); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }

void *GlobalLock(void *memory) { return memory; }

/* No lock count is kept, so every unlock leaves the memory unlocked (FALSE, as Windows then says). */
int GlobalUnlock(void *memory) { (void)memory; return 0; }
