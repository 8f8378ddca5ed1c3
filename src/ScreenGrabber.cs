/*
 * Captures the screen that contains point (0,0) into bitmaps. The constructor sizes a reusable
 * Screenshot bitmap to that screen and keeps a Graphics on it. CaptureWithCursor redraws that same
 * bitmap on each call and draws the current cursor from GetCursorBitmap over it at the cursor's
 * top-left corner. CaptureScreen instead returns a new bitmap on each call, and the caller owns
 * it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UsabilityStudio
{
    public class ScreenGrabber
    {
        Rectangle rc;
        public Bitmap Screenshot = null;
        Graphics g = null;
        int width = 0;
        int height = 0;
        public ScreenGrabber()
        {
            rc = Screen.GetBounds(Point.Empty);
            width = rc.Width;
            height = rc.Height;
            Screenshot = new Bitmap(width,height);
            g = Graphics.FromImage(Screenshot);
        }


        //カーソルを取得
        public Bitmap GetCursorBitmap(ref int x,ref int y)
        {
            // Returns null, leaving x and y untouched, when the cursor info cannot be read, the
            // cursor is hidden or the icon info fails; otherwise x and y are the screen position
            // minus the hotspot, so a cursor at (100,50) with hotspot (10,10) is drawn from
            // (90,40).
            Bitmap ret = null;
            IntPtr iPtr;
            User32Native.CURSORINFO ci;
            ci = new User32Native.CURSORINFO();
            ci.cbSize = Marshal.SizeOf(ci);

            User32Native.ICONINFO ii;
            if (User32Native.GetCursorInfo(out ci))
            {
                if (ci.flags == 1 /*CURSOR_SHOWING*/)
                {
                    iPtr = User32Native.CopyIcon(ci.hCursor);
                    if (User32Native.GetIconInfo(iPtr, out ii))
                    {
                        x = ci.ptScreenPos.x - ii.xHotspot;
                        y = ci.ptScreenPos.y - ii.yHotspot;
                        Icon icon = Icon.FromHandle(iPtr);
                        ret = icon.ToBitmap();
                        // The bitmap is a copy: the icon and the bitmaps GetIconInfo made go.
                        icon.Dispose();
                        User32Native.DeleteObject(ii.hbmMask);
                        User32Native.DeleteObject(ii.hbmColor);
                    }
                    // The copied cursor handle is destroyed whether or not GetIconInfo succeeded.
                    User32Native.DestroyIcon(iPtr);
                }
            }

            return ret;
        }
        //スクリーンを取得
        public void CaptureWithCursor()
        {
            int xpoint=0, ypoint=0;

            //ベースの取得
            g.CopyFromScreen(0,0,0,0,rc.Size);

            //カーソルの取得
            Bitmap cursor = this.GetCursorBitmap(ref xpoint, ref ypoint);
            if (cursor != null)
            {
                // The cursor bitmap is disposed right after drawing, since GetCursorBitmap hands
                // ownership to the caller.
                g.DrawImage(cursor, xpoint, ypoint);
                cursor.Dispose();
            }
        }
        // キャプチャを行う関数
        public Bitmap CaptureScreen()
        {
            // The Graphics is disposed when the using block ends, but the bitmap is returned
            // undisposed, and each call allocates a new one.
            Bitmap screenBmp = new Bitmap(rc.Width, rc.Height);
            using (Graphics screenGraph = Graphics.FromImage(screenBmp))
            {

                screenGraph.CopyFromScreen(0, 0, 0, 0, rc.Size);
                return screenBmp;
            }
            
        }
     
    }
}
