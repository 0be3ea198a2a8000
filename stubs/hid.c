/* Stand-in for Windows' hid.dll, setupapi.dll and kernel32.dll: each regular file
   in the folder named by HID_DEVICES (default "devices") is one attached HID
   controller whose name begins with its vendor and product id, "VVVV_PPPP".
   An output report written to it is appended to the file; a deleted file is an
   unplugged controller. */
#include <dirent.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t cbSize; unsigned char InterfaceClassGuid[16]; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct __attribute__((packed)) { uint32_t cbSize; char DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA_A;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength, Rest[27]; } HIDP_CAPS;
typedef struct { const char *folder; struct dirent **names; int count; } device_list;

static const unsigned char hid_guid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };

static int regular_file(const struct dirent *entry)
{
    return entry->d_type == DT_REG;
}

void HidD_GetHidGuid(unsigned char *guid)
{
    memcpy(guid, hid_guid, sizeof hid_guid);
}

void *SetupDiGetClassDevsA(const unsigned char *guid, const char *enumerator, void *parent, uint32_t flags)
{
    device_list *list = calloc(1, sizeof *list);
    list->folder = getenv("HID_DEVICES") ? getenv("HID_DEVICES") : "devices";
    list->count = scandir(list->folder, &list->names, regular_file, alphasort);
    if (list->count < 0)
        list->count = 0;
    return list;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const unsigned char *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    device_list *list = set;
    if (index >= (uint32_t)list->count)
        return 0;
    data->Reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailA(void *set, SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA_A *detail, uint32_t size, uint32_t *required, void *info)
{
    device_list *list = set;
    char path[4096];
    uint32_t needed = sizeof detail->cbSize + snprintf(path, sizeof path, "%s/%s", list->folder, list->names[data->Reserved]->d_name) + 1;
    if (required)
        *required = needed;
    if (!detail || size < needed)
        return 0;
    memcpy(detail->DevicePath, path, needed - sizeof detail->cbSize);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    device_list *list = set;
    for (int i = 0; i < list->count; i++)
        free(list->names[i]);
    free(list->names);
    free(list);
    return 1;
}

void *CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template)
{
    return (void *)(intptr_t)open(name, O_WRONLY | O_APPEND);
}

unsigned char HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)(intptr_t)handle);
    ssize_t length = readlink(link, path, sizeof path - 1);
    if (length < 0)
        return 0;
    path[length] = 0;
    attributes->VersionNumber = 0;
    return sscanf(basename(path), "%4hx_%4hx", &attributes->VendorID, &attributes->ProductID) == 2;
}

unsigned char HidD_GetPreparsedData(void *handle, void **preparsed)
{
    *preparsed = malloc(1);
    return 1;
}

int HidP_GetCaps(void *preparsed, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->OutputReportByteLength = 10;
    return 0x00110000;
}

unsigned char HidD_FreePreparsedData(void *preparsed)
{
    free(preparsed);
    return 1;
}

int WriteFile(void *file, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    struct stat status;
    int fd = (int)(intptr_t)file;
    if (fstat(fd, &status) != 0 || status.st_nlink == 0)
        return 0;
    ssize_t length = write(fd, buffer, count);
    if (length < 0)
        return 0;
    *written = (uint32_t)length;
    return 1;
}

int CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle) == 0;
}
