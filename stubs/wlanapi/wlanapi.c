/*
 * Stand-in for wlanapi.dll (the Windows WLAN API) for NetManager under Mono on Linux.
 * Mono loads it as libwlanapi.so for WifiApi.cs's DllImport("wlanapi.dll").
 *
 * It plays one Wi-Fi interface. The networks in range are read from networks.txt beside
 * this library (or from the file named by WLANSTUB_NETWORKS) at every call that needs them.
 * Saved profiles, the current connection, the radio state and the background scan setting
 * live in this process only; nothing is written to disk.
 *
 * Memory layouts are the ones WifiApi.cs reads (sizes and offsets checked below). The radio
 * state is read as a WLAN_RADIO_STATE (one PHY) and set as a WLAN_PHY_RADIO_STATE.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NOT_FOUND 1168
#define ERROR_BAD_PROFILE 1206
#define ERROR_INVALID_STATE 5023
#define REASON_INVALID_PROFILE_SCHEMA 0x80001

#define OPCODE_AUTOCONF 1
#define OPCODE_BACKGROUND_SCAN 2
#define OPCODE_RADIO_STATE 4
#define OPCODE_CURRENT_CONNECTION 7
#define RADIO_ON 1
#define RADIO_OFF 2
#define STATE_CONNECTED 1
#define STATE_DISCONNECTED 4
#define FLAG_CONNECTED 1
#define FLAG_HAS_PROFILE 2

#define MAX_NETS 64
#define MAX_PROFILES 64

typedef struct { DWORD len; uint8_t ssid[32]; } DOT11_SSID;

typedef struct {
    uint8_t guid[16];
    WCHAR description[256];
    DWORD state;
} INTERFACE_INFO;

typedef struct {
    WCHAR profile[256];
    DOT11_SSID ssid;
    DWORD bss_type, n_bssids, connectable, not_connectable_reason, n_phy_types;
    DWORD phy_types[8];
    DWORD more_phy_types, signal, secured, auth_algo, cipher_algo, flags, reserved;
} AVAILABLE_NETWORK;

typedef struct {
    DOT11_SSID ssid;
    DWORD phy_id;
    uint8_t bssid[6];
    DWORD bss_type, phy_type;
    int32_t rssi;
    DWORD link_quality;
    uint8_t in_reg_domain;
    uint16_t beacon_period;
    uint64_t timestamp, host_timestamp;
    uint16_t capability;
    DWORD center_freq_khz;
    DWORD rate_set_length;
    uint16_t rate_set[126];
    DWORD ie_offset, ie_size;
} BSS_ENTRY;

typedef struct {
    WCHAR name[256];
    DWORD flags;
} PROFILE_INFO;

typedef struct {
    DWORD state, mode;
    WCHAR profile[256];
    DOT11_SSID ssid;
    DWORD bss_type;
    uint8_t bssid[6];
    DWORD phy_type, phy_index, signal, rx_rate, tx_rate;
    DWORD security_enabled, onex_enabled, auth_algo, cipher_algo;
} CONNECTION_ATTRIBUTES;

typedef struct {
    int mode;
    const WCHAR *profile;
    const DOT11_SSID *ssid;
    const void *bssid_list;
    DWORD bss_type, flags;
} CONNECTION_PARAMETERS;

typedef struct { DWORD phy_index, software_state, hardware_state; } PHY_RADIO_STATE;
typedef struct { DWORD n_phys; PHY_RADIO_STATE phys[64]; } RADIO_STATE;

_Static_assert(sizeof(INTERFACE_INFO) == 532, "interface info");
_Static_assert(sizeof(AVAILABLE_NETWORK) == 628, "available network");
_Static_assert(sizeof(BSS_ENTRY) == 360, "bss entry");
_Static_assert(offsetof(BSS_ENTRY, link_quality) == 60, "link quality");
_Static_assert(offsetof(BSS_ENTRY, center_freq_khz) == 92, "centre frequency");
_Static_assert(sizeof(PROFILE_INFO) == 516, "profile info");
_Static_assert(offsetof(CONNECTION_ATTRIBUTES, ssid) == 520, "connection ssid");

struct net { char ssid[33]; int signal, secured, mhz, hidden; };
struct profile { char *name, *ssid, *xml; };

static const uint8_t iface_guid[16] = {
    0x3c, 0x52, 0x7e, 0x1a, 0x90, 0x4d, 0x1b, 0x47,
    0x8e, 0x21, 0x5f, 0x0b, 0x6a, 0x73, 0xd4, 0x19 };
static int handle_token;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct profile profiles[MAX_PROFILES];
static int n_profiles;
static char *current;            /* name of the connected profile, or NULL */
static DWORD radio = RADIO_ON, background_scan = 1, autoconf = 1;

