/* Stand-in for ctxsmcapi.dll, the user-mode Session Monitoring and Control (SMC) API of the ICA
   stack over its driver. Built into bin/libctxsmcapi.so. There is no ICA stack on this machine:
   the records that the driver keeps per session are read from a text file per session,
   $CTXSMC_DATA_DIR/<session id> (default folder: ./smc), read afresh on every call:
     connect <tick count in ms at which the session connected>
     conn <active> <primary> <latency ms> <average latency ms> <deviation ms> <sent bit/s> <received bit/s> <output bit/s> <input bit/s>
     vc <virtual channel name>
   one "conn" line per connection (at most 4, multi-stream ICA) and one "vc" line per channel.
   A session without a file does not exist. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define SMC_VERSION 2
#define MAX_CONNECTIONS 4
#define MAX_VCS 32

typedef struct {            /* CTXSMC_SESSION_DATA_V2: one record per connection */
    uint32_t VersionNumber, QosLevel;
    uint32_t BandwidthSentBitsPerSecond, BytesSentPreCompression, BytesSentPostCompression;
    uint32_t BandwidthReceivedBitsPerSecond, BytesReceivedPreExpansion, BytesReceivedPostExpansion;
    uint32_t CompressionNumeratorSent, CompressionDenominatorSent;
    uint32_t CompressionNumeratorReceived, CompressionDenominatorReceived;
    uint32_t LastClientLatency, AverageClientLatency, RoundTripDeviation, LastUpdateTime;
    uint32_t SessionBandwidthLimitKBitsPerSecond, OutputSpeedInBitsPerSecond, InputSpeedInBitsPerSecond;
    uint32_t IsConnectionActive, IsPrimaryStream;
} SessionDataV2;

typedef struct {            /* CTXSMC_SESSION_VC_NAME */
    uint32_t VersionNumber, idVC;
    uint16_t rgwchName[8];
} VcName;

typedef struct {            /* CTXSMC_SESSION_VC_DATA_V2 */
    uint32_t VersionNumber, idVC;
    uint16_t rgwchName[8];
    uint32_t QosLevel, PreReducerBitsPerSecond, BandwidthSentPostCompressionEstimate, BytesSentTotal;
    uint32_t PostExpanderBitsPerSecond, BandwidthReceivedPreExpansionEstimate, BytesReceivedTotal;
    uint32_t BandwidthLimitKBitsPerSecond;
} VcDataV2;

typedef struct {
    uint32_t sessionId;
    uint32_t connectTime;
    int connections;
    SessionDataV2 data[MAX_CONNECTIONS];
    int vcs;
    char vcNames[MAX_VCS][8];
} Session;

/* Reads the session's records; 0 when the session has no file. */
static int load_session(uint32_t sessionId, Session *s)
{
    const char *dir = getenv("CTXSMC_DATA_DIR");
    char path[1024], line[512];
    FILE *f;
    snprintf(path, sizeof path, "%s/%u", dir && *dir ? dir : "smc", sessionId);
    f = fopen(path, "r");
    if (!f)
        return 0;
    memset(s, 0, sizeof *s);
    s->sessionId = sessionId;
    while (fgets(line, sizeof line, f)) {
        unsigned v[9];
        char name[64];
        if (sscanf(line, "connect %u", &v[0]) == 1) {
            s->connectTime = v[0];
        } else if (s->connections < MAX_CONNECTIONS &&
                   sscanf(line, "conn %u %u %u %u %u %u %u %u %u", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7], &v[8]) == 9) {
            SessionDataV2 *d = &s->data[s->connections++];
            d->VersionNumber = SMC_VERSION;
            d->IsConnectionActive = v[0];
            d->IsPrimaryStream = v[1];
            d->LastClientLatency = v[2];
            d->AverageClientLatency = v[3];
            d->RoundTripDeviation = v[4];
            d->BandwidthSentBitsPerSecond = v[5];
            d->BandwidthReceivedBitsPerSecond = v[6];
            d->OutputSpeedInBitsPerSecond = v[7];
            d->InputSpeedInBitsPerSecond = v[8];
        } else if (s->vcs < MAX_VCS && sscanf(line, "vc %63s", name) == 1) {
            strncpy(s->vcNames[s->vcs++], name, 7);
        }
    }
    fclose(f);
    return 1;
}

static void set_name(uint16_t *dest, const char *name)
{
    int i;
    for (i = 0; i < 8; i++)
        dest[i] = (uint16_t)(unsigned char)(i < 7 ? name[i] : 0);
}

int CtxSmcGetVersionSupported(uint32_t *pVersionSupported, uint32_t *pFeaturesSupported)
{
    *pVersionSupported = SMC_VERSION;
    *pFeaturesSupported = 0;
    return ERROR_SUCCESS;
}

int CtxSmcOpenSessionHandle(uint32_t sessionId, void **phSession)
{
    Session s;
    uint32_t *handle;
    *phSession = NULL;
    if (!load_session(sessionId, &s))
        return ERROR_NOT_FOUND;
    handle = malloc(sizeof *handle);
    *handle = sessionId;
    *phSession = handle;
    return ERROR_SUCCESS;
}

int CtxSmcCloseSessionHandle(void *hSession)
{
    if (!hSession)
        return ERROR_INVALID_HANDLE;
    free(hSession);
    return ERROR_SUCCESS;
}

int CtxSmcGetSessionVirtualChannelNames(void *hSession, uint32_t cbSessionVCNames, VcName *pSessionVCNames, uint32_t *pcSessionVCNames)
{
    Session s;
    int i;
    if (!hSession || !load_session(*(uint32_t *)hSession, &s))
        return ERROR_INVALID_HANDLE;
    if ((uint32_t)s.vcs > *pcSessionVCNames || s.vcs * sizeof(VcName) > cbSessionVCNames) {
        *pcSessionVCNames = s.vcs;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    for (i = 0; i < s.vcs; i++) {
        pSessionVCNames[i].VersionNumber = SMC_VERSION;
        pSessionVCNames[i].idVC = i;
        set_name(pSessionVCNames[i].rgwchName, s.vcNames[i]);
    }
    *pcSessionVCNames = s.vcs;
    return ERROR_SUCCESS;
}

int CtxSmcGetSessionDataV2(void *hSession, uint32_t cbData, SessionDataV2 *pData, uint32_t cbVCData, VcDataV2 *pVCData, uint32_t *pcVC)
{
    Session s;
    int i;
    if (!hSession || !load_session(*(uint32_t *)hSession, &s))
        return ERROR_INVALID_HANDLE;
    if (s.connections * sizeof(SessionDataV2) > cbData || (uint32_t)s.vcs > *pcVC || s.vcs * sizeof(VcDataV2) > cbVCData) {
        *pcVC = s.vcs;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(pData, s.data, s.connections * sizeof(SessionDataV2));
    for (i = 0; i < s.vcs; i++) {
        memset(&pVCData[i], 0, sizeof(VcDataV2));
        pVCData[i].VersionNumber = SMC_VERSION;
        pVCData[i].idVC = i;
        set_name(pVCData[i].rgwchName, s.vcNames[i]);
    }
    *pcVC = s.vcs;
    return ERROR_SUCCESS;
}

int CtxSmcGetSessionStartupData(void *hSession, uint32_t *pConnectTime)
{
    Session s;
    if (!hSession || !load_session(*(uint32_t *)hSession, &s))
        return ERROR_INVALID_HANDLE;
    *pConnectTime = s.connectTime;
    return ERROR_SUCCESS;
}
