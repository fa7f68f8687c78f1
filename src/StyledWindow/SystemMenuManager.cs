/*
 * Opens a window's own system menu at a given point and, if an entry is picked, posts the picked
 * command back to that window as a message so the window carries it out.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace ElriZa.StyledWindow
{
    public static class SystemMenuManager
    {
        public static void ShowMenu(Window targetWindow, Point menuLocation)
        {
            if (targetWindow == null)
            {
                throw new ArgumentNullException("TargetWindow is null.");
            }

            int locationX;
            int locationY;

            // Convert.ToInt32 rounds to the nearest integer, half to even, so 10.5 becomes 10 and
            // 11.5 becomes 12; a coordinate outside the int range throws, and the menu then opens
            // at 0,0.
            try
            {
                locationX = Convert.ToInt32(menuLocation.X);
                locationY = Convert.ToInt32(menuLocation.Y);
            }
            catch (OverflowException)
            {
                locationX = 0;
                locationY = 0;
            }

            uint postMessageKey = 0x0112;

            uint menuFlags = 0x0100;

            IntPtr targetWindowHandle = new WindowInteropHelper(targetWindow).Handle;

            // GetSystemMenu with false uses the window's current menu rather than resetting it.
            int commandKey = NativeMethods.TrackPopupMenuEx(
                NativeMethods.GetSystemMenu(targetWindowHandle, false),
                menuFlags,
                locationX,
                locationY,
                targetWindowHandle,
                IntPtr.Zero);

            // Zero is taken as no selection, so nothing is posted.
            if (commandKey == 0)
            {
                return;
            }

            NativeMethods.PostMessage(
                targetWindowHandle,
                postMessageKey,
                new IntPtr(commandKey),
                IntPtr.Zero);
        }
    }

}
