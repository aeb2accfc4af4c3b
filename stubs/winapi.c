/*
 * Stand-in for the Windows calls this project makes through P/Invoke, which don't exist here:
 * advapi32 LogonUser (UNCAccess), kernel32 CloseHandle and FormatMessage (UNCAccess) and kernel32
 * GetVersionEx (002's OperatingSystemCondition). Built by tests/Tests.csproj as libadvapi32.so and
 * libkernel32.so beside the test assemblies, where Mono looks for "advapi32.dll" and "kernel32.dll".
 */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

#define ERROR_LOGON_FAILURE 1326
#define ERROR_INSUFFICIENT_BUFFER 122
#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x100

/* The token is the local account's uid, which Mono's WindowsIdentity takes. */
int LogonUser(const char *user, const char *domain, const char *password, int logonType, int provider, intptr_t *token)
{
    struct passwd *account = getpwnam(user);
    if (account == NULL)
    {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = (intptr_t)account->pw_uid;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

/* Knows only the codes this stand-in sets; 0 for any other, as Windows has no text for it. With
 * FORMAT_MESSAGE_ALLOCATE_BUFFER the text goes to a new buffer stored in *buffer; without it, into
 * buffer itself, which holds size characters and must take the text and its end. */
int FormatMessage(int flags, void **source, int messageId, int languageId, char **buffer, int size, void **arguments)
{
    const char *text;
    if (messageId == ERROR_LOGON_FAILURE)
        text = "The user name or password is incorrect.";
    else
        return 0;
    size_t length = strlen(text);
    if (flags & FORMAT_MESSAGE_ALLOCATE_BUFFER)
        *buffer = strdup(text);
    else if (length + 1 > (size_t)size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    else
        memcpy(buffer, text, length + 1);
    return (int)length;
}

typedef struct
{
    int dwOSVersionInfoSize;
    int dwMajorVersion;
    int dwMinorVersion;
    int dwBuildNumber;
    int dwPlatformId;
    char szCSDVersion[128];
} OSVERSIONINFO;

/* This machine's kernel version, and no service pack. */
short GetVersionEx(OSVERSIONINFO *info)
{
    struct utsname name;
    if (uname(&name) != 0)
        return 0;
    info->dwMajorVersion = info->dwMinorVersion = info->dwBuildNumber = 0;
    sscanf(name.release, "%d.%d.%d", &info->dwMajorVersion, &info->dwMinorVersion, &info->dwBuildNumber);
    info->dwPlatformId = 2;
    info->szCSDVersion[0] = '\0';
    return 1;
}
