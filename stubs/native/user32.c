/* Stand-in for Windows' user32.dll SetWindowLong and DestroyIcon, which Mono on Linux lacks: ApplicationController
 * calls SetWindowLong to make the window modal to the -parentid process. There is no Win32 window owner under
 * Mono's X11 windows, so it changes nothing and answers 0, the "no previous value" of the real call.
 * NativeMethods.ExtractIcon destroys the shell's icon, which under Mono is a GDI+ bitmap (shell32.c). */
extern int GdipDisposeImage(void *image);

int SetWindowLong(void *hWnd, int nIndex, int dwNewLong)
{
    (void)hWnd;
    (void)nIndex;
    (void)dwNewLong;
    return 0;
}

int DestroyIcon(void *hIcon)
{
    return GdipDisposeImage(hIcon) == 0;
}
