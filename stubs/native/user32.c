/* Stand-in for Windows' user32.dll SetWindowLong, which Mono on Linux lacks: ApplicationController
 * calls it to make the window modal to the -parentid process. There is no Win32 window owner under
 * Mono's X11 windows, so it changes nothing and answers 0, the "no previous value" of the real call. */
int SetWindowLong(void *hWnd, int nIndex, int dwNewLong)
{
    (void)hWnd;
    (void)nIndex;
    (void)dwNewLong;
    return 0;
}
