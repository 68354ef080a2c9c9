/* Stand-in for the device maker's native utility BRCUtility.dll: only GetLangcode.
   The device's language is not queried; the code comes from the environment variable
   BRCUTILITY_LANGCODE (0 when unset). */
#include <stdlib.h>

int GetLangcode(const char *ipAddress)
{
    const char *code = getenv("BRCUTILITY_LANGCODE");
    (void)ipAddress;
    return code ? atoi(code) : 0;
}
