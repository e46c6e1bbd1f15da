/* Stand-in for the Windows desktop's user32.dll, for Linux and Mono only: Mono loads this
   libuser32.so for [DllImport("user32.dll")]. It exports just the two calls that the editor's
   start and close reach. A global F8 hotkey cannot be registered here, so RegisterHotKey
   answers 0 (not registered) and the window logs that F8 is unavailable. */
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key) { return 0; }
int UnregisterHotKey(void *window, int id) { return 0; }
