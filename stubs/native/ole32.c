/* Stand-in for the Windows ole32.dll (COM), for the functions that the project's code calls
   through P/Invoke. Built into bin/libole32.so.
   CoRegisterClassObject/CoRevokeClassObject: a process-local class object table (as COM keeps
   for a server process); registration holds a reference on the class factory until revoked. */
#include <stdint.h>
#include <string.h>
#include <pthread.h>

#define MAX_CLASS_OBJECTS 64
#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)

typedef struct { uint8_t bytes[16]; } GUID;
typedef struct IUnknownVtbl {
    int32_t (*QueryInterface)(void *self, const GUID *riid, void **object);
    uint32_t (*AddRef)(void *self);
    uint32_t (*Release)(void *self);
} IUnknownVtbl;
typedef struct { IUnknownVtbl *vtbl; } IUnknown;

static struct { uint32_t cookie; GUID clsid; IUnknown *factory; } table[MAX_CLASS_OBJECTS];
static uint32_t next_cookie = 1;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

/* HRESULT CoRegisterClassObject(REFCLSID, IUnknown*, DWORD context, DWORD flags, LPDWORD cookie) */
int32_t CoRegisterClassObject(const GUID *clsid, IUnknown *factory, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    int i;
    if (clsid == NULL || factory == NULL || cookie == NULL)
        return E_INVALIDARG;
    pthread_mutex_lock(&table_lock);
    for (i = 0; i < MAX_CLASS_OBJECTS; i++) {
        if (table[i].cookie == 0) {
            table[i].cookie = next_cookie++;
            table[i].clsid = *clsid;
            table[i].factory = factory;
            factory->vtbl->AddRef(factory);
            *cookie = table[i].cookie;
            pthread_mutex_unlock(&table_lock);
            return S_OK;
        }
    }
    pthread_mutex_unlock(&table_lock);
    return E_OUTOFMEMORY;
}

/* HRESULT CoRevokeClassObject(DWORD cookie) */
int32_t CoRevokeClassObject(uint32_t cookie)
{
    int i;
    IUnknown *factory = NULL;
    pthread_mutex_lock(&table_lock);
    for (i = 0; i < MAX_CLASS_OBJECTS; i++) {
        if (cookie != 0 && table[i].cookie == cookie) {
            factory = table[i].factory;
            memset(&table[i], 0, sizeof(table[i]));
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (factory == NULL)
        return E_INVALIDARG;
    factory->vtbl->Release(factory);
    return S_OK;
}
