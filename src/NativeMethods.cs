/*
 * Windows P/Invoke declarations for registering console control handlers and for finding and
 * showing or hiding the console window.
 */
using System;
using System.Runtime.InteropServices;

namespace Distropine {
    static class NativeMethods {
        [DllImport("Kernel32")]
        internal static extern bool SetConsoleCtrlHandler(ConsoleEventHandler handler, bool add);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        internal static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        internal delegate bool ConsoleEventHandler(CtrlType sig);

        /// <summary>
        /// Values match the Windows console control signal codes passed to a ConsoleEventHandler;
        /// values 3 and 4 have no member here.
        /// </summary>
        internal enum CtrlType {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        };
    }
}
