/* Stand-in for the two functions of Windows' user32.dll that MainForm declares, which Mono does not
 * have. MainForm.DragWindow calls them to move the borderless window; here they do nothing, so a
 * click on the window leaves the launcher running. Built as libuser32.so, which Mono loads for
 * "user32.dll" when its folder is on LD_LIBRARY_PATH. */
int ReleaseCapture(void) { return 1; }

void *SendMessage(void *window, int message, void *wParam, void *lParam) { return 0; }
