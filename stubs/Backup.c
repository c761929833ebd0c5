/*
 * Stand-in for the backup engine's service program: a process named Backup that stays up
 * until it is ended. The engine's work is done by the stand-in core (OLCoreWrapper.c).
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
