/* Stand-in for the client component that RTXAPIClass (CLSID 5EEEA87D-160E-4A2D-8427-B6C333FEDA4D)
 * creates, and for the CoCreateInstance of ole32.dll that reaches it: the component is a host
 * program that can't be had here, and Linux has no COM. Mono's COM interop loads this library for
 * DllImport("ole32.dll") when the absolute path of stubs/ is on LD_LIBRARY_PATH.
 * Built with: gcc -shared -fPIC -o stubs/libole32.so stubs/ole32.c
 * No type library, registry or threads; objects are never freed, so AddRef and Release count nothing. */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { uint16_t vt, reserved[3]; void *value, *record; } VARIANT; /* 24 bytes on 64-bit */
typedef struct { void **vtbl; } Obj; /* an interface pointer */
typedef HRESULT (*QueryInterface)(Obj *, const GUID *, Obj **);
typedef uint32_t (*AddRefOrRelease)(Obj *);

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CONNECT_E_NOCONNECTION ((HRESULT)0x80040200)
#define CONNECT_E_ADVISELIMIT ((HRESULT)0x80040201)
#define MAX_SINKS 64

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_RTXAPI = {0x5EEEA87D, 0x160E, 0x4A2D, {0x84, 0x27, 0xB6, 0xC3, 0x33, 0xFE, 0xDA, 0x4D}};
static const GUID IID_IRTXAPI = {0x9C415AA6, 0xE346, 0x43B8, {0xAD, 0xA8, 0xEA, 0xCD, 0x08, 0x02, 0x35, 0xA4}};
static const GUID IID_IRTXAPIEvents = {0x645ABB71, 0x7610, 0x4679, {0x90, 0x66, 0x89, 0x35, 0xA6, 0xBB, 0x09, 0x8E}};
static const GUID IID_IConnectionPointContainer = {0xB196B284, 0xBAB4, 0x101A, {0xB6, 0x9C, 0, 0xAA, 0, 0x34, 0x1D, 0x07}};
static const GUID IID_IConnectionPoint = {0xB196B286, 0xBAB4, 0x101A, {0xB6, 0x9C, 0, 0xAA, 0, 0x34, 0x1D, 0x07}};

/* A component: its IRTXAPI face (also its IUnknown and IDispatch), its IConnectionPointContainer
 * face, and its connection point, which has an identity of its own. */
typedef struct {
    Obj api, container, point;
    int installed;
    Obj *sinks[MAX_SINKS]; /* the sink of cookie N at N - 1 */
} Component;

#define FROM(p, face) ((Component *)((char *)(p) - offsetof(Component, face)))
#define SAME(x, y) (memcmp((x), (y), sizeof(GUID)) == 0)

static HRESULT not_implemented(void) { return E_NOTIMPL; }
static uint32_t add_ref_or_release(Obj *p) { return 1; }

static HRESULT api_QueryInterface(Obj *p, const GUID *iid, Obj **out)
{
    Component *c = FROM(p, api);
    *out = SAME(iid, &IID_IUnknown) || SAME(iid, &IID_IDispatch) || SAME(iid, &IID_IRTXAPI) ? &c->api
         : SAME(iid, &IID_IConnectionPointContainer) ? &c->container : NULL;
    return *out ? 0 : E_NOINTERFACE;
}

static HRESULT GetObject(Obj *p, VARIANT id, Obj **out)
{
    int non_empty_string = id.vt == 8 /* VT_BSTR */ && id.value && ((uint32_t *)id.value)[-1] > 0;
    *out = non_empty_string ? p : NULL;
    return non_empty_string ? 0 : E_INVALIDARG;
}

/* Raises OnEvent(empty, id, property) on every advised sink and returns, as a VT_I4, how many it reached. */
static HRESULT Call(Obj *p, int32_t id, VARIANT property, VARIANT *out)
{
    Component *c = FROM(p, api);
    VARIANT empty = {0};
    int32_t reached = 0;
    for (Obj **sink = c->sinks, *events; sink < c->sinks + MAX_SINKS; sink++) {
        if (!*sink || ((QueryInterface)(*sink)->vtbl[0])(*sink, &IID_IRTXAPIEvents, &events)) continue;
        ((HRESULT (*)(Obj *, VARIANT, int32_t, VARIANT))events->vtbl[7])(events, empty, id, property);
        ((AddRefOrRelease)events->vtbl[2])(events);
        reached++;
    }
    *out = (VARIANT){3 /* VT_I4 */};
    *(int32_t *)&out->value = reached;
    return 0;
}

static HRESULT StartInstall(Obj *p) { FROM(p, api)->installed = 1; return 0; }
static HRESULT IsInstalled(Obj *p, int16_t *out) { *out = FROM(p, api)->installed ? -1 : 0; return 0; }

static HRESULT container_QueryInterface(Obj *p, const GUID *iid, Obj **out) { return api_QueryInterface(&FROM(p, container)->api, iid, out); }

static HRESULT FindConnectionPoint(Obj *p, const GUID *iid, Obj **out)
{
    *out = SAME(iid, &IID_IRTXAPIEvents) ? &FROM(p, container)->point : NULL;
    return *out ? 0 : CONNECT_E_NOCONNECTION;
}

static HRESULT point_QueryInterface(Obj *p, const GUID *iid, Obj **out)
{
    *out = SAME(iid, &IID_IUnknown) || SAME(iid, &IID_IConnectionPoint) ? p : NULL;
    return *out ? 0 : E_NOINTERFACE;
}

static HRESULT Advise(Obj *p, Obj *sink, uint32_t *cookie)
{
    Component *c = FROM(p, point);
    for (*cookie = 1; *cookie <= MAX_SINKS; ++*cookie) {
        if (c->sinks[*cookie - 1]) continue;
        ((AddRefOrRelease)sink->vtbl[1])(sink);
        c->sinks[*cookie - 1] = sink;
        return 0;
    }
    return CONNECT_E_ADVISELIMIT;
}

static HRESULT Unadvise(Obj *p, uint32_t cookie)
{
    Obj **sink = FROM(p, point)->sinks + cookie - 1;
    if (cookie < 1 || cookie > MAX_SINKS || !*sink) return CONNECT_E_NOCONNECTION;
    ((AddRefOrRelease)(*sink)->vtbl[2])(*sink);
    *sink = NULL;
    return 0;
}

#define IUNKNOWN(query_interface) query_interface, add_ref_or_release, add_ref_or_release
#define IDISPATCH not_implemented, not_implemented, not_implemented, not_implemented
static void *api_vtbl[] = {IUNKNOWN(api_QueryInterface), IDISPATCH, GetObject, Call, StartInstall, IsInstalled};
static void *container_vtbl[] = {IUNKNOWN(container_QueryInterface), not_implemented, FindConnectionPoint};
static void *point_vtbl[] = {IUNKNOWN(point_QueryInterface), not_implemented, not_implemented, Advise, Unadvise, not_implemented};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, Obj **out)
{
    *out = NULL;
    if (!SAME(clsid, &CLSID_RTXAPI)) return 0x80040154; /* REGDB_E_CLASSNOTREG */
    Component *c = calloc(1, sizeof *c);
    *c = (Component){{api_vtbl}, {container_vtbl}, {point_vtbl}};
    return api_QueryInterface(&c->api, iid, out);
}
