/*
 * Turns media database searches for the identifier in index into timeline marks. StartTLSearch
 * stops any running search and sets up ssTimeline: a time window three viewports wide, a
 * granularity from the pixel width, the identifier filter, and event-type filters chosen through
 * SearchAlarms. It then starts the search. ssTimeline_TimelineAvailable later decodes the returned
 * bit matrix into one TLMarkCollection per event type, swaps each into its field and raises the
 * static DataChanged. A separate event search session, ess, delivers single results that
 * eventSS_ResultAvailable appends to the assigned TLLine, and its progress is kept in essProgress.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.GCALib;
using System.Runtime.InteropServices;


namespace Ixdalin.VideoSDK.Timeline
{
    // DataChanged Event Handler wird aufgerufen wenn Timeline fertig ist
    // -> neu zeichnen

    internal partial class TLDatabaseReader : IDisposable
    {
        /// <summary>
        /// Static, so subscribers hear about results from every reader instance; it is raised once
        /// per timeline result, after all mark collections are replaced.
        /// </summary>
        public delegate void DataChangedEvent();
        public static event DataChangedEvent DataChanged;


        public delegate PlaybackController PlaybackControlRequestedEvent();
        public static event PlaybackControlRequestedEvent PlaybackControlRequested;

        #region member

        private IMediaDatabase mdb;
        /// <summary>
        /// Passed to AddIdentifierFilter on each StartTLSearch, so the timeline search returns data
        /// only for this identifier.
        /// </summary>
        private int index;
        /// <summary>
        /// Timeline search session; StopTLSearch and StartTLSearch check it for null. The
        /// SearchAlarms setter and AddAllTimelineEventFilterBesideAlarm use it unchecked, and here
        /// they are reached only from inside StartTLSearch's null check.
        /// </summary>
        private SearchSession ssTimeline;

        /// <summary>
        /// One collection per event type; ssTimeline_TimelineAvailable rebuilds each one whole from
        /// the latest timeline result and swaps in the new reference rather than editing the old
        /// collection.
        /// </summary>
        private TLMarkCollection marksVideoRecorded;
        private TLMarkCollection marksMotion;
        private TLMarkCollection marksAudioRecorded;

        // I/O alert
        private TLMarkCollection marksContact;
        private TLMarkCollection marksNone;
        private TLMarkCollection marksProtected;
        private TLMarkCollection marksRelay;
        private TLMarkCollection marksSystem;
        private TLMarkCollection marksVideoLoss;
        private TLMarkCollection marksVideoSignal;
        // M170139
        private TLMarkCollection marksOffline;

        /// <summary>
        /// m_range is the visible interval passed to the last StartTLSearch; minSearchRange is the
        /// inner 80% of the wider window actually searched, and rangeIncluded tests against it.
        /// </summary>
        private TimeInterval minSearchRange, m_range;

        /// <summary>
        /// Separate event search session whose single results become marks on line; essProgress
        /// mirrors its progress reports and is set to 100 by stopEventSearch.
        /// </summary>
        private ISearchSession ess;
        private int essProgress;

        /// <summary>
        /// Target of eventSS_ResultAvailable, which dereferences it directly, so it must be
        /// assigned through Line before event results arrive.
        /// </summary>
        TLLine line;

        /// <summary>
        /// Cleared when a timeline search starts and set only after that search's first result has
        /// been decoded and DataChanged raised.
        /// </summary>
        private bool m_firstResultReceived = false;

        /// <summary>
        /// Null when no hop search exists; HopBuffer and HopBufferSorted then return null, and the
        /// SearchAlarms setter skips forwarding to it.
        /// </summary>
        private TLHopSearch m_hopSearch = null;
        public TimeInterval Range
        {
            get 
            {
                return m_range;
            }
        }
        public TLHopSearch HopSearch
        {
            get
            {
                return m_hopSearch;
            }
        }
        public TLMarkCollection HopBuffer
        {
            get
            {
                if (m_hopSearch == null)
                {
                    return null;
                }
                else
                {
                    return m_hopSearch.HopBuffer;
                }
            }
        }
        public Dictionary<object, TLMarkCollection> HopBufferSorted
        {
            get
            {
                if (m_hopSearch == null)
                {
                    return null;
                }
                else
                {
                    return m_hopSearch.HopBufferSorted;
                }
            }
        }

        // for synchronized playback
        private DateTime m_curReplayPos;

        // for hop search
        private PlaybackController m_playbackController = null;

        #endregion
        #region properties

        public TLLine Line
        {
            set
            {
                line = value;
            }
        }

        public int Progress
        {
            get
            {
                return essProgress;
            }
        }

        /// <summary>
        /// Each getter locks the current collection object, which is the same object
        /// ssTimeline_TimelineAvailable locks before replacing the reference, and then returns that
        /// reference.
        /// </summary>
        public TLMarkCollection MarksVideoRecorded
        {
            get
            {
                lock (marksVideoRecorded) { return this.marksVideoRecorded; }
            }
        }

        public TLMarkCollection MarksMotion
        {
            get
            {
                lock (marksMotion) { return this.marksMotion; }
            }
        }
        public TLMarkCollection MarksAudioRecorded
        {
            get
            {
                lock (marksAudioRecorded) { return this.marksAudioRecorded; }
            }
        }

        public TLMarkCollection MarksContact
        {
            get
            {
                lock (marksContact) { return this.marksContact; }
            }
        }

        public TLMarkCollection MarksNone
        {
            get
            {
                lock (marksNone) { return this.marksNone; }
            }
        }

        public TLMarkCollection MarksProtected
        {
            get
            {
                lock (marksProtected) { return this.marksProtected; }
            }
        }

        public TLMarkCollection MarksRelay
        {
            get
            {
                lock (marksRelay) { return this.marksRelay; }
            }
        }

        public TLMarkCollection MarksSystem
        {
            get
            {
                lock (marksSystem) { return this.marksSystem; }
            }
        }

        public TLMarkCollection MarksVideoLoss
        {
            get
            {
                lock (marksVideoLoss) { return this.marksVideoLoss; }
            }
        }

        public TLMarkCollection MarksVideoSignal
        {
            get
            {
                lock (marksVideoSignal) { return this.marksVideoSignal; }
            }
        }

        public TLMarkCollection MarksOffline
        {
            get
            {
                lock (marksOffline) { return this.marksOffline; }
            }
        }

        #endregion
        #region methods

        /*
         * Calculates the parameter "Granularity", to be used with the Timeline Search
         * 
         * Time interval of viewport divided by number of pixels of the viewport
         */
        private int Granularity(TimeInterval interval, int timelineWidth)
        {
            // Seconds per pixel minus 0.5, truncated toward zero. For example, 3600 s over 300 px
            // gives 11.5, so 11, and 600 s over 300 px gives 1.5, so 1.
            double granularity = interval.Length.TotalSeconds / timelineWidth - 0.5d;
            // Any result that truncates to 0 is raised to 1 second; for example, 100 s over 400 px
            // gives -0.25, which truncates to 0.
            if ((int)granularity == 0)
            {
                granularity = 1d;
            }
            return (int)granularity;
        }

        public bool rangeIncluded(TimeInterval range)
        {
            // True when the given range lies inside the inner band of the last search window, as
            // decided by TimeInterval.Includes.
            return minSearchRange.Includes(range);
        }

        public void StopTLSearch()
        {
            if (ssTimeline != null)
            {
                // Stop failures are logged and swallowed, so StartTLSearch still goes on to
                // reconfigure the session.
                try
                {
                    ssTimeline.Stop();
                }
                catch (Exception e)
                {
                    Logger.LogMessage("TLDatabaseReader", "StopTLSearch", e.Message, e.ToString());
                }
            }
        }

        public void StartTLSearch(TimeInterval interval, TimeInterval hopSearch, int timelineWidth)
        {
            // Stored before the null check, so Range reports the requested interval even when no
            // session exists.
            m_range = interval;

            // The running search is stopped before its window and filters are changed.
            StopTLSearch();

            if (ssTimeline != null)
            {
                try
                {
                    Time64 startTime = new Time64Class();
                    // The window starts one viewport length before the visible start and ends one
                    // length after the visible end, so the search covers three viewports.
                    startTime.UTC = interval.begin.AddSeconds((-1.0d) * interval.Length.TotalSeconds);
                    ssTimeline.StartTimeFilter = startTime;

                    Time64 endTime = new Time64Class();
                    endTime.UTC = interval.end.AddSeconds(interval.Length.TotalSeconds);
                    ssTimeline.EndTimeFilter = endTime;

                    // Trims 10% of the full window from each side. A 10:00-11:00 viewport gives a
                    // 09:00-12:00 window, 18 minutes per side, so minSearchRange is 09:18-11:42.
                    double minSearchRangeWidth = (endTime.UTC - startTime.UTC).TotalSeconds * 0.1d;
                    minSearchRange = new TimeInterval(startTime.UTC.AddSeconds(minSearchRangeWidth), endTime.UTC.AddSeconds((-1.0d) * minSearchRangeWidth));
                    
                    ssTimeline.TimelineGranularity = Granularity(interval, timelineWidth);                    

                    ssTimeline.AddIdentifierFilter(index);

                    // Alarm filters are chosen only when the whole window is at most 3 hours,
                    // which means a visible interval of at most 1 hour.
                    if ((endTime.UTC - startTime.UTC).TotalHours <= 3d)
                    {
                        SearchAlarms = true;
                    }
                    else
                    {
                        SearchAlarms = false;
                    }

                    // Reset here so the flag turns true only once this new search has delivered a
                    // result.
                    m_firstResultReceived = false;

                    ssTimeline.Start(5000);
                }
                catch (Exception e)
                {
                    Logger.LogMessage("TLDatabaseReader", "StartTLSearch", e.Message, e.ToString());
                }
            }
        }

        private bool m_searchAlarms = false;
        private bool SearchAlarms
        {
            get
            {
                return m_searchAlarms;
            }
            set
            {

                // Forwarded to the hop search on every assignment, even when the value is
                // unchanged.
                if (m_hopSearch != null)
                {
                    m_hopSearch.SearchAlarms = value;
                }

                // Filters are touched only when the mode changes, so repeated searches in the same
                // mode keep their current filter set.
                if (value != m_searchAlarms)
                {
                    m_searchAlarms = value;
                    // Alarm mode adds motion, video loss and contact filters on top of the filters
                    // already set, without clearing them first.
                    if (value)
                    {
                        // M161277, M161277a
                        {
                            // Each type is added in its own try so one rejected type does not stop
                            // the rest; PrintMessage has an empty body, so the failure text is
                            // dropped.
                            try
                            {
                                ssTimeline.AddEventFilter(EventTypeEnum.eteMotion);
                            }
                            catch (Exception ex)
                            {
                                PrintMessage(ex.ToString() + ": EventTypeEnum.eteMotion");
                            }
                        }
                        {
                            try
                            {
                                ssTimeline.AddEventFilter(EventTypeEnum.eteVideoLoss);
                            }
                            catch (Exception ex)
                            {
                                PrintMessage(ex.ToString() + ": EventTypeEnum.eteVideoLoss");
                            }
                        }
                        {
                            try
                            {
                                ssTimeline.AddEventFilter(EventTypeEnum.eteContact);
                            }
                            catch (Exception ex)
                            {
                                PrintMessage(ex.ToString() + ": EventTypeEnum.eteContact");
                            }
                        }
                    }
                    else
                    {
                        // Leaving alarm mode clears every filter, then re-adds all the non-alarm
                        // types.
                        ssTimeline.ClearEventFilter();
                        this.AddAllTimelineEventFilterBesideAlarm();
                    }
                }
            }
        }
        // M161277, M161277a
        private void AddAllTimelineEventFilterBesideAlarm()
        {
            // Adds the eight timeline types other than motion, video loss and contact, each
            // guarded separately in the same way as the alarm filters.
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteAudioRecorded);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteAudioRecorded");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteNone);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteNone");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteProtected);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteProtected");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteRelay);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteRelay");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteSystem);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteSystem");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteVideoRecorded);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteVideoRecorded");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteVideoSignal);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteVideoSignal");
            }
            try
            {
                ssTimeline.AddEventFilter(EventTypeEnum.eteOffline);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.ToString() + ": EventTypeEnum.eteOffline");
            }
        }
        /// <summary>
        /// Receives the filter error texts built above; its body is empty.
        /// </summary>
        private void PrintMessage(string message)
        {
        }
        /*
         * Timeline search result received.
         * Copies the caught result into the mark collections and raises DataChanged.
         */
        private void ssTimeline_TimelineAvailable(SearchTypeEnum Type, VideoSDK.MediaDatabase.Timeline Result, SearchSession SearchSession)
        {
            // The raw data holds one block of bytes per column (time slot), with one bit per row
            // (event type), packed eight to a byte.
            int resColCount = Result.ColCount;
            int resRowCount = Result.RowCount;
            // Bytes per column, rounded up. For example, 11 rows give 1 + 1 = 2 bytes, so 300
            // columns need 600 bytes in total.
            int resultsRowBytes = (resRowCount / 8) + ((resRowCount % 8 > 0) ? 1 : 0);
            int byteCount = resultsRowBytes * resColCount;

            byte[] array = new byte[byteCount];
            // GetRawData writes into unmanaged memory; that memory is copied into the managed
            // array and freed before any decoding starts.
            IntPtr impointerReturn = Marshal.AllocHGlobal(byteCount);
            Result.GetRawData(impointerReturn, byteCount);
            Marshal.Copy(impointerReturn, array, 0, byteCount);
            Marshal.FreeHGlobal(impointerReturn);

            DateTime resEndTime = Result.EndTime.UTC;
            DateTime resStartTime = Result.StartTime.UTC;

            // get all timeline data and save it to the platform's list
            TLMarkCollection marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteVideoRecorded);
            // Every type is decoded separately from the same buffer, and each field reference is
            // replaced under a lock on the collection it held before.
            lock (marksVideoRecorded) { marksVideoRecorded = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteMotion);
            lock (marksMotion) { marksMotion = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteAudioRecorded);
            lock (marksAudioRecorded) { marksAudioRecorded = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteContact);
            lock (marksContact) { marksContact = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteNone);
            lock (marksNone) { marksNone = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteProtected);
            lock (marksProtected) { marksProtected = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteRelay);
            lock (marksRelay) { marksRelay = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteSystem);
            lock (marksSystem) { marksSystem = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteVideoLoss);
            lock (marksVideoLoss) { marksVideoLoss = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteVideoSignal);
            lock (marksVideoSignal) { marksVideoSignal = marks; }
            marks = getTimelineData(Result, resStartTime, resEndTime, resColCount, resRowCount, array, EventTypeEnum.eteOffline);
            lock (marksOffline) { marksOffline = marks; }

            // Raised only after all eleven collections have been replaced.
            if (DataChanged != null)
            {
                DataChanged();
            }

            m_firstResultReceived = true;
        }

        /*
         * get exactly one TLMarkCollection with one type of TLMark out of the Timeline result
         */
        private TLMarkCollection getTimelineData(VideoSDK.MediaDatabase.Timeline Result, DateTime resStartTime, DateTime resEndTime, int resColCount, int resRowCount, byte[] array, EventTypeEnum type)
        {
            // Seconds covered by one column; for example, a 3-hour result over 300 columns gives
            // 36 s per column.
            double resColLength = (resEndTime - resStartTime).TotalSeconds / resColCount;

            TLMarkCollection marks = new TLMarkCollection();

            DateTime sectionStart = new DateTime(2000, 1, 1), sectionEnd = new DateTime(2000, 1, 1);
            bool bitValue = false;

            int bufferIndex = 0, bit = 0, valueMask = 0;

            bool section = false;


            TimelineRowInfo rowInfo;
            int resultsRowBytes = (resRowCount / 8) + ((resRowCount % 8 > 0) ? 1 : 0);

            bool wasnot = true;

            // find the row containig the given type
            int rowNumber;
            // Row numbers are 1-based in get_TimelineInfo; on a match the counter is decremented
            // to the 0-based bit position used in the buffer.
            for (rowNumber = 1; rowNumber <= resRowCount; rowNumber++)
            {
                rowInfo = Result.get_TimelineInfo(rowNumber);
                if (rowInfo.EventType == type)
                {
                    rowNumber--;
                    wasnot = false;
                    break;
                }
            }
            // An event type with no row in the result yields an empty collection, not null.
            if (wasnot)
            {
                return marks;
            }

            // set some variables
            int rowStart = rowNumber / 8;
            section = false;

            // for all columns
            for (int colInd = 0; colInd < resColCount; colInd++)
            {

                // calculate values for fetching the right bit out of the byte array
                bufferIndex = (colInd * resultsRowBytes) + rowStart;
                // Worked example: 1-based row 11 becomes 0-based 10, which is byte 1 of each
                // column at bit 2, mask 4. For column 5, with 2 bytes per column, the byte index
                // is 5*2+1 = 11.
                bit = rowNumber % 8;
                valueMask = 1 << bit;
                bitValue = ((array[bufferIndex] & valueMask) != 0);

                // create TLMarks or not ..
                if (bitValue)
                {
                    // A run of set bits becomes one mark, running from the start of its first
                    // column to the start of the first clear column after it.
                    if (!section)
                    {
                        section = true;
                        sectionStart = resStartTime.AddSeconds(colInd * resColLength);
                    }
                }
                else
                {
                    if (section)
                    {
                        section = false;
                        sectionEnd = resStartTime.AddSeconds(colInd * resColLength);
                        // Every mark gets MarkTypes.NormalRecording; the event type only selects
                        // which row is read.
                        marks.Add(new TLMark(MarkTypes.NormalRecording, new TimeInterval64(sectionStart, sectionEnd)));
                    }
                }
            }

            // A run still open at the last column is closed at the result's end time rather than
            // at a column boundary.
            if (section)
            {
                section = false;
                marks.Add(new TLMark(MarkTypes.NormalRecording, new TimeInterval64(sectionStart, resEndTime)));
            }

            return marks;
        }

        public void stopEventSearch()
        {
            try
            {
                if (ess != null)
                {
                    ess.Stop();
                }
                // Set to 100 even when no session exists, but if Stop throws, this assignment is
                // skipped.
                essProgress = 100;
            }
            catch (Exception e)
            {
                Logger.LogMessage("TLDatabaseReader", "stopEventSearch", e.Message, e.ToString());
            }

        }

        private void eventSS_ResultAvailable(SearchTypeEnum Type, SearchResult Result, SearchSession SearchSession)
        {
            // Only single-search results from the current ess are used; results from any other
            // session are ignored.
            if (SearchSession == ess && Type == SearchTypeEnum.SINGLE_SEARCH)
            {
                // Mapping of event types to mark types: contact and relay become
                // InputAlarmRecording; video signal, system and video loss become
                // VideoLossRecording; motion becomes MotionRecording; recorded video becomes
                // NormalRecording; audio becomes Audio; protected becomes Protected. Any other
                // type adds no mark.
                if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteContact)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.InputAlarmRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteRelay)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.InputAlarmRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteVideoSignal)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.VideoLossRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteMotion)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.MotionRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteSystem)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.VideoLossRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteVideoRecorded)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.NormalRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteAudioRecorded)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.Audio, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteVideoLoss)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.VideoLossRecording, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
                else if (Result.EventType == VideoSDK.MediaDatabase.EventTypeEnum.eteProtected)
                {
                    this.line.Marks.Add(new TLMark(MarkTypes.Protected, new TimeInterval64(Result.StartTime, Result.EndTime)));
                }
            }
        }

        private void eventSS_Progress(int Progress, SearchSession SearchSession)
        {
            // Progress reports from other sessions are ignored.
            if (SearchSession == ess)
            {
                essProgress = Progress;
            }
        }

        /// <summary>
        /// Called, when the playbackcontrol of the application provides new playback time information.
        /// </summary>
        /// <param name="CurrentPlaybackTime"></param>
        void PlaybackController_PlaybackTime(Ixdalin.VideoSDK.MediaDatabase.Time64 CurrentPlaybackTime)
        {
            // Only the UTC instant is kept.
            this.m_curReplayPos = CurrentPlaybackTime.UTC;
        }
        #endregion
    }
}
