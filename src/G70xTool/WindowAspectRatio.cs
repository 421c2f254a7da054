/*
 * Holds a window to the width-to-height ratio it had when registered by rewriting the proposed
 * size in each WM_WINDOWPOSCHANGING message before Windows applies it. Register needs the window's
 * HwndSource to exist already, so it must run after the window has a handle. The hook it adds
 * keeps the instance alive.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace G70xTool
{
    /// <summary>
    /// Keeps a window's proportions while it is resized: MainWindow scales its fixed grid to the window
    /// </summary>
    public class WindowAspectRatio
    {
        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private const int SWP_NOSIZE = 0x0001;

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public int flags;
        }

        private readonly double ratio;
        private int lastWidth;
        private int lastHeight;

        private WindowAspectRatio(Window window)
        {
            // For example, 1000 by 550 gives about 1.818.
            ratio = window.Width / window.Height;
            ((HwndSource)PresentationSource.FromVisual(window)).AddHook(windowHook);
        }

        public static void Register(Window window)
        {
            new WindowAspectRatio(window);
        }

        private IntPtr windowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_WINDOWPOSCHANGING)
            {
                var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                // Moves without a size change, and zero sizes, pass through untouched.
                if ((pos.flags & SWP_NOSIZE) == 0 && pos.cx > 0 && pos.cy > 0)
                {
                    // the side that moved the most leads
                    if (Math.Abs(pos.cx - lastWidth) >= Math.Abs(pos.cy - lastHeight))
                        pos.cy = (int)(pos.cx / ratio);
                    else
                        pos.cx = (int)(pos.cy * ratio);
                    // These become the baseline for the next message. For example, with ratio
                    // 1.818 and a last size of 1000 by 550, a drag to 1100 by 552 changes the
                    // width by 100 against 2, so the height becomes (int)(1100 / 1.818) = 605.
                    lastWidth = pos.cx;
                    lastHeight = pos.cy;
                    Marshal.StructureToPtr(pos, lParam, false);
                }
            }
            // Zero with handled left false lets Windows go on with the rewritten size.
            return IntPtr.Zero;
        }
    }
}
