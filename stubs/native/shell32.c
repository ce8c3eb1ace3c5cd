/* Stand-in for Windows' shell32.dll SHGetFileInfo, which Mono on Linux lacks: NativeMethods.ExtractIcon
 * calls it for every application's icon. Under Mono an HICON is a GDI+ bitmap handle, so it hands back a
 * blank 16x16 bitmap made with libgdiplus. Only SHGFI_ICON is answered. */
#include <stdint.h>
#include <stddef.h>

typedef struct
{
    void *hIcon;
    int32_t iIcon;
    uint32_t dwAttributes;
} SHFILEINFO_HEAD;

typedef struct
{
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;

extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);

#define SHGFI_ICON 0x100
#define PixelFormat32bppARGB 0x26200A

void *SHGetFileInfo(const void *pszPath, uint32_t dwFileAttributes, SHFILEINFO_HEAD *psfi, uint32_t cbFileInfo, uint32_t uFlags)
{
    static uintptr_t token;
    void *bitmap = NULL;
    (void)pszPath;
    (void)dwFileAttributes;
    (void)cbFileInfo;
    if (psfi == NULL || !(uFlags & SHGFI_ICON))
    {
        return NULL;
    }
    if (token == 0)
    {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        GdiplusStartup(&token, &input, NULL);
    }
    if (GdipCreateBitmapFromScan0(16, 16, 0, PixelFormat32bppARGB, NULL, &bitmap) != 0)
    {
        return NULL;
    }
    psfi->hIcon = bitmap;
    psfi->iIcon = 0;
    return (void *)1;
}
