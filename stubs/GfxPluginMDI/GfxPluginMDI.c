/*
 * Stand-in of the GfxPluginMDI native multi-draw rendering plug-in, for building and testing
 * IndirectRendering off Unity. It exports the six functions MultiDraw.cs imports; there is no
 * GPU, so it draws nothing: it only checks the parameter blocks handed to its render event and
 * reports bad ones through the log callback.
 */
#include <stddef.h>
#include <stdio.h>

#if defined(_WIN32)
#define MDI_EXPORT __declspec(dllexport)
#else
#define MDI_EXPORT __attribute__((visibility("default")))
#endif

#define MDI_BASE_EVENT_ID 0x4D440000 /* fixed, non-zero */
#define MDI_DRAW_EVENT_COUNT 256     /* prepare event = base id + 256 (MultiDraw.DrawEventCount) */
#define MDI_FLAG_GPU_COUNT 2u        /* MultiDraw.GpuCountFlag */

/* Mirrors MultiDraw.NativeParams (LayoutKind.Sequential). */
typedef struct MDI_Params {
    void *ArgsBuffer;
    void *IndexBuffer;
    unsigned int ArgsOffsetBytes;
    unsigned int MaxDrawCount;
    unsigned int IndexFormat;
    unsigned int Topology;
    unsigned int Flags;
    unsigned int Pad;
    void *CountBuffer;
    unsigned int CountOffsetBytes;
    unsigned int Pad2;
} MDI_Params;

_Static_assert(offsetof(MDI_Params, CountBuffer) == 2 * sizeof(void *) + 6 * 4,
               "MDI_Params must match NativeParams");
_Static_assert(sizeof(MDI_Params) == 3 * sizeof(void *) + 8 * 4,
               "MDI_Params must match NativeParams");

typedef void (*MDI_LogCallback)(const char *message);

static MDI_LogCallback volatile s_log;
static int s_greeted;
static unsigned int s_maxInstanceCount;

static void Log(const char *message)
{
    MDI_LogCallback log = s_log;
    if (log) log(message);
}

static void LogError(int eventId, const char *what)
{
    char line[160];
    snprintf(line, sizeof line, "GfxPluginMDI stand-in: error: event %d: %s", eventId, what);
    Log(line);
}

static void OnRenderEventAndData(int eventId, void *data)
{
    const MDI_Params *p = (const MDI_Params *)data;
    if (eventId == MDI_BASE_EVENT_ID) {
        if (!p) LogError(eventId, "draw with null parameter block");
        else if (!p->ArgsBuffer) LogError(eventId, "draw with null ArgsBuffer");
        else if ((p->Flags & MDI_FLAG_GPU_COUNT) && !p->CountBuffer)
            LogError(eventId, "GPU-count draw with null CountBuffer");
    } else if (eventId == MDI_BASE_EVENT_ID + MDI_DRAW_EVENT_COUNT) {
        if (!p || !p->ArgsBuffer) LogError(eventId, "prepare with null ArgsBuffer");
    }
    /* Nothing is drawn: there is no GPU. */
}

MDI_EXPORT int MDI_IsSupported(void) { return 1; }

MDI_EXPORT int MDI_SetMaxInstanceCount(unsigned int maxCount)
{
    s_maxInstanceCount = maxCount;
    return 1;
}

MDI_EXPORT int MDI_GetBaseEventID(void) { return MDI_BASE_EVENT_ID; }

MDI_EXPORT void *MDI_GetRenderEventAndDataFunc(void) { return (void *)&OnRenderEventAndData; }

/* 0: MultiDraw takes the DrawProceduralIndirect path. */
MDI_EXPORT int MDI_UsesPerInstanceVB(void) { return 0; }

MDI_EXPORT void MDI_SetLogCallback(MDI_LogCallback callback)
{
    s_log = callback;
    if (callback && !s_greeted) {
        s_greeted = 1;
        Log("GfxPluginMDI stand-in: no GPU, multi-draws are recorded only");
    }
}
