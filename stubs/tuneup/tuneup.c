/*
 * Stands in for the native tune-up engine tuneup.dll (TuneupBase imports CreateClient, DestroyClient,
 * Scan, Clean and CancelScan from ..\Tuneup\tuneup.dll), which exists only on Windows.
 * Build: gcc -shared -fPIC -O2 -o libtuneupstub.so stubs/tuneup/tuneup.c
 * Mono:  beside Jalvivik.Core.dll, Jalvivik.Core.dll.config maps it:
 *        <dllmap dll="..\Tuneup\tuneup.dll" target="libtuneupstub.so" />
 *
 * What it does: a client is a small record with a cancel flag. Scan walks the junk folder
 * (TUNEUP_JUNK_DIR, default $TMPDIR/tuneup-junk or /tmp/tuneup-junk) and counts its files and bytes;
 * Clean deletes the files found there. Both block like the engine does, stop early and return FALSE
 * when CancelScan was called for the client, and return TRUE (1) when the walk completed.
 * The session token, channel id and properties arguments are accepted and not read.
 */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    volatile int cancelled;
    long long files;
    long long bytes;
} tuneup_client;

static void junk_dir(char *path, size_t size)
{
    const char *dir = getenv("TUNEUP_JUNK_DIR");
    const char *tmp = getenv("TMPDIR");
    if (dir != NULL && dir[0] != '\0')
        snprintf(path, size, "%s", dir);
    else
        snprintf(path, size, "%s/tuneup-junk", (tmp != NULL && tmp[0] != '\0') ? tmp : "/tmp");
}

/* Walks dir recursively; counts regular files and their sizes, deleting them when clean is set.
   Returns 0 when cancelled. */
static int walk(tuneup_client *client, const char *dir, int clean)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    if (d == NULL)
        return 1; /* nothing to tune up */

    while ((e = readdir(d)) != NULL)
    {
        char path[PATH_MAX];
        struct stat st;

        if (client->cancelled)
        {
            closedir(d);
            return 0;
        }
        if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
            continue;

        snprintf(path, sizeof(path), "%s/%s", dir, e->d_name);
        if (lstat(path, &st) != 0)
            continue;

        if (S_ISDIR(st.st_mode))
        {
            if (!walk(client, path, clean))
            {
                closedir(d);
                return 0;
            }
        }
        else if (S_ISREG(st.st_mode))
        {
            if (clean && unlink(path) != 0)
                continue;
            client->files++;
            client->bytes += (long long)st.st_size;
        }
    }

    closedir(d);
    return 1;
}

static int run(void *handle, int clean)
{
    tuneup_client *client = (tuneup_client *)handle;
    char dir[PATH_MAX];
    if (client == NULL)
        return 0;

    client->cancelled = 0;
    client->files = 0;
    client->bytes = 0;
    junk_dir(dir, sizeof(dir));
    return walk(client, dir, clean);
}

void *CreateClient(void)
{
    return calloc(1, sizeof(tuneup_client));
}

int DestroyClient(void *handle)
{
    if (handle == NULL)
        return 0;
    free(handle);
    return 1;
}

int Scan(void *handle, void *sessionToken, void *channelID, int scanType, int standAlone, void *propertiesFile)
{
    (void)sessionToken; (void)channelID; (void)scanType; (void)standAlone; (void)propertiesFile;
    return run(handle, 0);
}

int Clean(void *handle, void *sessionToken, void *channelID, int scanType, int standAlone, void *propertiesFile)
{
    (void)sessionToken; (void)channelID; (void)scanType; (void)standAlone; (void)propertiesFile;
    return run(handle, 1);
}

int CancelScan(void *handle, void *channelID)
{
    (void)channelID;
    if (handle == NULL)
        return 0;
    ((tuneup_client *)handle)->cancelled = 1;
    return 1;
}
