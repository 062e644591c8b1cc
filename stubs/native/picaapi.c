/*
 * Stand-in for picaapi.dll, the PICA API of the current session (built as libpicaapi.so).
 * Its input is the environment of the calling process:
 *   PICA_SESSION=1             the process runs in a PICA session (anything else or unset: not)
 *   PICA_<PATH>                the session value at <PATH>: the path upper-cased, '/' as '_',
 *                              e.g. "/Client/Version"     -> PICA_CLIENT_VERSION     (e.g. 14.2.0.0)
 *                                   "/Client/InputLocale" -> PICA_CLIENT_INPUTLOCALE (LCID, e.g. 1031 or 0x407)
 * Results: 0 success, 1 error (no PICA session, bad handle, buffer too small), 2 value not found,
 * 6 invalid value (not a number).
 * Caller: 045 PICAMethods.
 */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>

#define PICA_SUCCESS 0
#define PICA_ERROR 1
#define PICA_VALUE_NOT_FOUND 2
#define PICA_INVALID_VALUE 6

static const char session_tag[] = "PICA session";

int PicaIsPicaSession(void)
{
    const char *s = getenv("PICA_SESSION");
    return s != NULL && strcmp(s, "1") == 0;
}

unsigned int PicaOpen(void **handle)
{
    *handle = NULL;
    if (!PicaIsPicaSession())
        return PICA_ERROR;
    *handle = (void *)session_tag;
    return PICA_SUCCESS;
}

unsigned int PicaClose(void *handle)
{
    return handle == session_tag ? PICA_SUCCESS : PICA_ERROR;
}

/* Looks up the value at path; NULL when absent. */
static const char *lookup(const char *path)
{
    char name[256] = "PICA";
    size_t n = strlen(name);
    for (; *path && n < sizeof name - 1; path++)
        name[n++] = *path == '/' ? '_' : (char)toupper((unsigned char)*path);
    name[n] = 0;
    return getenv(name);
}

unsigned int PicaGetString(void *handle, const char *path, char *value, int size)
{
    const char *v;
    if (handle != session_tag || path == NULL)
        return PICA_ERROR;
    if ((v = lookup(path)) == NULL)
        return PICA_VALUE_NOT_FOUND;
    if ((int)strlen(v) >= size)
        return PICA_ERROR;
    strcpy(value, v);
    return PICA_SUCCESS;
}

unsigned int PicaGetNumber(void *handle, const char *path, int *value)
{
    const char *v;
    char *end;
    long n;
    if (handle != session_tag || path == NULL)
        return PICA_ERROR;
    if ((v = lookup(path)) == NULL)
        return PICA_VALUE_NOT_FOUND;
    n = strtol(v, &end, 0);
    if (end == v || *end != 0)
        return PICA_INVALID_VALUE;
    *value = (int)n;
    return PICA_SUCCESS;
}
