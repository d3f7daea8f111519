/*
 * Holds the appearance settings of one panel: colours, fonts, sizes, mark filters and scrollbar
 * bitmaps. Each property setter stores the value and synchronously raises AppearanceChanged on
 * this instance; subscribers rebuild their drawing objects from it. The two item-dimension setters
 * additionally raise the static TimelineItemDimensionChanged, which reaches subscribers of every
 * panel. The scrollbar bitmap table is edited in place without any event, so whoever edits it must
 * then call ThrowScrollbarImagesChanged. GetImage loads bitmaps embedded in this assembly.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// The appearance settings of one panel. Every change raises AppearanceChanged, on which the
    /// controls refill their TLAppearanceProvider.
    /// </summary>
    internal class TLAppearance
    {
        /// <summary>
        /// Subscribers receive the instance that changed, so one handler can serve several
        /// appearances.
        /// </summary>
        public delegate void AppearanceChangedEvent(TLAppearance appearance);
        public event AppearanceChangedEvent AppearanceChanged;

        public delegate void TimelineItemDimensionChangedEvent();
        /// <summary>
        /// Raised after AppearanceChanged, so the providers already hold the new pixel values.
        /// </summary>
        public static event TimelineItemDimensionChangedEvent TimelineItemDimensionChanged;

        public delegate void ScrollbarImagesChangedEvent();
        /// <summary>
        /// Raised only by ThrowScrollbarImagesChanged, never by a setter, because the bitmaps live
        /// in a table that is changed in place.
        /// </summary>
        public static event ScrollbarImagesChangedEvent ScrollbarImagesChanged;

        /// <summary>
        /// Sets every bit from the lowest up to and including Accentuation's bit. For example, if
        /// Accentuation were 8, the result would be 15. This covers all mark kinds only while
        /// Accentuation is the highest single-bit flag.
        /// </summary>
        public const MarkTypes AllMarkTypes = (MarkTypes)(((int)MarkTypes.Accentuation << 1) - 1);

        private Color m_scrollbarBackColor = SystemColors.Control;
        /// <summary>
        /// Keyed by scrollbar part. TLAppearanceProvider enumerates it under its SyncRoot, so
        /// writers should take the same lock.
        /// </summary>
        private Hashtable m_scrollbarElements = new Hashtable();
        private bool m_splitterEnabled = true;
        private Color m_splitterColor = Color.DarkGray;
        private int m_splitterWidth = 4;
        private int m_deviceAreaWidth = 150;
        private Color m_cameraAreaBackColor = SystemColors.Control;
        private Font m_cameraAreaTextFont = SystemFonts.DefaultFont;
        private Color m_cameraAreaTextColor = Color.Black;
        private Color m_scaleBackColor = Color.WhiteSmoke;
        private Color m_scaleForeColor = Color.DimGray;
        private Font m_scaleTextFont = SystemFonts.DefaultFont;
        private Color m_scaleTextColor = Color.Black;
        private Color m_timelineAreaBackColor = Color.White;
        /// <summary>
        /// With Big height and Small margin, the provider turns these into 16 and 2 pixels, a row
        /// of 20 pixels.
        /// </summary>
        private Dimension m_itemHeight = Dimension.Big;
        private Dimension m_itemMargin = Dimension.Small;
        private Color m_hairlineColor = Color.Red;
        /// <summary>
        /// Both filters start with every mark kind enabled.
        /// </summary>
        private MarkTypes m_filter = AllMarkTypes;
        private MarkTypes m_timelineSearchFilter = AllMarkTypes;

        private Color m_noRecording = Color.LightGray;
        private Color m_normalRecording = Color.MediumSeaGreen;
        private Color m_motionRecording = Color.Orange;
        private Color m_inputAlarmRecording = Color.Red;
        private Color m_videoLossRecording = Color.Black;
        private Color m_audio = Color.Blue;
        private Color m_atmPos = Color.Purple;
        private Color m_bookmark = Color.Blue;
        private Color m_audioGraph = Color.Blue;
        private Color m_motionGraph = Color.Orange;
        private Color m_vcaGraph = Color.Teal;
        private Color m_protected = Color.Gold;
        private Color m_clipmark = Color.Navy;
        /// <summary>
        /// Alpha 90 of 255 keeps the selection translucent, so the rows stay visible beneath it.
        /// </summary>
        private Color m_selection = Color.FromArgb(90, Color.RoyalBlue);
        private Color m_offline = Color.Gray;
        private Color m_progress = Color.LimeGreen;

        /// <summary>
        /// Every setter raises the event even when the new value equals the old one, so redundant
        /// assignments still cause a full refill and repaint.
        /// </summary>
        public Color ScrollbarBackColor { get { return m_scrollbarBackColor; } set { m_scrollbarBackColor = value; OnAppearanceChanged(); } }
        /// <summary>
        /// Bitmap per ScrollbarElements part; changed in place, followed by ThrowScrollbarImagesChanged.
        /// </summary>
        public Hashtable ScrollbarElements { get { return m_scrollbarElements; } }
        public bool SplitterEnabled { get { return m_splitterEnabled; } set { m_splitterEnabled = value; OnAppearanceChanged(); } }
        public Color SplitterColor { get { return m_splitterColor; } set { m_splitterColor = value; OnAppearanceChanged(); } }
        public int SplitterWidth { get { return m_splitterWidth; } set { m_splitterWidth = value; OnAppearanceChanged(); } }
        public int DeviceAreaWidth { get { return m_deviceAreaWidth; } set { m_deviceAreaWidth = value; OnAppearanceChanged(); } }
        public Color CameraAreaBackColor { get { return m_cameraAreaBackColor; } set { m_cameraAreaBackColor = value; OnAppearanceChanged(); } }
        public Font CameraAreaTextFont { get { return m_cameraAreaTextFont; } set { m_cameraAreaTextFont = value; OnAppearanceChanged(); } }
        public Color CameraAreaTextColor { get { return m_cameraAreaTextColor; } set { m_cameraAreaTextColor = value; OnAppearanceChanged(); } }
        public Color ScaleBackColor { get { return m_scaleBackColor; } set { m_scaleBackColor = value; OnAppearanceChanged(); } }
        public Color ScaleForeColor { get { return m_scaleForeColor; } set { m_scaleForeColor = value; OnAppearanceChanged(); } }
        public Font ScaleTextFont { get { return m_scaleTextFont; } set { m_scaleTextFont = value; OnAppearanceChanged(); } }
        public Color ScaleTextColor { get { return m_scaleTextColor; } set { m_scaleTextColor = value; OnAppearanceChanged(); } }
        public Color TimelineAreaBackColor { get { return m_timelineAreaBackColor; } set { m_timelineAreaBackColor = value; OnAppearanceChanged(); } }
        /// <summary>
        /// Uses OnItemDimensionChanged instead of OnAppearanceChanged, because a new height also
        /// changes the row layout of every panel.
        /// </summary>
        public Dimension TimlineItemHeightDimension { get { return m_itemHeight; } set { m_itemHeight = value; OnItemDimensionChanged(); } }
        public Dimension TimlineItemMarginDimension { get { return m_itemMargin; } set { m_itemMargin = value; OnItemDimensionChanged(); } }
        public Color HairlineColor { get { return m_hairlineColor; } set { m_hairlineColor = value; OnAppearanceChanged(); } }
        /// <summary>
        /// Stored here and copied into the provider; the area reads the provider's copy.
        /// </summary>
        public MarkTypes Filter { get { return m_filter; } set { m_filter = value; OnAppearanceChanged(); } }
        public MarkTypes TimelineSearchFilter { get { return m_timelineSearchFilter; } set { m_timelineSearchFilter = value; OnAppearanceChanged(); } }

        public Color MarkColorNoRecording { get { return m_noRecording; } set { m_noRecording = value; OnAppearanceChanged(); } }
        public Color MarkColorNormalRecording { get { return m_normalRecording; } set { m_normalRecording = value; OnAppearanceChanged(); } }
        public Color MarkColorMotionRecording { get { return m_motionRecording; } set { m_motionRecording = value; OnAppearanceChanged(); } }
        public Color MarkColorInputAlarmRecording { get { return m_inputAlarmRecording; } set { m_inputAlarmRecording = value; OnAppearanceChanged(); } }
        public Color MarkColorVideoLossRecording { get { return m_videoLossRecording; } set { m_videoLossRecording = value; OnAppearanceChanged(); } }
        public Color MarkColorAudio { get { return m_audio; } set { m_audio = value; OnAppearanceChanged(); } }
        public Color MarkColorAtmPos { get { return m_atmPos; } set { m_atmPos = value; OnAppearanceChanged(); } }
        public Color MarkColorBookmark { get { return m_bookmark; } set { m_bookmark = value; OnAppearanceChanged(); } }
        public Color MarkColorAudioGraph { get { return m_audioGraph; } set { m_audioGraph = value; OnAppearanceChanged(); } }
        public Color MarkColorMotionGraph { get { return m_motionGraph; } set { m_motionGraph = value; OnAppearanceChanged(); } }
        public Color MarkColorVcaGraph { get { return m_vcaGraph; } set { m_vcaGraph = value; OnAppearanceChanged(); } }
        public Color MarkColorProtected { get { return m_protected; } set { m_protected = value; OnAppearanceChanged(); } }
        public Color MarkColorClipmark { get { return m_clipmark; } set { m_clipmark = value; OnAppearanceChanged(); } }
        public Color MarkColorSelection { get { return m_selection; } set { m_selection = value; OnAppearanceChanged(); } }
        public Color MarkColorOffline { get { return m_offline; } set { m_offline = value; OnAppearanceChanged(); } }
        public Color ProgressColor { get { return m_progress; } set { m_progress = value; OnAppearanceChanged(); } }

        /// <summary>
        /// Runs the handlers synchronously on the caller's thread, so the providers are refilled
        /// before the setter returns.
        /// </summary>
        private void OnAppearanceChanged()
        {
            if (AppearanceChanged != null)
            {
                AppearanceChanged(this);
            }
        }

        /// <summary>
        /// The instance event runs first, so the providers already hold the new pixel sizes when
        /// the static event's handlers lay out again.
        /// </summary>
        private void OnItemDimensionChanged()
        {
            OnAppearanceChanged();
            if (TimelineItemDimensionChanged != null)
            {
                TimelineItemDimensionChanged();
            }
        }

        /// <summary>
        /// Call after changing ScrollbarElements in place; nothing else announces such edits.
        /// </summary>
        public static void ThrowScrollbarImagesChanged()
        {
            if (ScrollbarImagesChanged != null)
            {
                ScrollbarImagesChanged();
            }
        }

        /// <summary>
        /// Loads an image from the library's manifest resources; null where there is none.
        /// </summary>
        public static Image GetImage(string resourceName)
        {
            // A null name short-circuits to null before the assembly is asked. A name with no
            // matching resource also yields a null stream.
            Stream stream = resourceName == null ? null : typeof(TLAppearance).Assembly.GetManifestResourceStream(resourceName);
            // The stream is not closed here. GDI+ needs the stream behind an image made by
            // Image.FromStream to stay open while that image is in use.
            return stream == null ? null : Image.FromStream(stream);
        }
    }
}
