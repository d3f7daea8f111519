/*
 * Turns one TLAppearance into ready-made drawing objects for a control: brushes, pens, fonts and
 * pixel sizes. It also cuts each scrollbar bitmap into frames. UpdateApperance copies or derives
 * every field in one pass, and the painting code reads these public fields directly. TLArea runs
 * this refill and its painting under the same lock, so a paint never sees a half-updated provider.
 */
using System;
using System.Collections;
using System.Drawing;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// The ready-to-draw objects of one control, made from a TLAppearance by UpdateApperance.
    /// </summary>
    internal class TLAppearanceProvider
    {
        public Font CameraAreaTextFont;
        /// <summary>
        /// Derived from the normal camera-area font, for text that must stand out.
        /// </summary>
        public Font CameraAreaTextFontBold;
        public Brush CameraAreaTextBrush;
        public Color SplitterColor;
        public int SplitterWidth;
        public Color ScaleBackColor;
        public Color ScaleForeColor;
        public Font ScaleTextFont;
        public Brush RulerBackground;
        public Pen RulerTickPen;
        public Brush RulerTextBrush;
        /// <summary>
        /// Both the brush and the pen are made from the same hairline colour.
        /// </summary>
        public Brush HarilineBrush;
        public Pen HairlinePen;
        public Brush TimelineAreaBackGroudBrush;
        /// <summary>
        /// Row height in pixels; the row pitch is this plus twice the margin.
        /// </summary>
        public int TimelineItemHeightValue;
        public int TimelineItemMarginValue;
        public Brush MarkBrushNoRecording;
        public Brush MarkBrushNormalRecording;
        public Brush MarkBrushMotionRecording;
        public Brush MarkBrushInputAlarmRecording;
        public Brush MarkBrushVideoLossRecording;
        public Brush MarkBrushAudio;
        public Brush MarkBrushBookmark;
        public Brush MarkBrushClipmark;
        public Brush MarkBrushProtected;
        public Brush MarkBrushOffline;
        /// <summary>
        /// Laid over the columns without an accentuation mark, so the accentuated ones stand out.
        /// </summary>
        public Brush MarkBrushAccentuation;
        public Brush SelectionBrush;
        public Brush ProgressBrush;
        public MarkTypes Filter;
        public MarkTypes TimelineSearchFilter;
        public Color ScrollbarBackColor;
        /// <summary>
        /// ImageSet per ScrollbarElements part that has a bitmap.
        /// </summary>
        public Hashtable ScrollbarImages = new Hashtable();

        public void UpdateApperance(TLAppearance a)
        {
            CameraAreaTextFont = a.CameraAreaTextFont;
            CameraAreaTextFontBold = new Font(a.CameraAreaTextFont, FontStyle.Bold);
            CameraAreaTextBrush = new SolidBrush(a.CameraAreaTextColor);
            SplitterColor = a.SplitterColor;
            SplitterWidth = a.SplitterWidth;
            ScaleBackColor = a.ScaleBackColor;
            ScaleForeColor = a.ScaleForeColor;
            ScaleTextFont = a.ScaleTextFont;
            RulerBackground = new SolidBrush(a.ScaleBackColor);
            RulerTickPen = new Pen(a.ScaleForeColor);
            RulerTextBrush = new SolidBrush(a.ScaleTextColor);
            HarilineBrush = new SolidBrush(a.HairlineColor);
            HairlinePen = new Pen(a.HairlineColor);
            TimelineAreaBackGroudBrush = new SolidBrush(a.TimelineAreaBackColor);
            // Big gives 16 pixels, anything else 10.
            TimelineItemHeightValue = a.TimlineItemHeightDimension == Dimension.Big ? 16 : 10;
            // Big gives 4 pixels, anything else 2. With the defaults, rows are 16 + 2 × 2 = 20
            // pixels apart.
            TimelineItemMarginValue = a.TimlineItemMarginDimension == Dimension.Big ? 4 : 2;
            MarkBrushNoRecording = new SolidBrush(a.MarkColorNoRecording);
            MarkBrushNormalRecording = new SolidBrush(a.MarkColorNormalRecording);
            MarkBrushMotionRecording = new SolidBrush(a.MarkColorMotionRecording);
            MarkBrushInputAlarmRecording = new SolidBrush(a.MarkColorInputAlarmRecording);
            MarkBrushVideoLossRecording = new SolidBrush(a.MarkColorVideoLossRecording);
            MarkBrushAudio = new SolidBrush(a.MarkColorAudio);
            MarkBrushBookmark = new SolidBrush(a.MarkColorBookmark);
            MarkBrushClipmark = new SolidBrush(a.MarkColorClipmark);
            MarkBrushProtected = new SolidBrush(a.MarkColorProtected);
            MarkBrushOffline = new SolidBrush(a.MarkColorOffline);
            // The background colour at alpha 160 of 255 washes out what lies beneath it, which
            // makes the columns without the wash stand out.
            MarkBrushAccentuation = new SolidBrush(Color.FromArgb(160, a.TimelineAreaBackColor));
            SelectionBrush = new SolidBrush(a.MarkColorSelection);
            ProgressBrush = new SolidBrush(a.ProgressColor);
            Filter = a.Filter;
            TimelineSearchFilter = a.TimelineSearchFilter;
            ScrollbarBackColor = a.ScrollbarBackColor;

            // A fresh table is filled and swapped in at the end, so the previous table is never
            // partly rebuilt.
            Hashtable images = new Hashtable();
            // Enumerating a Hashtable while another thread changes it throws, so the source table
            // is read under its SyncRoot.
            lock (a.ScrollbarElements.SyncRoot)
            {
                foreach (DictionaryEntry entry in a.ScrollbarElements)
                {
                    // Entries that are not images, including null values, are skipped, so a part
                    // without a bitmap has no ImageSet.
                    Image image = entry.Value as Image;
                    if (image != null)
                    {
                        // A strip of square frames gives the part's states: 0 normal, 1 pressed.
                        ImageSet set = new ImageSet();
                        set.RawImageSet = image;
                        // Frame count is width divided by height, and at least 1. A 48×16 strip
                        // gives 3 frames; a 10×16 image gives 0, which is raised to 1. Math.Max(1,
                        // height) keeps a zero-height image from dividing by zero.
                        set.ImageCount = Math.Max(1, image.Width / Math.Max(1, image.Height));
                        images[entry.Key] = set;
                    }
                }
            }
            ScrollbarImages = images;
        }
    }
}
