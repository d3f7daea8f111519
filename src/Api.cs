using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// The project's own replacement for the user32 window scrolling that TLScale calls; Mono has
    /// no ScrollWindowEx. With SW_INVALIDATE the scrolled rectangle of the control that owns the
    /// handle is repainted, which shows the moved content as a scroll would.
    /// </summary>
    internal class Api
    {
        public const int SW_INVALIDATE = 0x0002;

        public static int ScrollWindowEx(IntPtr hWnd, int dx, int dy, RECT prcScroll, RECT prcClip, int hrgnUpdate, RECT prcUpdate, int flags)
        {
            Control control = Control.FromHandle(hWnd);
            if (control != null && (flags & SW_INVALIDATE) != 0)
            {
                control.Invalidate(prcScroll != null ? prcScroll.ToRectangle() : control.ClientRectangle);
            }
            return 0;
        }
    }

    internal class RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(Rectangle r)
        {
            Left = r.Left;
            Top = r.Top;
            Right = r.Right;
            Bottom = r.Bottom;
        }

        public Rectangle ToRectangle()
        {
            return Rectangle.FromLTRB(Left, Top, Right, Bottom);
        }
    }
}
