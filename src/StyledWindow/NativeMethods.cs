/*
 * P/Invoke declarations for user32 calls: getting a window's system menu, showing a popup menu at
 * screen coordinates, posting a window message, and enabling or disabling a menu item. Only
 * GetSystemMenu sets SetLastError, so Marshal.GetLastWin32Error applies to it alone.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ElriZa.StyledWindow
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
        internal static extern int TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

        [DllImport("user32.dll")]
        internal static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    }
}
