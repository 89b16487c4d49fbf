/* Stand-in for Windows' mpr.dll under Mono: only WNetGetConnection, the one member Context calls.
   The host's drive mappings come from the environment variable MPR_CONNECTIONS as LOCAL=REMOTE
   pairs joined by ';', for example "/=\\fileserver\share". Build: gcc -shared -fPIC -o libmpr.so mpr.c */
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_MORE_DATA 234
#define ERROR_NOT_CONNECTED 2250

int WNetGetConnection(const char *localName, char *remoteName, int *length)
{
    const char *pair = getenv("MPR_CONNECTIONS");
    size_t nameLen = strlen(localName);

    while (pair != NULL && *pair != '\0')
    {
        const char *end = strchr(pair, ';');
        size_t pairLen = end != NULL ? (size_t)(end - pair) : strlen(pair);

        if (pairLen > nameLen && strncmp(pair, localName, nameLen) == 0 && pair[nameLen] == '=')
        {
            const char *remote = pair + nameLen + 1;
            int remoteLen = (int)(pairLen - nameLen - 1);
            if (remoteLen + 1 > *length)
            {
                *length = remoteLen + 1;
                return ERROR_MORE_DATA;
            }
            memcpy(remoteName, remote, remoteLen);
            remoteName[remoteLen] = '\0';
            return NO_ERROR;
        }
        pair = end != NULL ? end + 1 : NULL;
    }
    return ERROR_NOT_CONNECTED;
}
