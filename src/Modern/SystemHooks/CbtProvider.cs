using System;
using System.Runtime.InteropServices;

namespace Kiwi.Client.Modern.SystemHooks
{
    /// <summary>
    /// Trida pro kontrolu chovani okna.
    /// </summary>
    static class CbtProvider
    {
        private const string LIB_FILEPATH = "SystemHookCore.dll";
        private const string LIB_HOOK_PROC_NAME = "InternalCbtHookCallback";
        private const Win32.HookType LIB_HOOK_TYPE = Win32.HookType.WH_CBT;
        private static IntPtr HookPtr = IntPtr.Zero;

        public static bool Initialize()
        {
            return HookLibrary(LIB_FILEPATH);
        }

        public static bool Uninitialize()
        {
            var retval = false;
            if (HookPtr != IntPtr.Zero)
            {
                retval = UnhookLibrary();
                HookPtr = IntPtr.Zero;
            }
            return retval;
        }

        private static bool HookLibrary(string libraryPath)
        {
            IntPtr hLibrary = Win32.LoadLibrary(libraryPath);

            if (hLibrary == IntPtr.Zero)
            {
                return false;
            }

            IntPtr procPtr = Win32.GetProcAddress(hLibrary, LIB_HOOK_PROC_NAME);
            if (procPtr == IntPtr.Zero)
            {
                return false;
            }

            var proc = (Win32.HookProc)Marshal.GetDelegateForFunctionPointer(procPtr, typeof(Win32.HookProc));

            IntPtr hookPtr = Win32.SetWindowsHookEx(LIB_HOOK_TYPE, proc, hLibrary, 0);

            if (hookPtr == IntPtr.Zero)
            {
                return false;
            }

            HookPtr = hookPtr;

            return true;
        }

        private static bool UnhookLibrary()
        {
            try
            {
                Win32.UnhookWindowsHookEx(HookPtr);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
