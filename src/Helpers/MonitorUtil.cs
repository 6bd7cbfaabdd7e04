/*
 * Finds the work area of the monitor that holds a WPF window, by calling user32, and converts it
 * from device pixels to device-independent units. The window must already have a native handle,
 * because HwndSource.FromHwnd supplies the scaling transform.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace NorreRio.Helpers
{
    internal static class MonitorUtil
    {
        /// <summary>
        /// With this flag, MonitorFromWindow returns the nearest monitor even when the window is on
        /// no screen.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Field order and types mirror the native MONITORINFO layout that GetMonitorInfo fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT  rcMonitor;
            public RECT  rcWork;
            public uint  dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor,
                                                  ref MONITORINFO lpmi);

        /// <summary>
        /// Returns the usable rectangle (taskbar excluded) of the monitor that
        /// contains the specified WPF window, **in DIPs**.
        /// </summary>
        public static Rect GetWorkingAreaDip(Window window)
        {
            var wih    = new WindowInteropHelper(window);
            var hwnd   = wih.Handle;
            var hMon   = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

            // cbSize must hold the struct size before the call. A failed call is raised as a
            // Win32Exception carrying the last error code.
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(hMon, ref mi))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Convert device pixels → DIP
            var source   = HwndSource.FromHwnd(hwnd);
            // Example: at 150% scaling the factor is 1/1.5, so a work-area corner at device pixel
            // (1920, 1040) becomes (1280, 693.33) in DIPs.
            var transform = source.CompositionTarget.TransformFromDevice; // M11 = 1/scale
            var topLeft  = transform.Transform(
                               new Point(mi.rcWork.Left,  mi.rcWork.Top));
            var bottomRt = transform.Transform(
                               new Point(mi.rcWork.Right, mi.rcWork.Bottom));

            return new Rect(topLeft, bottomRt);
        }
    }
}
