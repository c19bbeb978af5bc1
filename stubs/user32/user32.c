/*
 * Stand-in for the Windows user32.dll system-menu calls that InstallerWizard makes
 * (GetSystemMenu, AppendMenu, InsertMenu, EnableMenuItem). Mono has no user32.dll; built
 * as libuser32.so beside the exe, it lets the wizard's window be created. There is no
 * system menu under X11, so the calls only answer success.
 */
static int system_menu;

void *GetSystemMenu (void *hWnd, int bRevert) { return &system_menu; }
int AppendMenu (void *hMenu, int uFlags, int uIDNewItem, const char *lpNewItem) { return 1; }
int InsertMenu (void *hMenu, int uPosition, int uFlags, int uIDNewItem, const char *lpNewItem) { return 1; }
int EnableMenuItem (void *hMenu, int uIDEnableItem, int uEnable) { return 0; }
