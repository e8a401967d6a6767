/* Stand-in for the few Windows API functions that DropboxIgnore's Native class imports
 * (kernel32, user32, shell32), so that the program runs under Mono on Linux.
 * Built by gcc into libkernel32.so, libuser32.so and libshell32.so (see the Makefile).
 *
 * kernel32: the alternate data stream "<path>:<stream>" is kept as the extended attribute
 * "user.<stream>" of <path>, where Dropbox on Linux keeps its "com.dropbox.ignored" mark.
 * A handle points to a zeroed block (Mono reads it as its own handle record of type "unused"
 * and leaves it alone) followed by the stream's path; no file stays open between calls.
 * GetLastWin32Error reads errno under Mono, so errno is set to the Windows error code.
 * user32: SetProcessDPIAware and DestroyIcon succeed. shell32: SHGetFileInfoW gives no icon. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/xattr.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define CREATE_ALWAYS 2

struct stream {
    char mono_record[128];      /* zeroed: what Mono takes for its own handle record */
    char path[4096];
    char attr[256];
    size_t offset;
};

/* one handle a thread: DbxIgnore uses a handle and releases it before the next call */
static __thread struct stream current;

static int win_error(int e)
{
    switch (e) {
    case ENOENT: case ENODATA: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    default: return ERROR_INVALID_PARAMETER;
    }
}

static int fail(void)
{
    errno = win_error(errno);
    return 0;
}

/* "\\?\C:\a:stream" or "\\?\UNC\srv\a:stream" (UTF-16) -> path "C:\a" or "\\srv\a", attribute "user.stream" */
static int split(const uint16_t *w, struct stream *s)
{
    char buf[sizeof s->path];
    size_t n = 0;
    for (; *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (n + 4 >= sizeof buf) return 0;
        if (c < 0x80) buf[n++] = (char)c;
        else if (c < 0x800) { buf[n++] = 0xC0 | c >> 6; buf[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { buf[n++] = 0xE0 | c >> 12; buf[n++] = 0x80 | (c >> 6 & 0x3F); buf[n++] = 0x80 | (c & 0x3F); }
        else { buf[n++] = 0xF0 | c >> 18; buf[n++] = 0x80 | (c >> 12 & 0x3F); buf[n++] = 0x80 | (c >> 6 & 0x3F); buf[n++] = 0x80 | (c & 0x3F); }
    }
    buf[n] = 0;
    const char *p = buf;
    memset(s, 0, sizeof *s);
    if (strncmp(p, "\\\\?\\UNC\\", 8) == 0) { p += 6; strcpy(s->path, "\\"); }
    else if (strncmp(p, "\\\\?\\", 4) == 0) p += 4;
    const char *colon = strrchr(p, ':');
    if (colon == NULL || colon == p || strlen(colon + 1) + 6 > sizeof s->attr) return 0;
    strncat(s->path, p, colon - p);
    strcpy(s->attr, "user.");
    strcat(s->attr, colon + 1);
    return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    struct stream *s = &current;
    if (!split(name, s)) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
    int ok = disposition == CREATE_ALWAYS
        ? setxattr(s->path, s->attr, "", 0, 0) == 0
        : getxattr(s->path, s->attr, NULL, 0) >= 0;
    if (!ok) { fail(); return INVALID_HANDLE; }
    return s;
}

int ReadFile(struct stream *s, uint8_t *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    *read = 0;
    ssize_t len = getxattr(s->path, s->attr, NULL, 0);
    if (len < 0) return fail();
    char *data = malloc(len + 1);
    len = getxattr(s->path, s->attr, data, len);
    if (len < 0) { free(data); return fail(); }
    if ((size_t)len > s->offset) {
        *read = (size_t)len - s->offset < size ? (uint32_t)(len - s->offset) : size;
        memcpy(buffer, data + s->offset, *read);
        s->offset += *read;
    }
    free(data);
    return 1;
}

int WriteFile(struct stream *s, const uint8_t *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    *written = 0;
    if (setxattr(s->path, s->attr, buffer, size, 0) != 0) return fail();
    *written = size;
    return 1;
}

int DeleteFileW(const uint16_t *name)
{
    struct stream s;
    if (!split(name, &s)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return removexattr(s.path, s.attr) == 0 ? 1 : fail();
}

int SetProcessDPIAware(void) { return 1; }

int DestroyIcon(void *icon) { return 1; }

void *SHGetFileInfoW(const uint16_t *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
    memset(info, 0, size);
    return NULL;
}
