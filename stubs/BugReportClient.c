/* Stand-in for the maker's native crash-report client BugReportClient.dll, which can't be had here.
 * It files each report in a local outbox folder instead of sending it to the maker's server:
 * the folder named by BUGREPORT_OUTBOX, else "reports" in the working folder. Each report is a folder
 * <pid>-<version>-<time> holding report.txt and copies of the files it names. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static char *outbox;

/* A UTF-16 string from .NET (CharSet.Unicode) as a new UTF-8 string; NULL reads as "". */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int CBSHPInit(void)
{
    const char *dir = getenv("BUGREPORT_OUTBOX");
    if (!dir || !*dir) dir = "reports";
    if (mkdir(dir, 0777) != 0 && errno != EEXIST) return 0;
    free(outbox);
    outbox = strdup(dir);
    return 1;
}

int CBSHPUnInit(void)
{
    int started = outbox != NULL;
    free(outbox);
    outbox = NULL;
    return started;
}

/* Copies a file into the folder under its own file name. */
static int copy(const char *from, const char *folder)
{
    const char *name = strrchr(from, '/');
    char to[4096], buf[65536];
    size_t n;
    FILE *in = fopen(from, "rb"), *out;
    if (!in) return 0;
    snprintf(to, sizeof to, "%s/%s", folder, name ? name + 1 : from);
    out = fopen(to, "wb");
    int ok = out != NULL;
    while (ok && (n = fread(buf, 1, sizeof buf, in)) > 0) ok = fwrite(buf, 1, n, out) == n;
    ok = ok && !ferror(in);
    if (out && fclose(out) != 0) ok = 0;
    fclose(in);
    return ok;
}

int CBSCaptureExceptionData(int productpid, const uint16_t *version, const uint16_t *szExLogFile,
                            const uint16_t *szCrashFile, const uint16_t *szFeedBackFile,
                            const uint16_t *szResourceFile, const uint16_t *szErrorType, int nErrorTime)
{
    const char *names[] = { "log", "crash", "feedback", "resource" };
    const uint16_t *lists[] = { szExLogFile, szCrashFile, szFeedBackFile, szResourceFile };
    char folder[4096], path[4200], *ver, *type, *list, *file;
    FILE *report;
    int ok = 1, i;
    if (!outbox) return 0;
    ver = utf8(version);
    type = utf8(szErrorType);
    snprintf(folder, sizeof folder, "%s/%d-%s-%d", outbox, productpid, ver, nErrorTime);
    snprintf(path, sizeof path, "%s/report.txt", folder);
    if ((mkdir(folder, 0777) != 0 && errno != EEXIST) || !(report = fopen(path, "w"))) {
        free(ver);
        free(type);
        return 0;
    }
    fprintf(report, "pid=%d\nversion=%s\nerrortype=%s\ntime=%d\n", productpid, ver, type, nErrorTime);
    for (i = 0; i < 4; i++) {
        list = utf8(lists[i]);
        for (file = strtok(list, ","); file; file = strtok(NULL, ",")) {
            fprintf(report, "%s=%s\n", names[i], file);
            if (!copy(file, folder)) ok = 0;
        }
        free(list);
    }
    if (fclose(report) != 0) ok = 0;
    free(ver);
    free(type);
    return ok;
}
