/* Stand-in for macOS ApplicationServices: the accessibility check. This machine has no
   accessibility permission to ask for, so the process always counts as trusted. */
#include <stdio.h>

int AXIsProcessTrustedWithOptions(void *options)
{
    (void)options;
    fprintf(stderr, "accessibility: process is trusted\n");
    return 1;
}
