/*
 * Stand-in for the two calls of Windows' mpr.dll that ConnectNetworkDriveNetlet makes, built by
 * NAstNetlets.csproj into libmpr.so, where Mono looks for "mpr.dll". A mapping is a symbolic link
 * named after the local drive (such as "Z:") pointing at the remote path, in the folder named by
 * the environment variable MPR_DRIVES, else ~/.mpr-drives, made when missing. The calls return
 * Windows error codes.
 */
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_GEN_FAILURE 31
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250

/* Laid out as the netlet declares NetResource. */
typedef struct
{
    int dwScope;
    int dwType;
    int dwDisplayType;
    int dwUsage;
    const char *lpLocalName;
    const char *lpRemoteName;
    const char *lpComment;
    const char *lpProvider;
} NETRESOURCEA;

static int windows_error(int error)
{
    return error == EACCES || error == EPERM || error == EROFS ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE;
}

/* Writes the path of the link for drive into path, making the folder when missing. */
static int drive_link(const char *drive, char *path, size_t size)
{
    char folder[PATH_MAX];
    const char *drives = getenv("MPR_DRIVES");
    const char *home = getenv("HOME");

    if (drive == NULL || *drive == '\0' || strchr(drive, '/') != NULL)
        return ERROR_BAD_DEVICE;
    if (drives != NULL && *drives != '\0')
        snprintf(folder, sizeof folder, "%s", drives);
    else
        snprintf(folder, sizeof folder, "%s/.mpr-drives", home != NULL ? home : ".");
    if (mkdir(folder, 0700) != 0 && errno != EEXIST)
        return windows_error(errno);
    if ((size_t)snprintf(path, size, "%s/%s", folder, drive) >= size)
        return ERROR_BAD_DEVICE;
    return ERROR_SUCCESS;
}

int WNetAddConnection2A(const NETRESOURCEA *resource, const char *password, const char *user, unsigned flags)
{
    char path[PATH_MAX];
    int result = drive_link(resource->lpLocalName, path, sizeof path);

    (void)password;
    (void)user;
    (void)flags;
    if (result != ERROR_SUCCESS)
        return result;
    if (resource->lpRemoteName == NULL || *resource->lpRemoteName == '\0')
        return ERROR_BAD_NET_NAME;
    if (symlink(resource->lpRemoteName, path) != 0)
        return errno == EEXIST ? ERROR_ALREADY_ASSIGNED : windows_error(errno);
    return ERROR_SUCCESS;
}

int WNetCancelConnection2A(const char *name, int flags, int force)
{
    char path[PATH_MAX];
    struct stat link;
    int result = drive_link(name, path, sizeof path);

    (void)flags;
    (void)force;
    if (result != ERROR_SUCCESS)
        return result;
    if (lstat(path, &link) != 0 || !S_ISLNK(link.st_mode))
        return ERROR_NOT_CONNECTED;
    if (unlink(path) != 0)
        return windows_error(errno);
    return ERROR_SUCCESS;
}
