/*
 * Declares the cursor structures and calls with the sequential layout Win32 expects. GetCursorInfo
 * fills CURSORINFO, CopyIcon and GetIconInfo give an icon with its hotspot and bitmaps, and
 * DestroyIcon and DeleteObject free them afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace UsabilityStudio
{
    /// <summary>
    /// The user32 (and gdi32) declarations ScreenGrabber uses to draw the cursor.
    /// </summary>
    public static class User32Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// Must hold Marshal.SizeOf(typeof(CURSORINFO)) before GetCursorInfo is called, or the
            /// call fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            /// <summary>
            /// GetIconInfo creates both bitmaps, and the caller deletes each one with DeleteObject.
            /// </summary>
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(out CURSORINFO pci);

        /// <summary>
        /// The copy belongs to the caller, who releases it with DestroyIcon.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CopyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
