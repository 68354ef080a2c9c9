/* Stand-in for the two kernel32.dll locale calls that SnmpServer makes, which Mono lacks.
   The system default locale is the POSIX one (LC_ALL, else LANG). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int GetSystemDefaultLCID(void)
{
    const char *name = getenv("LC_ALL");
    if (name == NULL || *name == '\0')
        name = getenv("LANG");
    if (name == NULL)
        return 0x0409;
    if (strncmp(name, "ja_JP", 5) == 0) return 0x0411;
    if (strncmp(name, "ko_KR", 5) == 0) return 0x0412;
    if (strncmp(name, "zh_CN", 5) == 0) return 0x0804;
    if (strncmp(name, "zh_TW", 5) == 0) return 0x0404;
    return 0x0409;
}

/* Only LCTYPE 4100, the default ANSI code page, is answered. */
int GetLocaleInfo(int locale, int lcType, char *data, int size)
{
    int codePage;
    int written;
    if (lcType != 4100)
        return 0;
    switch (locale)
    {
    case 0x0411: codePage = 932; break;
    case 0x0412: codePage = 949; break;
    case 0x0804: codePage = 936; break;
    case 0x0404: codePage = 950; break;
    default: codePage = 1252; break;
    }
    written = snprintf(data, size, "%d", codePage);
    return (written < 0 || written >= size) ? 0 : written + 1;
}
