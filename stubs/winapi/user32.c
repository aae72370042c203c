/*
 * Stand-in for the two user32.dll calls the secondary window makes when it is dragged.
 * There is no native move loop here, so the window moves through its own drag code.
 */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, int wparam, int lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
