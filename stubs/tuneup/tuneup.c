/*
 * Stands in for the native tune-up engine tuneup.dll (TuneupBase imports CreateClient, DestroyClient,
 * Scan, Clean and CancelScan from ..\Tuneup\tuneup.dll), which exists only on Windows.
 * Build: gcc -shared -fPIC -O2 -o libtuneupstub.so stubs/tuneup/tuneup.c
 * Mono:  beside Jalvivik.Core.dll, Jalvivik.Core.dll.config maps it:
 *        <dllmap dll="..\Tuneup\tuneup.dll" target="libtuneupstub.so" />
 *
 * What it does: a client is a small record with a cancel flag. Scan and Clean take the session token
 * the feature got from the AV engine (an empty token is refused, as outside a session), the channel id
 * (both UTF-16, as TuneupBase marshals them), the scan type and the properties (TuneupProperties, four
 * BOOLs). A tune-up run walks the junk folder (TUNEUP_JUNK_DIR, default $TMPDIR/tuneup-junk or
 * /tmp/tuneup-junk) when scanPerformance is on: Scan counts its files and bytes, Clean deletes them.
 * A vulnerability run (updateVulnerableApps on, or scan type scanInstalledApps) looks for installed
 * software that needs an update: the stand-in has no list of applications and their current versions,
 * so it finds none. Both block like the engine does, stop early and return FALSE when CancelScan was
 * called for the client.
 * When the run completed, the engine reports it for the channel it was given: the report (JSON, as
 * TuneupReporter reads it: scan.recommendations / clean) goes to a file ($TMPDIR/tuneup-<ScanID>.json)
 * and the completed scanner response (Tuneup/ScannerResponse with ScanID, ScanMode, ScanType, Val,
 * ScanStats and ScanReport = that file) to the control center's high queue as SMIPC writes it: one
 * file per packet in <queues>/CntrlCtrShrMemHighQueue (queues: JALVIVIK_SMIPCFolder, default
 * $TMPDIR/Jalvivik.SMIPC), only while the service has that queue open. It returns TRUE (1) once the
 * response is written.
 */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* TuneupScanMode and TuneupScanType values as the packets carry them */
#define SCAN_MODE_SCAN 1
#define SCAN_MODE_CLEAN 2
#define SCAN_TYPE_INSTALLED_APPS 5
#define HIGH_QUEUE "CntrlCtrShrMemHighQueue"

typedef struct
{
    volatile int cancelled;
    long long files;
    long long bytes;
    long long deleted;
} tuneup_client;

/* TuneupProperties */
typedef struct
{
    int scanPerformance;
    int scanSpeed;
    int scanStability;
    int updateVulnerableApps;
} tuneup_properties;

/* A growing text buffer; out of memory leaves it NULL. */
typedef struct
{
    char *data;
    size_t len;
    size_t cap;
} text;

static void add(text *t, const char *fmt, ...)
{
    va_list ap;
    int n;
    if (t->cap == 0)
    {
        t->cap = 1024;
        t->data = calloc(1, t->cap);
    }
    if (t->data == NULL)
        return;
    va_start(ap, fmt);
    n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (t->len + n + 1 > t->cap)
    {
        char *grown;
        while (t->len + n + 1 > t->cap)
            t->cap *= 2;
        grown = realloc(t->data, t->cap);
        if (grown == NULL)
        {
            free(t->data);
            t->data = NULL;
            return;
        }
        t->data = grown;
    }
    va_start(ap, fmt);
    vsnprintf(t->data + t->len, t->cap - t->len, fmt, ap);
    va_end(ap);
    t->len += n;
}

/* Adds s as a JSON string. */
static void add_json(text *t, const char *s)
{
    add(t, "\"");
    for (; *s; s++)
    {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\')
            add(t, "\\%c", c);
        else if (c < 0x20)
            add(t, "\\u%04x", c);
        else
            add(t, "%c", c);
    }
    add(t, "\"");
}

