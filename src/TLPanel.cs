/*
 * Declares the Guid-tagged interfaces for a timeline control: its lines, tracks, marks, time
 * intervals, appearance settings and the panel itself. It also defines TLPanel, a WinForms panel
 * that implements them by placing three children side by side: a camera column, a draggable
 * splitter and the timeline area. Every appearance setter writes into one TLAppearance object that
 * all three children received in the constructor, then resizes or invalidates the child that draws
 * that setting. Selection, seek, right-click and mouse-up events from the children are raised
 * again on the panel, with child coordinates shifted into panel coordinates and DateTime values
 * wrapped as Time64. The playback controller is shared through two static events: one answers
 * TLDatabaseReader's requests with this panel's controller, and one announces a newly set
 * controller to every subscriber.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// Two-step size choice; the panel stores it in TLAppearance for both the item height and the
    /// item margin, and changing either repaints both the timeline and camera areas.
    /// </summary>
    [Guid("CC703FF7-9943-4be1-85B7-0D7BCAE756DF")]
    public enum Dimension
    {
        Big = 0,
        Small = 1,
    }

    /// <summary>
    /// A row of the timeline with its tracks, display name, marks and selected slices. The panel's
    /// SelectedLine returns and accepts this type, but its setter requires the instance to be a
    /// TLLine.
    /// </summary>
    [Guid("8FDACBB0-3035-46f2-ABC1-008F0E435CF3")]
    public interface ILine
    {
        ITLTrackCollection Tracks
        {
            get;
        }
        string Name
        {
            get;
            set;
        }
        IMarkCollection Marks
        {
            get;
        }
        IMarkCollection SelectedSlices
        {
            get;
        }
    }

    /// <summary>
    /// TLPanel.Lines exposes a TLLineCollection through this interface, and that same instance is
    /// the one handed to TLArea in the panel's constructor.
    /// </summary>
    [Guid("BF66D1DB-765A-408b-8DAA-BDC57949C8E3")]
    public interface ILineCollection : System.Collections.ICollection
    {
        ILine this[int index]
        {
            get;
            set;
        }
        void Add(ILine line);
        void Remove(ILine line);
        void RemoveAt(int index);
        int IndexOf(ILine line);
    }

    [Guid("2FB403B8-FE30-4e37-8046-7483B2332906")]
    public interface IMark
    {
        ITimeInterval TimeInterval
        {
            get;
            set;
        }
        MarkTypes Type
        {
            get;
            set;
        }
        string Text
        {
            get;
            set;
        }
    }

    [Guid("74B6025C-8C03-49c3-9857-724217DF3557")]
    public interface IMarkCollection : System.Collections.ICollection
    {
        IMark this[int index]
        {
            get;
            set;
        }
        void Add(IMark mark);
        void Remove(IMark mark);
        void Remove(MarkTypes types);
        void RemoveAt(int index);
        int IndexOf(IMark mark);
    }

    [Guid("F5B467A5-3AEC-4712-A3E7-FE7654D11D2E")]
    public interface ITLTrack
    {
        Ixdalin.VideoSDK.GCALib.IMediaDatabase Database
        {
            get;
            set;
        }
        int TrackIndex
        {
            get;
            set;
        }
    }

    [Guid("9676B2D6-CF47-4c4b-BCB6-39E7B839B6EC")]
    public interface ITLTrackCollection : System.Collections.ICollection
    {
        ITLTrack this[int index]
        {
            get;
            set;
        }
        void Add(ITLTrack track);
        void Remove(ITLTrack track);
        void RemoveAt(int index);
        int IndexOf(ITLTrack track);
    }

    /// <summary>
    /// The Zoom setter on TLPanel subtracts StartUTCMsec2000 from EndUTCMsec2000 and compares the
    /// result with 30000 as a millisecond length.
    /// </summary>
    [Guid("ADDE3858-29AB-4679-9E9C-94FD756DD7B3")]
    public interface ITimeInterval
    {
        Ixdalin.VideoSDK.MediaDatabase.Time64 Start
        {
            get;
            set;
        }
        Ixdalin.VideoSDK.MediaDatabase.Time64 End
        {
            get;
            set;
        }
        ulong StartUTCMsec2000
        {
            get;
        }
        ulong EndUTCMsec2000
        {
            get;
        }
    }

    [Guid("35C1176E-F5DC-4232-9286-DAAC575D328C")]
    public interface ICustomAppearance
    {
        Color ScrollbarBackColor
        {
            get;
            set;
        }
        void SetScrollbarElement(ScrollbarElements element, Bitmap bitmap);
        bool EnableSplitter
        {
            get;
            set;
        }
        Color SplitterColor
        {
            get;
            set;
        }
        int SplitterWidth
        {
            get;
            set;
        }
        int CameraAreaWidth
        {
            get;
            set;
        }
        Color CameraAreaBackColor
        {
            get;
            set;
        }
        Font CameraAreaTextFont
        {
            get;
            set;
        }
        Color CameraAreaTextColor
        {
            get;
            set;
        }
        Color ScaleBackColor
        {
            get;
            set;
        }
        Color ScaleForeColor
        {
            get;
            set;
        }
        Font ScaleTextFont
        {
            get;
            set;
        }
        Color ScaleTextColor
        {
            get;
            set;
        }
        Color TimelineAreaBackColor
        {
            get;
            set;
        }
        Dimension TimlineItemHeight
        {
            get;
            set;
        }
        Dimension TimlineItemMargin
        {
            get;
            set;
        }
        Color HairlineColor
        {
            get;
            set;
        }
    }

    /// <summary>
    /// SetSearchProgress, StartSearch and StopSearch are driven by the caller. StartSearch shows
    /// the progress display, SetSearchProgress moves it, and StopSearch hides it.
    /// </summary>
    [Guid("52715C9A-D161-4b6a-96B4-C9426AED34CC")]
    public interface ITimelinePanel
    {
        /// <summary>
        /// The argument may combine several MarkTypes; each member whose bits are all contained in
        /// it receives the same color.
        /// </summary>
        void SetMarkColor(MarkTypes type, Color color) ;
        ILineCollection Lines
        {
            get;
        }
        PlaybackController PlaybackControler
        {
            get; 
            set;
        }
        ITimeInterval SelectedTimeRange
        {
            get; 
            set;
        }
        ILine SelectedLine
        {
            get; 
            set;
        }
        bool CollapsedView
        {
            get;
            set;
        }
        MarkTypes Filter
        {
            get;
            set;
        }
        MarkTypes TimelineSearchFilter
        {
            get;
            set;
        }
        void StartSearch(MarkTypes type, bool intern) ;
        void StopSearch() ;
        void SetSearchProgress(int progress, bool paintDirectionIsForward) ;
        void SetZoom(ZoomSteps range) ;
        ITimeInterval Zoom
        {
            get;
            set;
        }
        void ZoomIn() ;
        void ZoomOut() ;
        void SeekPreviousMark(MarkTypes mark) ;

        void SeekNextMark(MarkTypes mark) ;

        MarkTypes HopFilter
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the pre-event offset in seconds.
        /// </summary>
        int PreEventOffset
        {
            get;
            set;
        }
        event SelectedTimeRangeHandler SelectedTimeRangeChanged;
        event TimelineMouseHandler RightMouseDown;
        event SeekPerformedHandler SeekPerformed;
    }

    /// <summary>
    /// The layout code places the camera column at x 0, the splitter at cArea.Width, and the
    /// timeline area at cArea.Width + splitter.Width. The mouse forwarding adds those same widths
    /// to convert a child's coordinates into panel coordinates.
    /// </summary>
    public class TLPanel : Panel, ICustomAppearance, ITimelinePanel
    {
        /// <summary>
        /// Backing delegates for the three instance events. Each is null until something
        /// subscribes, so every raise checks for null first.
        /// </summary>
        private SelectedTimeRangeHandler selectedTimeRangeHandler;
        private TimelineMouseHandler timelineMouseHandler;
        private SeekPerformedHandler seekPerformedHandler;

        public delegate void PlaybackControlChangedEvent(PlaybackController pc);
        /// <summary>
        /// Static, so a single subscriber list is shared by every TLPanel, and setting
        /// PlaybackControler on any panel invokes all of them.
        /// </summary>
        private static PlaybackControlChangedEvent pcChangedEvent;

        /// <summary>
        /// Handed to TLArea in the constructor and returned by Lines, so callers edit the same
        /// collection object the timeline area was given.
        /// </summary>
        private TLLineCollection lines = new TLLineCollection();
        private System.ComponentModel.Container components;

        private TLCameraArea cArea;
        private Ixdalin.VideoSDK.Timeline.TLSplitter splitter;
        private TLArea tlArea;
        /// <summary>
        /// Held as the concrete class because the PlaybackControler setter casts to it; the getter
        /// hands it back as PlaybackController.
        /// </summary>
        private PlaybackControllerClass m_playbackController;
        /// <summary>
        /// Created before the children because the TLArea, TLSplitter and TLCameraArea constructors
        /// each receive it.
        /// </summary>
        private TLAppearance m_tlAppearance;
        /// <summary>
        /// Seconds; TLMark.PreEventOffset receives the same value in milliseconds.
        /// </summary>
        private int m_preEventOffset;
        
        /// <summary>
        /// Drag origin recorded at mouse-down: the screen mouse position, the camera width and the
        /// splitter x. Each MouseMove computes the new layout from these values plus the total
        /// mouse travel, not from the previous move.
        /// </summary>
        private System.Drawing.Point mouseOffset;
        private int cAreaOffset;
        private int splitterOffset;

        /// <summary>
        /// Ghost splitter that exists only between a right-button press and release on the real
        /// splitter.
        /// </summary>
        private TLSplitter helpSplitter;
        private System.Drawing.Point mousePos;

        public TLPanel()
        {
            // Static event, so the subscription keeps this panel reachable until Dispose removes
            // it.
            TLDatabaseReader.PlaybackControlRequested += new TLDatabaseReader.PlaybackControlRequestedEvent(TLDatabaseReader_PlaybackControlRequested);
            
            m_tlAppearance = new TLAppearance();

            InitializeComponent();
            this.BackColor = Color.Yellow;
            this.ForeColor = Color.Yellow;
            
            // Opaque stops WinForms from painting the panel background, and DoubleBuffer draws
            // through an off-screen buffer.
            this.SetStyle(ControlStyles.DoubleBuffer | ControlStyles.Opaque, true);
            
            // create child controls
            tlArea = new TLArea(lines, m_tlAppearance);
            // No docking is used; the children are positioned only by TLPanel_SizeChanged and the
            // splitter mouse handlers.
            this.Controls.Add(tlArea);
            splitter = new TLSplitter(m_tlAppearance);
            this.Controls.Add(splitter);
            // TLArea has to exist first because the TLCameraArea constructor takes it; tlArea then
            // receives the camera area back through CameraArea.
            cArea = new TLCameraArea(tlArea, m_tlAppearance);
            this.Controls.Add(cArea);
            tlArea.CameraArea = cArea;
            // and setup events

            this.SizeChanged += new EventHandler(TLPanel_SizeChanged);

            // Left and right button drags on the splitter are handled differently; see
            // splitter_MouseDown.
            splitter.MouseDown += new MouseEventHandler(this.splitter_MouseDown);
            splitter.MouseUp += new MouseEventHandler(this.splitter_MouseUp);
            splitter.MouseMove += new MouseEventHandler(this.splitter_MouseMove);
            tlArea.MouseDown += new MouseEventHandler(this.tlArea_MouseDown);
            tlArea.SelectionChanged += new TLArea.SelectionChangedEvent(tlArea_SelectionChanged);
            tlArea.SeekPerformed += new TLArea.SeekPerformedEvent(this.tlArea_SeekPerformed);
            
            tlArea.MouseUp += new MouseEventHandler(tlArea_MouseUp);
            cArea.MouseUp += new MouseEventHandler(cArea_MouseUp);

            // Starts with a one-day visible span. This must run after tlArea exists, because
            // SetZoom calls its TimelineScale.
            SetZoom(ZoomSteps._1_d);
        }

        #region Dispose

        /// <summary>
        /// Unsubscribes the same handlers the constructor added, including the static
        /// TLDatabaseReader event, before the base class disposes the child controls.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                // Removing with a freshly created delegate works because delegates compare equal
                // by target and method.
                TLDatabaseReader.PlaybackControlRequested -= new TLDatabaseReader.PlaybackControlRequestedEvent(TLDatabaseReader_PlaybackControlRequested);
                
                this.SizeChanged -= new EventHandler(TLPanel_SizeChanged);

                splitter.MouseDown -= new MouseEventHandler(this.splitter_MouseDown);
                splitter.MouseUp -= new MouseEventHandler(this.splitter_MouseUp);
                splitter.MouseMove -= new MouseEventHandler(this.splitter_MouseMove);
                tlArea.MouseDown -= new MouseEventHandler(this.tlArea_MouseDown);
                tlArea.SelectionChanged -= new TLArea.SelectionChangedEvent(tlArea_SelectionChanged);
                tlArea.SeekPerformed -= new TLArea.SeekPerformedEvent(this.tlArea_SeekPerformed);

                tlArea.MouseUp -= new MouseEventHandler(tlArea_MouseUp);
                cArea.MouseUp -= new MouseEventHandler(cArea_MouseUp);

                if( components != null )
                    components.Dispose();
            }

            base.Dispose( disposing );
        }
		#endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion

        /// <summary>
        /// Lays the children out from left to right at full height: the camera column keeps its
        /// width, the splitter sits right of it, and the timeline area takes what remains. Example:
        /// Width 800, camera 120, splitter 4 puts tlArea at x 124 with width 676. Setters call this
        /// with null arguments, which it never reads.
        /// </summary>
        private void TLPanel_SizeChanged(object sender, EventArgs e)
        {
            cArea.Size = new Size(cArea.Width, Height);
            cArea.Location = new Point(0, 0);
            splitter.Size = new Size(splitter.Width, Height);
            splitter.Location = new Point(cArea.Width, 0);
            tlArea.Size = new Size(Width - splitter.Width - cArea.Width, Height);
            tlArea.Location = new Point(cArea.Width + splitter.Width, 0);
        }

        /// <summary>
        /// A right button starts a ghost drag: a copy of the splitter is laid on top, and only the
        /// copy moves until release. A left button starts a live drag that resizes the children on
        /// every move. Both record the drag origin; only the left drag also records the camera
        /// width.
        /// </summary>
        private void splitter_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                helpSplitter = new TLSplitter(m_tlAppearance);
                helpSplitter.Size = splitter.Size;
                helpSplitter.Location = splitter.Location;
                helpSplitter.BackColor = splitter.BackColor;
                helpSplitter.ForeColor = splitter.ForeColor;
                this.Controls.Add(helpSplitter);
                helpSplitter.BringToFront();
                // Control.MousePosition is in screen coordinates, as in MouseMove, so the
                // difference does not depend on which control received the event.
                mouseOffset = Control.MousePosition;
                splitterOffset = splitter.Location.X;
            }        
            
            if (e.Button == MouseButtons.Left)
            {
                mouseOffset = Control.MousePosition;
                cAreaOffset = cArea.Width;
                splitterOffset = splitter.Location.X;
            }
        }

        /// <summary>
        /// Applies the ghost's position to the real layout. The splitter moves there, and the
        /// camera column's width becomes the ghost's x. Example: ghost at x 200, splitter width 4,
        /// Width 800 gives camera width 200 and tlArea at x 204 with width 596.
        /// </summary>
        private void splitter_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // The ghost is taken out of Controls before its location is read and it is
                // disposed.
                this.Controls.Remove(helpSplitter);
                splitter.Location = helpSplitter.Location;
                cArea.Size = new Size(helpSplitter.Location.X, cArea.Height);
                tlArea.Size = new Size(Width - helpSplitter.Width - cArea.Width, Height);
                tlArea.Location = new Point(cArea.Width + helpSplitter.Width, 0);
                helpSplitter.Dispose();
            }

            // Runs for every button, so the panel's own MouseUp event also fires for releases on
            // the splitter.
            splitter_MouseUpHelp(sender, e);
        }

        /// <summary>
        /// New splitter x is splitterOffset plus the screen distance moved since the press, clamped
        /// between 0 and Width − splitter.Width. Example: a press with the splitter at 150 and the
        /// mouse at screen x 400, then the mouse at 430, gives 180, and a left drag also widens the
        /// camera column by 30. Moves with no button held change nothing.
        /// </summary>
        private void splitter_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                mousePos = Control.MousePosition;
                // The right-button path only moves the ghost; the camera and timeline areas stay
                // as they were until release.
                if (splitterOffset - mouseOffset.X + mousePos.X <= 0)
                {
                    helpSplitter.Location = new Point(0, helpSplitter.Location.Y);
                }
                else if (splitterOffset - mouseOffset.X + mousePos.X + splitter.Width > Width)
                {
                    helpSplitter.Location = new Point(Width - helpSplitter.Width, helpSplitter.Location.Y);
                }
                else
                {
                    helpSplitter.Location = new Point(splitterOffset - (mouseOffset.X - mousePos.X), helpSplitter.Location.Y);
                }
                // Refresh repaints immediately, so the ghost is seen moving during the drag.
                this.Refresh();
            }

            // The live drag recomputes all three children each time, using the same clamping as
            // the ghost.
            if (e.Button == MouseButtons.Left)
            {
                mousePos = Control.MousePosition;

                // At the left limit the camera column collapses to width 0 and the timeline fills
                // the panel beside the splitter.
                if (splitterOffset - mouseOffset.X + mousePos.X <= 0)
                {
                    splitter.Location = new Point(0, splitter.Location.Y);
                    cArea.Size = new Size(0, cArea.Height);
                    tlArea.Size = new Size(Width - splitter.Width, Height);
                    tlArea.Location = new Point(cArea.Width + splitter.Width, 0);
                }
                else if (splitterOffset - mouseOffset.X + mousePos.X + splitter.Width > Width)
                {
                    // At the right limit, the camera column takes all but the splitter's width,
                    // and the timeline area shrinks to zero width at x = cArea.Width.
                    splitter.Location = new Point(Width - splitter.Width, splitter.Location.Y);
                    cArea.Size = new Size(Width - splitter.Width, cArea.Height);
                    tlArea.Size = new Size(0, Height);
                    tlArea.Location = new Point(cArea.Width, 0);
                }
                else
                {
                    // In the normal case the splitter and the camera width move by the same
                    // distance, so the splitter stays directly right of the camera column.
                    splitter.Location = new Point(splitterOffset - (mouseOffset.X - mousePos.X), splitter.Location.Y);
                    cArea.Size = new Size(cAreaOffset - (mouseOffset.X - mousePos.X), cArea.Height);
                    tlArea.Size = new Size(Width - splitter.Width - cArea.Width, Height);
                    tlArea.Location = new Point(cArea.Width + splitter.Width, 0);
                }
                this.Refresh();
            }
        }

        /// <summary>
        /// Raised only for the right button, and only when there are subscribers. The hovered line,
        /// position, marks and mark text come from tlArea's hover tracking. The click point is
        /// shifted into panel coordinates: with camera 120 and splitter 4, a click at x 10 in the
        /// timeline becomes 134.
        /// </summary>
        private void tlArea_MouseDown(object sender, MouseEventArgs e)
        {
            if ((timelineMouseHandler != null) && (e.Button == MouseButtons.Right))
            {
                timelineMouseHandler(tlArea.HoveredLine,
                                     tlArea.HoveredPosition,
                                     tlArea.HoveredMarks, tlArea.HoveredMarkText,
                                     new Point(e.X + cArea.Width + splitter.Width, e.Y));
            }
        }

        /// <summary>
        /// TLArea reports UTC DateTimes; these are wrapped as Time64 through getTime64 before
        /// SelectedTimeRangeChanged is raised.
        /// </summary>
        private void tlArea_SelectionChanged(System.DateTime startTimeUTC, System.DateTime endTimeUTC)
        {
            if (selectedTimeRangeHandler != null)
            {
                selectedTimeRangeHandler(new TimeInterval64(getTime64(startTimeUTC), getTime64(endTimeUTC)));
            }
        }

        /// <summary>
        /// Passes TLArea's Time64 through unchanged to SeekPerformed subscribers.
        /// </summary>
        private void tlArea_SeekPerformed(Time64 Seek)
        {
            if (seekPerformedHandler != null)
            {
                seekPerformedHandler(Seek);
            }
        }

        #region ICustonAppearance Members

        /// <summary>
        /// Only the scrollbar is invalidated, since it is the only child drawn with this color.
        /// </summary>
        public Color ScrollbarBackColor
        {
            get
            {
                return m_tlAppearance.ScrollbarBackColor;
            }
            set
            {
                m_tlAppearance.ScrollbarBackColor = value;
                tlArea.TimelineScrollbar.Invalidate();
            }
        }

        /// <summary>
        /// Any existing entry is removed first, so each element keeps at most one bitmap and a
        /// later call replaces an earlier one.
        /// </summary>
        public void SetScrollbarElement(ScrollbarElements element, Bitmap bitmap)
        {
            if (m_tlAppearance.ScrollbarElements.Contains(element))
            {
                m_tlAppearance.ScrollbarElements.Remove(element);
            }
            m_tlAppearance.ScrollbarElements.Add(element, bitmap);

            // notify about image change
            TLAppearance.ThrowScrollbarImagesChanged();
        }
        #endregion

        #region ICustomAppearance Members


        /// <summary>
        /// Disabling the splitter control stops it receiving mouse input, so neither drag can
        /// start.
        /// </summary>
        public bool EnableSplitter
        {
            get
            {
                return m_tlAppearance.SplitterEnabled;
            }
            set
            {
                m_tlAppearance.SplitterEnabled = value;
                splitter.Enabled = value;
            }
        }

        public Color SplitterColor
        {
            get
            {
                return m_tlAppearance.SplitterColor;
            }
            set
            {
                m_tlAppearance.SplitterColor = value;
                splitter.BackColor = value;
            }
        }

        /// <summary>
        /// Negative values are ignored. Otherwise the splitter is resized and the layout rerun, so
        /// the timeline area shifts by the change.
        /// </summary>
        public int SplitterWidth
        {
            get
            {
                return m_tlAppearance.SplitterWidth;
            }
            set
            {
                if (value >= 0)
                {
                    m_tlAppearance.SplitterWidth = value;
                    splitter.Width = value;
                    this.TLPanel_SizeChanged(null, null);
                    splitter.Invalidate();
                }
            }
        }
        #endregion

        #region ICustomAppearance Members

        /// <summary>
        /// Stored in TLAppearance as DeviceAreaWidth. The camera column is resized, then the layout
        /// is rerun so the splitter and timeline area follow it.
        /// </summary>
        public int CameraAreaWidth
        {
            get
            {
                return m_tlAppearance.DeviceAreaWidth;
            }
            set
            {
                m_tlAppearance.DeviceAreaWidth = value;
                cArea.Width = value;
                this.TLPanel_SizeChanged(null, null);
            }
        }

        public Color CameraAreaBackColor
        {
            get
            {
                return m_tlAppearance.CameraAreaBackColor;
            }
            set
            {
                m_tlAppearance.CameraAreaBackColor = value;
                cArea.BackColor = value;
                cArea.Invalidate();
            }
        }

        /// <summary>
        /// Only the shared appearance is updated and the camera area invalidated; unlike
        /// CameraAreaBackColor, no property of the control itself is set.
        /// </summary>
        public Font CameraAreaTextFont
        {
            get
            {
                return m_tlAppearance.CameraAreaTextFont;
            }
            set
            {
                m_tlAppearance.CameraAreaTextFont = value;
                cArea.Invalidate();
            }
        }

        public Color CameraAreaTextColor
        {
            get
            {
                return m_tlAppearance.CameraAreaTextColor;
            }
            set
            {
                m_tlAppearance.CameraAreaTextColor = value;
                cArea.Invalidate();
            }
        }
        #endregion

        #region ICustomAppearance Members

        /// <summary>
        /// Each scale setting invalidates only TimelineScale, the child drawn with it.
        /// </summary>
        public Color ScaleBackColor
        {
            get
            {
                return m_tlAppearance.ScaleBackColor;
            }
            set
            {
                m_tlAppearance.ScaleBackColor = value;
                tlArea.TimelineScale.Invalidate();
            }
        }

        public Color ScaleForeColor
        {
            get
            {
                return m_tlAppearance.ScaleForeColor;
            }
            set
            {
                m_tlAppearance.ScaleForeColor = value;
                tlArea.TimelineScale.Invalidate();
            }
        }

        public Font ScaleTextFont
        {
            get
            {
                return m_tlAppearance.ScaleTextFont;
            }
            set
            {
                m_tlAppearance.ScaleTextFont = value;
                tlArea.TimelineScale.Invalidate();
            }
        }

        public Color ScaleTextColor
        {
            get
            {
                return m_tlAppearance.ScaleTextColor;
            }
            set
            {
                m_tlAppearance.ScaleTextColor = value;
                tlArea.TimelineScale.Invalidate();
            }
        }
        #endregion

        #region ICustomAppearance Members

        /// <summary>
        /// Sets tlArea.BackColor directly; a BackColor change in WinForms repaints the control, so
        /// no explicit Invalidate is needed.
        /// </summary>
        public Color TimelineAreaBackColor
        {
            get
            {
                return m_tlAppearance.TimelineAreaBackColor;
            }
            set
            {
                m_tlAppearance.TimelineAreaBackColor = value;
                tlArea.BackColor = value;
            }
        }

        /// <summary>
        /// Row height and margin affect both columns, so both the timeline and camera areas are
        /// invalidated to keep their rows matched.
        /// </summary>
        public Dimension TimlineItemHeight
        {
            get
            {
                return m_tlAppearance.TimlineItemHeightDimension;
            }
            set
            {
                m_tlAppearance.TimlineItemHeightDimension = value;
                tlArea.Invalidate();
                cArea.Invalidate();
            }
        }

        public Dimension TimlineItemMargin
        {
            get
            {
                return m_tlAppearance.TimlineItemMarginDimension;
            }
            set
            {
                m_tlAppearance.TimlineItemMarginDimension = value;
                tlArea.Invalidate();
                cArea.Invalidate();
            }
        }

        /// <summary>
        /// The hairline appears in both the timeline area and the scale, so both are invalidated.
        /// </summary>
        public Color HairlineColor
        {
            get
            {
                return m_tlAppearance.HairlineColor;
            }
            set
            {
                m_tlAppearance.HairlineColor = value;
                tlArea.Invalidate();
                tlArea.TimelineScale.Invalidate();
            }
        }
        #endregion

        /// <summary>
        /// Each mark type is tested separately, so one call can assign a color to several types. A
        /// single Invalidate at the end repaints the timeline.
        /// </summary>
        public void SetMarkColor(MarkTypes type, System.Drawing.Color color)
        {
            if ((type & MarkTypes.NoRecording) == MarkTypes.NoRecording)
            {
                m_tlAppearance.MarkColorNoRecording = color;
            }
            if ((type & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
            {
                m_tlAppearance.MarkColorNormalRecording = color;
            }
            if ((type & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
            {
                m_tlAppearance.MarkColorMotionRecording = color;
            }
            if ((type & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
            {
                m_tlAppearance.MarkColorInputAlarmRecording = color;
            }
            if ((type & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
            {
                m_tlAppearance.MarkColorVideoLossRecording = color;
            }
            if ((type & MarkTypes.Audio) == MarkTypes.Audio)
            {
                m_tlAppearance.MarkColorAudio = color;
            }
            if ((type & MarkTypes.AtmPos) == MarkTypes.AtmPos)
            {
                m_tlAppearance.MarkColorAtmPos = color;
            }
            if ((type & MarkTypes.Bookmark) == MarkTypes.Bookmark)
            {
                m_tlAppearance.MarkColorBookmark = color;
            }
            if ((type & MarkTypes.AudioGraph) == MarkTypes.AudioGraph)
            {
                m_tlAppearance.MarkColorAudioGraph = color;
            }
            if ((type & MarkTypes.MotionGraph) == MarkTypes.MotionGraph)
            {
                m_tlAppearance.MarkColorMotionGraph = color;
            }
            if ((type & MarkTypes.VcaGraph) == MarkTypes.VcaGraph)
            {
                m_tlAppearance.MarkColorVcaGraph = color;
            }
            if ((type & MarkTypes.Protected) == MarkTypes.Protected)
            {
                m_tlAppearance.MarkColorProtected = color;
            }
            if ((type & MarkTypes.Clipmark) == MarkTypes.Clipmark)
            {
                m_tlAppearance.MarkColorClipmark = color;
            }
            if ((type & MarkTypes.Selection) == MarkTypes.Selection)
            {
                m_tlAppearance.MarkColorSelection = color;
            }
            if ((type & MarkTypes.Offline) == MarkTypes.Offline)
            {
                m_tlAppearance.MarkColorOffline = color;
            }
            // ProgressBar maps to ProgressColor rather than to a MarkColor field.
            if ((type & MarkTypes.ProgressBar) == MarkTypes.ProgressBar)
            {
                m_tlAppearance.ProgressColor = color;
            }
            tlArea.Invalidate();
        }

        /// <summary>
        /// Returns the same collection instance every time; it is never replaced.
        /// </summary>
        public ILineCollection Lines
        {
            get { return lines; }
        }

        /// <summary>
        /// The getter returns the stored controller, which is null until a value is set.
        /// </summary>
        public PlaybackController PlaybackControler
        {
            get
            {
                return m_playbackController;
            }
            set
            {
                // The value must be a PlaybackControllerClass or null; any other implementation
                // makes this cast throw InvalidCastException before anything is stored.
                m_playbackController = (PlaybackControllerClass)value;
                tlArea.PlaybackController = value;

                // register new playback controller; raise all instances
                if (pcChangedEvent != null)
                {
                    pcChangedEvent(value);
                }
            }
        }

        /// <summary>
        /// Static event; subscribers hear about controllers set on any panel.
        /// </summary>
        public static event PlaybackControlChangedEvent PlaybackControlChanged
        {
            // Synchronized on a static accessor locks on the TLPanel type, so adding and removing
            // handlers from different threads are serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                pcChangedEvent += new PlaybackControlChangedEvent(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                pcChangedEvent -= new PlaybackControlChangedEvent(value);
            }
        }

        /// <summary>
        /// The getter orders the ends, so a selection dragged backwards from 14:00 to 13:00 is
        /// returned as 13:00 to 14:00.
        /// </summary>
        public ITimeInterval SelectedTimeRange
        {
            get
            {
                // TLArea may hold SelectionStart after SelectionEnd, depending on drag direction.
                if (tlArea.SelectionStart <= tlArea.SelectionEnd)
                {
                    return new TimeInterval64(getTime64(tlArea.SelectionStart), 
                        getTime64(tlArea.SelectionEnd));
                }
                else
                {
                    return new TimeInterval64(getTime64(tlArea.SelectionEnd),
                        getTime64(tlArea.SelectionStart));
                }
            }
            // The setter also orders the ends. Equal start and end take the else branch, which
            // gives the same zero-length selection.
            set
            {
                // Null clears the selection to zero length at the current time instead of leaving
                // it unchanged.
                if (value != null)
                {
                    if (value.Start.UTC < value.End.UTC)
                    {
                        tlArea.SelectionStart = value.Start.UTC;
                        tlArea.SelectionEnd = value.End.UTC;
                    }
                    else
                    {
                        tlArea.SelectionStart = value.End.UTC;
                        tlArea.SelectionEnd = value.Start.UTC;
                    }
                }
                else
                {
                    // DateTime.Now gives local time, while the other branches store UTC values.
                    tlArea.SelectionStart = DateTime.Now;
                    tlArea.SelectionEnd = tlArea.SelectionStart;
                }
            }
        }

        /// <summary>
        /// Reads and writes the camera area's selection; the timeline area is not touched here.
        /// </summary>
        public ILine SelectedLine
        {
            get
            {
                return cArea.SelectedLine;
            }
            set
            {
                // The value must be a TLLine or null; other ILine implementations make the cast
                // throw InvalidCastException.
                cArea.SelectedLine = (TLLine)value;
            }
        }

        /// <summary>
        /// Builds a new Time64Class on every call, so returned values share no state with each
        /// other.
        /// </summary>
        private Ixdalin.VideoSDK.MediaDatabase.Time64 getTime64(DateTime timeUTC)
        {
            Ixdalin.VideoSDK.MediaDatabase.Time64 time = new Time64Class();
            time.UTC = timeUTC;
            return time;
        }
        /// <summary>
        /// Answers TLDatabaseReader's request with this panel's controller, which is null until
        /// PlaybackControler is set.
        /// </summary>
        private PlaybackController TLDatabaseReader_PlaybackControlRequested()
        {
            return m_playbackController;
        }

        /// <summary>
        /// The getter reads tlArea only; the setter sets both children so they use the same mode.
        /// </summary>
        public bool CollapsedView
        {
            get
            {
                return tlArea.Collapsed;
            }
            set
            {
                tlArea.Collapsed = value;
                cArea.Collapsed = value;
            }
        }


        /// <summary>
        /// Stored in the shared appearance, where the timeline area reads it; the Invalidate makes
        /// the new filter visible.
        /// </summary>
        public MarkTypes Filter
        {
            get
            {
                return m_tlAppearance.Filter;
            }
            set
            {
                m_tlAppearance.Filter = value;
                tlArea.Invalidate();
            }
        }
		
		/// <summary>
		/// Sets/gets the filter value for the search results.
		/// </summary>
		public MarkTypes TimelineSearchFilter
		{
			// Like Filter, kept in the shared appearance, and the timeline area is repainted on
			// each set.
			get
			{
				return m_tlAppearance.TimelineSearchFilter;
			}
			set
			{
				m_tlAppearance.TimelineSearchFilter = value;
				tlArea.Invalidate();
			}
		}
		
		/// <summary>
        /// Displays the search progress bar/;
        /// there should be no selected time range
        /// </summary>
        /// <param name="type">mark types to search for</param>
        /// <param name="intern">true for intern search, false for external search</param>
		public void StartSearch(MarkTypes type, bool intern)
		{
            this.tlArea.SearchStart(type, intern);
		}
		
        /// <summary>
        /// Hide the search progress bar
        /// </summary>
		public void StopSearch()
		{
            this.tlArea.SearchStop();
		}
		
        /// <summary>
        /// Updates the Progress bar
        /// </summary>
        /// <param name="progress">progress bar value between 0 and 100</param>
        /// <param name="paintDirectionIsForward">true if searching forward, false when searching backwards</param>
		public void SetSearchProgress(int progress, bool paintDirectionIsForward)
		{
            // Out-of-range values are clamped before reaching TLArea: −5 becomes 0 and 150 becomes
            // 100.
            if (progress < 0)
            {
                this.tlArea.SearchProgress(0, paintDirectionIsForward);
                return;
            }

			if (progress > 100)
			{
                this.tlArea.SearchProgress(100, paintDirectionIsForward);
                return;
			}

            this.tlArea.SearchProgress(progress, paintDirectionIsForward);
        }

        /// <summary>
        /// Maps a zoom step to a visible time span and passes the span to the scale.
        /// </summary>
        public void SetZoom(ZoomSteps range)
        {
            TimeSpan diff;
            switch (range)
            {
                case ZoomSteps._1_min: // 1min
                    diff = new TimeSpan(0, 0, 1, 0, 0);
                    break;
                case ZoomSteps._15_min: // 15min
                    diff = new TimeSpan(0, 0, 15, 0, 0);
                    break;
                case ZoomSteps._1_h: // 1h
                    diff = new TimeSpan(0, 1, 0, 0, 0);
                    break;
                case ZoomSteps._12_h: // 12h
                    diff = new TimeSpan(0, 12, 0, 0, 0);
                    break;
                case ZoomSteps._1_d: // 1day
                    diff = new TimeSpan(1, 0, 0, 0, 0);
                    break;
                case ZoomSteps._7_d: // 7day
                    diff = new TimeSpan(7, 0, 0, 0, 0);
                    break;
                case ZoomSteps._31_d: // 31day
                    diff = new TimeSpan(31, 0, 0, 0, 0);
                    break;
                // An unlisted step gives a zero span, which the check below skips, so the current
                // zoom stays as it is.
                default:
                    diff = new TimeSpan(0, 0, 0, 0, 0);
                    break;
            }
            // Only a non-zero span reaches TimelineScale.Zoom.
            if (diff.TotalSeconds != 0)
                this.tlArea.TimelineScale.Zoom(diff);
        }

        public ITimeInterval Zoom
        {
            get
            {
                return new TimeInterval64(getTime64(tlArea.TimelineScale.Range.begin),
                    getTime64(tlArea.TimelineScale.Range.end));
            }
            // The value must not be null, since both branches read its members.
            set
            {
                // set up the minimum interval (currently of 30 secs)
                if (value.EndUTCMsec2000 - value.StartUTCMsec2000 < 30000)
                {
                    // calc the interval twice and in milliseconds
                    int stepHelp = (int)((30000 - (value.EndUTCMsec2000 - value.StartUTCMsec2000)) / 2);
                    // Example: a 10 s interval of 10000 ms gives stepHelp (30000 − 10000) / 2 =
                    // 10000. The start moves 10 s earlier and the end 10 s later, giving a 30 s
                    // window centred on the request.
                    this.tlArea.TimelineScale.Zoom(value.Start.UTC.AddMilliseconds(-1 * stepHelp),
                        value.End.UTC.AddMilliseconds(stepHelp));
                }
                // set up the range as specified by the user
                else
                {
                    this.tlArea.TimelineScale.Zoom(value.Start.UTC, value.End.UTC);
                }
            }
        }

        public void ZoomIn()
        {
            tlArea.TimelineScale.ZoomIn();
        }

        public void ZoomOut()
        {
            tlArea.TimelineScale.ZoomOut();
        }

        /// <summary>
        /// Hops to previous mark inside a selected line/track. There must be a selected line/track;
        /// else nothing happens here. Also there must be no time intervall selected.
        /// </summary>
        /// <param name="mark">Mark to hop to.</param>
        public void SeekPreviousMark(MarkTypes mark)
        {
            tlArea.SeekPreviousMark(mark);
        }

        /// <summary>
        /// Hops to next mark inside a selected line/track. There must be a selected line/track;
        /// else nothing happens here. Also there must be no time intervall selected.
        /// </summary>
        /// <param name="mark">Mark to hop to.</param>
        public void SeekNextMark(MarkTypes mark)
        {
            tlArea.SeekNextMark(mark);
        }

        /// <summary>
        /// The filter currently used to search plus/minus marks.
        /// </summary>
        public MarkTypes HopFilter
        {
            // Held by tlArea rather than in the shared appearance, unlike Filter and
            // TimelineSearchFilter.
            get
            {
                return tlArea.HopFilter;
            }
            set
            {
                tlArea.HopFilter = value;
            }
        }

        /// <summary>
        /// Synchronized on instance accessors locks on this panel while a handler is added or
        /// removed.
        /// </summary>
        public event SelectedTimeRangeHandler SelectedTimeRangeChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                selectedTimeRangeHandler += new SelectedTimeRangeHandler(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                selectedTimeRangeHandler -= new SelectedTimeRangeHandler(value);
            }
        }

        /// <summary>
        /// <code>Seek</code> is called if user has selected a frame by double-click in timeline.
        /// </summary>
        public event SeekPerformedHandler SeekPerformed
        {
            // Raised from tlArea_SeekPerformed with the Time64 that TLArea reported.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                seekPerformedHandler += new SeekPerformedHandler(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                seekPerformedHandler -= new SeekPerformedHandler(value);
            }
        }

        /// <summary>
        /// Raised only for right-button presses in the timeline area, with the point in panel
        /// coordinates.
        /// </summary>
        public event TimelineMouseHandler RightMouseDown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                timelineMouseHandler += new TimelineMouseHandler(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                timelineMouseHandler -= new TimelineMouseHandler(value);
            }
        }

        /// <summary>
        /// Gets or sets the pre-event offset in seconds.
        /// </summary>
        public int PreEventOffset
        {
            get
            {
                return m_preEventOffset;
            }
            // Also written, in milliseconds, to a static on TLMark, so the offset applies to all
            // panels. A negative value wraps to a very large ulong.
            set
            {
                // Example: 5 seconds stores 5 here and 5000 on TLMark.
                m_preEventOffset = value;
                TLMark.PreEventOffset = (ulong)value * 1000;
            }
        }

        #region Release user interface when maintance operations are pending (BVSPSDK-327)

        /// <summary>
        /// These methods hide Control.SuspendLayout and Control.ResumeLayout rather than override
        /// them, so they run only when called through a TLPanel reference. They suspend only the
        /// three children; the panel's own layout is left alone.
        /// </summary>
        public void SuspendLayout()
        {
            // suspend all children of the container
            // for the container itself control layout update manually!

            tlArea.SupendingLayout = true;
            // tlArea gets its SupendingLayout flag set before the standard suspend call.
            tlArea.SuspendLayout();

            splitter.SuspendLayout();
            cArea.SuspendLayout();
        }

        public void ResumeLayout()
        {
            // Resumes the children without forcing an immediate layout pass.
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Clears tlArea's flag first, then resumes each child with the same performLayout value.
        /// </summary>
        public void ResumeLayout(bool performLayout)
        {
            // resume all children without further update of the containers layout
            // for the container itself control layout update manually!

            // this will not howerver necessarily refresh the screen

            tlArea.SupendingLayout = false;
            tlArea.ResumeLayout(performLayout);

            splitter.ResumeLayout(performLayout);
            cArea.ResumeLayout(performLayout);
        }

        #endregion

        /// <summary>
        /// Shifts the x coordinate by the camera and splitter widths so MouseUp subscribers on the
        /// panel receive panel coordinates: with camera 120 and splitter 4, x 10 becomes 134.
        /// </summary>
        private void tlArea_MouseUp(object sender, MouseEventArgs e)
        {
            this.FireMouseUp(sender, new System.Windows.Forms.MouseEventArgs(e.Button, e.Clicks, (cArea.Width + splitter.Width) + e.X, e.Y, e.Delta));
        }

        /// <summary>
        /// The camera column sits at x 0, so its coordinates already match the panel's.
        /// </summary>
        private void cArea_MouseUp(object sender, MouseEventArgs e)
        {
            this.FireMouseUp(sender, new System.Windows.Forms.MouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta));
        }

        /// <summary>
        /// The splitter sits right of the camera column, so only the camera width is added.
        /// FireMouseUp calls base.OnMouseUp directly, so an OnMouseUp override in a subclass is not
        /// invoked for any forwarded release.
        /// </summary>
        private void splitter_MouseUpHelp(object sender, MouseEventArgs e)
        {
            this.FireMouseUp(sender, new System.Windows.Forms.MouseEventArgs(e.Button, e.Clicks, cArea.Width + e.X, e.Y, e.Delta));
        }

        // MOUSEUP FWD Region

        private void FireMouseUp(object sender, MouseEventArgs e)
        {
            // simply call FireMouseup of base class to fire inherited event
            base.OnMouseUp(e);
        }

        // MOUSEUP FWD REGION END
    }
}
