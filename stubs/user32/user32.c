/* Stands in for Windows' user32.dll under Mono, which has none: answers the two calls that Native makes with no
   fallback (SetForegroundWindow, DestroyIcon) with success. Built off Windows as libuser32.so beside ElneTo.exe. */

/* Mono's WinForms has already shown and activated the window through X11. */
int SetForegroundWindow(void *hwnd)
{
    return 1;
}

/* Mono's System.Drawing owns its icon handles. */
int DestroyIcon(void *icon)
{
    return 1;
}
