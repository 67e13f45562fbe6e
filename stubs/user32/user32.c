/* Stand-in for user32.dll under Mono: the two calls of SetupForm's window drag,
   which do nothing here (the X11 window manager moves windows). Windows never loads it. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, int wparam, int lparam) { return 0; }
