/*
 * Stand-in for the Windows print spooler (winspool.drv), which does not exist off Windows.
 * It holds the six functions that PrinterSpooler imports and keeps the spooler's printers and
 * ports in a text file: the path in the environment variable WINSPOOL_STATE, else
 * winspool-state.txt in the temp folder. One line a record: "port<TAB>name" or
 * "printer<TAB>name<TAB>port". A port monitor is opened under the name ",XcvMonitor <monitor>";
 * any other name is a printer. Opening or deleting what is not there fails with the spooler's
 * error codes (set in errno, which Mono hands to Marshal.GetLastWin32Error).
 * Mono marshals CharSet.Auto strings as UTF-8 here, CharSet.Unicode ones and the ByValTStr
 * fields of PrinterInfo/PortInfo as UTF-16. Built with gcc into libwinspool.drv.so.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_UNKNOWN_PORT 1796
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_ALREADY_EXISTS 1802
#define MAX_RECORDS 256
#define NAME_LEN 256

typedef struct { char kind[16]; char name[NAME_LEN]; char port[NAME_LEN]; } record;
typedef struct { int is_monitor; char name[NAME_LEN]; } handle;

/* The level-2 printer record that AddPrinter reads (PrinterSpooler.PrinterConfig). */
typedef struct {
    char *server_name, *printer_name, *share_name, *port_name, *driver_name, *comment, *location;
    void *dev_mode;
    char *sep_file, *print_processor, *data_type, *parameters;
    void *security_descriptor;
    uint32_t attributes, priority, default_priority, start_time, until_time, status, job_count, average_ppm;
} printer_info_2;

static record records[MAX_RECORDS];
static int record_count;

static const char *state_path(void)
{
    static char path[1024];
    const char *env = getenv("WINSPOOL_STATE");
    if (env && *env)
        return env;
    const char *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/winspool-state.txt", tmp && *tmp ? tmp : "/tmp");
    return path;
}

static void load(void)
{
    char line[3 * NAME_LEN];
    FILE *f = fopen(state_path(), "r");
    record_count = 0;
    if (!f)
        return;
    while (record_count < MAX_RECORDS && fgets(line, sizeof line, f)) {
        record *r = &records[record_count];
        char *kind = strtok(line, "\t\n"), *name = strtok(NULL, "\t\n"), *port = strtok(NULL, "\t\n");
        if (!kind || !name)
            continue;
        snprintf(r->kind, sizeof r->kind, "%s", kind);
        snprintf(r->name, sizeof r->name, "%s", name);
        snprintf(r->port, sizeof r->port, "%s", port ? port : "");
        record_count++;
    }
    fclose(f);
}

static int save(void)
{
    FILE *f = fopen(state_path(), "w");
    if (!f)
        return 0;
    for (int i = 0; i < record_count; i++) {
        if (records[i].port[0])
            fprintf(f, "%s\t%s\t%s\n", records[i].kind, records[i].name, records[i].port);
        else
            fprintf(f, "%s\t%s\n", records[i].kind, records[i].name);
    }
    fclose(f);
    return 1;
}

static int find(const char *kind, const char *name)
{
    for (int i = 0; i < record_count; i++)
        if (!strcmp(records[i].kind, kind) && !strcmp(records[i].name, name))
            return i;
    return -1;
}

static int add(const char *kind, const char *name, const char *port)
{
    if (record_count >= MAX_RECORDS)
        return 0;
    record *r = &records[record_count++];
    snprintf(r->kind, sizeof r->kind, "%s", kind);
    snprintf(r->name, sizeof r->name, "%s", name);
    snprintf(r->port, sizeof r->port, "%s", port ? port : "");
    return save();
}

static void remove_at(int index)
{
    records[index] = records[--record_count];
    save();
}

