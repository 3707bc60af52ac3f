/*
 * Stand-in for the registry functions of the Windows CE device's CoreDLL.DLL, which can't be
 * had here. Built with gcc into libcoredll.so; src/App.config maps CoreDLL.DLL to it.
 * It exports only what src/CReg.cs calls. The registry lives in memory and is read at the
 * first call from the .reg-style text file named by COREDLL_REGISTRY, else coredll.reg in the
 * working directory (no file: an empty registry). RegFlushKey writes it all back to that file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { ERROR_SUCCESS = 0, ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6,
       ERROR_WRITE_FAULT = 29, ERROR_INVALID_PARAMETER = 87, ERROR_MORE_DATA = 234 };
enum { REG_SZ = 1, REG_DWORD = 4, REG_CREATED_NEW_KEY = 1, REG_OPENED_EXISTING_KEY = 2 };

typedef struct value { char *name; int type; unsigned char *data; int size; struct value *next; } value;
typedef struct node { char *name; struct node *parent, *child, *next; value *values; } node;

static const char *root_names[] = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE",
                                    "HKEY_USERS", "HKEY_PERFORMANCE_DATA", "HKEY_CURRENT_CONFIG" };
#define ROOTS 6
static node roots[ROOTS];
static node **handles;
static uintptr_t nhandles;

static const char *file_name(void)
{
    const char *name = getenv("COREDLL_REGISTRY");
    return name && *name ? name : "coredll.reg";
}

/* Finds the subkey path below n, case-insensitively; creates missing keys when asked. */
static node *walk(node *n, const char *path, int create, int *created)
{
    char buf[1024], *save = NULL;
    snprintf(buf, sizeof buf, "%s", path ? path : "");
    for (char *part = strtok_r(buf, "\\", &save); n && part; part = strtok_r(NULL, "\\", &save)) {
        node *c = n->child, **tail = &n->child;
        while (c && strcasecmp(c->name, part)) { tail = &c->next; c = c->next; }
        if (!c && create) {
            c = calloc(1, sizeof *c);
            c->name = strdup(part);
            c->parent = n;
            *tail = c;
            *created = 1;
        }
        n = c;
    }
    return n;
}

static value **find_value(node *n, const char *name)
{
    value **v = &n->values;
    while (*v && strcasecmp((*v)->name, name ? name : "")) v = &(*v)->next;
    return v;
}

static void set_value(node *n, const char *name, int type, const void *data, int size)
{
    value **slot = find_value(n, name), *v = *slot;
    if (!v) {
        v = *slot = calloc(1, sizeof *v);
        v->name = strdup(name ? name : "");
    }
    free(v->data);
    v->type = type;
    v->size = size;
    v->data = malloc(size);
    memcpy(v->data, data, size);
}

/* Reads a "quoted" .reg string in place, undoing \\ and \" escapes; returns what follows it. */
static char *unquote(char *p, char **out)
{
    char *w = *out = ++p;
    while (*p && *p != '"') {
        if (*p == '\\' && p[1]) p++;
        *w++ = *p++;
    }
    if (*p) p++;
    *w = 0;
    return p;
}

static void load(void)
{
    static int loaded;
    if (loaded) return;
    loaded = 1;
    for (int i = 0; i < ROOTS; i++) roots[i].name = (char *)root_names[i];
    FILE *f = fopen(file_name(), "r");
    if (!f) return;
    char line[4096], *name, *text;
    node *key = NULL;
    int created;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '[') {
            line[strcspn(line, "]")] = 0;
            char *rest = line + 1 + strcspn(line + 1, "\\");
            if (*rest) *rest++ = 0;
            key = NULL;
            for (int i = 0; i < ROOTS; i++)
                if (!strcasecmp(line + 1, root_names[i])) key = walk(&roots[i], rest, 1, &created);
        } else if (key && (line[0] == '"' || line[0] == '@')) {
            char *p = line[0] == '@' ? (name = "", line + 1) : unquote(line, &name);
            if (*p++ != '=') continue;
            if (*p == '"') {
                unquote(p, &text);
                set_value(key, name, REG_SZ, text, strlen(text) + 1);
            } else if (!strncasecmp(p, "dword:", 6)) {
                uint32_t dword = strtoul(p + 6, NULL, 16);
                set_value(key, name, REG_DWORD, &dword, 4);
            }
        }
    }
    fclose(f);
}

static node *key_of(void *hKey)
{
    uintptr_t handle = (uintptr_t)hKey;
    uint32_t low = (uint32_t)handle;
    load();
    if (handle - 1 < nhandles) return handles[handle - 1];
    if (low >= 0x80000000u && low < 0x80000000u + ROOTS) return &roots[low - 0x80000000u];
    return NULL;
}

