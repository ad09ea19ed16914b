/*
 * Stands in for cawsc2.exe, the tool (in the antivirus folder) through which WscSubFeature reports
 * the antivirus state to the Windows Security Center, which exists only on Windows.
 * Build: gcc -O2 -o cawsc2.exe stubs/cawsc2/cawsc2.c   (placed in the antivirus folder)
 *
 * Calls it takes (switches start with '/'):
 *   /updatestatus /AVPlus /<On|Off|Snooze|Expired> [/<up to date: true|false>] /<version> /<suite>
 *   /NotifyNearExpiry /AVPlus /<days>
 *   /UpdateScanSubStatus|/UpdateUpdateSubStatus|/UpdateSettingsSubStatus /AVPlus /<status> /<suite>
 * What it does: keeps the security center's view of the product, one line per command
 * ("<command>=<values>"), in the state file WSC_STATE_FILE (default $TMPDIR/wsc-state.txt), replacing
 * the line of the same command, and prints the new line. Exit code 0, or 1 for a call it does not know.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 64
#define LINE_SIZE 1024

static const char *known[] = { "updatestatus", "NotifyNearExpiry", "UpdateScanSubStatus",
                               "UpdateUpdateSubStatus", "UpdateSettingsSubStatus" };

static const char *strip(const char *arg)
{
    return arg[0] == '/' ? arg + 1 : arg;
}

int main(int argc, char **argv)
{
    char path[LINE_SIZE], line[LINE_SIZE], lines[MAX_LINES][LINE_SIZE];
    const char *file = getenv("WSC_STATE_FILE");
    const char *tmp = getenv("TMPDIR");
    const char *command;
    size_t i, count = 0, k;
    int found = 0;
    FILE *f;

    if (argc < 3)
    {
        fprintf(stderr, "usage: cawsc2 /<command> /AVPlus /<values>...\n");
        return 1;
    }

    command = strip(argv[1]);
    for (k = 0; k < sizeof(known) / sizeof(known[0]); k++)
        if (strcasecmp(command, known[k]) == 0)
            found = 1;
    if (!found)
    {
        fprintf(stderr, "cawsc2: unknown command %s\n", argv[1]);
        return 1;
    }

    /* the new line: command=product values... */
    snprintf(line, sizeof(line), "%s=%s", command, strip(argv[2]));
    for (i = 3; i < (size_t)argc; i++)
    {
        strncat(line, " ", sizeof(line) - strlen(line) - 1);
        strncat(line, strip(argv[i]), sizeof(line) - strlen(line) - 1);
    }

    if (file != NULL && file[0] != '\0')
        snprintf(path, sizeof(path), "%s", file);
    else
        snprintf(path, sizeof(path), "%s/wsc-state.txt", (tmp != NULL && tmp[0] != '\0') ? tmp : "/tmp");

    /* keep the other commands' lines */
    f = fopen(path, "r");
    if (f != NULL)
    {
        char prefix[LINE_SIZE];
        snprintf(prefix, sizeof(prefix), "%s=", command);
        while (count < MAX_LINES && fgets(lines[count], LINE_SIZE, f) != NULL)
        {
            lines[count][strcspn(lines[count], "\r\n")] = '\0';
            if (lines[count][0] != '\0' && strncasecmp(lines[count], prefix, strlen(prefix)) != 0)
                count++;
        }
        fclose(f);
    }

    f = fopen(path, "w");
    if (f == NULL)
    {
        perror(path);
        return 1;
    }
    for (i = 0; i < count; i++)
        fprintf(f, "%s\n", lines[i]);
    fprintf(f, "%s\n", line);
    fclose(f);

    printf("%s\n", line);
    return 0;
}
