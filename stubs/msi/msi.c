/*
 * Stand-in for Windows Installer's msi.dll, built into libmsi.so for Mono.
 *
 * It holds the functions that MsiSession imports, and no others: a property table kept in memory
 * for each session handle (any number the caller uses as one), records, and MsiProcessMessage,
 * which formats the record ("[n]" in field 0 stands for field n) and writes one line
 * "MSI <session> <TYPE>: <text>" to the file that the environment variable MSI_LOG names
 * (appended), or to standard error when it is unset. Strings are UTF-16, as Mono marshals
 * CharSet.Unicode; the log is written in UTF-8.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t MSIHANDLE;
typedef uint16_t WCHAR;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234

/* Record handles are given out from here up, above the numbers callers use for sessions. */
#define FIRST_RECORD_HANDLE 0x40000000u

struct property {
    MSIHANDLE session;
    WCHAR *name;
    WCHAR *value;
    struct property *next;
};

struct record {
    MSIHANDLE handle;
    unsigned int count;
    WCHAR **fields; /* count + 1 fields, field 0 is the template */
    struct record *next;
};

static struct property *properties;
static struct record *records;
static MSIHANDLE next_record_handle = FIRST_RECORD_HANDLE;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static WCHAR *wdup(const WCHAR *s)
{
    size_t size = (wlen(s) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(size);
    memcpy(copy, s, size);
    return copy;
}

static int weq(const WCHAR *a, const WCHAR *b)
{
    while (*a && *a == *b) {
        a++;
        b++;
    }
    return *a == *b;
}

static struct property **find_property(MSIHANDLE session, const WCHAR *name)
{
    struct property **p = &properties;
    while (*p && !((*p)->session == session && weq((*p)->name, name)))
        p = &(*p)->next;
    return p;
}

static struct record *find_record(MSIHANDLE handle)
{
    struct record *r = records;
    while (r && r->handle != handle)
        r = r->next;
    return r;
}

/* Property names are case-sensitive; an unset property reads as an empty string. */
unsigned int MsiGetPropertyW(MSIHANDLE hInstall, const WCHAR *szName, WCHAR *szValueBuf, uint32_t *pcchValueBuf)
{
    static const WCHAR empty[1] = { 0 };
    unsigned int result = ERROR_SUCCESS;

    if (!szName || (szValueBuf && !pcchValueBuf))
        return ERROR_INVALID_PARAMETER;

    pthread_mutex_lock(&lock);
    struct property *p = *find_property(hInstall, szName);
    const WCHAR *value = p ? p->value : empty;
    uint32_t length = (uint32_t)wlen(value);

    if (szValueBuf) {
        if (*pcchValueBuf > length) {
            memcpy(szValueBuf, value, (length + 1) * sizeof(WCHAR));
        } else {
            if (*pcchValueBuf > 0) {
                memcpy(szValueBuf, value, (*pcchValueBuf - 1) * sizeof(WCHAR));
                szValueBuf[*pcchValueBuf - 1] = 0;
            }
            result = ERROR_MORE_DATA;
        }
    }
    if (pcchValueBuf)
        *pcchValueBuf = length;
    pthread_mutex_unlock(&lock);
    return result;
}

/* A null or empty value removes the property. */
unsigned int MsiSetPropertyW(MSIHANDLE hInstall, const WCHAR *szName, const WCHAR *szValue)
{
    if (!szName || !*szName)
        return ERROR_INVALID_PARAMETER;

    pthread_mutex_lock(&lock);
    struct property **slot = find_property(hInstall, szName);
    struct property *p = *slot;
    if (!szValue || !*szValue) {
        if (p) {
            *slot = p->next;
            free(p->name);
            free(p->value);
            free(p);
        }
    } else if (p) {
        free(p->value);
        p->value = wdup(szValue);
    } else {
        p = malloc(sizeof *p);
        p->session = hInstall;
        p->name = wdup(szName);
        p->value = wdup(szValue);
        p->next = properties;
        properties = p;
    }
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

MSIHANDLE MsiCreateRecord(unsigned int cParams)
{
    struct record *r = malloc(sizeof *r);
    r->count = cParams;
    r->fields = calloc(cParams + 1, sizeof(WCHAR *));

    pthread_mutex_lock(&lock);
    r->handle = next_record_handle++;
    r->next = records;
    records = r;
    pthread_mutex_unlock(&lock);
    return r->handle;
}

unsigned int MsiRecordSetStringW(MSIHANDLE hRecord, unsigned int iField, const WCHAR *szValue)
{
    unsigned int result = ERROR_SUCCESS;

    pthread_mutex_lock(&lock);
    struct record *r = find_record(hRecord);
    if (!r) {
        result = ERROR_INVALID_HANDLE;
    } else if (iField > r->count) {
        result = ERROR_INVALID_PARAMETER;
    } else {
        free(r->fields[iField]);
        r->fields[iField] = szValue && *szValue ? wdup(szValue) : NULL;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned int MsiCloseHandle(MSIHANDLE hAny)
{
    pthread_mutex_lock(&lock);
    struct record **slot = &records;
    while (*slot && (*slot)->handle != hAny)
        slot = &(*slot)->next;
    struct record *r = *slot;
    if (r) {
        *slot = r->next;
        for (unsigned int i = 0; i <= r->count; i++)
            free(r->fields[i]);
        free(r->fields);
        free(r);
    }
    pthread_mutex_unlock(&lock);
    /* Session handles belong to the installer, so closing one is accepted and changes nothing. */
    return ERROR_SUCCESS;
}

struct text {
    char *data;
    size_t length;
    size_t capacity;
};

static void put_byte(struct text *t, char c)
{
    if (t->length + 1 >= t->capacity) {
        t->capacity = t->capacity ? t->capacity * 2 : 256;
        t->data = realloc(t->data, t->capacity);
    }
    t->data[t->length++] = c;
    t->data[t->length] = 0;
}

static void put_utf8(struct text *t, uint32_t c)
{
    if (c < 0x80) {
        put_byte(t, (char)c);
    } else if (c < 0x800) {
        put_byte(t, (char)(0xC0 | (c >> 6)));
        put_byte(t, (char)(0x80 | (c & 0x3F)));
    } else if (c < 0x10000) {
        put_byte(t, (char)(0xE0 | (c >> 12)));
        put_byte(t, (char)(0x80 | ((c >> 6) & 0x3F)));
        put_byte(t, (char)(0x80 | (c & 0x3F)));
    } else {
        put_byte(t, (char)(0xF0 | (c >> 18)));
        put_byte(t, (char)(0x80 | ((c >> 12) & 0x3F)));
        put_byte(t, (char)(0x80 | ((c >> 6) & 0x3F)));
        put_byte(t, (char)(0x80 | (c & 0x3F)));
    }
}

static void put_wide(struct text *t, const WCHAR *s, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        put_utf8(t, c);
    }
}

/* Field 0 is the template: "[n]" is replaced by field n, other text is kept as it is. Without a
   template the fields are listed as "n: value". */
static void format_record(struct text *t, const struct record *r)
{
    const WCHAR *template = r->fields[0];
    if (!template) {
        for (unsigned int i = 1; i <= r->count; i++) {
            if (!r->fields[i])
                continue;
            char number[16];
            snprintf(number, sizeof number, "%s%u: ", t->length ? " " : "", i);
            for (char *c = number; *c; c++)
                put_byte(t, *c);
            put_wide(t, r->fields[i], wlen(r->fields[i]));
        }
        return;
    }

    for (size_t i = 0; template[i]; i++) {
        if (template[i] == '[') {
            size_t j = i + 1;
            unsigned int field = 0;
            while (template[j] >= '0' && template[j] <= '9')
                field = field * 10 + (template[j++] - '0');
            if (j > i + 1 && template[j] == ']') {
                if (field <= r->count && r->fields[field])
                    put_wide(t, r->fields[field], wlen(r->fields[field]));
                i = j;
                continue;
            }
        }
        put_wide(t, template + i, 1);
    }
}

/* INSTALLMESSAGE types by their high byte. */
static const char *type_names[] = {
    "FATALEXIT", "ERROR", "WARNING", "USER", "INFO", "FILESINUSE", "RESOLVESOURCE",
    "OUTOFDISKSPACE", "ACTIONSTART", "ACTIONDATA", "PROGRESS", "COMMONDATA",
};

int MsiProcessMessage(MSIHANDLE hInstall, int eMessageType, MSIHANDLE hRecord)
{
    unsigned int type = ((uint32_t)eMessageType) >> 24;
    struct text line = { 0 };

    pthread_mutex_lock(&lock);
    struct record *r = find_record(hRecord);
    if (!r || type >= sizeof type_names / sizeof *type_names) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    char head[64];
    snprintf(head, sizeof head, "MSI %u %s: ", hInstall, type_names[type]);
    for (char *c = head; *c; c++)
        put_byte(&line, *c);
    format_record(&line, r);
    put_byte(&line, '\n');

    const char *path = getenv("MSI_LOG");
    FILE *out = path && *path ? fopen(path, "a") : stderr;
    if (out) {
        fwrite(line.data, 1, line.length, out);
        if (out == stderr)
            fflush(out);
        else
            fclose(out);
    }
    pthread_mutex_unlock(&lock);
    free(line.data);
    return 0;
}
