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

#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

/* HRESULT CoGetClassObject(REFCLSID, DWORD context, COSERVERINFO*, REFIID, LPVOID*): a client's lookup
   of a class object; here the class objects that this process registered, asked for the interface. */
int32_t CoGetClassObject(const GUID *clsid, uint32_t context, void *server_info, const GUID *riid, void **object)
{
    int i;
    IUnknown *factory = NULL;
    if (clsid == NULL || riid == NULL || object == NULL)
        return E_INVALIDARG;
    *object = NULL;
    pthread_mutex_lock(&table_lock);
    for (i = 0; i < MAX_CLASS_OBJECTS; i++) {
        if (table[i].cookie != 0 && memcmp(&table[i].clsid, clsid, sizeof(GUID)) == 0) {
            factory = table[i].factory;
            factory->vtbl->AddRef(factory);
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (factory == NULL)
        return REGDB_E_CLASSNOTREG;
    i = factory->vtbl->QueryInterface(factory, riid, object);
    factory->vtbl->Release(factory);
    return i;
}

/* Process security and apartments: a server process sets its COM security once and joins the
   multithreaded apartment; both are accepted and recorded (the authentication level, the per-thread
   initialisation count). Class objects can be suspended and resumed as a group. */
static int32_t security_authn_level = -1;
static __thread int apartment_count;
static int class_objects_suspended;

/* HRESULT CoInitializeSecurity(PSECURITY_DESCRIPTOR, LONG, SOLE_AUTHENTICATION_SERVICE*, void*, DWORD authn,
   DWORD imp, void*, DWORD capabilities, void*) */
int32_t CoInitializeSecurity(void *security, int32_t auth_services, void *services, void *reserved1,
                             uint32_t authn_level, uint32_t imp_level, void *auth_list, uint32_t capabilities, void *reserved3)
{
    security_authn_level = (int32_t)authn_level;
    return S_OK;
}

/* HRESULT CoInitializeEx(LPVOID, DWORD): S_OK on a thread's first call, S_FALSE after. */
int32_t CoInitializeEx(void *reserved, uint32_t co_init)
{
    return apartment_count++ == 0 ? S_OK : 1;
}

void CoUninitialize(void)
{
    if (apartment_count > 0)
        apartment_count--;
}

/* HRESULT CoDisconnectObject(LPUNKNOWN, DWORD): no remote connections exist in this process. */
int32_t CoDisconnectObject(void *unknown, uint32_t reserved)
{
    return unknown ? S_OK : E_INVALIDARG;
}

int32_t CoSuspendClassObjects(void)
{
    class_objects_suspended = 1;
    return S_OK;
}

int32_t CoResumeClassObjects(void)
{
    class_objects_suspended = 0;
    return S_OK;
}
