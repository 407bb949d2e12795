/*
 * stubs/TGImageTools: stand-in for the maker's native TGImageTools.dll.
 * Built as libTGImageTools.so beside the plug-in (Mono finds it for "TGImageTools.dll").
 * Paths come as UTF-16 (CharSet.Unicode); the image work is handed to libgdiplus's flat API.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CLSID;
/* libgdiplus fills a larger structure than the documented BitmapData: room is left, and it starts zeroed */
typedef struct { uint32_t Width, Height; int32_t Stride; int32_t PixelFormat; void *Scan0; uintptr_t Reserved; uint8_t More[256]; } BitmapData;
typedef struct { int32_t X, Y, Width, Height; } GpRect;
typedef struct { uint32_t GdiplusVersion; void *DebugEventCallback; int SuppressBackgroundThread; int SuppressExternalCodecs; } StartupInput;

#define PixelFormat32bppARGB 0x26200A
#define ImageLockModeRead 1
#define ImageLockModeWrite 2

static int (*pStartup)(uintptr_t *, const StartupInput *, void *);
static int (*pLoad)(const WCHAR *, void **);
static int (*pWidth)(void *, uint32_t *);
static int (*pHeight)(void *, uint32_t *);
static int (*pLock)(void *, const GpRect *, uint32_t, int32_t, BitmapData *);
static int (*pUnlock)(void *, BitmapData *);
static int (*pCreate)(int32_t, int32_t, int32_t, int32_t, uint8_t *, void **);
static int (*pSave)(void *, const WCHAR *, const CLSID *, void *);
static int (*pDispose)(void *);

static int Init(void)
{
    static int ready = 0;
    if (ready) return 0;
    void *lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_NOW);
    if (!lib) return 1;
    pStartup = dlsym(lib, "GdiplusStartup");
    pLoad = dlsym(lib, "GdipLoadImageFromFile");
    pWidth = dlsym(lib, "GdipGetImageWidth");
    pHeight = dlsym(lib, "GdipGetImageHeight");
    pLock = dlsym(lib, "GdipBitmapLockBits");
    pUnlock = dlsym(lib, "GdipBitmapUnlockBits");
    pCreate = dlsym(lib, "GdipCreateBitmapFromScan0");
    pSave = dlsym(lib, "GdipSaveImageToFile");
    pDispose = dlsym(lib, "GdipDisposeImage");
    if (!pStartup || !pLoad || !pWidth || !pHeight || !pLock || !pUnlock || !pCreate || !pSave || !pDispose) return 1;
    StartupInput input = { 1, 0, 0, 0 };
    uintptr_t token = 0;
    if (pStartup(&token, &input, 0) != 0) return 1;
    ready = 1;
    return 0;
}

/* Copies src into dst with white and near-white pixels (each channel >= 240) made transparent, saved as PNG. */
static int WriteTransparent(const WCHAR *src, const WCHAR *dst)
{
    static const CLSID png = { 0x557cf406, 0x1a04, 0x11d3, { 0x9a, 0x73, 0x00, 0x00, 0xf8, 0x1e, 0xf3, 0x2e } };
    void *image = 0, *copy = 0;
    uint32_t width = 0, height = 0;
    BitmapData from, to;
    memset(&from, 0, sizeof(from));
    memset(&to, 0, sizeof(to));
    if (Init() != 0 || pLoad(src, &image) != 0) return 1;
    int ret = 1;
    if (pWidth(image, &width) == 0 && pHeight(image, &height) == 0
        && pCreate((int32_t)width, (int32_t)height, 0, PixelFormat32bppARGB, 0, &copy) == 0)
    {
        GpRect rect = { 0, 0, (int32_t)width, (int32_t)height };
        if (pLock(image, &rect, ImageLockModeRead, PixelFormat32bppARGB, &from) == 0)
        {
            if (pLock(copy, &rect, ImageLockModeWrite, PixelFormat32bppARGB, &to) == 0)
            {
                for (uint32_t y = 0; y < height; y++)
                {
                    uint8_t *s = (uint8_t *)from.Scan0 + (intptr_t)y * from.Stride;
                    uint8_t *d = (uint8_t *)to.Scan0 + (intptr_t)y * to.Stride;
                    memcpy(d, s, (size_t)width * 4);
                    for (uint32_t x = 0; x < width; x++, d += 4)
                    {
                        if (d[0] >= 240 && d[1] >= 240 && d[2] >= 240) d[3] = 0;
                    }
                }
                pUnlock(copy, &to);
                ret = 0;
            }
            pUnlock(image, &from);
        }
    }
    pDispose(image);
    if (copy)
    {
        if (ret == 0 && pSave(copy, dst, &png, 0) != 0) ret = 1;
        pDispose(copy);
    }
    return ret;
}

int TGImageTrans(const WCHAR *imgFile, int32_t lTransFlag)
{
    if (lTransFlag != 1) return 0;
    return WriteTransparent(imgFile, imgFile);
}

int64_t FormartTransparent(const WCHAR *sourceFile, const WCHAR *despFile, int64_t *lRes)
{
    *lRes = WriteTransparent(sourceFile, despFile);
    return *lRes;
}
