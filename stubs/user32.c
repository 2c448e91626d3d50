/* Stand-in for the Windows user32.dll calls the program makes (Linux only). There is no
 * launcher window here: GetClassName names the class in USER32_STUB_CLASS (none when unset), and
 * SendMessageTimeout appends the text of each WM_COPYDATA message as a line to the file named by
 * USER32_STUB_LOG, so launcher messages can be read back. Hotkey registration is accepted. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { intptr_t tag; int32_t bytes; const uint16_t *text; } copy_data;

int SetProcessDPIAware(void) { return 1; }

int GetClassName(void *window, uint16_t *name, int capacity)
{
    const char *cls = getenv("USER32_STUB_CLASS");
    int n = 0;
    if (!window || !cls || capacity <= 0) return 0;
    for (; cls[n] && n < capacity - 1; n++) name[n] = (unsigned char)cls[n];
    name[n] = 0;
    return n;
}

intptr_t SendMessageTimeout(void *window, int message, intptr_t wparam, copy_data *data, int flags, int timeout, intptr_t *result)
{
    const char *path = getenv("USER32_STUB_LOG");
    FILE *log;
    *result = 0;
    if (message != 74 || !data || !path || !(log = fopen(path, "a"))) return 0;
    for (int i = 0; i < data->bytes / 2 && data->text[i]; i++) {
        uint16_t c = data->text[i];
        if (c < 0x80) fputc(c, log);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, log); fputc(0x80 | (c & 63), log); }
        else { fputc(0xE0 | c >> 12, log); fputc(0x80 | (c >> 6 & 63), log); fputc(0x80 | (c & 63), log); }
    }
    fputc('\n', log);
    fclose(log);
    *result = 1;
    return 1;
}

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
