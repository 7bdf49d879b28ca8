/* Stand-in for BiominiAgent.exe, the program that the "ESI BiominiAgent Service" keeps running (not in this
   repository). Native, so that its process is named after its file: it says that it runs and stays running
   until it is killed. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    printf("BiominiAgent stand-in running, pid %d\n", (int)getpid());
    fflush(stdout);
    for (;;)
        pause();
}
