/*
 * Stand-in for the device's native update library VtpControlAPI.dll; the build compiles it into
 * libVtpControlAPI.dll.so, the name .NET loads for DllImport("VtpControlAPI.dll") on Linux.
 *
 * A driver folder's components are read from DRIVERS/VtpUpdate/components.txt, one component a line:
 *     group;name;major.minor.build.patch
 * The installed-drivers text of the device (SimulatedDevice.InstalledDrivers) has the same format.
 * The update itself is only stepped through the callback; nothing is sent to a device.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_ABORT ((int)0x80004004)
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)

enum { WAIT_FOR_UPDATE, VALIDATING_UPDATE, FILE_TRANSFER, UPDATE, UPDATE_CONTROL_SERVER, UPDATE_DRIVERS,
       UPDATE_ERT, SYSTEM_UPDATE, REBOOTING, DONE, ERROR_OCCURRED };

typedef struct { uint16_t major, minor, build, patch; } VersionInfo;
typedef struct { char name[64]; char group[64]; uint8_t installed; VersionInfo newVersion; VersionInfo installedVersion; } Component;
typedef struct { int type; uint32_t usbHwIndex, usbHwType, ipV4Address; uint16_t port; } ConnectionInfo;
typedef struct { uint32_t count; Component *components; } Client;

typedef int (*UpdateCallback)(uint16_t progress, int step, int status);
typedef int (*ComponentsCallback)(uint16_t progress, int status, uint32_t size, Component *components);

/* Reads "group;name;version" into c; returns 0 for a line that is not a component. */
static int parse_line(const char *line, Component *c)
{
    memset(c, 0, sizeof *c);
    return sscanf(line, " %63[^;\r\n];%63[^;\r\n];%hu.%hu.%hu.%hu", c->group, c->name, &c->newVersion.major,
                  &c->newVersion.minor, &c->newVersion.build, &c->newVersion.patch) >= 3;
}

static Client *load_components(const char *driversPath)
{
    char path[4096], line[512];
    Component c;
    snprintf(path, sizeof path, "%s/VtpUpdate/components.txt", driversPath ? driversPath : "");
    FILE *file = fopen(path, "r");
    if (!file)
        return NULL;
    Client *client = calloc(1, sizeof *client);
    while (fgets(line, sizeof line, file)) {
        if (!parse_line(line, &c))
            continue;
        client->components = realloc(client->components, (client->count + 1) * sizeof c);
        client->components[client->count++] = c;
    }
    fclose(file);
    return client;
}

static Component *find_component(Client *client, const char *name)
{
    for (uint32_t i = 0; i < client->count; i++)
        if (strcmp(client->components[i].name, name) == 0)
            return &client->components[i];
    return NULL;
}

/* Marks the components that the device's driver text (UTF-16 units) names as installed. */
static void mark_installed(Client *client, const uint16_t *installedDrivers)
{
    char line[512];
    size_t length = 0;
    Component installed;
    for (const uint16_t *unit = installedDrivers; unit; unit++) {
        if (*unit != 0 && *unit != '\n') {
            if (length < sizeof line - 1)
                line[length++] = *unit < 128 ? (char)*unit : '?';
            continue;
        }
        line[length] = 0;
        length = 0;
        Component *component = parse_line(line, &installed) ? find_component(client, installed.name) : NULL;
        if (component) {
            component->installed = 1;
            component->installedVersion = installed.newVersion;
        }
        if (*unit == 0)
            break;
    }
}

/* Steps through the update; a client that lacks a selected component ends in ERROR_OCCURRED. */
static int run_steps(UpdateCallback callback, int withControlServer, int valid)
{
    if (!callback)
        return E_INVALIDARG;
    for (int step = WAIT_FOR_UPDATE; step <= DONE; step++) {
        if (step == UPDATE_CONTROL_SERVER && !withControlServer)
            continue;
        uint16_t progress = (uint16_t)(step * 100 / DONE);
        if (step == FILE_TRANSFER && !valid) {
            callback(progress, ERROR_OCCURRED, E_FAIL);
            return E_FAIL;
        }
        if (callback(progress, step, S_OK) != 0)
            return E_ABORT;
    }
    return S_OK;
}

int PrepareUpdate(const ConnectionInfo *connectionInfo, const char *vtpDriversPath, void **updateClient)
{
    (void)connectionInfo;
    Client *client = load_components(vtpDriversPath);
    if (!client)
        return E_FAIL;
    *updateClient = client;
    return S_OK;
}

int StartUpdate(void *updateClient, UpdateCallback callback)
{
    return updateClient ? run_steps(callback, 1, 1) : E_INVALIDARG;
}

int StopUpdaterApp(void *updateClient)
{
    return updateClient ? S_OK : E_INVALIDARG;
}

int ReleaseUpdateClient(void *updateClient)
{
    Client *client = updateClient;
    if (!client)
        return E_INVALIDARG;
    free(client->components);
    free(client);
    return S_OK;
}

int StartGetInstallableComponents(int hwType, int remoteArchitecture, const VersionInfo *currentVtpVersion,
                                  const char *driverCDPath, const uint16_t *installedDrivers,
                                  const ConnectionInfo *connectionInfo, ComponentsCallback callback, void **updateClient)
{
    (void)hwType, (void)remoteArchitecture, (void)currentVtpVersion, (void)connectionInfo;
    Client *client = load_components(driverCDPath);
    if (!client) {
        callback(0, E_FAIL, 0, NULL);
        return E_FAIL;
    }
    mark_installed(client, installedDrivers);
    if (callback(100, S_OK, client->count, client->components) != 0) {
        ReleaseUpdateClient(client);
        return E_ABORT;
    }
    *updateClient = client;
    return S_OK;
}

int StartCustomDriverUpdate(void *updateClient, const ConnectionInfo *connectionInfo, const Component *selectedDrivers,
                            uint32_t size, UpdateCallback callback)
{
    (void)connectionInfo;
    Client *client = updateClient;
    int withControlServer = 0, valid = client != NULL;
    for (uint32_t i = 0; valid && i < size; i++) {
        valid = find_component(client, selectedDrivers[i].name) != NULL;
        withControlServer |= strcmp(selectedDrivers[i].name, "VTP Control Server") == 0;
    }
    return run_steps(callback, withControlServer, valid);
}