/* ---- text helpers ---------------------------------------------------------------------- */

static char *from_wide(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12; *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18; *p++ = 0x80 | ((c >> 12) & 0x3F);
            *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* Writes UTF-8 text as NUL-terminated UTF-16 into out (cap units), cutting it if needed. */
static void to_wide(const char *s, WCHAR *out, size_t cap)
{
    const unsigned char *u = (const unsigned char *)s;
    size_t n = 0;
    while (*u && n + 1 < cap) {
        uint32_t c = *u++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            c -= 0x10000;
            out[n++] = 0xD800 + (c >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = c;
    }
    out[n] = 0;
}

/* Text of the first <tag>...</tag> found at or after from, with XML entities decoded. */
static char *xml_text(const char *from, const char *tag)
{
    char open[64], close[64];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *a = from ? strstr(from, open) : NULL;
    if (!a) return NULL;
    a += strlen(open);
    const char *b = strstr(a, close);
    if (!b) return NULL;
    char *out = malloc(b - a + 1), *p = out;
    static const char *ent[][2] = {
        { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    while (a < b) {
        size_t i;
        for (i = 0; i < 5; i++)
            if (strncmp(a, ent[i][0], strlen(ent[i][0])) == 0) break;
        if (i < 5) { *p++ = ent[i][1][0]; a += strlen(ent[i][0]); }
        else *p++ = *a++;
    }
    *p = 0;
    return out;
}

static void set_ssid(DOT11_SSID *d, const char *s)
{
    memset(d, 0, sizeof *d);
    d->len = strlen(s);
    memcpy(d->ssid, s, d->len);
}

/* ---- networks in range ----------------------------------------------------------------- */

static void data_path(char *out, size_t cap)
{
    const char *env = getenv("WLANSTUB_NETWORKS");
    Dl_info info;
    if (env && *env) { snprintf(out, cap, "%s", env); return; }
    if (dladdr((void *)data_path, &info) && info.dli_fname) {
        const char *slash = strrchr(info.dli_fname, '/');
        int dir = slash ? (int)(slash - info.dli_fname) : 1;
        snprintf(out, cap, "%.*s/networks.txt", dir, slash ? info.dli_fname : ".");
        return;
    }
    snprintf(out, cap, "networks.txt");
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

static int yes_no(const char *s)
{
    if (strcmp(s, "yes") == 0) return 1;
    if (strcmp(s, "no") == 0) return 0;
    return -1;
}

/* Reads the data file into nets; none while the radio is off. Returns the count. */
static int load_networks(struct net *nets)
{
    char path[4096], line[512];
    int n = 0;
    if (radio != RADIO_ON) return 0;
    data_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    for (int no = 1; n < MAX_NETS && fgets(line, sizeof line, f); no++) {
        char *field[5], *rest = trim(line);
        int k;
        if (*rest == '#' || *rest == 0) continue;
        for (k = 0; k < 5 && rest; k++) field[k] = trim(strsep(&rest, "|"));
        if (k < 5 || rest) { fprintf(stderr, "wlanapi stand-in: %s:%d: not 5 fields\n", path, no); continue; }
        struct net *w = &nets[n];
        w->signal = atoi(field[1]);
        w->secured = yes_no(field[2]);
        w->mhz = atoi(field[3]);
        w->hidden = yes_no(field[4]);
        if (strlen(field[0]) < 1 || strlen(field[0]) > 32 || w->signal < 0 || w->signal > 100
            || w->secured < 0 || w->mhz <= 0 || w->hidden < 0) {
            fprintf(stderr, "wlanapi stand-in: %s:%d: bad value\n", path, no);
            continue;
        }
        strcpy(w->ssid, field[0]);
        n++;
    }
    fclose(f);
    return n;
}

static int phy_type(int mhz)
{
    if (mhz >= 5900) return 10;  /* HE */
    if (mhz >= 5000) return 8;   /* VHT */
    return 7;                    /* HT */
}

/* ---- profiles and connection ----------------------------------------------------------- */

static int find_profile(const char *name)
{
    for (int i = 0; i < n_profiles; i++)
        if (strcmp(profiles[i].name, name) == 0) return i;
    return -1;
}

static int profile_for_ssid(const char *ssid)
{
    for (int i = 0; i < n_profiles; i++)
        if (strcmp(profiles[i].ssid, ssid) == 0) return i;
    return -1;
}

static void disconnect(void)
{
    free(current);
    current = NULL;
}

/* The network in range that the current profile is joined to; drops a lost connection. */
static struct net *connected_net(struct net *nets, int n)
{
    int p = current ? find_profile(current) : -1;
    for (int i = 0; p >= 0 && i < n; i++)
        if (strcmp(nets[i].ssid, profiles[p].ssid) == 0) return &nets[i];
    disconnect();
    return NULL;
}

static int bad_call(void *handle, const void *guid)
{
    if (handle != &handle_token) return ERROR_INVALID_HANDLE;
    if (!guid || memcmp(guid, iface_guid, 16) != 0) return ERROR_NOT_FOUND;
    return 0;
}

/* ---- exported functions ---------------------------------------------------------------- */

DWORD WlanOpenHandle(DWORD version, void *reserved, DWORD *negotiated, void **handle)
{
    (void)reserved;
    if (version < 1 || version > 2) return ERROR_NOT_SUPPORTED;
    *negotiated = version;
    *handle = &handle_token;
    return 0;
}

DWORD WlanCloseHandle(void *handle, void *reserved)
{
    (void)reserved;
    return handle == &handle_token ? 0 : ERROR_INVALID_HANDLE;
}

void WlanFreeMemory(void *p)
{
    free(p);
}

DWORD WlanEnumInterfaces(void *handle, void *reserved, void **list)
{
    struct net nets[MAX_NETS];
    (void)reserved;
    if (handle != &handle_token) return ERROR_INVALID_HANDLE;
    uint8_t *buf = calloc(1, 8 + sizeof(INTERFACE_INFO));
    INTERFACE_INFO *info = (INTERFACE_INFO *)(buf + 8);
    *(DWORD *)buf = 1;
    memcpy(info->guid, iface_guid, 16);
    to_wide("Stand-in Wi-Fi adapter", info->description, 256);
    pthread_mutex_lock(&lock);
    info->state = connected_net(nets, load_networks(nets)) ? STATE_CONNECTED : STATE_DISCONNECTED;
    pthread_mutex_unlock(&lock);
    *list = buf;
    return 0;
}

DWORD WlanScan(void *handle, const void *guid, const void *ssid, const void *ie, void *reserved)
{
    (void)ssid; (void)ie; (void)reserved;
    int rc = bad_call(handle, guid);
    pthread_mutex_lock(&lock);
    if (rc == 0 && radio != RADIO_ON) rc = ERROR_INVALID_STATE;
    pthread_mutex_unlock(&lock);
    return rc;
}

DWORD WlanGetAvailableNetworkList(void *handle, const void *guid, DWORD flags, void *reserved,
                                  void **list)
{
    struct net nets[MAX_NETS];
    (void)flags; (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    pthread_mutex_lock(&lock);
    int n = load_networks(nets);
    struct net *on = connected_net(nets, n);
    uint8_t *buf = calloc(1, 8 + n * sizeof(AVAILABLE_NETWORK));
    *(DWORD *)buf = n;
    for (int i = 0; i < n; i++) {
        AVAILABLE_NETWORK *a = (AVAILABLE_NETWORK *)(buf + 8) + i;
        int p = profile_for_ssid(nets[i].ssid);
        if (p >= 0) { to_wide(profiles[p].name, a->profile, 256); a->flags |= FLAG_HAS_PROFILE; }
        if (&nets[i] == on) a->flags |= FLAG_CONNECTED;
        set_ssid(&a->ssid, nets[i].hidden ? "" : nets[i].ssid);
        a->bss_type = 1;
        a->n_bssids = 1;
        a->connectable = 1;
        a->n_phy_types = 1;
        a->phy_types[0] = phy_type(nets[i].mhz);
        a->signal = nets[i].signal;
        a->secured = nets[i].secured;
        a->auth_algo = nets[i].secured ? 7 : 1;    /* RSNA-PSK or open */
        a->cipher_algo = nets[i].secured ? 4 : 0;  /* CCMP or none */
    }
    pthread_mutex_unlock(&lock);
    *list = buf;
    return 0;
}

DWORD WlanGetNetworkBssList(void *handle, const void *guid, const DOT11_SSID *ssid,
                            DWORD bss_type, int security_enabled, void *reserved, void **list)
{
    struct net nets[MAX_NETS];
    (void)bss_type; (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    pthread_mutex_lock(&lock);
    int n = load_networks(nets), count = 0;
    uint8_t *buf = calloc(1, 8 + n * sizeof(BSS_ENTRY));
    for (int i = 0; i < n; i++) {
        struct net *w = &nets[i];
        if (ssid && (ssid->len != strlen(w->ssid) || memcmp(ssid->ssid, w->ssid, ssid->len) != 0
                     || security_enabled != w->secured)) continue;
        BSS_ENTRY *e = (BSS_ENTRY *)(buf + 8) + count++;
        uint32_t h = 2166136261u;
        for (const char *c = w->ssid; *c; c++) h = (h ^ (uint8_t)*c) * 16777619u;
        set_ssid(&e->ssid, w->hidden ? "" : w->ssid);
        e->bssid[0] = 0x02;
        memcpy(e->bssid + 1, &h, 4);
        e->bssid[5] = (uint8_t)i;
        e->bss_type = 1;
        e->phy_type = phy_type(w->mhz);
        e->rssi = w->signal / 2 - 100;
        e->link_quality = w->signal;
        e->in_reg_domain = 1;
        e->beacon_period = 100;
        e->capability = w->secured ? 0x11 : 0x01;  /* ESS, plus privacy when secured */
        e->center_freq_khz = w->mhz * 1000;
    }
    pthread_mutex_unlock(&lock);
    ((DWORD *)buf)[0] = 8 + count * sizeof(BSS_ENTRY);
    ((DWORD *)buf)[1] = count;
    *list = buf;
    return 0;
}

DWORD WlanGetProfileList(void *handle, const void *guid, void *reserved, void **list)
{
    (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    pthread_mutex_lock(&lock);
    uint8_t *buf = calloc(1, 8 + n_profiles * sizeof(PROFILE_INFO));
    *(DWORD *)buf = n_profiles;
    for (int i = 0; i < n_profiles; i++)
        to_wide(profiles[i].name, ((PROFILE_INFO *)(buf + 8))[i].name, 256);
    pthread_mutex_unlock(&lock);
    *list = buf;
    return 0;
}

DWORD WlanGetProfile(void *handle, const void *guid, const WCHAR *name, void *reserved,
                     WCHAR **xml, DWORD *flags, DWORD *granted)
{
    (void)reserved; (void)granted;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    char *want = from_wide(name);
    pthread_mutex_lock(&lock);
    int p = find_profile(want);
    if (p < 0) rc = ERROR_NOT_FOUND;
    else {
        size_t cap = strlen(profiles[p].xml) + 1;
        *xml = malloc(cap * sizeof(WCHAR));
        to_wide(profiles[p].xml, *xml, cap);
        if (flags) *flags = 0;
    }
    pthread_mutex_unlock(&lock);
    free(want);
    return rc;
}

DWORD WlanSetProfile(void *handle, const void *guid, DWORD flags, const WCHAR *xml,
                     const WCHAR *security, int overwrite, void *reserved, DWORD *reason)
{
    (void)flags; (void)security; (void)reserved;
    int rc = bad_call(handle, guid);
    *reason = 0;
    if (rc) return rc;
    char *text = from_wide(xml);
    char *name = xml_text(text, "name");
    char *ssid = xml_text(strstr(text, "<SSID>"), "name");
    if (!name || !*name || !ssid || !*ssid || strlen(ssid) > 32) {
        free(text); free(name); free(ssid);
        *reason = REASON_INVALID_PROFILE_SCHEMA;
        return ERROR_BAD_PROFILE;
    }
    pthread_mutex_lock(&lock);
    int p = find_profile(name);
    if (p >= 0 && !overwrite) rc = ERROR_ALREADY_EXISTS;
    else if (p < 0 && n_profiles == MAX_PROFILES) rc = ERROR_NOT_SUPPORTED;
    else {
        if (p < 0) p = n_profiles++;
        else { free(profiles[p].name); free(profiles[p].ssid); free(profiles[p].xml); }
        profiles[p].name = name;
        profiles[p].ssid = ssid;
        profiles[p].xml = text;
        name = ssid = text = NULL;
    }
    pthread_mutex_unlock(&lock);
    free(text); free(name); free(ssid);
    return rc;
}

DWORD WlanDeleteProfile(void *handle, const void *guid, const WCHAR *name, void *reserved)
{
    (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    char *want = from_wide(name);
    pthread_mutex_lock(&lock);
    int p = find_profile(want);
    if (p < 0) rc = ERROR_NOT_FOUND;
    else {
        if (current && strcmp(current, want) == 0) disconnect();
        free(profiles[p].name); free(profiles[p].ssid); free(profiles[p].xml);
        memmove(&profiles[p], &profiles[p + 1], (n_profiles - p - 1) * sizeof profiles[0]);
        n_profiles--;
    }
    pthread_mutex_unlock(&lock);
    free(want);
    return rc;
}

DWORD WlanConnect(void *handle, const void *guid, const CONNECTION_PARAMETERS *params,
                  void *reserved)
{
    struct net nets[MAX_NETS];
    (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    if (!params || params->mode != 0 || !params->profile) return ERROR_INVALID_PARAMETER;
    char *want = from_wide(params->profile);
    pthread_mutex_lock(&lock);
    int n = load_networks(nets), p = find_profile(want), i = n;
    if (p >= 0)
        for (i = 0; i < n && strcmp(nets[i].ssid, profiles[p].ssid) != 0; i++) ;
    if (radio != RADIO_ON) rc = ERROR_INVALID_STATE;
    else if (p < 0 || i == n) rc = ERROR_NOT_FOUND;
    else if (nets[i].secured == !!strstr(profiles[p].xml, "<authentication>open<"))
        rc = ERROR_INVALID_PARAMETER;  /* the profile's security does not fit the network */
    else { disconnect(); current = want; want = NULL; }
    pthread_mutex_unlock(&lock);
    free(want);
    return rc;
}

DWORD WlanDisconnect(void *handle, const void *guid, void *reserved)
{
    (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    pthread_mutex_lock(&lock);
    disconnect();
    pthread_mutex_unlock(&lock);
    return 0;
}

DWORD WlanQueryInterface(void *handle, const void *guid, DWORD opcode, void *reserved,
                         DWORD *size, void **data, DWORD *value_type)
{
    struct net nets[MAX_NETS], *w;
    (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    *value_type = 2;  /* set by user */
    pthread_mutex_lock(&lock);
    if (opcode == OPCODE_AUTOCONF || opcode == OPCODE_BACKGROUND_SCAN) {
        DWORD *v = malloc(4);
        *v = opcode == OPCODE_AUTOCONF ? autoconf : background_scan;
        *size = 4;
        *data = v;
    }
    else if (opcode == OPCODE_RADIO_STATE) {
        RADIO_STATE *r = calloc(1, sizeof *r);
        r->n_phys = 1;
        r->phys[0].software_state = r->phys[0].hardware_state = radio;
        *size = sizeof *r;
        *data = r;
    }
    else if (opcode != OPCODE_CURRENT_CONNECTION) rc = ERROR_INVALID_PARAMETER;
    else if (!(w = connected_net(nets, load_networks(nets)))) rc = ERROR_INVALID_STATE;
    else {
        CONNECTION_ATTRIBUTES *c = calloc(1, sizeof *c);
        c->state = STATE_CONNECTED;
        to_wide(current, c->profile, 256);
        set_ssid(&c->ssid, w->ssid);
        c->bss_type = 1;
        c->phy_type = phy_type(w->mhz);
        c->signal = w->signal;
        c->security_enabled = w->secured;
        c->auth_algo = w->secured ? 7 : 1;
        c->cipher_algo = w->secured ? 4 : 0;
        *value_type = 0;  /* query only */
        *size = sizeof *c;
        *data = c;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

DWORD WlanSetInterface(void *handle, const void *guid, DWORD opcode, DWORD size,
                       const DWORD *data, void *reserved)
{
    (void)reserved;
    int rc = bad_call(handle, guid);
    if (rc) return rc;
    if (!data || size != (opcode == OPCODE_RADIO_STATE ? sizeof(PHY_RADIO_STATE) : 4))
        return ERROR_INVALID_PARAMETER;
    const PHY_RADIO_STATE *phy = (const PHY_RADIO_STATE *)data;
    pthread_mutex_lock(&lock);
    if (opcode == OPCODE_RADIO_STATE) {
        if (phy->phy_index != 0 || (phy->software_state != RADIO_ON && phy->software_state != RADIO_OFF))
            rc = ERROR_INVALID_PARAMETER;
        else if ((radio = phy->software_state) == RADIO_OFF) disconnect();
    }
    else if (opcode == OPCODE_BACKGROUND_SCAN) background_scan = *data != 0;
    else if (opcode == OPCODE_AUTOCONF) autoconf = *data != 0;
    else rc = ERROR_INVALID_PARAMETER;
    pthread_mutex_unlock(&lock);
    return rc;
}