/* One {"Key":..,"Value":..} of a packet's keyvallist. */
static void add_value(text *t, const char *key, const char *value)
{
    add(t, t->len > 0 && t->data != NULL && t->data[t->len - 1] != '[' ? ",{\"Key\":" : "{\"Key\":");
    add_json(t, key);
    add(t, ",\"Value\":");
    add_json(t, value);
    add(t, "}");
}

/* A NUL-terminated UTF-16 string as UTF-8; NULL gives "". */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    while (s != NULL && *s != 0 && n + 5 < size)
    {
        uint32_t c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

static const char *temp_dir(void)
{
    const char *tmp = getenv("TMPDIR");
    return (tmp != NULL && tmp[0] != '\0') ? tmp : "/tmp";
}

static void junk_dir(char *path, size_t size)
{
    const char *dir = getenv("TUNEUP_JUNK_DIR");
    if (dir != NULL && dir[0] != '\0')
        snprintf(path, size, "%s", dir);
    else
        snprintf(path, size, "%s/tuneup-junk", temp_dir());
}

static void queue_dir(char *path, size_t size)
{
    const char *dir = getenv("JALVIVIK_SMIPCFolder");
    if (dir != NULL && dir[0] != '\0')
        snprintf(path, size, "%s/%s", dir, HIGH_QUEUE);
    else
        snprintf(path, size, "%s/Jalvivik.SMIPC/%s", temp_dir(), HIGH_QUEUE);
}

/* A new id for the run, in the form of a GUID. */
static void new_scan_id(char *id, size_t size)
{
    unsigned char b[16];
    FILE *f = fopen("/dev/urandom", "rb");
    size_t i, got = f != NULL ? fread(b, 1, sizeof(b), f) : 0;
    if (f != NULL)
        fclose(f);
    for (i = got; i < sizeof(b); i++)
        b[i] = (unsigned char)(rand() ^ getpid() ^ time(NULL));
    b[6] = (unsigned char)((b[6] & 0x0F) | 0x40);
    b[8] = (unsigned char)((b[8] & 0x3F) | 0x80);
    snprintf(id, size, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

/* Walks dir recursively; counts regular files and their sizes, deleting them when clean is set, and
   lists each file found as a recommendation when found is given. Returns 0 when cancelled. */
static int walk(tuneup_client *client, const char *dir, int clean, text *found)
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
            if (!walk(client, path, clean, found))
            {
                closedir(d);
                return 0;
            }
        }
        else if (S_ISREG(st.st_mode))
        {
            char line[PATH_MAX + 64];
            client->files++;
            client->bytes += (long long)st.st_size;
            if (clean && unlink(path) == 0)
            {
                client->deleted++;
            }
            if (found != NULL)
            {
                snprintf(line, sizeof(line), "%s, %lld bytes", path, (long long)st.st_size);
                add(found, found->data != NULL && found->data[found->len - 1] != '[' ? ",{\"type\":\"JunkFiles\",\"recommendation\":" : "{\"type\":\"JunkFiles\",\"recommendation\":");
                add_json(found, line);
                add(found, "}");
            }
        }
    }

    closedir(d);
    return 1;
}

/* True when a live process has the queue open (a ".owner.<pid>.<id>" file, as SMIPC keeps it). */
static int queue_is_open(const char *queue)
{
    DIR *d = opendir(queue);
    struct dirent *e;
    int open = 0;
    if (d == NULL)
        return 0;
    while (!open && (e = readdir(d)) != NULL)
    {
        if (strncmp(e->d_name, ".owner.", 7) == 0)
        {
            long pid = strtol(e->d_name + 7, NULL, 10);
            open = pid > 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM);
        }
    }
    closedir(d);
    return open;
}

/* Writes one packet to the queue folder as SMIPC does: "<channel>\n<json>" under a temporary name,
   renamed to <ticks>_<pid>_<sequence>.pkt so that packets sort in the order written. */
