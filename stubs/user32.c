/* Stand-in for the Windows desktop library user32.dll (Mono loads libuser32.so for it).
 * Only the calls NorleNix makes: there is no Windows desktop here, so each one answers success. */

int SetCursorPos(int x, int y) { return 1; }

void mouse_event(int flags, int dx, int dy, int buttons, int extra) { }

int HideCaret(void *hwnd) { return 1; }

/* The taskbar window ("Shell_TrayWnd") is reported as handle 1. */
int FindWindow(const char *classe, const char *titulo) { return 1; }

int ShowWindow(int hwnd, int comando) { return 1; }
