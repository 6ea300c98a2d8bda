/*
 * Stand-in for kernel32's LoadLibraryW on Linux (not the Windows library): the core loads its
 * native engine by path through DllImport("kernel32"). This converts the UTF-16 path to UTF-8,
 * dlopens it and returns the handle, or NULL with errno set.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

__attribute__((visibility("default"))) void *LoadLibraryW(const uint16_t *path)
{
    if (path == NULL) { errno = EINVAL; return NULL; }
    size_t n = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1), *o = utf8;
    if (utf8 == NULL) { errno = ENOMEM; return NULL; }
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    void *h = dlopen(utf8, RTLD_NOW);
    if (h == NULL) errno = ENOENT;
    free(utf8);
    return h;
}
