/*
 * Stand-in, on this machine, for the native libraries that the add-in calls (the Mono dllmap
 * beside the add-in points their Windows names here):
 * - ws2_32.dll: WSAStartup gives the version asked for; WSACleanup.
 * - bthprops.cpl: Windows' device picker. The user picks the device that BT_PICK_DEVICE names, as
 *   Windows shows it (11:22:33:44:55:66); with none named the user cancels.
 * - kernel32.dll: GetLastError.
 * - user32.dll: FindWindow, RegisterWindowMessage and SendMessage, enough for WM_COPYDATA to
 *   reach the tray's window.
 * - The Bluetooth stack (BtStack.dll): GetPublishBCWay2 gives BT_PUBLISH_WAY (0 when unset); the
 *   publisher and the tray print what they receive.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_CANCELLED 1223
#define WM_COPYDATA 0x004A
#define TRAY_GUID "{D932286A-D771-4A91-8B4A-E597592E1048}"
#define TRAY_WINDOW ((void *)1)

typedef struct { uint16_t wVersion, wHighVersion; } WSADATA_START;

typedef struct {
    uint32_t dwSize;
    uint64_t Address; /* BLUETOOTH_ADDRESS: its bytes least significant first */
    uint32_t ulClassofDevice;
    int32_t fConnected, fRemembered, fAuthenticated;
    uint16_t stLastSeen[8], stLastUsed[8];
    uint16_t szName[248];
} BLUETOOTH_DEVICE_INFO;

typedef struct {
    uint32_t dwSize, cNumOfClasses;
    void *prgClassOfDevices;
    uint16_t *pszInfo;
    void *hwndParent;
    int32_t fForceAuthentication, fShowAuthenticated, fShowRemembered, fShowUnknown;
    int32_t fAddNewDeviceWizard, fSkipServicesPage;
    void *pfnDeviceCallback, *pvParam;
    uint32_t cNumDevices;
    BLUETOOTH_DEVICE_INFO *pDevices;
} BLUETOOTH_SELECT_DEVICE_PARAMS;

typedef struct { uintptr_t dwData; uint32_t cbData; void *lpData; } COPYDATASTRUCT;
typedef struct { char id[256]; uint8_t addr[6]; } EXPORT_INFO;
typedef struct { uint32_t dwCount; char **entryIds; } PUBLISH_BUSINESS_CARD;

static uint32_t last_error;
static char *message_names[64];
static unsigned message_count;

int WSAStartup(uint16_t version, WSADATA_START *data)
{
    data->wVersion = data->wHighVersion = version;
    return 0;
}

int WSACleanup(void) { return 0; }

uint32_t GetLastError(void) { return last_error; }

int BluetoothSelectDevices(BLUETOOTH_SELECT_DEVICE_PARAMS *p)
{
    const char *picked = getenv("BT_PICK_DEVICE");
    unsigned b[6];
    int i;

    if (p->dwSize != sizeof *p) {
        last_error = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!picked || sscanf(picked, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6) {
        last_error = ERROR_CANCELLED;
        return 0;
    }
    p->pDevices = calloc(1, sizeof *p->pDevices);
    p->pDevices->dwSize = sizeof *p->pDevices;
    for (i = 0; i < 6; ++i)
        p->pDevices->Address = p->pDevices->Address << 8 | (b[i] & 0xFF);
    p->cNumDevices = 1;
    return 1;
}

int BluetoothSelectDevicesFree(BLUETOOTH_SELECT_DEVICE_PARAMS *p)
{
    free(p->pDevices);
    p->pDevices = NULL;
    p->cNumDevices = 0;
    return 1;
}

void *FindWindowA(const char *class_name, const char *window_name)
{
    return class_name && !strcmp(class_name, TRAY_GUID) ? TRAY_WINDOW : NULL;
}

/* Message IDs of registered names run from 0xC000, one a name. */
unsigned RegisterWindowMessageA(const char *name)
{
    unsigned i;

    for (i = 0; i < message_count; ++i)
        if (!strcmp(message_names[i], name))
            return 0xC000 + i;
    if (message_count == sizeof message_names / sizeof *message_names)
        return 0;
    message_names[message_count] = strdup(name);
    return 0xC000 + message_count++;
}

/* The tray's window: prints each record of a WM_COPYDATA, with the name it was sent under. */
static intptr_t tray_window_proc(unsigned msg, COPYDATASTRUCT *cds)
{
    const EXPORT_INFO *records = cds->lpData;
    uint32_t i, count = cds->cbData / sizeof *records;

    if (msg != WM_COPYDATA || cds->dwData < 0xC000 || cds->dwData >= 0xC000 + message_count)
        return 0;
    printf("tray: %s, %u record(s)\n", message_names[cds->dwData - 0xC000], count);
    for (i = 0; i < count; ++i) {
        const uint8_t *a = records[i].addr;
        printf("  %.*s -> %02X:%02X:%02X:%02X:%02X:%02X\n", (int)sizeof records[i].id, records[i].id,
               a[0], a[1], a[2], a[3], a[4], a[5]);
    }
    fflush(stdout);
    return 1;
}

intptr_t SendMessageA(void *hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam)
{
    return hwnd == TRAY_WINDOW ? tray_window_proc(msg, (COPYDATASTRUCT *)lparam) : 0;
}

uint32_t GetPublishBCWay2(void)
{
    const char *way = getenv("BT_PUBLISH_WAY");
    return way ? (uint32_t)strtoul(way, NULL, 10) : 0;
}

void PublishBusinessCard(const PUBLISH_BUSINESS_CARD *p)
{
    uint32_t i;

    printf("publisher: %u card(s)\n", p->dwCount);
    for (i = 0; i < p->dwCount; ++i)
        printf("  %s\n", p->entryIds[i]);
    fflush(stdout);
}
