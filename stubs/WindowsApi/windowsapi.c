/*
 * Stand-in for the Windows API functions lanroNor imports from kernel32, user32, shell32 and ole32,
 * for hosts that are not Windows (Mono maps those DLL names to this library in lanroNor.exe.config).
 * It answers as a desktop with no console window, no keys held and no other windows: only the
 * functions the program imports, with the Windows signatures and return conventions.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

/* kernel32: the process has no console window. */
void *GetConsoleWindow(void)
{
    return NULL;
}

/* kernel32: no console can be created; the error is ERROR_ACCESS_DENIED (5), as on Windows. */
BOOL AllocConsole(void)
{
    errno = 5;
    return 0;
}

/* user32: no window was visible before the call. */
BOOL ShowWindow(void *hwnd, int cmd)
{
    (void)hwnd;
    (void)cmd;
    return 0;
}

/* user32: the window was not brought to the foreground. */
BOOL SetForegroundWindow(void *hwnd)
{
    (void)hwnd;
    return 0;
}

/* user32: there are no top-level windows, so the callback is never called. */
BOOL EnumWindows(WNDENUMPROC callback, intptr_t lparam)
{
    (void)callback;
    (void)lparam;
    return 1;
}

BOOL IsWindowVisible(void *hwnd)
{
    (void)hwnd;
    return 0;
}

/* user32: no key is held and none was pressed since the last call. */
short GetAsyncKeyState(int vkey)
{
    (void)vkey;
    return 0;
}

/* shell32: the id is accepted (S_OK); nothing here reads it back. */
HRESULT SetCurrentProcessExplicitAppUserModelID(const uint16_t *app_id)
{
    (void)app_id;
    return 0;
}

/*
 * ole32: frees what the PROPVARIANT owns and empties it. The type tag is at offset 0 and the value
 * at offset 8; string values (VT_LPSTR 30, VT_LPWSTR 31) were allocated with the runtime's
 * CoTaskMem allocator, which is malloc where this library is used.
 */
struct propvariant_head {
    uint16_t vt;
    uint16_t reserved[3];
    void *value;
};

HRESULT PropVariantClear(struct propvariant_head *pv)
{
    if (pv == NULL)
        return 0;
    if (pv->vt == 30 || pv->vt == 31)
        free(pv->value);
    pv->vt = 0;
    pv->value = NULL;
    return 0;
}
