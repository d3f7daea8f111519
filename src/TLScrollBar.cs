/*
 * A WinForms control that draws a vertical scrollbar itself, double-buffered, with a value clamped
 * to Minimum and Maximum. PartRectangle derives the arrow, track and thumb rectangles from the
 * control size and the range, and both painting and mouse hit tests use it, so what is drawn and
 * what is clicked agree. An arrow click steps by 1, a track click steps by LargeChange, and
 * dragging the thumb maps the pointer back to a value. m_pressed records the pressed part for
 * drawing until the mouse is released. A TLAppearanceProvider copy of the appearance is refreshed
 * on appearance events, under a lock that OnPaint also takes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixdalin.VideoSDK.Timeline.Controls
{
    /// <summary>
    /// Custom-drawn vertical scrollbar of the timeline area: arrow buttons, track and thumb, drawn
    /// in ScrollbarBackColor with the bitmap set for a part where there is one.
    /// </summary>
    internal class TLScrollBar : Control
    {
        private TLAppearance m_tlAppearance;
        private TLAppearanceProvider m_tlAppearanceProvider = new TLAppearanceProvider();
        /// <summary>
        /// Shared by UpdateAppearance and OnPaint, so painting never reads the provider halfway
        /// through an update.
        /// </summary>
        private object m_updateAppearanceLock = new object();

        private int m_minimum = 0;
        private int m_maximum = 0;
        private int m_value = 0;
        private int m_largeChange = 1;
        /// <summary>
        /// Null when no part is pressed; it is set on left mouse down and cleared on any mouse up.
        /// </summary>
        private ScrollbarElements? m_pressed = null;
        /// <summary>
        /// The distance from the thumb's top to the press point, which keeps the same spot of the
        /// thumb under the pointer while dragging.
        /// </summary>
        private int m_thumbGrab;

        public event EventHandler ValueChanged;

        public TLScrollBar(TLAppearance appearance)
        {
            m_tlAppearance = appearance;
            m_tlAppearance.AppearanceChanged += new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);
            // ScrollbarImagesChanged is static, so Dispose must remove this handler or the control
            // stays reachable.
            TLAppearance.ScrollbarImagesChanged += new TLAppearance.ScrollbarImagesChangedEvent(TLAppearance_ScrollbarImagesChanged);
            UpdateAppearance();
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            Width = 16;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_tlAppearance.AppearanceChanged -= new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);
                TLAppearance.ScrollbarImagesChanged -= new TLAppearance.ScrollbarImagesChangedEvent(TLAppearance_ScrollbarImagesChanged);
            }
            base.Dispose(disposing);
        }

        private void UpdateAppearance()
        {
            lock (m_updateAppearanceLock)
            {
                m_tlAppearanceProvider.UpdateApperance(m_tlAppearance);
            }
        }

        /// <summary>
        /// Refreshes the provider without invalidating, unlike the images handler below.
        /// </summary>
        private void m_tlAppearance_AppearanceChanged(TLAppearance appearance)
        {
            UpdateAppearance();
        }

        private void TLAppearance_ScrollbarImagesChanged()
        {
            UpdateAppearance();
            Invalidate();
        }

        public int Minimum
        {
            get { return m_minimum; }
            // Setting Value to itself clamps it into the new range and raises ValueChanged if it
            // moves; for example, lowering Maximum from 100 to 50 while Value is 80 sets Value to
            // 50.
            set { m_minimum = value; Value = m_value; Invalidate(); }
        }

        public int Maximum
        {
            get { return m_maximum; }
            set { m_maximum = value; Value = m_value; Invalidate(); }
        }

        /// <summary>
        /// The step of a click on the track, and the share of the track the thumb takes.
        /// </summary>
        public int LargeChange
        {
            get { return m_largeChange; }
            // Kept at 1 or more. With a range of 0, the thumb formula then gives the whole track:
            // height * L / L.
            set { m_largeChange = Math.Max(1, value); Invalidate(); }
        }

        /// <summary>
        /// Kept within Minimum and Maximum; a change raises ValueChanged.
        /// </summary>
        public int Value
        {
            get { return m_value; }
            set
            {
                // Min is applied before Max, so if Maximum is below Minimum the result is Minimum.
                // ValueChanged fires only when the stored value actually changes.
                int v = Math.Max(m_minimum, Math.Min(m_maximum, value));
                if (v != m_value)
                {
                    m_value = v;
                    Invalidate();
                    if (ValueChanged != null)
                    {
                        ValueChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        private Rectangle PartRectangle(ScrollbarElements part)
        {
            // An arrow is as tall as the control is wide but at most half the height, so the two
            // arrows never overlap. The track is what is left between them, or zero height.
            int arrow = Math.Min(Width, Height / 2);
            Rectangle track = new Rectangle(0, arrow, Width, Math.Max(0, Height - 2 * arrow));
            switch (part)
            {
                case ScrollbarElements.ArrowUp:
                    return new Rectangle(0, 0, Width, arrow);
                case ScrollbarElements.ArrowDown:
                    return new Rectangle(0, Height - arrow, Width, arrow);
                case ScrollbarElements.Thumb:
                    int range = m_maximum - m_minimum;
                    // Example: track 200, range 90 and LargeChange 10 give 200*10/100 = 20 px,
                    // kept between 8 px and the whole track.
                    int length = Math.Min(track.Height, Math.Max(8, track.Height * m_largeChange / (range + m_largeChange)));
                    // A zero range would divide by zero, so the thumb sits at the top. Continuing
                    // the example, Value 45 with Minimum 0 gives (200-20)*45/90 = 90.
                    int top = range == 0 ? 0 : (track.Height - length) * (m_value - m_minimum) / range;
                    return new Rectangle(0, track.Top + top, Width, length);
                default:
                    return track;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            lock (m_updateAppearanceLock)
            {
                using (Brush back = new SolidBrush(m_tlAppearanceProvider.ScrollbarBackColor))
                {
                    // The whole client area gets the back color first, so a part without an image
                    // or fallback shows only that color.
                    e.Graphics.FillRectangle(back, ClientRectangle);
                }
                // The thumb is drawn last so that it lies over the track; parts with zero size are
                // skipped.
                foreach (ScrollbarElements part in new ScrollbarElements[] { ScrollbarElements.Track, ScrollbarElements.ArrowUp, ScrollbarElements.ArrowDown, ScrollbarElements.Thumb })
                {
                    Rectangle r = PartRectangle(part);
                    if (r.Width <= 0 || r.Height <= 0)
                        continue;
                    ImageSet image = m_tlAppearanceProvider.ScrollbarImages[part] as ImageSet;
                    bool pressed = m_pressed == part;
                    if (image != null)
                    {
                        // A pressed part uses frame 1 when the set has more than one image; with a
                        // single image, frame 0 is used in both states.
                        e.Graphics.DrawImage(image.RawImageSet, r, image.ImageRectangle(pressed ? Math.Min(1, image.ImageCount - 1) : 0), GraphicsUnit.Pixel);
                    }
                    else if (part == ScrollbarElements.ArrowUp || part == ScrollbarElements.ArrowDown)
                    {
                        ControlPaint.DrawScrollButton(e.Graphics, r, part == ScrollbarElements.ArrowUp ? ScrollButton.Up : ScrollButton.Down, pressed ? ButtonState.Pushed : ButtonState.Normal);
                    }
                    else if (part == ScrollbarElements.Thumb && m_maximum > m_minimum)
                    {
                        // This fallback thumb is drawn only when there is a range to scroll.
                        ControlPaint.DrawButton(e.Graphics, r, pressed ? ButtonState.Pushed : ButtonState.Normal);
                    }
                }
            }
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Hit tests run in this order: arrows, then the thumb, then the track. A track
                // click pages toward the pointer; for example, Value 30 with LargeChange 10 and a
                // click below the thumb gives 40, clamped by Value.
                if (PartRectangle(ScrollbarElements.ArrowUp).Contains(e.Location))
                {
                    m_pressed = ScrollbarElements.ArrowUp;
                    Value = m_value - 1;
                }
                else if (PartRectangle(ScrollbarElements.ArrowDown).Contains(e.Location))
                {
                    m_pressed = ScrollbarElements.ArrowDown;
                    Value = m_value + 1;
                }
                else if (PartRectangle(ScrollbarElements.Thumb).Contains(e.Location))
                {
                    m_pressed = ScrollbarElements.Thumb;
                    m_thumbGrab = e.Y - PartRectangle(ScrollbarElements.Thumb).Top;
                }
                else
                {
                    Value = m_value + (e.Y < PartRectangle(ScrollbarElements.Thumb).Top ? -m_largeChange : m_largeChange);
                }
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (m_pressed == ScrollbarElements.Thumb && m_maximum > m_minimum)
            {
                Rectangle track = PartRectangle(ScrollbarElements.Track);
                int free = track.Height - PartRectangle(ScrollbarElements.Thumb).Height;
                if (free > 0)
                {
                    int top = e.Y - m_thumbGrab - track.Top;
                    // This inverts the thumb position formula: top 90, free 180 and range 90 give
                    // 0 + round(90*90/180) = 45. A pointer outside the track produces values that
                    // the Value setter clamps.
                    Value = m_minimum + (int)Math.Round((double)top * (m_maximum - m_minimum) / free);
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release clears the pressed state, including one that did not set it.
            m_pressed = null;
            Invalidate();
            base.OnMouseUp(e);
        }
    }
}
