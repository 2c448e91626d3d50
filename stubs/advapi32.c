/* Stand-in for the Windows credential store (advapi32.dll CredRead, CredWrite, CredDelete,
 * CredFree; Linux only). Each generic credential's blob is kept in a file named after its target
 * in the folder ADVAPI32_STUB_DIR (default ~/.local/share/lanvavel-credentials). A missing one
 * fails with ERROR_NOT_FOUND (1168) through errno, which Mono reads as the last Win32 error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    uint32_t flags, type;
    uint16_t *target, *comment;
    uint32_t written_low, written_high;
    uint32_t blob_size;
    uint8_t *blob;
    uint32_t persist, attribute_count;
    void *attributes;
    uint16_t *alias, *user;
} credential;

static void path_for(const uint16_t *target, char *path, size_t size)
{
    const char *dir = getenv("ADVAPI32_STUB_DIR"), *home = getenv("HOME");
    char base[512];
    size_t n = 0;
    if (dir) snprintf(base, sizeof base, "%s", dir);
    else snprintf(base, sizeof base, "%s/.local/share/lanvavel-credentials", home ? home : "/tmp");
    mkdir(base, 0700);
    n = (size_t)snprintf(path, size, "%s/", base);
    for (; target && *target && n < size - 1; target++) {
        char c = (char)*target;
        path[n++] = (*target < 128 && (c == '-' || c == '.' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) ? c : '_';
    }
    path[n] = 0;
}

int CredRead(const uint16_t *target, uint32_t type, uint32_t flags, credential **out)
{
    char path[1024];
    FILE *file;
    long size;
    credential *result;
    path_for(target, path, sizeof path);
    if (!(file = fopen(path, "rb"))) { errno = 1168; return 0; }
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    result = calloc(1, sizeof *result + (size_t)size);
    result->type = type;
    result->blob = (uint8_t *)(result + 1);
    result->blob_size = (uint32_t)fread(result->blob, 1, (size_t)size, file);
    fclose(file);
    *out = result;
    return 1;
}

int CredWrite(const credential *value, uint32_t flags)
{
    char path[1024];
    FILE *file;
    path_for(value->target, path, sizeof path);
    if (!(file = fopen(path, "wb"))) return 0;
    fwrite(value->blob, 1, value->blob_size, file);
    fclose(file);
    chmod(path, 0600);
    return 1;
}

int CredDelete(const uint16_t *target, uint32_t type, uint32_t flags)
{
    char path[1024];
    path_for(target, path, sizeof path);
    if (remove(path) != 0) { errno = 1168; return 0; }
    return 1;
}

void CredFree(void *value) { free(value); }
