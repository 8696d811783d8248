/* Stand-in for the few user32.dll calls FenroRio makes, for Mono on systems without Windows.
 * Built as libuser32.so beside the program, which Mono loads for "user32.dll". There is no
 * window manager to talk to: messages are registered and every other call answers success. */
#include <stdint.h>

/* The same name gives the same id in every process, in the range Windows gives registered
 * messages (0xC000 to 0xFFFF). The name arrives as UTF-16 (CharSet.Unicode). */
int RegisterWindowMessageW(const uint16_t *name) {
  uint32_t h = 2166136261u;
  if (!name) return 0;
  for (; *name; name++) h = (h ^ *name) * 16777619u;
  return 0xC000 + (int)(h % 0x4000);
}
int RegisterWindowMessage(const uint16_t *name) { return RegisterWindowMessageW(name); }

int PostMessage(void *h, int msg, void *w, void *l) { return 1; }
int AllowSetForegroundWindow(int pid) { return 1; }
int SetForegroundWindow(void *h) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *h, int msg, void *w, void *l) { return 0; }
