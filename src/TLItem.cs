/*
 * Draws one horizontal band of the timeline for a set of lines. Each track's database reader
 * supplies marks, and each line supplies its own marks; both are turned into byte arrays with one
 * entry per pixel column, then painted as filled rectangles, triangles and polygons. The
 * constructor subscribes to scale zoom and appearance size events and starts a search on every
 * track reader. That search runs through a one-shot System.Timers.Timer, so the readers are
 * started from a thread-pool thread and not from the caller. Paint sets the shared fields start,
 * end and xFactor, which insertCoordinates then reads while buildCoordinates refills every array.
 * Dispose must be called to unhook the static appearance event and to dispose the readers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.VideoSDK.Timeline.Controls;
using Ixdalin.VideoSDK.Timeline;
using System.Collections;
using System.Timers;

namespace Ixdalin.VideoSDK.Timeline
{
	internal class TLItem : IDisposable
	{
        /// <summary>
        /// Set by Dispose; InitSearch checks it, so a zoom event that still arrives afterwards
        /// starts no search on readers that were already disposed.
        /// </summary>
        private bool dipose  = false;

		/// <summary>
		/// Epoch for turning the visible range into milliseconds. Marks are read through their
		/// ...Msec2000 properties and compared against start and end computed from this value, so
		/// both must count from the same instant.
		/// </summary>
		private System.DateTime offset = new DateTime(2000,1,1,0,0,0,0);
        /// <summary>
        /// Top pixel row of this band inside tlArea. It is public and is not set in this class, so
        /// Rect and every Paint coordinate depend on the owner setting it.
        /// </summary>
        public int m_top;
        /// <summary>
        /// Total band height: the inner item height plus a margin above and below, recomputed in
        /// TLAppearance_TimelineItemDimensionChanged.
        /// </summary>
        public int m_height;
        /// <summary>
        /// Built on each access from the current tlArea.Width, so a resized area is picked up
        /// without any cached value.
        /// </summary>
        public Rectangle Rect { get { return new Rectangle(0,m_top,tlArea.Width,m_height); } }
        /// <summary>
        /// Repaints only this band's rows, not the whole area.
        /// </summary>
        public void Invalidate()
        {
            tlArea.Invalidate(Rect);
        }

        private ArrayList myControls = new ArrayList();

        public TLLineCollection lines;

        /*
         * left/right borders
         */
        private System.DateTime leftBorder      = DateTime.Now.ToUniversalTime().AddYears(-2);
        private System.DateTime leftBorderInit  = DateTime.Now.ToUniversalTime().AddYears(-2);
        private System.DateTime rightBorder     = DateTime.Now.ToUniversalTime().AddYears(2);
        private System.DateTime rightBorderInit = DateTime.Now.ToUniversalTime().AddYears(2);

        private ToolTip tooltip = new System.Windows.Forms.ToolTip();

        /// <summary>
        /// Visible window in milliseconds since the epoch above, recomputed at the start of every
        /// Paint and read by insertCoordinates.
        /// </summary>
        private ulong start;
        private ulong end;
        /// <summary>
        /// Milliseconds per pixel column. For example, a one-hour window over 600 pixels gives
        /// 3,600,000 / 600 = 6000 ms per column.
        /// </summary>
        private double xFactor;

        /// <summary>
        /// Reset and set by buildCoordinates; Paint draws the accentuation layer only when at least
        /// one accentuation mark was inserted during that build.
        /// </summary>
        private bool m_containsAccentuation                 = false;
        /// <summary>
        /// Per-pixel coverage arrays, each as long as tlArea.Width, where 1 means a mark of that
        /// kind touches the column. They are reallocated on every paint, so marks from an earlier
        /// range never persist.
        /// </summary>
        private byte[] bmAudioRecorded;
        private byte[] bmContact;
        private byte[] bmNone;
        private byte[] bmSystem;
        private byte[] bmVideoSignal;
        private byte[] bmVideoRecorded;
        private byte[] bmMotion;
        private byte[] bmRelay;
        private byte[] bmVideoLoss;
        private byte[] bmBookmarks;
        private byte[] bmClipmarks;
        private byte[] bmProtected;
        private byte[] bmOffline;
        private byte[] bmAccentuation;

        internal TLArea tlArea;


        public ILine FirstLine
        {
            get { return lines[0]; }
        }

        /// <summary>
        /// The height is computed before anything else so that Rect is valid when InitSearch reads
        /// Rect.Width as the search resolution.
        /// </summary>
        public TLItem(TLLineCollection lines, Ixdalin.VideoSDK.Timeline.TLArea tlArea)
		{
            this.lines    = lines;
            this.tlArea = tlArea;

            TLAppearance_TimelineItemDimensionChanged();

            this.tlArea.TimelineScale.RangeChanged         += new System.EventHandler(this.TimelineScale_RangeChanged);
            this.tlArea.TimelineScale.ZoomFactorChanged    += new Ixdalin.VideoSDK.Timeline.TLScale.ZoomFactorChangedEvent(this.TimelineScale_ZoomFactorChanged);
            // A static event holds a reference to this instance until Dispose removes the handler,
            // so an item that is never disposed stays reachable and keeps receiving size changes.
            TLAppearance.TimelineItemDimensionChanged      += new TLAppearance.TimelineItemDimensionChangedEvent(this.TLAppearance_TimelineItemDimensionChanged);
            // Starts the first search over the scale's range as it stands at construction.
            this.InitSearch(this.tlArea.TimelineScale.Range.begin, this.tlArea.TimelineScale.Range.end);
		}
        /// <summary>
        /// Returns the progress of all timelines
        /// </summary>
        /// <returns>the average progress</returns>
        public int Progress
        {
            // Integer mean over every track of every line. For example, readers at 100, 50 and 51
            // give 201 / 3 = 67 after truncation.
            get
            {
                int i = 0;
                int iCount = 0;
                for (int l = 0; l < this.lines.Count; ++l)
                {
                    for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                    {
                        // Each track is cast with as TLTrack, so a track of any other type yields
                        // null here.
                        i += (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.Progress;
                        ++iCount;
                    }
                }
                // Guards the division when there are no lines or no tracks.
                if (iCount == 0)
                    return 0;
                return i / iCount;
            }
        }

        /// <summary>
        /// Free ressources
        /// </summary>
        public virtual void Dispose()
        {
            // The flag is set before the handlers are removed, so an InitSearch call that still
            // gets through returns at once.
            this.dipose = true;
            // Removing a freshly created delegate works because delegate equality compares target
            // and method, not the delegate instance.
            this.tlArea.TimelineScale.RangeChanged   -= new System.EventHandler(this.TimelineScale_RangeChanged);
            this.tlArea.TimelineScale.ZoomFactorChanged -= new Ixdalin.VideoSDK.Timeline.TLScale.ZoomFactorChangedEvent(this.TimelineScale_ZoomFactorChanged);
            TLAppearance.TimelineItemDimensionChanged   -= new TLAppearance.TimelineItemDimensionChangedEvent(this.TLAppearance_TimelineItemDimensionChanged);

            // The item disposes the reader of every track, so the readers must not be used after
            // this item is gone.
            for (int l = 0; l < this.lines.Count; ++l)
                for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                    (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.Dispose();
        }

        /// <summary>
        /// Initialises the search
        /// </summary>
        private void InitSearch(System.DateTime start, System.DateTime end)
        {
            if (this.dipose) return;
            // searchinterval may be widened to take in the selection, while the hop interval
            // always stays exactly the visible range.
            TimeInterval searchinterval = new TimeInterval(start,end);
            TimeInterval searchintervalHopSearch = new TimeInterval(start,end);

            // A selection whose start equals its end counts as no selection. For example, range
            // 10:00–11:00 with selection 09:30–10:15 gives a search interval of 09:30–11:00, and
            // the hop interval stays at 10:00–11:00.
            if (this.tlArea.SelectionStart != this.tlArea.SelectionEnd)
            {
                if(this.tlArea.SelectionStart < start)
                {
                    searchinterval.begin=this.tlArea.SelectionStart;
                }
                if(this.tlArea.SelectionEnd > end)
                {
                    searchinterval.end=this.tlArea.SelectionEnd;
                }
            }

            // If any one track reader reports the hop interval as included and its own range has
            // the same length, the whole search is skipped for every track.
            for (int l = 0; l < this.lines.Count; ++l)
                for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                    if ((this.lines[l].Tracks[t] as TLTrack).DatabaseReader.rangeIncluded(searchintervalHopSearch))
                    {
                        TimeInterval readerRange = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.Range;
                        // The length check means that zooming into a shorter range inside the old
                        // one still searches, because the lengths differ, while an identical span
                        // already held is not searched again.
                        if (readerRange.Length.TotalSeconds == searchintervalHopSearch.Length.TotalSeconds)
                            return;
                    }

            // The width is captured now, so the search uses the band's pixel width at the time of
            // the request.
            StartSearchHelper searchHelper = new StartSearchHelper(this.lines, searchinterval, searchintervalHopSearch, this.Rect.Width);
            // A one-millisecond interval fires almost at once on a thread-pool thread; the handler
            // unsubscribes and disposes the timer so that the readers are started from that tick.
            searchHelper.Interval = 1;
            searchHelper.Elapsed += new System.Timers.ElapsedEventHandler(searchHelper_Elapsed);
            searchHelper.Start();
        }
        /// <summary>
        /// Carries the search arguments into the Elapsed handler, which receives only the sender.
        /// </summary>
        private class StartSearchHelper : System.Timers.Timer
        {
            public TLLineCollection m_lines;
            public TimeInterval m_searchInterval;
            public TimeInterval m_searchIntervalHopSearch;
            public int m_width;
            public StartSearchHelper(TLLineCollection lines, TimeInterval searchInterval, TimeInterval searchIntervalHopSearch, int width)
            {
                this.m_lines = lines;
                this.m_searchInterval = searchInterval;
                this.m_searchIntervalHopSearch = searchIntervalHopSearch;
                this.m_width = width;
            }
        }
        /// <summary>
        /// Runs on a timer thread, not the UI thread. It starts the timeline search on every track
        /// reader with the stored intervals and width, then disposes the timer.
        /// </summary>
        private void searchHelper_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StartSearchHelper searchHelper = (sender as StartSearchHelper);
            searchHelper.Elapsed -= new ElapsedEventHandler(searchHelper_Elapsed);
            for (int l = 0; l < searchHelper.m_lines.Count; ++l)
                for (int t = 0; t < searchHelper.m_lines[l].Tracks.Count; ++t)
                    (searchHelper.m_lines[l].Tracks[t] as TLTrack).DatabaseReader.StartTLSearch(searchHelper.m_searchInterval, searchHelper.m_searchIntervalHopSearch, searchHelper.m_width);
            searchHelper.Dispose();
        }

        private void TimelineScale_RangeChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// A new zoom factor is set
        /// </summary>
        /// <param name="start">range start</param>
        /// <param name="end">range end</param>
        private void TimelineScale_ZoomFactorChanged(DateTime start, DateTime end)
        {
            // Each zoom change searches again with the new visible range.
            this.InitSearch(start, end);
        }

        /// <summary>
        /// Starts a search for the specified event type. The range between selection start and selection end is used
        /// </summary>
        /// <param name="type">the MarkType to search for</param>
        public void SearchStart(MarkTypes type)
        {
            // Uses the current selection, converted to 64-bit times by tlArea, for every track. An
            // empty selection passes equal start and end.
            for (int l = 0; l < this.lines.Count; ++l)
                for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                    (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.startEventSearch(type, this.tlArea.getTime64(this.tlArea.SelectionStart), this.tlArea.getTime64(this.tlArea.SelectionEnd));
        }
        /// <summary>
        /// Stops the currently running search
        /// </summary>
        public void SearchStop()
        {
            for (int l = 0; l < this.lines.Count; ++l)
                for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                    (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.stopEventSearch();
        }

        private void UpdateContent()
        {
        }

        /// <summary>
        /// Called when the item should paint
        /// </summary>
        /// <param name="pe">paint event arguments</param>
        public virtual void Paint (PaintEventArgs pe)
        {
            // Example: a visible range of 10:00–10:10 is 600,000 ms; on a 600-pixel area xFactor
            // is 1000 ms per column. The cast to double keeps the fraction when the span does not
            // divide evenly.
            end = (ulong)(this.tlArea.Range.end - offset).TotalMilliseconds;
            start = (ulong)(this.tlArea.Range.begin - offset).TotalMilliseconds;
            xFactor = (double)(end - start) / this.tlArea.Width;

            // Rebuilds every coverage array from the readers' and lines' current marks, so each
            // paint reflects the latest search results.
            buildCoordinates();
            
            int searchPoint;
            int searchPointStart = 0;
            int searchPointEnd   = 0;

            Graphics g = pe.Graphics;
            // Fills the top margin strip and then the bottom margin strip with the area
            // background. The inner rows between them are skipped here, because the no-recording
            // fill below covers them.
            Rectangle r = this.Rect;
            r.Y = this.m_top;
            r.Height = this.tlArea.TLAppearanceProvider.TimelineItemMarginValue;
            g.FillRectangle(this.tlArea.TLAppearanceProvider.TimelineAreaBackGroudBrush,r);
            r.Y += r.Height;
            r.Height = this.tlArea.TLAppearanceProvider.TimelineItemHeightValue;
            r.Y += r.Height;
            r.Height = this.tlArea.TLAppearanceProvider.TimelineItemMarginValue;
            g.FillRectangle(this.tlArea.TLAppearanceProvider.TimelineAreaBackGroudBrush,r);            

            // draw no recording
            Rectangle rctNoRecording    = new Rectangle(0, this.m_top+this.tlArea.TLAppearanceProvider.TimelineItemMarginValue, this.tlArea.Width, this.tlArea.TLAppearanceProvider.TimelineItemHeightValue);
            // The inner band is first filled entirely with the no-recording brush. Every later
            // layer paints over it in order: recording, offline, alarms, bookmarks, clipmarks,
            // audio, protected, accentuation. Later layers therefore win where they overlap, and
            // any column without marks keeps this colour.
            g.FillRectangle(this.tlArea.TLAppearanceProvider.MarkBrushNoRecording,rctNoRecording);

            // Normal recording and offline are drawn without checking Filter; their arrays are
            // filled only if buildCoordinates inserted something.
            this.paintRect(g, this.bmVideoRecorded      , this.tlArea.TLAppearanceProvider.MarkBrushNormalRecording          );
            this.paintRect(g, this.bmOffline            , this.tlArea.TLAppearanceProvider.MarkBrushOffline                  );            

            #region alarm markers
            // Filter chooses which layers are drawn here, while TimelineSearchFilter in
            // buildCoordinates chooses which reader collections are read.
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
            {                    
                this.paintRect(g, this.bmMotion         , this.tlArea.TLAppearanceProvider.MarkBrushMotionRecording        );
            }
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
            {
                // Relay and contact columns share the input alarm brush, so they look the same.
                this.paintRect(g, this.bmRelay          , this.tlArea.TLAppearanceProvider.MarkBrushInputAlarmRecording     );
                this.paintRect(g, this.bmContact        , this.tlArea.TLAppearanceProvider.MarkBrushInputAlarmRecording     );
            }
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
            {
                this.paintRect(g, this.bmVideoLoss      , this.tlArea.TLAppearanceProvider.MarkBrushVideoLossRecording      );
            }
            #endregion

            #region bookmarks
            // Every nonzero column gets its own small triangle in the top margin, pointing down
            // with its tip at m_top+6 and its base six pixels wide at m_top. A run of neighbouring
            // columns therefore gives overlapping triangles.
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.Bookmark) == MarkTypes.Bookmark)
            {
                searchPointStart = 0;
                searchPointEnd   = 0;

                for (searchPoint = 0; searchPoint < this.bmBookmarks.Length; ++searchPoint)
                {
                    if (this.bmBookmarks[searchPoint] != 0)
                    {
                        int i = searchPoint;

                        Point p1 = new Point(i,this.m_top+6);
                        Point p2 = new Point(i-3,this.m_top+6-6);
                        Point p3 = new Point(i+3,this.m_top+6-6);
                        Point[] p4 = new Point[]{p1,p2,p3};

                        g.FillPolygon(this.tlArea.TLAppearanceProvider.MarkBrushBookmark ,p4);
                    }
                }
            }
            #endregion
            
            #region clipmarks
            // Each run of marked columns gets one bracket polygon at its first column and one at
            // its last. For example, run 100..104 gives brackets at 100 and 104.
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.Clipmark) == MarkTypes.Clipmark)
            {
                searchPointStart = 0;
                searchPointEnd   = 0;

                int iClipMarkLenth = this.bmClipmarks.Length;
                for (searchPoint = 0; searchPoint < iClipMarkLenth; ++searchPoint)
                {
                    if (this.bmClipmarks[searchPoint] != 0)
                    {
                        searchPointStart = searchPoint;
                        // Advances searchPoint to the first zero after the run. The outer loop's
                        // increment then steps past that zero column, which cannot start a run.
                        for (; searchPoint < iClipMarkLenth && this.bmClipmarks[searchPoint] != 0; ++searchPoint);
                        searchPointEnd = searchPoint - 1;

                        // A single-column run at 50 becomes 50..51, so the closing bracket sits
                        // one column right of the opening one instead of on top of it.
                        if (searchPointStart == searchPointEnd) searchPointEnd++;

                        // The opening bracket spans the full band height at column i and has a
                        // hook at the top reaching three pixels left.
                        int i = searchPointStart;
                        Point p1 = new Point(i,this.m_top);
                        Point p2 = new Point(i,this.m_top+this.m_height);
                        Point p3 = new Point(i-1,this.m_top+this.m_height-this.tlArea.TLAppearanceProvider.TimelineItemMarginValue-1);
                        Point p4 = new Point(i-1,this.m_top+6);
                        Point p5 = new Point(i-1-3,this.m_top);
                        Point[] p6 = new Point[]{p1,p2,p3,p4,p5};

                        g.FillPolygon(this.tlArea.TLAppearanceProvider.MarkBrushClipmark ,p6);
                        
                        // The closing bracket mirrors the opening one with its hook reaching
                        // right, but ends at the bottom of the inner band instead of covering the
                        // bottom margin.
                        i = searchPointEnd;
                        p1 = new Point(i,this.m_top);
                        p2 = new Point(i+3+1,this.m_top);
                        p3 = new Point(i+1,this.m_top+6-1);
                        p4 = new Point(i+1,this.m_top+this.m_height-this.tlArea.TLAppearanceProvider.TimelineItemMarginValue);
                        p5 = new Point(i,this.m_top+this.m_height-this.tlArea.TLAppearanceProvider.TimelineItemMarginValue);
                        p6 = new Point[]{p1,p2,p3,p4,p5};

                        g.FillPolygon(this.tlArea.TLAppearanceProvider.MarkBrushClipmark ,p6);
                    }
                }
            }
            #endregion

            #region audio
            // Audio is drawn as a strip two pixels high along the bottom of the inner band, one
            // rectangle per run of marked columns.
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.Audio) == MarkTypes.Audio)
            {
                searchPointStart = 0;
                searchPointEnd   = 0;
                
                int iMarkLen = this.bmAudioRecorded.Length;
                for (searchPoint = 0; searchPoint < iMarkLen; ++searchPoint)
                {
                    if (this.bmAudioRecorded[searchPoint] != 0)
                    {
                        searchPointStart = searchPoint;
                        for (; searchPoint < iMarkLen && this.bmAudioRecorded[searchPoint] != 0; ++searchPoint);
                        searchPointEnd = searchPoint - 1;

                        // The rectangle width is end minus start. A run 10..14 therefore gives
                        // width 4, covering 10..13, and a single column at 10 gives width 1.
                        if (searchPointStart == searchPointEnd) searchPointEnd = searchPointStart + 1;

                        Rectangle r3 = new Rectangle(searchPointStart,this.m_top+this.tlArea.TLAppearanceProvider.TimelineItemMarginValue+this.tlArea.TLAppearanceProvider.TimelineItemHeightValue-2,searchPointEnd - searchPointStart,2);
                        g.FillRectangle(this.tlArea.TLAppearanceProvider.MarkBrushAudio,r3);
                    }
                }
            }
            #endregion
            
            if ((this.tlArea.TLAppearanceProvider.Filter & MarkTypes.Protected) == MarkTypes.Protected)
            {
                this.paintRect(g, this.bmProtected      , this.tlArea.TLAppearanceProvider.MarkBrushProtected                );
            }
            
            // Accentuation paints columns equal to 0, which are the columns without accentuation.
            // The accentuated spans stay visible while the rest of the band is covered by this
            // brush.
            if (this.m_containsAccentuation && (this.tlArea.TLAppearanceProvider.Filter & MarkTypes.Accentuation) == MarkTypes.Accentuation)
            {
                this.paintRect(g, this.bmAccentuation   , this.tlArea.TLAppearanceProvider.MarkBrushAccentuation, 0          );
            }

        }
        
        /// <summary>
        /// The default value 1 paints the columns that are covered by marks.
        /// </summary>
        private void paintRect(Graphics g, byte[] bitmap, Brush brush)
        {
            paintRect(g, bitmap, brush, 1);
        }

        /// <summary>
        /// Paints one rectangle over the inner band for each run of columns equal to paintValue.
        /// Width is last minus first, so run 20..29 gives a width of 9, and a single column at 20
        /// is widened to width 1.
        /// </summary>
        private void paintRect(Graphics g, byte[] bitmap, Brush brush, int paintValue)
        {
            int searchPointStart = 0;
            int searchPointEnd   = 0;

            int iMarkLen = bitmap.Length;
            for (int searchPoint = 0; searchPoint < iMarkLen; ++searchPoint)
            {
                if (bitmap[searchPoint] == paintValue)
                {
                    searchPointStart = searchPoint;
                    for (; searchPoint < iMarkLen && bitmap[searchPoint] == paintValue; ++searchPoint);
                    searchPointEnd = searchPoint - 1;

                    if (searchPointStart == searchPointEnd) searchPointEnd = searchPointStart + 1;

                    Rectangle r3 = new Rectangle(searchPointStart, this.m_top+this.tlArea.TLAppearanceProvider.TimelineItemMarginValue, searchPointEnd - searchPointStart, this.tlArea.TLAppearanceProvider.TimelineItemHeightValue);
                    g.FillRectangle(brush,r3);
                }
            }
        }
        
        /// <summary>
        /// Fills the arrays in two passes. The first reads each track reader's collections, gated
        /// by TimelineSearchFilter. The second reads each line's own marks, gated by Filter, and
        /// then adds the hop buffer bookmarks.
        /// </summary>
        private void buildCoordinates()
        {
            // Reset first, so an accentuation mark from an earlier range does not turn the layer
            // on.
            m_containsAccentuation = false;

            // A zero-width area gives empty arrays, so nothing is inserted or painted.
            bmAudioRecorded     = new byte[tlArea.Width];
            bmContact           = new byte[tlArea.Width];
            bmNone              = new byte[tlArea.Width];
            bmSystem            = new byte[tlArea.Width];
            bmVideoSignal       = new byte[tlArea.Width];
            bmVideoRecorded     = new byte[tlArea.Width];
            bmMotion            = new byte[tlArea.Width];
            bmRelay             = new byte[tlArea.Width];
            bmVideoLoss         = new byte[tlArea.Width];
            bmBookmarks         = new byte[tlArea.Width];
            bmClipmarks         = new byte[tlArea.Width];
            bmProtected         = new byte[tlArea.Width];     
            bmOffline           = new byte[tlArea.Width];       
            bmAccentuation      = new byte[tlArea.Width];

            // Null lines or null track collections skip only this pass. The line-mark pass below
            // also checks for null lines, but not for null tracks.
            if(this.lines!=null)
            {
                for (int l = 0; l < this.lines.Count; ++l)
                {
                    if(this.lines[l].Tracks != null)
                    {
                        for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                        {
                            // The NormalRecording flag in TimelineSearchFilter controls four
                            // collections: video recorded, system, video signal and audio.
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksVideoRecorded;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmVideoRecorded, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
    
                            #region alarm markers
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksMotion;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmMotion, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
    
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.Protected) == MarkTypes.Protected)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksProtected;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmProtected, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
                                
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksRelay;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmRelay, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
                            
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksSystem;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmSystem, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
                            
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksVideoLoss;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmVideoLoss, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
    
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksVideoSignal;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmVideoSignal, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
    
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksAudioRecorded;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmAudioRecorded, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
    
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksContact;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmContact, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
                                
                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.NoRecording) == MarkTypes.NoRecording)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksNone;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmNone, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }

                            if ((this.tlArea.TLAppearanceProvider.TimelineSearchFilter & MarkTypes.Offline) == MarkTypes.Offline)
                            {
                                IMarkCollection coll = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.MarksOffline;
                                if (coll != null)
                                    for (int z = 0; z < coll.Count; ++z)
                                        insertCoordinates(bmOffline, coll[z].TimeInterval.StartUTCMsec2000, coll[z].TimeInterval.EndUTCMsec2000);
                            }
                            #endregion
                        }
                    }
                }
            }

            // The line-mark pass is gated by Filter, the same flags Paint uses, not by
            // TimelineSearchFilter.
            MarkTypes types = this.tlArea.TLAppearanceProvider.Filter;

            #region general alarm markers

            if(this.lines!=null)
            {
                for (int l = 0; l < this.lines.Count; ++l)
                {
                    IMarkCollection marks = this.lines[l].Marks;
                    if(marks!=null)
                    {
                        for (int z = 0; z < marks.Count; ++z)
                        {
                            IMark mark = marks[z];
                            if(mark!=null)
                            {
                                // The else-if chain puts each mark into at most one layer: the
                                // first of motion, input alarm, video loss, bookmark, clipmark,
                                // protected, offline, accentuation that its Type contains. If that
                                // first layer is filtered out, the mark is not drawn in any later
                                // layer either.
                                if ((mark.Type & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
                                {
                                    if ((types & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
                                        insertCoordinates(bmMotion, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                }
                                else
                                    if ((mark.Type & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
                                {
                                    if ((types & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
                                        insertCoordinates(bmRelay, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                }
                                else
                                    if ((mark.Type & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
                                {
                                    if ((types & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
                                        insertCoordinates(bmVideoLoss, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                }
                                else
                                    if ((mark.Type & MarkTypes.Bookmark) == MarkTypes.Bookmark)
                                {
                                    if ((types & MarkTypes.Bookmark) == MarkTypes.Bookmark)
                                    {
                                        // Sets the end of the mark's own interval to its start, so
                                        // the bookmark always maps to a single column.
                                        mark.TimeInterval.End.UTC = mark.TimeInterval.Start.UTC;
                                        insertCoordinates(bmBookmarks, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                    }
                                }
                                else
                                    if ((mark.Type & MarkTypes.Clipmark) == MarkTypes.Clipmark)
                                {
                                    if ((types & MarkTypes.Clipmark) == MarkTypes.Clipmark)
                                        insertCoordinates(bmClipmarks, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                }
                                else
                                    if ((mark.Type & MarkTypes.Protected) == MarkTypes.Protected)
                                {
                                    if ((types & MarkTypes.Protected) == MarkTypes.Protected)
                                        insertCoordinates(bmProtected, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                }
                                else
                                    if ((mark.Type & MarkTypes.Offline) == MarkTypes.Offline)
                                {
                                    if ((types & MarkTypes.Offline) == MarkTypes.Offline)
                                        insertCoordinates(bmOffline, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                }
                                else
                                    if ((mark.Type & MarkTypes.Accentuation) == MarkTypes.Accentuation)
                                {
                                    if ((types & MarkTypes.Accentuation) == MarkTypes.Accentuation)
                                    {
                                        insertCoordinates(bmAccentuation, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.EndUTCMsec2000);
                                        
                                        // Set only when an accentuation mark passes the filter,
                                        // which is what lets Paint draw the accentuation layer.
                                        m_containsAccentuation = true;
                                    }
                                }
                            }
                        }
                    }

                    #region Hop & Search Bookmarks
                    // Bookmarks found by each track reader's hop search are added as points at
                    // their start time, next to the line's own bookmarks.
                    if ((types & MarkTypes.Bookmark) == MarkTypes.Bookmark)
                    {
                        for (int t = 0; t < this.lines[l].Tracks.Count; ++t)
                        {
                            IMarkCollection hopMarks = (this.lines[l].Tracks[t] as TLTrack).DatabaseReader.HopBuffer;
                            for (int z = 0; z < hopMarks.Count; ++z)
                            {
                                IMark mark = hopMarks[z];
                                if ((mark.Type & MarkTypes.Bookmark) == MarkTypes.Bookmark)
                                {
                                    insertCoordinates(bmBookmarks, mark.TimeInterval.StartUTCMsec2000, mark.TimeInterval.StartUTCMsec2000);
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            #endregion

        }

        /// <summary>
        /// Maps a millisecond interval onto pixel columns and sets them to 1. Example with start 0
        /// and xFactor 1000: a mark from 5,000 to 12,500 gives x1 5 and x2 12 after truncation, so
        /// columns 5..12 are set. When xFactor is 0 (start equals end) nothing is inserted.
        /// </summary>
        private void insertCoordinates(byte[] array, ulong StartUTCMsec2000, ulong EndUTCMsec2000)
        {
            if(this.xFactor!=0)
            {
                // Marks that end before the visible window are dropped. This also keeps the
                // unsigned subtraction below from wrapping.
                if (this.start > EndUTCMsec2000)
                    return;

                int x2 = (int)((EndUTCMsec2000 - this.start) / this.xFactor);

                // A mark that starts before the window is clamped to column 0; the comparison
                // comes first because the unsigned subtraction would wrap.
                int x1 = this.start > StartUTCMsec2000 ? 0 : (int)((StartUTCMsec2000 - this.start) / this.xFactor);
                
                if (x1 < 0 && x2 >= 0)
                {
                    for(int i=0;i <= x2;i++)
                    {
                        if (i >= array.Length)
                            return;
                        array[i] = 1;
                    }
                    return;
                }
                else if (x1 >= 0 && x2 >= 0)
                {
                    // Fills x1 through x2 inclusive and skips columns past the array, so a mark
                    // running beyond the right edge fills up to the last column.
                    for (int i = x1; i <= x2; i++)
                    {
                        if(i<array.Length)
                            array[i] = 1;
                    }
                    return;
                }

            }
        }


        /// <summary>
        /// Example: item height 20 and margin 4 give a band height of 28. This only updates the
        /// field and does not invalidate the band.
        /// </summary>
        private void TLAppearance_TimelineItemDimensionChanged()
        {
            this.m_height       = this.tlArea.TLAppearanceProvider.TimelineItemHeightValue + 2 * this.tlArea.TLAppearanceProvider.TimelineItemMarginValue;
        }

    }
}
