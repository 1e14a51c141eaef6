/* Stands in for Windows' user32.dll and dwmapi.dll under Mono on Linux (hosts.md §5.5).
 *
 * stubs/start compiles this one file twice, into run/app/user32.dll and run/app/dwmapi.dll:
 * Mono loads a P/Invoke library from a file of exactly that name beside the .exe. Each copy
 * exports every entry point that src/SingleInstance.cs and src/Native.cs declare. */
#include <stdint.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

/* The number a name stands for must be the same in every process without any shared state,
 * so it is a hash of the name. Windows compares the names without regard to case and hands
 * out numbers in 0xC000..0xFFFF. SingleInstance declares CharSet.Unicode, so the text is
 * UTF-16; Mono may bind the plain name or the W one. */
uint32_t RegisterWindowMessageW(const WCHAR *text)
{
    uint32_t hash = 2166136261u;
    if (!text) return 0;
    for (; *text; text++)
    {
        uint32_t c = *text >= 'A' && *text <= 'Z' ? *text + ('a' - 'A') : *text;
        hash = (hash ^ c) * 16777619u;
    }
    return 0xC000 + hash % 0x4000;
}
uint32_t RegisterWindowMessage(const WCHAR *text) { return RegisterWindowMessageW(text); }

/* No message queue is shared between processes here: the broadcast is accepted and no window
 * receives it, so a second launcher waits its two seconds and reports the first as stuck. */
BOOL PostMessageW(void *window, uint32_t message, uintptr_t w, intptr_t l) { return 1; }
BOOL PostMessage(void *window, uint32_t message, uintptr_t w, intptr_t l) { return 1; }

/* Dragging: Mono's X11 windows are not Windows windows, so there is no native capture to give
 * up and no caption to press; nothing happens and both calls answer 0. */
BOOL ReleaseCapture(void) { return 0; }
intptr_t SendMessageW(void *window, uint32_t message, uintptr_t w, intptr_t l) { return 0; }

/* Animations read as on, as on a default Windows desktop; other queries fail. */
#define SPI_GETCLIENTAREAANIMATION 0x1042
BOOL SystemParametersInfoW(uint32_t action, uint32_t parameter, void *value, uint32_t update)
{
    if (action != SPI_GETCLIENTAREAANIMATION || !value) return 0;
    *(BOOL *)value = 1;
    return 1;
}

/* No compositor takes rounded corners or border colours: answered as a Windows that does not
 * know the attribute, with E_INVALIDARG. */
int32_t DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size) { return (int32_t)0x80070057; }
