/*
 * P/Invoke declaration of kernel32 FreeConsole, which detaches the process from its console.
 */
using System.Runtime.InteropServices;

namespace ClientUpdateTool
{
    static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern bool FreeConsole();
    }
}
