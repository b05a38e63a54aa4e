/* A stand-in for the few kernel32.dll functions that Espresso.Core's tested paths call, for the tests on
   Linux only: .NET loads kernel32.dll.so for DllImport("kernel32.dll"). Not Windows, and not part of Espresso.
   The power request only records what was asked; the power line and battery are whatever StubSetPower set. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint8_t ac, flag, percent, reserved; int32_t life, full; } PowerStatus;

static PowerStatus status = { 1, 128, 255, 0, -1, -1 }; /* mains, no battery */

/* For a test: plug in or unplug the charger, and set the battery's level. */
void StubSetPower(int mains, int battery)
{
    status.ac = mains ? 1 : 0;
    status.flag = battery < 0 ? 128 : 0;
    status.percent = battery < 0 ? 255 : (uint8_t)battery;
}

int GetSystemPowerStatus(PowerStatus *out)
{
    *out = status;
    return 1;
}

/* A request is a small block holding which of its kinds (display, system, ...) are set. */
void *PowerCreateRequest(void *context)
{
    (void)context;
    return calloc(1, sizeof(int));
}

int PowerSetRequest(int *request, int type)
{
    *request |= 1 << type;
    return 1;
}

int PowerClearRequest(int *request, int type)
{
    *request &= ~(1 << type);
    return 1;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
