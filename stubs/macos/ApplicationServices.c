/* Substitut d'ApplicationServices.framework (macOS) per a Linux: permís d'accessibilitat,
 * concedit només quan MACOS_STANDIN_PERMISSIONS=granted. */
#include <stdlib.h>
#include <string.h>

unsigned char AXIsProcessTrustedWithOptions(void *options)
{
    (void)options;
    const char *p = getenv("MACOS_STANDIN_PERMISSIONS");
    return p != NULL && strcmp(p, "granted") == 0;
}
