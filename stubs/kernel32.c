/* Stand-in for Windows' kernel32.dll SetSystemTime, which Linux has not (loaded under Mono with LD_PRELOAD).
   It prints the UTC time it was handed to stderr and returns success; it never changes this machine's clock. */
#include <stdio.h>

typedef struct { unsigned short Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; } SYSTEMTIME;

int SetSystemTime(const SYSTEMTIME *t)
{
    fprintf(stderr, "SetSystemTime %04u-%02u-%02u %02u:%02u:%02u.%03u UTC\n",
            t->Year, t->Month, t->Day, t->Hour, t->Minute, t->Second, t->Milliseconds);
    return 1;
}
