/*
 * Stands in for the Win32 DLL functions that the service calls when it runs under Mono on Linux:
 *   kernel32 AllocConsole          - CommonServiceEntry, /D switch
 *   kernel32 GetSystemPowerStatus  - TaskScheduler PowerState (tasks set DoNotRunOnBatteryPower)
 * Jalvivik.Core.dll.config (beside Jalvivik.Core.dll) maps these calls here with <dllmap>.
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so stubs/win32/win32.c
 */
#include <dirent.h>
#include <stdio.h>
#include <string.h>

/*
 * kernel32 AllocConsole: a Linux process already writes to the terminal or stream it was started
 * with, which serves as its console, so there is nothing to allocate and the call succeeds
 * (TRUE = 1).
 */
int AllocConsole(void)
{
    return 1;
}

typedef struct
{
    unsigned char ACLineStatus;       /* 0 offline, 1 online, 255 unknown */
    unsigned char BatteryFlag;        /* 128 no system battery, 255 unknown */
    unsigned char BatteryLifePercent; /* 0..100, 255 unknown */
    unsigned char SystemStatusFlag;
    int BatteryLifeTime;              /* seconds, -1 unknown */
    int BatteryFullLifeTime;          /* seconds, -1 unknown */
} SYSTEM_POWER_STATUS;

/* Reads the first line of /sys/class/power_supply/<name>/<file> into buf; 0 when it is missing. */
static int read_supply(const char *name, const char *file, char *buf, size_t size)
{
    char path[512];
    FILE *f;
    snprintf(path, sizeof(path), "/sys/class/power_supply/%s/%s", name, file);
    f = fopen(path, "r");
    if (f == NULL)
        return 0;
    if (fgets(buf, (int)size, f) == NULL)
        buf[0] = '\0';
    fclose(f);
    buf[strcspn(buf, "\r\n")] = '\0';
    return 1;
}

/*
 * kernel32 GetSystemPowerStatus from the kernel's power_supply class: on mains power when a
 * "Mains" supply is online; on battery when a battery discharges with no mains online; a machine
 * that has no battery at all runs on mains.
 */
int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    DIR *dir;
    struct dirent *entry;
    char type[64], value[64];
    int mainsOnline = 0, hasBattery = 0, discharging = 0, percent = -1;

    if (status == NULL)
        return 0;

    dir = opendir("/sys/class/power_supply");
    if (dir != NULL)
    {
        while ((entry = readdir(dir)) != NULL)
        {
            if (entry->d_name[0] == '.' || !read_supply(entry->d_name, "type", type, sizeof(type)))
                continue;
            if (strcmp(type, "Mains") == 0)
            {
                if (read_supply(entry->d_name, "online", value, sizeof(value)) && strcmp(value, "1") == 0)
                    mainsOnline = 1;
            }
            else if (strcmp(type, "Battery") == 0)
            {
                hasBattery = 1;
                if (read_supply(entry->d_name, "status", value, sizeof(value)) && strcmp(value, "Discharging") == 0)
                    discharging = 1;
                if (read_supply(entry->d_name, "capacity", value, sizeof(value)))
                    sscanf(value, "%d", &percent);
            }
        }
        closedir(dir);
    }

    if (mainsOnline || !hasBattery)
        status->ACLineStatus = 1;
    else if (discharging)
        status->ACLineStatus = 0;
    else
        status->ACLineStatus = 255;
    status->BatteryFlag = hasBattery ? 255 : 128;
    status->BatteryLifePercent = (percent >= 0 && percent <= 100) ? (unsigned char)percent : 255;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = -1;
    status->BatteryFullLifeTime = -1;
    return 1;
}