static void free_node(node *n)
{
    while (n->child) {
        node *c = n->child;
        n->child = c->next;
        free_node(c);
    }
    while (n->values) {
        value *v = n->values;
        n->values = v->next;
        free(v->name);
        free(v->data);
        free(v);
    }
    for (uintptr_t i = 0; i < nhandles; i++)
        if (handles[i] == n) handles[i] = NULL;
    free(n->name);
    free(n);
}

int RegCreateKeyEx(void *hKey, const char *lpSubKey, int Reserved, const char *lpClass, int dwOptions,
                   int samDesired, void *lpSecurityAttributes, void **phkResult, int *lpdwDisposition)
{
    int created = 0;
    node *n = key_of(hKey);
    if (!n) return ERROR_INVALID_HANDLE;
    n = walk(n, lpSubKey, 1, &created);
    uintptr_t i = 0;
    while (i < nhandles && handles[i]) i++;
    if (i == nhandles) handles = realloc(handles, ++nhandles * sizeof *handles);
    handles[i] = n;
    *phkResult = (void *)(i + 1);
    if (lpdwDisposition) *lpdwDisposition = created ? REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY;
    return ERROR_SUCCESS;
}

int RegCloseKey(void *hKey)
{
    uintptr_t handle = (uintptr_t)hKey;
    if (handle - 1 < nhandles && handles[handle - 1]) {
        handles[handle - 1] = NULL;
        return ERROR_SUCCESS;
    }
    return key_of(hKey) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

int RegQueryValueEx(void *hKey, const char *lpValueName, int Res1, int *lpType, void *lpData, int *lpcbData)
{
    node *n = key_of(hKey);
    if (!n) return ERROR_INVALID_HANDLE;
    value *v = *find_value(n, lpValueName);
    if (!v) return ERROR_FILE_NOT_FOUND;
    if (lpType) *lpType = v->type;
    if (lpData && v->size > *lpcbData) {
        *lpcbData = v->size;
        return ERROR_MORE_DATA;
    }
    if (lpData) memcpy(lpData, v->data, v->size);
    if (lpcbData) *lpcbData = v->size;
    return ERROR_SUCCESS;
}

int RegSetValueEx(void *hKey, const char *lpValueName, int Res1, int dwType, const void *lpData, int cbData)
{
    node *n = key_of(hKey);
    if (!n) return ERROR_INVALID_HANDLE;
    if (dwType == REG_SZ)
        set_value(n, lpValueName, REG_SZ, lpData, strnlen(lpData, cbData) + 1);
    else if (dwType == REG_DWORD && cbData >= 4)
        set_value(n, lpValueName, REG_DWORD, lpData, 4);
    else
        return ERROR_INVALID_PARAMETER;
    return ERROR_SUCCESS;
}

int RegDeleteKey(void *hKey, const char *lpSubKey)
{
    node *n = key_of(hKey);
    if (!n) return ERROR_INVALID_HANDLE;
    n = walk(n, lpSubKey, 0, NULL);
    if (!n) return ERROR_FILE_NOT_FOUND;
    if (!n->parent) return ERROR_ACCESS_DENIED;
    node **link = &n->parent->child;
    while (*link != n) link = &(*link)->next;
    *link = n->next;
    free_node(n);
    return ERROR_SUCCESS;
}

static void put_quoted(FILE *f, const char *s)
{
    fputc('"', f);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') fputc('\\', f);
        fputc(*s, f);
    }
    fputc('"', f);
}

/* Writes a key that holds values, or a key with no subkeys, then its subkeys. */
static void save(FILE *f, node *n, const char *parent_path)
{
    char path[1024];
    snprintf(path, sizeof path, "%s%s%s", parent_path, *parent_path ? "\\" : "", n->name);
    if (n->values || (n->parent && !n->child)) {
        fprintf(f, "[%s]\n", path);
        for (value *v = n->values; v; v = v->next) {
            if (*v->name) put_quoted(f, v->name); else fputc('@', f);
            fputc('=', f);
            if (v->type == REG_DWORD) fprintf(f, "dword:%08x\n", *(uint32_t *)v->data);
            else { put_quoted(f, (char *)v->data); fputc('\n', f); }
        }
        fputc('\n', f);
    }
    for (node *c = n->child; c; c = c->next) save(f, c, path);
}

int RegFlushKey(void *hKey)
{
    if (!key_of(hKey)) return ERROR_INVALID_HANDLE;
    FILE *f = fopen(file_name(), "w");
    if (!f) return ERROR_WRITE_FAULT;
    for (int i = 0; i < ROOTS; i++) save(f, &roots[i], "");
    fclose(f);
    return ERROR_SUCCESS;
}
