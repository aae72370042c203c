/*
 * Stand-in for the two gdi32.dll calls the program makes for rounded corners. Mono's
 * Region.FromHrgn copies a libgdiplus region, so CreateRoundRectRgn builds the rounded
 * rectangle as a libgdiplus region and returns it; DeleteObject deletes it.
 */
#include <dlfcn.h>
#include <stdint.h>

typedef int (*create_path_fn)(int, void **);
typedef int (*add_arc_fn)(void *, float, float, float, float, float, float);
typedef int (*path_fn)(void *);
typedef int (*create_region_fn)(void *, void **);

static void *gdiplus(const char *name)
{
    static void *library;
    if (!library) library = dlopen("libgdiplus.so.0", RTLD_NOW);
    return library ? dlsym(library, name) : 0;
}

void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
{
    create_path_fn create_path = (create_path_fn)gdiplus("GdipCreatePath");
    add_arc_fn add_arc = (add_arc_fn)gdiplus("GdipAddPathArc");
    path_fn close_figure = (path_fn)gdiplus("GdipClosePathFigure");
    path_fn delete_path = (path_fn)gdiplus("GdipDeletePath");
    create_region_fn create_region = (create_region_fn)gdiplus("GdipCreateRegionPath");
    if (!create_path || !add_arc || !close_figure || !delete_path || !create_region) return 0;
    float w = (float)(width < right - left ? width : right - left);
    float h = (float)(height < bottom - top ? height : bottom - top);
    float x = (float)left, y = (float)top, r = (float)right, b = (float)bottom;
    void *path = 0, *region = 0;
    if (create_path(0, &path) != 0) return 0;
    add_arc(path, x, y, w, h, 180, 90);
    add_arc(path, r - w, y, w, h, 270, 90);
    add_arc(path, r - w, b - h, w, h, 0, 90);
    add_arc(path, x, b - h, w, h, 90, 90);
    close_figure(path);
    if (create_region(path, &region) != 0) region = 0;
    delete_path(path);
    return region;
}

int DeleteObject(void *handle)
{
    path_fn delete_region = (path_fn)gdiplus("GdipDeleteRegion");
    return handle && delete_region && delete_region(handle) == 0;
}
