/*
 * Stands in for the device driver's native library, nimxlcTerminalAdaptor (see README). It exports
 * the entry points that NIMXLCMethods declares and reads the devices from the text file that the
 * environment variable MXLC_DEVICES names; without it the system has no devices.
 *
 * The file holds one statement a line; blank lines and lines starting with '#' are skipped:
 *     device NAME [onboardclock]
 *     terminal NAME VISIBILITY        (public, advanced or another word; belongs to the last device)
 */
#include <errno.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct nierr_Status nierr_Status;

/* Laid out as the C# nierr_Status; the callback's bool comes back as a 4-byte BOOL. */
struct nierr_Status
{
    int32_t code;
    uint32_t capacity;
    int32_t (*reallocJson)(nierr_Status* status, uint32_t size);
    char* json;
};

enum
{
    ERROR_CANNOT_READ_FILE = -1,
    ERROR_BAD_LINE = -2
};

typedef struct
{
    const char* name;
    const char* visibility;
} Terminal;

typedef struct
{
    const char* name;
    bool onBoardClock;
    size_t firstTerminal;
    size_t terminalCount;
} Device;

/* What one refresh read. Containers share it, so the names they give stay valid while they live. */
typedef struct
{
    int references;
    char* text;
    Device* devices;
    size_t deviceCount;
    Terminal* terminals;
    size_t terminalCount;
} Snapshot;

typedef struct
{
    Snapshot* snapshot;
} Session;

typedef struct
{
    Snapshot* snapshot;
    const Terminal* begin;
    const Terminal* end;
} TerminalContainer;

static Snapshot* snapshot_new(char* text)
{
    Snapshot* snapshot = calloc(1, sizeof(Snapshot));
    snapshot->references = 1;
    snapshot->text = text;
    return snapshot;
}

static void snapshot_release(Snapshot* snapshot)
{
    if (snapshot != NULL && --snapshot->references == 0)
    {
        free(snapshot->text);
        free(snapshot->devices);
        free(snapshot->terminals);
        free(snapshot);
    }
}

/* Sets an error with a JSON message, unless the status already holds one. */
static void set_error(nierr_Status* status, int32_t code, const char* message, const char* path, long line)
{
    if (status == NULL || status->code < 0)
    {
        return;
    }
    status->code = code;

    size_t room = 96 + 2 * (strlen(message) + strlen(path));
    char* json = malloc(room);
    size_t length = (size_t)snprintf(json, room, "{\"code\":%d,\"message\":\"", code);
    for (const char* parts[] = { message, " (", path, ")", NULL }, **part = parts; *part != NULL; ++part)
    {
        for (const char* c = *part; *c != '\0'; ++c)
        {
            if (*c == '"' || *c == '\\')
            {
                json[length++] = '\\';
            }
            json[length++] = (unsigned char)*c < 0x20 ? ' ' : *c;
        }
    }
    length += (size_t)snprintf(json + length, room - length, "\",\"line\":%ld}", line);

    /* Room for the text, its zero terminator and the end marker that the caller keeps last. */
    if (status->reallocJson != NULL && status->reallocJson(status, (uint32_t)length + 2))
    {
        memcpy(status->json, json, length + 1);
    }
    free(json);
}

static const char* devices_path(void)
{
    const char* path = getenv("MXLC_DEVICES");
    return path != NULL && path[0] != '\0' ? path : NULL;
}

/* The whole file with a zero after it, or NULL with an error in the status. */
static char* read_devices_file(const char* path, size_t* length, nierr_Status* status)
{
    errno = 0;
    FILE* file = fopen(path, "rb");
    char* text = NULL;
    *length = 0;
    if (file != NULL)
    {
        size_t capacity = 4096;
        text = malloc(capacity);
        size_t count;
        while ((count = fread(text + *length, 1, capacity - *length - 1, file)) > 0)
        {
            *length += count;
            if (capacity - *length - 1 == 0)
            {
                capacity *= 2;
                text = realloc(text, capacity);
            }
        }
        if (ferror(file))
        {
            free(text);
            text = NULL;
        }
        fclose(file);
    }
    if (text == NULL)
    {
        set_error(status, ERROR_CANNOT_READ_FILE, strerror(errno != 0 ? errno : EIO), path, 0);
        return NULL;
    }
    text[*length] = '\0';
    return text;
}

/* FNV-1a of the file's content, never 0 for a named file; 0 where none is named. */
static uint32_t current_change_number(nierr_Status* status)
{
    const char* path = devices_path();
    if (path == NULL)
    {
        return 0;
    }
    size_t length;
    char* text = read_devices_file(path, &length, status);
    if (text == NULL)
    {
        return 0;
    }
    uint32_t hash = 2166136261u;
    for (size_t i = 0; i < length; ++i)
    {
        hash = (hash ^ (unsigned char)text[i]) * 16777619u;
    }
    free(text);
    return hash != 0 ? hash : 1;
}