static int write_packet(const char *channel, const char *json)
{
    static long sequence = 0;
    char queue[PATH_MAX], name[PATH_MAX], temp[PATH_MAX + 8];
    struct timespec now;
    long long ticks;
    FILE *f;
    int ok;

    queue_dir(queue, sizeof(queue));
    if (!queue_is_open(queue))
        return 0;

    clock_gettime(CLOCK_REALTIME, &now);
    ticks = ((long long)now.tv_sec + 62135596800LL) * 10000000LL + now.tv_nsec / 100;
    snprintf(name, sizeof(name), "%s/%019lld_%08d_%012ld.pkt", queue, ticks, (int)getpid(), __sync_add_and_fetch(&sequence, 1));
    snprintf(temp, sizeof(temp), "%s.tmp", name);
    f = fopen(temp, "wb");
    if (f == NULL)
        return 0;
    ok = fprintf(f, "%s\n%s", channel, json) > 0;
    ok = (fclose(f) == 0) && ok;
    if (!ok || rename(temp, name) != 0)
    {
        unlink(temp);
        return 0;
    }
    return 1;
}

/* The report of the run, in the form TuneupReporter reads. */
static void build_report(text *r, tuneup_client *client, int mode, int vulnerability, const char *found)
{
    add(r, "{\"suggestedCategories\":{\"performanceFixes\":\"performance\",\"junkFiles\":\"performance\",\"softwareUpdates\":\"stability\"},");
    add(r, "\"scan\":{\"softwareUpdates\":{\"all\":[]}");
    if (mode == SCAN_MODE_SCAN)
    {
        add(r, ",\"junkFiles\":{\"summary\":{\"numberFound\":%lld,\"bytesFound\":%lld}}", client->files, client->bytes);
        add(r, ",\"recommendations\":{\"registry\":[],\"softwareUpdates\":[],\"tasks\":[],\"browserAddons\":[],\"services\":[],"
               "\"startups\":[],\"networkingFixes\":[],\"performanceFixes\":[%s]}}}", vulnerability ? "" : found);
        return;
    }
    /* a clean applies the scan's recommendations: each file it removed counts as one applied performance fix */
    add(r, "},\"clean\":{\"performanceFixes\":{\"applied\":%lld},\"drives\":{},\"registryFixes\":{},\"tasks\":{},\"browserAddons\":{},\"services\":{},\"startups\":{},\"junkFiles\":{}",
        vulnerability ? 0LL : client->deleted);
    if (vulnerability)
        add(r, ",\"softwareUpdates\":{\"applied\":[]}}}");
    else
        add(r, ",\"softwareUpdates\":{}}}");
}

