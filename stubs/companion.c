/* Stand-in for iMusic.exe, the player's companion program: it prints the arguments it was started
   with, then waits until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    for (int i = 1; i < argc; i++)
        printf("%s%s", argv[i], i + 1 < argc ? " " : "\n");
    fflush(stdout);
    for (;;)
        pause();
}