/* UTF-16 (at most max units, stopping at 0) to UTF-8. */
static void from_utf16(const uint16_t *text, int max, char *out, int size)
{
    int n = 0;
    for (int i = 0; text && i < max && text[i] && n + 4 < size; i++) {
        uint16_t c = text[i];
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

void *AddPrinter(const char *server, uint32_t level, printer_info_2 *info)
{
    (void)server;
    load();
    if (level != 2 || !info || !info->printer_name || !*info->printer_name) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    if (find("printer", info->printer_name) >= 0) {
        errno = ERROR_PRINTER_ALREADY_EXISTS;
        return NULL;
    }
    if (!info->port_name || find("port", info->port_name) < 0) {
        errno = ERROR_UNKNOWN_PORT;
        return NULL;
    }
    if (!add("printer", info->printer_name, info->port_name)) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return NULL;
    }
    handle *h = calloc(1, sizeof *h);
    snprintf(h->name, sizeof h->name, "%s", info->printer_name);
    return h;
}

int OpenPrinterW(const uint16_t *name, void **result, void *defaults)
{
    (void)defaults;
    char text[NAME_LEN];
    from_utf16(name, NAME_LEN, text, sizeof text);
    load();
    int is_monitor = strstr(text, ",XcvMonitor ") != NULL;
    if (!is_monitor && find("printer", text) < 0) {
        errno = ERROR_INVALID_PRINTER_NAME;
        *result = NULL;
        return 0;
    }
    handle *h = calloc(1, sizeof *h);
    h->is_monitor = is_monitor;
    snprintf(h->name, sizeof h->name, "%s", text);
    *result = h;
    return 1;
}

int ClosePrinter(void *printer)
{
    free(printer);
    return 1;
}

int DeletePrinter(void *printer)
{
    handle *h = printer;
    load();
    int index = h && !h->is_monitor ? find("printer", h->name) : -1;
    if (index < 0) {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    remove_at(index);
    return 1;
}

/* The input of AddPort and DeletePort starts with the port name, 64 UTF-16 characters. */
int XcvDataW(void *monitor, const uint16_t *operation, const uint8_t *input, uint32_t input_size,
             void **output, uint32_t output_size, uint32_t *needed, uint32_t *status)
{
    (void)output_size;
    char op[64], port[NAME_LEN];
    handle *h = monitor;
    from_utf16(operation, 64, op, sizeof op);
    *output = NULL;
    *needed = 0;
    *status = ERROR_INVALID_PARAMETER;
    if (!h || !h->is_monitor || !input || input_size < 128) {
        errno = *status;
        return 0;
    }
    from_utf16((const uint16_t *)input, 64, port, sizeof port);
    load();
    int index = find("port", port);
    if (!strcmp(op, "AddPort")) {
        if (index >= 0)
            *status = ERROR_ALREADY_EXISTS;
        else if (add("port", port, NULL))
            *status = 0;
    } else if (!strcmp(op, "DeletePort")) {
        if (index < 0) {
            *status = ERROR_UNKNOWN_PORT;
        } else {
            remove_at(index);
            *status = 0;
        }
    }
    errno = *status;
    return *status == 0;
}

/* Level 1 only: an array of pointers to port names, the names after it. */
int EnumPortsA(const char *server, int level, uint8_t *buffer, int size, int *needed, int *returned)
{
    (void)server;
    load();
    int count = 0, bytes = 0;
    for (int i = 0; i < record_count; i++)
        if (!strcmp(records[i].kind, "port")) {
            count++;
            bytes += (int)sizeof(char *) + (int)strlen(records[i].name) + 1;
        }
    *needed = bytes;
    *returned = 0;
    if (level != 1) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!buffer || size < bytes) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    char **names = (char **)buffer;
    char *text = (char *)(buffer + count * sizeof(char *));
    for (int i = 0; i < record_count; i++)
        if (!strcmp(records[i].kind, "port")) {
            strcpy(text, records[i].name);
            names[(*returned)++] = text;
            text += strlen(text) + 1;
        }
    return 1;
}
