/*
 * A control that draws the timeline rows under a time scale child, with a vertical scrollbar child
 * for rows that do not fit. It keeps one TLItem per line, driven by the line collection's events,
 * and repaints when the appearance, the scale range or the data changes. Data, mark and hop events
 * may come from other threads, so they are marshalled to the UI thread. Mouse input becomes a
 * selection, hover information and seek requests. The playback controller's time moves the scale's
 * position and hairline. The area also runs hop seeks over the selected line and shows search
 * progress. Painting and the refill of the shared TLAppearanceProvider take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.Timeline.Controls;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// The timeline area: the time scale across its top, one row (TLItem) per line below it, the
    /// vertical scrollbar for rows that do not fit, and the selection, hairline and search
    /// progress drawn over the rows.
    /// </summary>
    internal class TLArea : Control
    {
        /// <summary>
        /// Raised after a drag with the normalised start and end, only when the selection really
        /// changed.
        /// </summary>
        public delegate void SelectionChangedEvent(DateTime startTimeUTC, DateTime endTimeUTC);
        public event SelectionChangedEvent SelectionChanged;
        /// <summary>
        /// Raised on a double click in the rows and by a successful hop seek.
        /// </summary>
        public delegate void SeekPerformedEvent(Time64 seek);
        public event SeekPerformedEvent SeekPerformed;

        /// <summary>
        /// Height in pixels of the search progress bar along the bottom edge.
        /// </summary>
        private const int ProgressBarHeight = 5;
        /// <summary>
        /// Marks this many pixels left or right of the mouse count as under it.
        /// </summary>
        private const int HoverTolerance = 5;

        private TLLineCollection m_lines;
        private TLAppearance m_tlAppearance;
        private TLAppearanceProvider m_tlAppearanceProvider = new TLAppearanceProvider();
        /// <summary>
        /// Taken by the provider refill and by OnPaint, so a paint never reads brushes from a
        /// half-done refill.
        /// </summary>
        private object m_updateAppearanceLock = new object();
        private TLScale m_scale;
        private TLScrollBar m_scrollbar;
        private TLItemCollection m_items = new TLItemCollection();
        private TLCameraArea m_cameraArea;
        private bool m_collapsed;
        private bool m_suspendingLayout;
        /// <summary>
        /// The range used by the last paint. TimelineScale_Invalidated compares against it to skip
        /// repaints when the range has not moved.
        /// </summary>
        private TimeInterval m_paintedRange;

        private DateTime m_selectionStart;
        private DateTime m_selectionEnd;
        /// <summary>
        /// The selection as it stood when the left button went down; OnMouseUp compares against it
        /// to decide whether to raise SelectionChanged.
        /// </summary>
        private DateTime m_selectionStartBefore;
        private DateTime m_selectionEndBefore;
        private bool m_selecting;

        private ILine m_hoveredLine;
        /// <summary>
        /// Refreshed on every mouse press and move, so a MouseDown handler of the owner can read
        /// what lies under the cursor.
        /// </summary>
        private Time64 m_hoveredPosition;
        private MarkTypes m_hoveredMarks;
        private string m_hoveredMarkText;

        private PlaybackController m_playbackController;
        private MarkTypes m_hopFilter = MarkTypes.No;

        private bool m_searchVisible;
        /// <summary>
        /// True while the rows run the search themselves and the timer polls their progress. When
        /// false, the owner reports progress through SearchProgress.
        /// </summary>
        private bool m_searchIntern;
        private bool m_searchForward = true;
        private int m_searchProgress;
        private System.Windows.Forms.Timer m_searchTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Fills the provider before creating the scale and scrollbar, which receive the same
        /// appearance.
        /// </summary>
        public TLArea(TLLineCollection lines, TLAppearance appearance)
        {
            m_lines = lines;
            m_tlAppearance = appearance;
            UpdateAppearance(appearance);
            m_tlAppearance.AppearanceChanged += new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);

            // Double buffering and full user painting avoid flicker; ResizeRedraw repaints the
            // whole area on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true);
            // Start equal to end means an empty selection, which OnPaint does not draw.
            m_selectionStart = DateTime.UtcNow;
            m_selectionEnd = m_selectionStart;

            m_scale = new TLScale(this, appearance);
            m_scrollbar = new TLScrollBar(appearance);
            m_scrollbar.Visible = false;
            Controls.Add(m_scale);
            Controls.Add(m_scrollbar);

            m_scrollbar.ValueChanged += new EventHandler(TimelineScrollbar_ValueChanged);
            m_scale.RangeChanged += new EventHandler(TimelineScale_RangeChanged);
            m_scale.Scroll += new TLScale.ScrollEvent(TimelineScale_Scroll);
            m_scale.Invalidated += new InvalidateEventHandler(TimelineScale_Invalidated);
            m_lines.CollectionChanged += new TLLineCollection.CollectionChangedEvent(lines_CollectionChanged);
            // These events are static, so they keep this area alive until Dispose detaches them.
            // Their handler only posts a repaint to the UI thread.
            TLDatabaseReader.DataChanged += new TLDatabaseReader.DataChangedEvent(RepaintAsync);
            TLLine.MarkDataChanged += new TLLine.MarkDataChangedEvent(RepaintAsync);
            TLHopSearch.HopSearchFinished += new TLHopSearch.HopSearchFinishedEvent(RepaintAsync);

            // Polls row progress every 100 ms during an internal search.
            m_searchTimer.Interval = 100;
            m_searchTimer.Tick += new EventHandler(m_searchTimer_Tick);
        }

        /// <summary>
        /// Removing freshly made delegates works because delegates compare equal when target and
        /// method match.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_tlAppearance.AppearanceChanged -= new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);
                m_lines.CollectionChanged -= new TLLineCollection.CollectionChangedEvent(lines_CollectionChanged);
                TLDatabaseReader.DataChanged -= new TLDatabaseReader.DataChangedEvent(RepaintAsync);
                TLLine.MarkDataChanged -= new TLLine.MarkDataChangedEvent(RepaintAsync);
                TLHopSearch.HopSearchFinished -= new TLHopSearch.HopSearchFinishedEvent(RepaintAsync);
                // Goes through the setter, which detaches from the controller's PlaybackTime
                // event.
                PlaybackController = null;
                m_searchTimer.Stop();
                m_searchTimer.Dispose();
                for (int i = 0; i < m_items.Count; i++)
                {
                    m_items[i].Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region appearance

        /// <summary>
        /// Always refills from m_tlAppearance, the instance subscribed in the constructor.
        /// </summary>
        private void UpdateAppearance(TLAppearance appearance)
        {
            lock (m_updateAppearanceLock)
            {
                m_tlAppearanceProvider.UpdateApperance(m_tlAppearance);
            }
        }

        private void m_tlAppearance_AppearanceChanged(TLAppearance appearance)
        {
            // Refilled first, so the scrollbar and the repaint use the new row height.
            UpdateAppearance(appearance);
            UpdateScrollbar();
            Invalidate();
        }

        public TLAppearanceProvider TLAppearanceProvider
        {
            get { return m_tlAppearanceProvider; }
        }

        #endregion

        #region parts and state

        public TLScale TimelineScale
        {
            get { return m_scale; }
        }

        public TLScrollBar TimelineScrollbar
        {
            get { return m_scrollbar; }
        }

        public TLItemCollection Timelines
        {
            get { return m_items; }
        }

        public TLCameraArea CameraArea
        {
            get { return m_cameraArea; }
            set { m_cameraArea = value; }
        }

        /// <summary>
        /// The interval drawn now, which runs behind the scale's Range while it animates.
        /// </summary>
        public TimeInterval Range
        {
            get { return m_scale.ActualRange; }
        }

        public Time64 getTime64(DateTime timeUTC)
        {
            return Time.getTime64(timeUTC);
        }

        public bool Collapsed
        {
            get { return m_collapsed; }
            set
            {
                // Collapsing hides both the rows and the scrollbar; the background and search bar
                // are still painted.
                m_collapsed = value;
                UpdateScrollbar();
                Invalidate();
            }
        }

        /// <summary>
        /// While set, the area paints nothing; clearing it repaints.
        /// </summary>
        public bool SupendingLayout
        {
            get { return m_suspendingLayout; }
            set
            {
                // While set, OnPaint returns at once without even calling base.OnPaint.
                m_suspendingLayout = value;
                if (!value)
                {
                    Invalidate();
                }
            }
        }

        public DateTime SelectionStart
        {
            get { return m_selectionStart; }
            // Neither setter orders start and end or raises SelectionChanged; OnPaint draws either
            // order.
            set { m_selectionStart = value; Invalidate(); }
        }

        public DateTime SelectionEnd
        {
            get { return m_selectionEnd; }
            set { m_selectionEnd = value; Invalidate(); }
        }

        public ILine HoveredLine
        {
            get { return m_hoveredLine; }
        }

        public Time64 HoveredPosition
        {
            get { return m_hoveredPosition; }
        }

        public MarkTypes HoveredMarks
        {
            get { return m_hoveredMarks; }
        }

        public string HoveredMarkText
        {
            get { return m_hoveredMarkText; }
        }

        public MarkTypes HopFilter
        {
            get { return m_hopFilter; }
            set
            {
                m_hopFilter = value;
                // Also sets the static filter of TLHopSearch, which every area shares, so the last
                // value set by any area applies.
                TLHopSearch.HopFilter = value;
            }
        }

        #endregion

        #region rows

        private void lines_CollectionChanged(TLLineCollection.Action action, ILine line)
        {
            // Any action other than Add is treated as a removal.
            if (action == TLLineCollection.Action.Add)
            {
                // Each row gets its own one-line collection, so a row shows exactly one line.
                m_items.Add(new TLItem(new TLLineCollection(line), this));
                for (int t = 0; t < line.Tracks.Count; t++)
                {
                    (line.Tracks[t] as TLTrack).DatabaseReader.Line = line as TLLine;
                }
            }
            else
            {
                for (int i = 0; i < m_items.Count; i++)
                {
                    // Only the first row showing the line is removed and disposed.
                    if (m_items[i].FirstLine == line)
                    {
                        TLItem item = m_items[i];
                        m_items.RemoveAt(i);
                        item.Dispose();
                        break;
                    }
                }
            }
            UpdateScrollbar();
            Invalidate();
            // The camera area lists the same lines beside the rows, so it is repainted too.
            if (m_cameraArea != null)
            {
                m_cameraArea.Invalidate();
            }
        }

        private int RowHeight
        {
            // With the defaults, 16 + 2 × 2 = 20 pixels per row.
            get { return m_tlAppearanceProvider.TimelineItemHeightValue + 2 * m_tlAppearanceProvider.TimelineItemMarginValue; }
        }

        private int RowsTop
        {
            // Rows begin one pixel below the scale.
            get { return m_scale.Height + 1; }
        }

        /// <summary>
        /// The scrollbar's value is the first row shown; its range covers the rows that do not fit.
        /// </summary>
        private void UpdateScrollbar()
        {
            // Height 200, RowsTop 41 and RowHeight 20 give (200 - 41) / 20 = 7 visible rows. With
            // 10 rows, Maximum becomes 3. Math.Max(1, …) keeps at least one row even when the area
            // is shorter than a row.
            int visible = Math.Max(1, (Height - RowsTop) / RowHeight);
            m_scrollbar.LargeChange = visible;
            m_scrollbar.Maximum = Math.Max(0, m_items.Count - visible);
            // Shown only when some rows do not fit and the area is not collapsed.
            m_scrollbar.Visible = m_scrollbar.Maximum > 0 && !m_collapsed;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            m_scale.SetBounds(0, 0, Width, m_scale.Height);
            // The scrollbar sits at the right edge below the scale; its height is clamped to 0
            // when the area is shorter than the scale.
            m_scrollbar.SetBounds(Width - m_scrollbar.Width, m_scale.Height, m_scrollbar.Width, Math.Max(0, Height - m_scale.Height));
            UpdateScrollbar();
            base.OnLayout(levent);
        }

        private void LayoutItems()
        {
            for (int i = 0; i < m_items.Count; i++)
            {
                // Rows scrolled off the top get negative tops. With Value 2, row 0 sits two row
                // heights above RowsTop.
                m_items[i].m_top = RowsTop + (i - m_scrollbar.Value) * m_items[i].m_height;
            }
        }

        private TLItem ItemAt(int y)
        {
            if (m_collapsed || y < RowsTop)
            {
                return null;
            }
            // With Value 1 and RowHeight 20, y = RowsTop + 45 gives 1 + 45 / 20 = row 3. Null when
            // collapsed, above the rows or past the last row.
            int i = m_scrollbar.Value + (y - RowsTop) / RowHeight;
            return i < m_items.Count ? m_items[i] : null;
        }

        private void TimelineScrollbar_ValueChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        #endregion

        #region painting

        private void RepaintAsync()
        {
            try
            {
                // BeginInvoke needs a window handle, so nothing is posted before the handle exists
                // or after disposal.
                if (IsHandleCreated && !IsDisposed)
                {
                    // Posting Invalidate lets this run from any thread; the repaint happens later
                    // on the UI thread.
                    BeginInvoke(new MethodInvoker(Invalidate));
                }
            }
            catch (InvalidOperationException)
            {
                // the handle went away meanwhile
            }
        }

        private void TimelineScale_RangeChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        private void TimelineScale_Scroll(int x)
        {
            Invalidate();
        }

        /// <summary>
        /// The scale repaints on every animation step of its range; the rows follow.
        /// </summary>
        private void TimelineScale_Invalidated(object sender, InvalidateEventArgs e)
        {
            // Scale invalidations that leave the drawn range unchanged do not repaint the rows.
            if (m_paintedRange.begin != Range.begin || m_paintedRange.end != Range.end)
            {
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_suspendingLayout)
            {
                return;
            }
            lock (m_updateAppearanceLock)
            {
                Graphics g = e.Graphics;
                // Stored before drawing, so an animation step that arrives during the paint is
                // seen as a change.
                m_paintedRange = Range;
                g.FillRectangle(m_tlAppearanceProvider.TimelineAreaBackGroudBrush, ClientRectangle);
                if (!m_collapsed)
                {
                    LayoutItems();
                    // Starts at the first visible row and stops once a row's top passes the bottom
                    // edge.
                    for (int i = m_scrollbar.Value; i < m_items.Count && m_items[i].m_top < Height; i++)
                    {
                        m_items[i].Paint(e);
                    }
                    if (m_selectionStart != m_selectionEnd)
                    {
                        // Drawn from the earlier time to the later, because during a drag the end
                        // can lie before the start. Math.Max keeps the band at least one pixel
                        // wide.
                        int x1 = ToX(m_selectionStart < m_selectionEnd ? m_selectionStart : m_selectionEnd);
                        int x2 = ToX(m_selectionStart < m_selectionEnd ? m_selectionEnd : m_selectionStart);
                        g.FillRectangle(m_tlAppearanceProvider.SelectionBrush, x1, RowsTop, Math.Max(1, x2 - x1), Height - RowsTop);
                    }
                    // The hairline is drawn only when the scale holds a valid position inside the
                    // drawn range.
                    if (m_scale.m_positionValid && Range.Contains(m_scale.Position))
                    {
                        int x = ToX(m_scale.Position);
                        g.DrawLine(m_tlAppearanceProvider.HairlinePen, x, RowsTop, x, Height);
                    }
                }
                if (m_searchVisible)
                {
                    // The percentage is clamped to 0–100. Width 1000 at 37 % gives a 370-pixel
                    // bar, which grows from the right edge when the search runs backwards.
                    int width = Width * Math.Max(0, Math.Min(100, m_searchProgress)) / 100;
                    g.FillRectangle(m_tlAppearanceProvider.ProgressBrush, m_searchForward ? 0 : Width - width, Height - ProgressBarHeight, width, ProgressBarHeight);
                }
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Times outside the drawn range are kept one pixel outside the area.
        /// </summary>
        private int ToX(DateTime t)
        {
            if (t < Range.begin)
            {
                // Times before or after the range map just outside the area, so a selection
                // extending past an edge is drawn to that edge.
                return -1;
            }
            if (t > Range.end)
            {
                return Width + 1;
            }
            return m_scale.toX(t);
        }

        #endregion

        #region mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Hover is updated first, so the clicked row's line becomes the selected one.
            UpdateHover(e.X, e.Y);
            if (e.Button == MouseButtons.Left && e.Y >= RowsTop)
            {
                if (m_hoveredLine != null && m_cameraArea != null)
                {
                    m_cameraArea.SelectedLine = m_hoveredLine as TLLine;
                }
                // Only a left press below the scale starts a selection. The old selection is
                // saved, and the new one starts empty at the press time.
                m_selectionStartBefore = m_selectionStart;
                m_selectionEndBefore = m_selectionEnd;
                m_selecting = true;
                m_selectionStart = m_scale.toTime(e.X);
                m_selectionEnd = m_selectionStart;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            UpdateHover(e.X, e.Y);
            if (m_selecting)
            {
                // x is clamped to the area, so dragging past an edge stops the selection at the
                // edge of the drawn range.
                m_selectionEnd = m_scale.toTime(Math.Max(0, Math.Min(Width, e.X)));
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Ends a drag; SelectionChanged is raised when the selection differs from the one before
        /// the press (two empty selections count as equal).
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (m_selecting && e.Button == MouseButtons.Left)
            {
                m_selecting = false;
                m_selectionEnd = m_scale.toTime(Math.Max(0, Math.Min(Width, e.X)));
                // Swapped so start is never after end once the drag ends.
                if (m_selectionEnd < m_selectionStart)
                {
                    DateTime earlier = m_selectionEnd;
                    m_selectionEnd = m_selectionStart;
                    m_selectionStart = earlier;
                }
                Invalidate();
                bool wasEmpty = m_selectionStartBefore == m_selectionEndBefore;
                bool isEmpty = m_selectionStart == m_selectionEnd;
                // A click with no drag after an empty selection raises nothing. A click that
                // clears a non-empty selection raises the event with equal start and end.
                if (!(wasEmpty && isEmpty) && (m_selectionStart != m_selectionStartBefore || m_selectionEnd != m_selectionEndBefore) && SelectionChanged != null)
                {
                    SelectionChanged(m_selectionStart, m_selectionEnd);
                }
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // The presses of the double click have already reset the selection to an empty one at
            // this x. The position itself is not moved here; it follows when the playback
            // controller reports the new time.
            if (e.Button == MouseButtons.Left && e.Y >= RowsTop && SeekPerformed != null)
            {
                SeekPerformed(getTime64(m_scale.toTime(e.X)));
            }
            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// Keeps the row's line, the time, and the kinds and texts of the marks under the mouse:
        /// the line's own marks, its tracks' recordings and their hop buffer.
        /// </summary>
        private void UpdateHover(int x, int y)
        {
            m_hoveredPosition = getTime64(m_scale.toTime(x));
            m_hoveredMarks = MarkTypes.No;
            m_hoveredMarkText = null;
            TLItem item = ItemAt(y);
            m_hoveredLine = item == null ? null : item.FirstLine;
            if (m_hoveredLine == null)
            {
                return;
            }
            // Converts the ±HoverTolerance pixel window into milliseconds since 2000 for
            // comparison with mark intervals.
            ulong from = Time.getms2000(m_scale.toTime(x - HoverTolerance));
            ulong to = Time.getms2000(m_scale.toTime(x + HoverTolerance));
            // The line's own marks keep their own types.
            AddHovered(m_hoveredLine.Marks, MarkTypes.No, from, to);
            for (int t = 0; t < m_hoveredLine.Tracks.Count; t++)
            {
                TLDatabaseReader reader = (m_hoveredLine.Tracks[t] as TLTrack).DatabaseReader;
                AddHovered(reader.MarksVideoRecorded, MarkTypes.NormalRecording, from, to);
                AddHovered(reader.MarksMotion, MarkTypes.MotionRecording, from, to);
                // Contact and relay events both count as input alarms.
                AddHovered(reader.MarksContact, MarkTypes.InputAlarmRecording, from, to);
                AddHovered(reader.MarksRelay, MarkTypes.InputAlarmRecording, from, to);
                AddHovered(reader.MarksVideoLoss, MarkTypes.VideoLossRecording, from, to);
                AddHovered(reader.MarksAudioRecorded, MarkTypes.Audio, from, to);
                AddHovered(reader.MarksProtected, MarkTypes.Protected, from, to);
                AddHovered(reader.MarksOffline, MarkTypes.Offline, from, to);
                // Hop buffer marks carry their own types, as the line marks do.
                AddHovered(reader.HopBuffer, MarkTypes.No, from, to);
            }
        }

        /// <summary>
        /// type No takes each mark's own type.
        /// </summary>
        private void AddHovered(IMarkCollection marks, MarkTypes type, ulong from, ulong to)
        {
            // A null collection and null entries are skipped.
            for (int i = 0; marks != null && i < marks.Count; i++)
            {
                IMark mark = marks[i];
                // A mark counts when its interval overlaps [from, to]; touching either end is
                // enough.
                if (mark == null || mark.TimeInterval.StartUTCMsec2000 > to || mark.TimeInterval.EndUTCMsec2000 < from)
                {
                    continue;
                }
                m_hoveredMarks |= type == MarkTypes.No ? mark.Type : type;
                if (!String.IsNullOrEmpty(mark.Text))
                {
                    // Texts of several hovered marks are joined with line breaks, in the order
                    // visited.
                    m_hoveredMarkText = m_hoveredMarkText == null ? mark.Text : m_hoveredMarkText + "\n" + mark.Text;
                }
            }
        }

        #endregion

        #region playback

        public PlaybackController PlaybackController
        {
            set
            {
                // Detaching from the old controller before attaching prevents it from moving this
                // area's position later. Setting null only detaches.
                if (m_playbackController != null)
                {
                    m_playbackController.PlaybackTime -= new PlaybackTimeEventHandler(PlaybackController_PlaybackTime);
                }
                m_playbackController = value;
                if (value != null)
                {
                    value.PlaybackTime += new PlaybackTimeEventHandler(PlaybackController_PlaybackTime);
                }
            }
        }

        private void PlaybackController_PlaybackTime(Time64 CurrentPlaybackTime)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    // The controller may report from another thread, so the position is applied on
                    // the UI thread.
                    BeginInvoke(new PlaybackTimeEventHandler(SetPosition), CurrentPlaybackTime);
                }
            }
            catch (InvalidOperationException)
            {
                // the handle went away meanwhile
            }
        }

        private void SetPosition(Time64 position)
        {
            // Setting the scale position moves the hairline, which the repaint then draws.
            m_scale.Position = position.UTC;
            Invalidate();
        }

        #endregion

        #region search

        public void SearchStart(MarkTypes types, bool intern)
        {
            m_searchVisible = true;
            m_searchIntern = intern;
            m_searchForward = true;
            m_searchProgress = 0;
            // An internal search starts one search per row and polls their progress by timer;
            // otherwise only the bar is shown, driven by SearchProgress.
            if (intern)
            {
                for (int i = 0; i < m_items.Count; i++)
                {
                    m_items[i].SearchStart(types);
                }
                m_searchTimer.Start();
            }
            Invalidate();
        }

        public void SearchStop()
        {
            m_searchTimer.Stop();
            // Rows are stopped only if they were started by an internal search.
            if (m_searchIntern)
            {
                for (int i = 0; i < m_items.Count; i++)
                {
                    m_items[i].SearchStop();
                }
            }
            m_searchVisible = false;
            Invalidate();
        }

        public void SearchProgress(int percent, bool forward)
        {
            // Out-of-range values are clamped when painted, not here.
            m_searchProgress = percent;
            m_searchForward = forward;
            Invalidate();
        }

        /// <summary>
        /// The bar of an internal search shows the average progress of the rows until 100.
        /// </summary>
        private void m_searchTimer_Tick(object sender, EventArgs e)
        {
            int sum = 0;
            for (int i = 0; i < m_items.Count; i++)
            {
                sum += m_items[i].Progress;
            }
            // Integer average: rows at 100, 50 and 30 give 180 / 3 = 60. With no rows it counts as
            // done (100).
            m_searchProgress = m_items.Count == 0 ? 100 : sum / m_items.Count;
            if (m_searchProgress >= 100)
            {
                // Polling stops at 100, but the bar stays visible until SearchStop.
                m_searchTimer.Stop();
            }
            Invalidate();
        }

        #endregion

        #region hop

        public void SeekNextMark(MarkTypes types)
        {
            SeekMark(types, true);
        }

        public void SeekPreviousMark(MarkTypes types)
        {
            SeekMark(types, false);
        }

        /// <summary>
        /// Moves the position to the widened start of the nearest mark of the types after (next)
        /// or before it in the hop buffers of the selected line, and raises SeekPerformed.
        /// </summary>
        private void SeekMark(MarkTypes types, bool next)
        {
            TLLine line = m_cameraArea == null ? null : m_cameraArea.SelectedLine;
            // Hop seeking needs a selected line and no active selection.
            if (line == null || m_selectionStart != m_selectionEnd)
            {
                return;
            }
            ulong position = Time.getms2000(m_scale.Position);
            TLMark found = null;
            for (int t = 0; t < line.Tracks.Count; t++)
            {
                Dictionary<object, TLMarkCollection> sorted = (line.Tracks[t] as TLTrack).DatabaseReader.HopBufferSorted;
                if (sorted == null)
                {
                    continue;
                }
                foreach (KeyValuePair<object, TLMarkCollection> entry in sorted)
                {
                    // Each bucket's key is the mark type of its marks; buckets outside the
                    // requested types are skipped.
                    if ((((MarkTypes)entry.Key) & types) == MarkTypes.No)
                    {
                        continue;
                    }
                    for (int i = 0; i < entry.Value.Count; i++)
                    {
                        TLMark mark = entry.Value[i] as TLMark;
                        ulong start = mark.StartUTCMsec2000Offset;
                        // Next keeps the smallest start after the position, previous the largest
                        // before it. From position 1000 with starts 400, 900 and 1500, next finds
                        // 1500 and previous finds 900. A mark starting exactly at the position is
                        // skipped, so repeated hops keep moving.
                        if (next ? start > position && (found == null || start < found.StartUTCMsec2000Offset)
                                 : start < position && (found == null || start > found.StartUTCMsec2000Offset))
                        {
                            found = mark;
                        }
                    }
                }
            }
            if (found == null)
            {
                return;
            }
            DateTime time = Time.getTime(found.StartUTCMsec2000Offset);
            // The scale's position moves at once, so the hairline shows the jump before playback
            // reports back.
            m_scale.Position = time;
            Invalidate();
            if (SeekPerformed != null)
            {
                SeekPerformed(getTime64(time));
            }
        }

        #endregion
    }
}
