/* Stand-in for Windows' user32.dll, built as libuser32.so beside the launcher's assembly so that
   Mono finds it. SendMessage only sets the language search box's cue banner on Windows: here it
   does nothing and returns 0. */
#include <stdint.h>

intptr_t SendMessage(void *window, int message, void *parameter, const void *text) {
    (void)window; (void)message; (void)parameter; (void)text;
    return 0;
}
