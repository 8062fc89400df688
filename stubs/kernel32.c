/* Stand-in for kernel32.dll on Linux: LocalFree, which frees the block that
   CommandLineToArgvW (stubs/shell32.c) returns. */
#include <stdlib.h>

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}
