/* Stand-in for cfgmgr32.dll, the Windows device manager's configuration API, which these machines
   lack. Its device tree comes from the text file named by CFGMGR32_DEVICES, one device a line,
   "<instance id>\t<parent instance id>", the parent empty at the root; unset, there are no device
   nodes. A device's handle is its line number, counted from 1; ids are UTF-16 and compared
   ignoring case. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CR_SUCCESS 0x00
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define MAX_ID 512

typedef uint16_t wchar16;

/* Decodes UTF-8 up to a tab or the end of the line into a UTF-16 string; returns where it stopped. */
static const char *decode(const char *text, wchar16 *output)
{
    size_t length = 0;
    while (*text != '\0' && *text != '\t' && *text != '\r' && *text != '\n')
    {
        unsigned char lead = (unsigned char)*text++;
        wchar16 character = lead;
        if (lead >= 0xE0 && text[0] != '\0' && text[1] != '\0')
        {
            character = (wchar16)(((lead & 0x0F) << 12) | ((text[0] & 0x3F) << 6) | (text[1] & 0x3F));
            text += 2;
        }
        else if (lead >= 0xC0 && text[0] != '\0')
        {
            character = (wchar16)(((lead & 0x1F) << 6) | (text[0] & 0x3F));
            text += 1;
        }
        if (length < MAX_ID - 1)
        {
            output[length++] = character;
        }
    }
    output[length] = 0;
    return text;
}

/* Reads the device on line `handle` into its id and its parent's id; 0 when there is no such line. */
static int read_device(uint32_t handle, wchar16 *id, wchar16 *parent)
{
    const char *path = getenv("CFGMGR32_DEVICES");
    char line[4 * MAX_ID];
    uint32_t number = 0;
    int found = 0;
    FILE *file;

    if (handle == 0 || path == NULL || (file = fopen(path, "r")) == NULL)
    {
        return 0;
    }
    while (!found && fgets(line, sizeof line, file) != NULL)
    {
        found = ++number == handle;
    }
    fclose(file);
    if (found)
    {
        const char *rest = decode(line, id);
        decode(*rest == '\t' ? rest + 1 : rest, parent);
    }
    return found;
}

static int same_id(const wchar16 *left, const wchar16 *right)
{
    for (;; left++, right++)
    {
        wchar16 a = (*left >= 'a' && *left <= 'z') ? *left - 32 : *left;
        wchar16 b = (*right >= 'a' && *right <= 'z') ? *right - 32 : *right;
        if (a != b)
        {
            return 0;
        }
        if (a == 0)
        {
            return 1;
        }
    }
}

/* No id finds the root of the tree, as on Windows. */
uint32_t CM_Locate_DevNodeW(uint32_t *device, const wchar16 *deviceId, uint32_t flags)
{
    wchar16 id[MAX_ID], parent[MAX_ID];
    uint32_t handle;
    (void)flags;
    for (handle = 1; read_device(handle, id, parent); handle++)
    {
        if (deviceId == NULL ? parent[0] == 0 : same_id(id, deviceId))
        {
            *device = handle;
            return CR_SUCCESS;
        }
    }
    return CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_Parent(uint32_t *parentDevice, uint32_t device, uint32_t flags)
{
    wchar16 id[MAX_ID], parent[MAX_ID];
    if (!read_device(device, id, parent) || parent[0] == 0)
    {
        return CR_NO_SUCH_DEVNODE;
    }
    return CM_Locate_DevNodeW(parentDevice, parent, flags);
}

/* The length of an id in UTF-16 characters, without the terminating null. */
static uint32_t id_length(const wchar16 *id)
{
    uint32_t length = 0;
    while (id[length] != 0)
    {
        length++;
    }
    return length;
}

uint32_t CM_Get_Device_ID_Size(uint32_t *length, uint32_t device, uint32_t flags)
{
    wchar16 id[MAX_ID], parent[MAX_ID];
    (void)flags;
    if (!read_device(device, id, parent))
    {
        return CR_NO_SUCH_DEVNODE;
    }
    *length = id_length(id);
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_IDW(uint32_t device, wchar16 *buffer, uint32_t bufferLength, uint32_t flags)
{
    wchar16 id[MAX_ID], parent[MAX_ID];
    uint32_t size;
    (void)flags;
    if (!read_device(device, id, parent))
    {
        return CR_NO_SUCH_DEVNODE;
    }
    size = id_length(id);
    if (bufferLength < size + 1)
    {
        return CR_BUFFER_SMALL;
    }
    memcpy(buffer, id, (size + 1) * sizeof(wchar16));
    return CR_SUCCESS;
}
