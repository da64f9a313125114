/* Stand-in for the Windows user32.dll, built into libuser32.so beside Valafuse.exe off Windows
   (Mono looks there for user32.dll). It answers the launcher's calls as a desktop with no Win32
   windows: EnumWindows enumerates none and succeeds, and no window is visible or can be shown. */
#include <stdint.h>

typedef int (*EnumWindowsProc)(void *hWnd, void *lParam);

int EnumWindows(EnumWindowsProc proc, void *lParam) {
  (void)proc;
  (void)lParam;
  return 1;
}

int GetWindowText(void *hWnd, uint16_t *text, int count) {
  (void)hWnd;
  if (text != 0 && count > 0)
    text[0] = 0;
  return 0;
}

int IsWindowVisible(void *hWnd) {
  (void)hWnd;
  return 0;
}

int ShowWindow(void *hWnd, int nCmdShow) {
  (void)hWnd;
  (void)nCmdShow;
  return 0;
}

int SetForegroundWindow(void *hWnd) {
  (void)hWnd;
  return 0;
}

uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *processId) {
  (void)hWnd;
  if (processId != 0)
    *processId = 0;
  return 0;
}

int SetProcessDpiAwarenessContext(void *value) {
  (void)value;
  return 1;
}
