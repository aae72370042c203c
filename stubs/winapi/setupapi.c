/*
 * Stand-in for Windows' setupapi.dll: the four SetupDi calls that the USB scan makes.
 * The device set lists the machine's USB devices from sysfs (/sys/bus/usb/devices, or the
 * folder named by FASTCAT_USB_SYSFS, read when the set is made). A device folder with
 * idVendor and idProduct gives the instance id USB\VID_xxxx&PID_xxxx\<serial>, with the
 * folder's name when it has no serial. The last error is left in errno, which is what
 * Marshal.GetLastWin32Error reads under Mono.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_HANDLE 6

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { int count; char **ids; } device_set;

static int read_value(const char *dir, const char *name, char *out, size_t size)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    int ok = fgets(out, (int)size, file) != NULL;
    fclose(file);
    if (ok) out[strcspn(out, "\r\n")] = 0;
    return ok && out[0];
}

static void upper(char *s) { for (; *s; s++) *s = (char)toupper((unsigned char)*s); }

void *SetupDiGetClassDevs(void *class_guid, const char *enumerator, void *parent, uint32_t flags)
{
    (void)class_guid; (void)enumerator; (void)parent; (void)flags;
    const char *root = getenv("FASTCAT_USB_SYSFS");
    if (!root || !*root) root = "/sys/bus/usb/devices";
    device_set *set = calloc(1, sizeof *set);
    DIR *dir = opendir(root);
    if (!dir) return set;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL) {
        if (entry->d_name[0] == '.') continue;
        char folder[4096], vid[16], pid[16], serial[256];
        snprintf(folder, sizeof folder, "%s/%s", root, entry->d_name);
        if (!read_value(folder, "idVendor", vid, sizeof vid) || !read_value(folder, "idProduct", pid, sizeof pid)) continue;
        if (!read_value(folder, "serial", serial, sizeof serial)) snprintf(serial, sizeof serial, "%s", entry->d_name);
        upper(vid); upper(pid);
        char id[512];
        snprintf(id, sizeof id, "USB\\VID_%s&PID_%s\\%s", vid, pid, serial);
        char **grown = realloc(set->ids, (set->count + 1) * sizeof *grown);
        if (!grown) break;
        set->ids = grown;
        set->ids[set->count++] = strdup(id);
    }
    closedir(dir);
    return set;
}

int SetupDiEnumDeviceInfo(void *handle, uint32_t index, SP_DEVINFO_DATA *data)
{
    device_set *set = handle;
    if (!set) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (index >= (uint32_t)set->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->DevInst = index;
    return 1;
}

int SetupDiGetDeviceInstanceId(void *handle, SP_DEVINFO_DATA *data, char *buffer, uint32_t size, uint32_t *required)
{
    device_set *set = handle;
    if (!set || !data || data->DevInst >= (uint32_t)set->count) { errno = ERROR_INVALID_HANDLE; return 0; }
    const char *id = set->ids[data->DevInst];
    uint32_t needed = (uint32_t)strlen(id) + 1;
    if (required) *required = needed;
    if (!buffer || size < needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buffer, id, needed);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *handle)
{
    device_set *set = handle;
    if (!set) return 0;
    for (int i = 0; i < set->count; i++) free(set->ids[i]);
    free(set->ids);
    free(set);
    return 1;
}
