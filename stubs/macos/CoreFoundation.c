/* Substitut de CoreFoundation.framework (macOS) per a Linux: CFRelease allibera els
 * esdeveniments que crea el substitut de CoreGraphics. */
#include <stdlib.h>

void CFRelease(void *obj) { free(obj); }
