/*
 * Stand-in for kernel32's LoadLibrary/FreeLibrary, mapped in by the add-in's Mono config.
 * LoadLibrary takes a Windows-style path, loads it with dlopen(RTLD_NOW|RTLD_GLOBAL) and gives a
 * small non-zero handle, 0 on failure.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_LIBRARIES 64
static void *libraries[MAX_LIBRARIES + 1];

intptr_t LoadLibrary(const char *name)
{
    char *path = strdup(name);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *library = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    if (!library)
        return 0;
    for (intptr_t handle = 1; handle <= MAX_LIBRARIES; handle++)
        if (!libraries[handle]) {
            libraries[handle] = library;
            return handle;
        }
    dlclose(library);
    return 0;
}

int FreeLibrary(intptr_t handle)
{
    if (handle < 1 || handle > MAX_LIBRARIES || !libraries[handle])
        return 0;
    dlclose(libraries[handle]);
    libraries[handle] = NULL;
    return 1;
}
