// Part of the Windows DLL stand-in (winapi.c). Mono's own config sends "kernel32.dll" imports to
// the runtime's global symbols instead of a library, so the stand-in's kernel32 functions are
// found only once libkernel32.so is loaded; Load does that. advapi32 needs no such step.
using System;
using System.Runtime.InteropServices;

namespace Stubs
{
    public static class WindowsApiStandIn
    {
        [DllImport("libkernel32.so", EntryPoint = "CloseHandle")]
        private static extern int CloseHandle(IntPtr handle);

        public static void Load()
        {
            CloseHandle(IntPtr.Zero);
        }
    }
}
