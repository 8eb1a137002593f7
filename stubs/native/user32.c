/*
 * Stand-in for user32.dll's IsWindowVisible, which the CS7600 plate path asks about the scanner
 * tool's main window. There are no Win32 windows here, so no handle names a visible window.
 */
int IsWindowVisible(void *window) { (void)window; return 0; }
