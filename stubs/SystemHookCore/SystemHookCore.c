/*
 * Stand-in for SystemHookCore.dll, the native library whose CBT hook CbtProvider sets for every
 * window of the desktop (SetWindowsHookEx with WH_CBT), which is not part of this repository.
 * InternalCbtHookCallback lets every window action through unchanged: it only calls the next hook.
 * Built with mingw-w64 by src/Kiwi.Client.csproj and placed beside Kiwi.Client.exe; Windows only.
 */
#include <windows.h>

__declspec(dllexport) LRESULT CALLBACK InternalCbtHookCallback(int nCode, WPARAM wParam, LPARAM lParam)
{
    return CallNextHookEx(NULL, nCode, wParam, lParam);
}
