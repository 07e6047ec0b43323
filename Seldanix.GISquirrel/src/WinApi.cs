using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Npgsql;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Windows calls: the main window's Close button and Alt+F4 while an editing session runs, and
    /// the hash of a connection file's values.
    /// </summary>
    internal static class WinApi
    {
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x0;
        private const uint MF_GRAYED = 0x1;
        private const int WH_KEYBOARD_LL = 13;
        private const int VK_F4 = 0x73;
        private const int LLKHF_ALTDOWN = 0x20;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        private static IntPtr _altF4Hook = IntPtr.Zero;
        private static IntPtr _mainWindow = IntPtr.Zero;
        private static readonly LowLevelKeyboardProc _altF4Proc = AltF4HookProc;

        internal static int ComputeHash(DatabaseType databaseType, string server, int port, SslMode sslMode, bool trustServerCertificate,
            string database, AuthenticationType authenticationType, string username, string password, string file)
        {
            int hash = 17;
            foreach (object value in new object[] { databaseType, server, port, sslMode, trustServerCertificate, database, authenticationType, username, password, file })
                hash = unchecked(hash * 31 + (value == null ? 0 : value.GetHashCode()));
            return hash;
        }

        /// <summary>
        /// Greys (disable) or restores the Close item of the window's system menu. A zero handle is no
        /// window and is left alone.
        /// </summary>
        internal static void ToggleWindowCloseButtonState(IntPtr hWnd, bool disable)
        {
            if (hWnd == IntPtr.Zero)
                return;
            IntPtr menu = GetSystemMenu(hWnd, false);
            if (menu != IntPtr.Zero)
                EnableMenuItem(menu, SC_CLOSE, MF_BYCOMMAND | (disable ? MF_GRAYED : 0));
        }

        /// <summary>
        /// Swallows Alt+F4 while the process's main window has the focus. A process without a main
        /// window has nothing to close this way.
        /// </summary>
        internal static void DisableAltF4()
        {
            _mainWindow = Process.GetCurrentProcess().MainWindowHandle;
            if (_altF4Hook == IntPtr.Zero && _mainWindow != IntPtr.Zero)
                _altF4Hook = SetWindowsHookEx(WH_KEYBOARD_LL, _altF4Proc, GetModuleHandle(null), 0);
        }

        internal static void EnableAltF4()
        {
            if (_altF4Hook != IntPtr.Zero)
                UnhookWindowsHookEx(_altF4Hook);
            _altF4Hook = IntPtr.Zero;
        }

        private static IntPtr AltF4HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // lParam points at a KBDLLHOOKSTRUCT: vkCode at 0, flags at 8.
            if (nCode >= 0 && Marshal.ReadInt32(lParam) == VK_F4 && (Marshal.ReadInt32(lParam, 8) & LLKHF_ALTDOWN) != 0
                && GetForegroundWindow() == _mainWindow)
                return new IntPtr(1);
            return CallNextHookEx(_altF4Hook, nCode, wParam, lParam);
        }
    }
}
