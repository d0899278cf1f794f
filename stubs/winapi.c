/* Stand-in for the two Windows calls that the launcher declares, so that it runs under Mono on
   Linux: kernel32's MoveFileEx and user32's FlashWindowEx. The dllmap in
   "OutRun Online Arcade.exe.config" points Mono at this library; Windows ignores that file.
   Built by src/Portable/Portable.csproj with gcc into libwinapi.so beside the exe. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

/* The names come as UTF-16 (CharSet.Unicode); the file system takes UTF-8. */
static char *utf8(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* Flag 1 (replace existing) lets an existing target be replaced; without it an existing target
   fails. Nonzero on success; on failure errno is left for SetLastError. */
int MoveFileEx(const uint16_t *from, const uint16_t *to, uint32_t flags) {
    char *a = utf8(from), *b = utf8(to);
    struct stat st;
    int ok = 0, error;
    if (!a || !b) errno = ENOMEM;
    else if (!(flags & 1) && lstat(b, &st) == 0) errno = EEXIST;
    else ok = rename(a, b) == 0;
    error = errno;
    free(a); free(b);
    errno = error;
    return ok;
}

/* There is no taskbar to flash here. */
int FlashWindowEx(void *info) { (void)info; return 0; }
