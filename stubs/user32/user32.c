/* Stand-in for the three user32.dll calls BillsMod makes, for the game stand-in on Linux. PressKey is
   the stand-in's own call: a key it presses reads as down once, then up. The foreground window is
   the game's, so it belongs to the calling process. */
#include <stdint.h>
#include <unistd.h>

static volatile int pressed[256];

void PressKey(int key) { pressed[key & 255] = 1; }

int16_t GetAsyncKeyState(int key)
{
    if (!pressed[key & 255]) return 0;
    pressed[key & 255] = 0;
    return (int16_t)0x8000;
}

void *GetForegroundWindow(void) { return (void *)1; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    *processId = (uint32_t)getpid();
    return (uint32_t)getpid();
}