static Snapshot* parse_devices(char* text, const char* path, nierr_Status* status)
{
    Snapshot* snapshot = snapshot_new(text);
    size_t deviceRoom = 0, terminalRoom = 0;
    long lineNumber = 0;
    for (char* line = text; line != NULL; )
    {
        char* next = strchr(line, '\n');
        if (next != NULL)
        {
            *next++ = '\0';
        }
        ++lineNumber;

        char* rest;
        const char* keyword = strtok_r(line, " \t\r", &rest);
        const char* name = strtok_r(NULL, " \t\r", &rest);
        const char* option = strtok_r(NULL, " \t\r", &rest);
        const char* extra = strtok_r(NULL, " \t\r", &rest);
        line = next;
        if (keyword == NULL || keyword[0] == '#')
        {
            continue;
        }

        if (strcmp(keyword, "device") == 0 && name != NULL && extra == NULL && (option == NULL || strcmp(option, "onboardclock") == 0))
        {
            if (snapshot->deviceCount == deviceRoom)
            {
                deviceRoom = deviceRoom * 2 + 4;
                snapshot->devices = realloc(snapshot->devices, deviceRoom * sizeof(Device));
            }
            snapshot->devices[snapshot->deviceCount++] = (Device){ name, option != NULL, snapshot->terminalCount, 0 };
        }
        else if (strcmp(keyword, "terminal") == 0 && name != NULL && option != NULL && extra == NULL && snapshot->deviceCount > 0)
        {
            if (snapshot->terminalCount == terminalRoom)
            {
                terminalRoom = terminalRoom * 2 + 16;
                snapshot->terminals = realloc(snapshot->terminals, terminalRoom * sizeof(Terminal));
            }
            snapshot->terminals[snapshot->terminalCount++] = (Terminal){ name, option };
            snapshot->devices[snapshot->deviceCount - 1].terminalCount++;
        }
        else
        {
            set_error(status, ERROR_BAD_LINE, "expected 'device NAME [onboardclock]' or 'terminal NAME VISIBILITY' after a device", path, lineNumber);
            snapshot_release(snapshot);
            return NULL;
        }
    }
    return snapshot;
}

Session* nimxlc_ta_nimxlc_createSession(const char* hostname, nierr_Status* status)
{
    Session* session = malloc(sizeof(Session));
    session->snapshot = snapshot_new(NULL);
    return session;
}

void nimxlc_ta_nimxlc_destroySession(Session* session)
{
    if (session != NULL)
    {
        snapshot_release(session->snapshot);
        free(session);
    }
}

void nimxlc_ta_nimxlc_refreshTerminalCache(Session* session, nierr_Status* status)
{
    const char* path = devices_path();
    Snapshot* fresh = NULL;
    if (path == NULL)
    {
        fresh = snapshot_new(NULL);
    }
    else
    {
        size_t length;
        char* text = read_devices_file(path, &length, status);
        fresh = text != NULL ? parse_devices(text, path, status) : NULL;
    }
    if (fresh != NULL)
    {
        snapshot_release(session->snapshot);
        session->snapshot = fresh;
    }
}

bool nimxlc_ta_nimxlc_hasTerminalInformationChanged(Session* session, uint32_t systemChangeNumber, nierr_Status* status)
{
    int32_t codeBefore = status->code;
    uint32_t current = current_change_number(status);
    return status->code == codeBefore && current != systemChangeNumber;
}

uint32_t nimxlc_ta_nimxlc_getSystemChangeNumber(Session* session, nierr_Status* status)
{
    return current_change_number(status);
}

Snapshot* nimxlc_ta_nimxlc_getDeviceContainer(Session* session, nierr_Status* status)
{
    session->snapshot->references++;
    return session->snapshot;
}

void nimxlc_ta_nimxlc_DeviceContainer_destroy(Snapshot* container)
{
    snapshot_release(container);
}

const Device* nimxlc_ta_nimxlc_DeviceContainer_begin(Snapshot* container)
{
    return container->devices;
}

bool nimxlc_ta_nimxlc_DeviceIterator_isEnd(Snapshot* container, const Device* iterator)
{
    return iterator == container->devices + container->deviceCount;
}

void nimxlc_ta_nimxlc_DeviceIterator_next(const Device** iterator)
{
    ++*iterator;
}

const char* nimxlc_ta_nimxlc_DeviceIterator_getDeviceName(Snapshot* container, const Device* iterator, nierr_Status* status)
{
    return iterator->name;
}

bool nimxlc_ta_nimxlc_DeviceIterator_supportsOnBoardClock(Snapshot* container, const Device* iterator, nierr_Status* status)
{
    return iterator->onBoardClock;
}

TerminalContainer* nimxlc_ta_nimxlc_DeviceIterator_getTerminalContainer(Snapshot* container, const Device* iterator, nierr_Status* status)
{
    TerminalContainer* terminals = malloc(sizeof(TerminalContainer));
    container->references++;
    terminals->snapshot = container;
    terminals->begin = container->terminals + iterator->firstTerminal;
    terminals->end = terminals->begin + iterator->terminalCount;
    return terminals;
}

void nimxlc_ta_nimxlc_TerminalContainer_destroy(TerminalContainer* container)
{
    if (container != NULL)
    {
        snapshot_release(container->snapshot);
        free(container);
    }
}

const Terminal* nimxlc_ta_nimxlc_TerminalContainer_begin(TerminalContainer* container)
{
    return container->begin;
}

bool nimxlc_ta_nimxlc_TerminalIterator_isEnd(TerminalContainer* container, const Terminal* iterator)
{
    return iterator == container->end;
}

void nimxlc_ta_nimxlc_TerminalIterator_next(const Terminal** iterator)
{
    ++*iterator;
}

const char* nimxlc_ta_nimxlc_TerminalIterator_getTerminalName(TerminalContainer* container, const Terminal* iterator, nierr_Status* status)
{
    return iterator->name;
}

const char* nimxlc_ta_nimxlc_TerminalIterator_getVisibility(TerminalContainer* container, const Terminal* iterator, nierr_Status* status)
{
    return iterator->visibility;
}
