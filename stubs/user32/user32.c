/*
 * Stand-in for Windows' user32.dll MessageBoxW, for the Windows starter (src/LauncherStub) off Windows.
 * Built by LauncherStub.csproj with gcc as "user32.dll" beside the starter, where its DllImport finds it.
 * It prints the caption and the text (UTF-16 from CharSet.Unicode, written out as UTF-8) and returns as the
 * OK button would (IDOK).
 */
#include <stdint.h>
#include <stdio.h>

#define IDOK 1

static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            putchar((int)c);
        } else if (c < 0x800) {
            putchar(0xC0 | (c >> 6));
            putchar(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            putchar(0xE0 | (c >> 12));
            putchar(0x80 | ((c >> 6) & 0x3F));
            putchar(0x80 | (c & 0x3F));
        } else {
            putchar(0xF0 | (c >> 18));
            putchar(0x80 | ((c >> 12) & 0x3F));
            putchar(0x80 | ((c >> 6) & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
    }
}

int MessageBoxW(void *hWnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)hWnd;
    printf("[MessageBoxW type=0x%X] ", type);
    put_utf16(caption);
    putchar('\n');
    put_utf16(text);
    putchar('\n');
    fflush(stdout);
    return IDOK;
}
