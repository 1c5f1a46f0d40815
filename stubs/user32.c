/* Stand-in for Windows' user32 (stubs/): no Windows dialog ever shows on this machine, so no
   window is found and nothing is shown or activated. Built into bin/libuser32.so. */
void *FindWindow(const char *className, const char *windowName) { return 0; }
int ShowWindow(void *hwnd, int cmdShow) { return 0; }
int SetActiveWindow(void *hwnd) { return 0; }
