/* Stand-in, not Windows' user32: the one call the Updater makes, MessageBox, for Linux. It writes
   the caption and text to stderr as UTF-8 and answers OK (1) at once, as if the user had clicked it. */
#include <stdint.h>
#include <stdio.h>

static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBox(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)owner; (void)type;
    fputs("[MessageBox] ", stderr);
    put_utf16(caption);
    fputc('\n', stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
