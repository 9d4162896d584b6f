/*
 * Stand-in for Windows' LCMapStringEx (kernel32.dll), used by ChineseTextConverter.ToSimplified.
 * Built with gcc into libkernel32.so, which Mono loads in place of kernel32.dll on Linux
 * (Mono tries "libkernel32.so" beside the assembly for [DllImport("kernel32.dll")]).
 * A plain stand-in: it maps nothing and hands the text back unchanged (UTF-16, as CharSet.Unicode marshals it).
 *
 * Build: gcc -shared -fPIC -O2 -o libkernel32.so lcmapstring.c
 */
#include <stdint.h>
#include <string.h>

int LCMapStringEx(const uint16_t *locale, uint32_t flags, const uint16_t *src, int cchSrc,
                  uint16_t *dest, int cchDest, void *version, void *reserved, intptr_t sortHandle)
{
    (void)locale; (void)flags; (void)version; (void)reserved; (void)sortHandle;
    if (src == 0) return 0;
    if (cchSrc < 0) {                 /* -1: null-terminated, the count includes the terminator */
        cchSrc = 0;
        while (src[cchSrc] != 0) cchSrc++;
        cchSrc++;
    }
    if (cchDest == 0) return cchSrc;  /* size query */
    if (dest == 0 || cchDest < cchSrc) return 0;
    memcpy(dest, src, (size_t)cchSrc * sizeof(uint16_t));
    return cchSrc;
}
