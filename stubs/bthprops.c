/*
 * Stand-in for the Windows Bluetooth API (bthprops.cpl) on Linux: a radio and the devices it sees.
 * It is not a Bluetooth stack. Only the functions that mxLaserDevice's NativeMethods declares are here,
 * with the structs laid out as NativeMethods marshals them (names as UTF-16).
 *
 * The radio and its devices come from the environment at each search:
 *   BTHPROPS_DEVICES  unset: no radio. Set: a radio that sees the devices named in it, separated by ';';
 *                     a name that starts with '+' is authenticated already, e.g. "Headset;+DISTO D510".
 *   BTHPROPS_LOG      optional file that each authentication, service change and selection is appended to.
 * Authenticating a device marks it authenticated for the rest of the process; enabling a service on a
 * device that the radio does not see fails. The selection dialog has no user here: it is cancelled.
 * Built by the tests' project: gcc -shared -fPIC -o libbthprops.cpl.so bthprops.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CANCELLED 1223
#define ERROR_NOT_FOUND 1168
#define ERROR_REVISION_MISMATCH 1306
#define MAX_NAME 248
#define MAX_DEVICES 32

typedef struct { uint32_t dwSize; } BLUETOOTH_FIND_RADIO_PARAMS;

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    uint32_t dwSize;
    uint64_t Address;
    uint32_t ulClassofDevice;
    int32_t fConnected, fRemembered, fAuthenticated;
    SYSTEMTIME stLastSeen, stLastUsed;
    uint16_t szName[MAX_NAME];
} BLUETOOTH_DEVICE_INFO;

typedef struct {
    uint32_t dwSize;
    int32_t fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
    uint8_t cTimeoutMultiplier;
    void *hRadio;
} BLUETOOTH_DEVICE_SEARCH_PARAMS;

typedef struct { uint8_t C[16], R[16]; } BLUETOOTH_OOB_DATA_INFO;

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint32_t dwSize, cNumOfClasses;
    void *prgClassOfDevices, *pszInfo, *hwndParent;
    int32_t fForceAuthentication, fShowAuthenticated, fShowRemembered, fShowUnknown, fAddNewDeviceWizard, fSkipServicesPage;
    void *pfnDeviceCallback, *pvParam;
    uint32_t cNumDevices;
    BLUETOOTH_DEVICE_INFO *pDevices;
} BLUETOOTH_SELECT_DEVICE_PARAMS;

typedef struct { char name[MAX_NAME]; int authenticated; } device;

static device devices[MAX_DEVICES];
static int device_count;
static char authenticated[MAX_DEVICES][MAX_NAME];
static int authenticated_count;
static int radio = 1; /* the radio's handle points here */
static int error;

typedef struct { BLUETOOTH_DEVICE_SEARCH_PARAMS params; int next; } search;

static void log_line(const char *what, const char *name, int value)
{
    const char *path = getenv("BTHPROPS_LOG");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (f) {
        fprintf(f, "%s %s %d\n", what, name, value);
        fclose(f);
    }
}

static int is_authenticated(const char *name)
{
    for (int i = 0; i < authenticated_count; i++)
        if (strcmp(authenticated[i], name) == 0)
            return 1;
    return 0;
}

/* reads the devices the radio sees; 0 where there is no radio */
static int load(void)
{
    const char *list = getenv("BTHPROPS_DEVICES");
    device_count = 0;
    if (!list)
        return 0;
    while (*list && device_count < MAX_DEVICES) {
        size_t n = strcspn(list, ";");
        device *d = &devices[device_count];
        d->authenticated = *list == '+';
        size_t skip = d->authenticated ? 1 : 0;
        size_t len = n - skip < MAX_NAME - 1 ? n - skip : MAX_NAME - 1;
        memcpy(d->name, list + skip, len);
        d->name[len] = 0;
        d->authenticated = d->authenticated || is_authenticated(d->name);
        if (len > 0)
            device_count++;
        list += n + (list[n] == ';');
    }
    return 1;
}

