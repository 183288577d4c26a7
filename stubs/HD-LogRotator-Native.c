/* Stand-in for the hypervisor's native library HD-LogRotator-Native.dll. No hypervisor runs
   here, so it only says that the hypervisor was asked to reopen its log. */
#include <stdio.h>

int HypervisorReopenLog(void)
{
    printf("Hypervisor asked to reopen its log\n");
    fflush(stdout);
    return 1;
}
