/*
 * Stand-in for the Windows user32.dll / kernel32.dll functions that the program P/Invokes
 * (FolderDialogPlacer.cs: EnumThreadWindows, GetCurrentThreadId, GetClassName, IsWindowVisible,
 * GetWindowRect, SetWindowPos; MaterialBatchCurationForm.cs: SendMessage). Under Mono there are
 * no such libraries; RallaDor.exe.config maps both names to this file, built by `dotnet build`.
 * It enumerates no windows and changes nothing, so the callers take their "not found" paths.
 */
#include <stdint.h>
#include <pthread.h>

typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

int EnumThreadWindows(uint32_t threadId, EnumWindowsProc callback, void *lparam) { return 1; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)(uintptr_t)pthread_self(); }
int GetClassNameW(void *hwnd, uint16_t *name, int maxCount) { if (maxCount > 0) name[0] = 0; return 0; }
int GetClassName(void *hwnd, uint16_t *name, int maxCount) { return GetClassNameW(hwnd, name, maxCount); }
int IsWindowVisible(void *hwnd) { return 0; }
int GetWindowRect(void *hwnd, int32_t *rect) { return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 0; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