/* UTF-8 name into UTF-16 (characters of the basic plane) */
static void to_utf16(const char *s, uint16_t *out)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < MAX_NAME - 1) {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* a device's address, made from its name */
static uint64_t address(const char *name)
{
    uint64_t h = 1469598103934665603ULL;
    for (; *name; name++)
        h = (h ^ (unsigned char)*name) * 1099511628211ULL;
    return h & 0xFFFFFFFFFFFFULL;
}

static void fill(int index, BLUETOOTH_DEVICE_INFO *info)
{
    memset(info, 0, sizeof(*info));
    info->dwSize = sizeof(*info);
    info->Address = address(devices[index].name);
    info->fRemembered = devices[index].authenticated;
    info->fAuthenticated = devices[index].authenticated;
    to_utf16(devices[index].name, info->szName);
}

/* the index of the device at an address, -1 where the radio does not see it */
static int find(const BLUETOOTH_DEVICE_INFO *info)
{
    load();
    for (int i = 0; i < device_count; i++)
        if (info->Address == address(devices[i].name))
            return i;
    return -1;
}

static int next_device(search *s, BLUETOOTH_DEVICE_INFO *info)
{
    for (; s->next < device_count; s->next++) {
        device *d = &devices[s->next];
        if ((d->authenticated && (s->params.fReturnAuthenticated || s->params.fReturnRemembered)) ||
            (!d->authenticated && s->params.fReturnUnknown)) {
            fill(s->next++, info);
            return 1;
        }
    }
    error = ERROR_NOT_FOUND;
    return 0;
}


void *BluetoothFindFirstRadio(const BLUETOOTH_FIND_RADIO_PARAMS *params, void **radio_handle)
{
    if (!params || params->dwSize != sizeof(*params)) { errno = ERROR_REVISION_MISMATCH; return NULL; }
    if (!load()) { errno = ERROR_NOT_FOUND; return NULL; }
    *radio_handle = &radio;
    return &radio;
}

int BluetoothFindRadioClose(void *find_handle)
{
    return find_handle == &radio;
}

void *BluetoothFindFirstDevice(const BLUETOOTH_DEVICE_SEARCH_PARAMS *params, BLUETOOTH_DEVICE_INFO *info)
{
    if (!params || params->dwSize != sizeof(*params) || !info || info->dwSize != sizeof(*info)) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    if (!load()) { errno = ERROR_NOT_FOUND; return NULL; }
    search *s = calloc(1, sizeof(search));
    s->params = *params;
    if (!next_device(s, info)) {
        free(s);
        errno = error;
        return NULL;
    }
    return s;
}

int BluetoothFindNextDevice(void *find_handle, BLUETOOTH_DEVICE_INFO *info)
{
    if (!find_handle || !info || info->dwSize != sizeof(*info)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (next_device((search *)find_handle, info))
        return 1;
    errno = error;
    return 0;
}

int BluetoothFindDeviceClose(void *find_handle)
{
    free(find_handle);
    return find_handle != NULL;
}

uint32_t BluetoothAuthenticateDeviceEx(void *parent, void *radio_handle, BLUETOOTH_DEVICE_INFO *info,
                                       BLUETOOTH_OOB_DATA_INFO *oob, int32_t requirements)
{
    (void)parent; (void)radio_handle; (void)oob; (void)requirements;
    if (!info || info->dwSize != sizeof(*info))
        return ERROR_INVALID_PARAMETER;
    int i = find(info);
    if (i < 0)
        return ERROR_NOT_FOUND;
    if (!is_authenticated(devices[i].name) && authenticated_count < MAX_DEVICES)
        strcpy(authenticated[authenticated_count++], devices[i].name);
    devices[i].authenticated = 1;
    info->fAuthenticated = info->fRemembered = 1;
    log_line("authenticate", devices[i].name, 1);
    return ERROR_SUCCESS;
}

uint32_t BluetoothSetServiceState(void *radio_handle, const BLUETOOTH_DEVICE_INFO *info, const GUID *service, uint32_t flags)
{
    (void)radio_handle;
    if (!info || info->dwSize != sizeof(*info) || !service || flags > 1)
        return ERROR_INVALID_PARAMETER;
    int i = find(info);
    if (i < 0)
        return ERROR_NOT_FOUND;
    char name[MAX_NAME + 48];
    snprintf(name, sizeof(name), "%s %08X-%04X-%04X", devices[i].name, service->Data1, service->Data2, service->Data3);
    log_line("service", name, (int)flags);
    return ERROR_SUCCESS;
}

int BluetoothUnregisterAuthentication(void *registration)
{
    return registration != NULL;
}

int BluetoothSelectDevices(BLUETOOTH_SELECT_DEVICE_PARAMS *params)
{
    if (!params || params->dwSize != sizeof(*params)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    log_line("select", "dialog", load() ? device_count : -1);
    params->cNumDevices = 0;
    params->pDevices = NULL;
    errno = ERROR_CANCELLED;
    return 0;
}

int BluetoothSelectDevicesFree(BLUETOOTH_SELECT_DEVICE_PARAMS *params)
{
    return params != NULL && params->pDevices == NULL;
}
