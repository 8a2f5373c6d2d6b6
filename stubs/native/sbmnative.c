/*
 * Stand-in (stubs/native): the Windows calls that the project makes through DllImport and that
 * Linux lacks (kernel32 CopyFileEx and MoveFileWithProgress, Shlwapi StrFormatByteSize), doing
 * their work here. Mono loads libsbmnative.so in their place through the dllmap entries in the
 * callers' .dll.config files. Strings come in as UTF-16 (CharSet.Unicode); a failure leaves a
 * Windows error code where Marshal.GetLastWin32Error reads it.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint32_t (*progress_routine)(int64_t total, int64_t transferred, int64_t stream_size,
    int64_t stream_transferred, uint32_t stream_number, uint32_t reason, void *src, void *dst, void *data);

enum { CHUNK_FINISHED = 0, STREAM_SWITCH = 1 };
enum { PROGRESS_CONTINUE = 0, PROGRESS_CANCEL = 1, PROGRESS_STOP = 2, PROGRESS_QUIET = 3 };
enum { COPY_FILE_FAIL_IF_EXISTS = 1, MOVEFILE_REPLACE_EXISTING = 1, MOVEFILE_COPY_ALLOWED = 2, MOVEFILE_WRITE_THROUGH = 8 };
enum { ERROR_REQUEST_ABORTED = 1235 };

/* UTF-16 to a newly allocated UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* The Windows error code that stands for an errno value. */
static int win_error(int e)
{
    switch (e) {
    case ENOENT: return 2;                       /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;                      /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: case EISDIR: return 5; /* ERROR_ACCESS_DENIED */
    case EXDEV: return 17;                       /* ERROR_NOT_SAME_DEVICE */
    case EEXIST: return 80;                      /* ERROR_FILE_EXISTS */
    case ENOSPC: return 112;                     /* ERROR_DISK_FULL */
    default: return e;
    }
}

/* Copies src to dst in chunks, calling back as CopyFileEx does; returns 0 or a Windows error. */
static int copy_file(const char *src, const char *dst, progress_routine progress, void *data,
    volatile int32_t *cancel, int fail_if_exists)
{
    int in = open(src, O_RDONLY), out = -1, err = 0, quiet = 0;
    char *buf = malloc(1 << 20);
    struct stat st;
    if (in < 0 || fstat(in, &st) != 0) { err = win_error(errno); goto done; }
    out = open(dst, O_WRONLY | O_CREAT | O_TRUNC | (fail_if_exists ? O_EXCL : 0), st.st_mode & 0777);
    if (out < 0) { err = win_error(errno); goto done; }

    int64_t done_bytes = 0;
    uint32_t reason = STREAM_SWITCH;
    for (;;) {
        if (progress && !quiet) {
            uint32_t action = progress(st.st_size, done_bytes, st.st_size, done_bytes, 1, reason,
                (void *)(intptr_t)in, (void *)(intptr_t)out, data);
            if (action == PROGRESS_CANCEL || action == PROGRESS_STOP) { err = ERROR_REQUEST_ABORTED; break; }
            quiet = action == PROGRESS_QUIET;
        }
        if (cancel && *cancel) { err = ERROR_REQUEST_ABORTED; break; }
        if (reason == CHUNK_FINISHED && done_bytes >= st.st_size) break;
        reason = CHUNK_FINISHED;
        ssize_t n = read(in, buf, 1 << 20);
        if (n < 0) { err = win_error(errno); break; }
        for (ssize_t w = 0; w < n; ) {
            ssize_t k = write(out, buf + w, n - w);
            if (k < 0) { err = win_error(errno); goto done; }
            w += k;
        }
        done_bytes += n;
        if (n == 0) st.st_size = done_bytes;
    }
    if (!err) {
        /* CopyFileEx keeps the source's last write time. */
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        futimens(out, times);
    }
done:
    free(buf);
    if (in >= 0) close(in);
    if (out >= 0 && close(out) != 0 && !err) err = win_error(errno);
    if (err && out >= 0) unlink(dst);
    return err;
}

int32_t CopyFileEx(const uint16_t *existing, const uint16_t *target, progress_routine progress,
    void *data, int32_t *cancel, uint32_t flags)
{
    char *src = utf8(existing), *dst = utf8(target);
    int err = copy_file(src, dst, progress, data, cancel, flags & COPY_FILE_FAIL_IF_EXISTS);
    free(src);
    free(dst);
    errno = err;
    return err == 0;
}

int32_t MoveFileWithProgress(const uint16_t *existing, const uint16_t *target, progress_routine progress,
    void *data, uint32_t flags)
{
    char *src = utf8(existing), *dst = utf8(target);
    int err = 0;
    struct stat st;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(dst, &st) == 0)
        err = 183;                               /* ERROR_ALREADY_EXISTS */
    else if (rename(src, dst) != 0) {
        err = win_error(errno);
        /* Across volumes a move is a copy and a delete, and only when the caller allows it. */
        if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED)) {
            err = copy_file(src, dst, progress, data, NULL, 0);
            if (!err && unlink(src) != 0) err = win_error(errno);
        }
    }
    free(src);
    free(dst);
    errno = err;
    return err == 0;
}

/* Writes e.g. "532 bytes", "1.45 KB", "12.3 MB" or "123 GB" (three figures, cut not rounded). */
int64_t StrFormatByteSize(int64_t size, uint16_t *buffer, int32_t length)
{
    static const char *units[] = { "KB", "MB", "GB", "TB", "PB", "EB" };
    char text[32];
    if (size < 1024)
        snprintf(text, sizeof text, "%lld bytes", (long long)size);
    else {
        double value = size / 1024.0;
        int unit = 0;
        while (value >= 1024 && unit < 5) { value /= 1024; unit++; }
        int decimals = value < 10 ? 2 : value < 100 ? 1 : 0;
        double scale = decimals == 2 ? 100 : decimals == 1 ? 10 : 1;
        snprintf(text, sizeof text, "%.*f %s", decimals, (int64_t)(value * scale) / scale, units[unit]);
    }
    int i = 0;
    for (; text[i] && i < length - 1; i++) buffer[i] = (uint16_t)text[i];
    if (length > 0) buffer[i] = 0;
    return (int64_t)(intptr_t)buffer;
}