/* Sends the completed scanner response for the channel; the report goes to a file it names. */
static int report(tuneup_client *client, const char *channel, int mode, int scanType, int standAlone, int vulnerability,
                  const char *found, long started)
{
    char scanId[64], reportPath[PATH_MAX], number[64];
    text r = { 0 }, stats = { 0 }, packet = { 0 };
    long long detected = vulnerability ? 0 : client->files;
    long long fixed = vulnerability ? 0 : client->deleted;
    FILE *f;
    int sent = 0;

    new_scan_id(scanId, sizeof(scanId));
    snprintf(reportPath, sizeof(reportPath), "%s/tuneup-%s.json", temp_dir(), scanId);
    build_report(&r, client, mode, vulnerability, found != NULL ? found : "");
    add(&stats, "{\"statistics\":{\"performance\":{\"itemsDetected\":%lld,\"itemsFixed\":%lld},"
                "\"speed\":{\"itemsDetected\":0,\"itemsFixed\":0},\"stability\":{\"itemsDetected\":0,\"itemsFixed\":0}},"
                "\"lastScanFinished\":true,\"lastScanType\":%d,\"stLastScanTime\":%ld,\"stLastScanEndTime\":%ld}",
        detected, mode == SCAN_MODE_CLEAN ? fixed : 0LL, scanType, started, (long)time(NULL));

    f = r.data != NULL ? fopen(reportPath, "wb") : NULL;
    if (f != NULL && fputs(r.data, f) >= 0 && fclose(f) == 0 && stats.data != NULL)
    {
        add(&packet, "{\"type\":\"Tuneup\",\"subtype\":\"ScannerResponse\",\"channelid\":");
        add_json(&packet, channel);
        add(&packet, ",\"keyvallist\":[");
        add_value(&packet, "Priority", "high");
        add_value(&packet, "Status", "Completed");
        add_value(&packet, "Result", "Succeeded");
        add_value(&packet, "Progress", "100");
        snprintf(number, sizeof(number), "%d", mode);
        add_value(&packet, "ScanMode", number);
        snprintf(number, sizeof(number), "%d", scanType);
        add_value(&packet, "ScanType", number);
        add_value(&packet, "VulnerabilityScan", vulnerability ? "True" : "False");
        add_value(&packet, "StandAlone", standAlone ? "True" : "False");
        add_value(&packet, "ScanID", scanId);
        snprintf(number, sizeof(number), "%lld", mode == SCAN_MODE_CLEAN ? fixed : detected);
        add_value(&packet, "Val", number);
        add_value(&packet, "ScanStats", stats.data);
        add_value(&packet, "ScanReport", reportPath);
        snprintf(number, sizeof(number), "%ld", (long)time(NULL));
        add_value(&packet, "CreationTime", number);
        add(&packet, "]}");
        sent = packet.data != NULL && write_packet(channel, packet.data);
    }
    else if (f != NULL)
        fclose(f);

    if (!sent)
        unlink(reportPath);
    free(r.data);
    free(stats.data);
    free(packet.data);
    return sent;
}

static int run(void *handle, void *sessionToken, void *channelID, int scanType, int standAlone, void *propertiesFile, int mode)
{
    tuneup_client *client = (tuneup_client *)handle;
    tuneup_properties *properties = (tuneup_properties *)propertiesFile;
    char dir[PATH_MAX], token[256], channel[256];
    text found = { 0 };
    long started = (long)time(NULL);
    int vulnerability, ok = 1;

    utf16_to_utf8((const uint16_t *)sessionToken, token, sizeof(token));
    utf16_to_utf8((const uint16_t *)channelID, channel, sizeof(channel));
    if (client == NULL || token[0] == '\0' || channel[0] == '\0')
        return 0;

    client->cancelled = 0;
    client->files = client->bytes = client->deleted = 0;
    vulnerability = scanType == SCAN_TYPE_INSTALLED_APPS || (properties != NULL && properties->updateVulnerableApps);
    if (!vulnerability && (properties == NULL || properties->scanPerformance))
    {
        junk_dir(dir, sizeof(dir));
        add(&found, "[");
        ok = walk(client, dir, mode == SCAN_MODE_CLEAN, mode == SCAN_MODE_SCAN ? &found : NULL);
    }
    if (ok && !client->cancelled)
        ok = report(client, channel, mode, scanType, standAlone, vulnerability, found.data != NULL ? found.data + 1 : NULL, started);
    free(found.data);
    return ok && !client->cancelled;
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
    return run(handle, sessionToken, channelID, scanType, standAlone, propertiesFile, SCAN_MODE_SCAN);
}

int Clean(void *handle, void *sessionToken, void *channelID, int scanType, int standAlone, void *propertiesFile)
{
    return run(handle, sessionToken, channelID, scanType, standAlone, propertiesFile, SCAN_MODE_CLEAN);
}

int CancelScan(void *handle, void *channelID)
{
    (void)channelID;
    if (handle == NULL)
        return 0;
    ((tuneup_client *)handle)->cancelled = 1;
    return 1;
}
