/*
 * Keeps a buffer of timeline marks around the current playback position by running media-database
 * searches and republishing their results. Playback time arrives through the PlaybackController
 * handler or the Position setter, which uses distance, age and the known mark range to decide
 * whether DoHopSearch starts a new slice search. Result callbacks from the forward, backward and
 * required sessions turn each hit into a TLMark and collect it in the New buffers. When both
 * required sessions reach 100 percent, those buffers replace HopBuffer and HopBufferSorted, the
 * slice is marked finished, and HopSearchFinished is raised. Position starts no new search while a
 * slice is unfinished.
 */
using System;
using System.Collections.Generic;

using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
    partial class TLHopSearch : IDisposable
    {
        static long s_minuteTick = TimeSpan.TicksPerMinute;
        static int s_numEvents = 75;//колиество маркеров для поиска на таймлайне

        public delegate void HopSearchFinishedEvent();
        public static event HopSearchFinishedEvent HopSearchFinished;
        /// <summary>
        /// Playback position, in DateTime ticks, at which the last search was started; m_lastSearch
        /// holds the wall-clock time of that same start.
        /// </summary>
        private long m_posmTickLastSearch = 0; // DateTime.Ticks

        /// <summary>
        /// Published results: HopBuffer holds every mark of the last finished slice, and
        /// HopBufferSorted holds the same marks grouped by MarkTypes.
        /// </summary>
        TLMarkCollection m_hopBuffer;
        Dictionary<object, TLMarkCollection> m_hopBufferSorted;

        /// <summary>
        /// Filled by AddResult while a slice runs, then swapped into the published buffers by
        /// SliceSearch_ProgressRequired.
        /// </summary>
        TLMarkCollection m_hopBufferNew;
        Dictionary<object, TLMarkCollection> m_hopBufferSortedNew;

        static PlaybackController s_playbackController = null;

        IMediaDatabase m_mdb;
        int m_trackIndex;

        /// <summary>
        /// Each session has its own LockHelper, which the result handlers lock on, use to gate
        /// results while Running, and use to count them.
        /// </summary>
        ISearchSession2 m_ssForward;
        LockHelper m_lhForward;

        ISearchSession2 m_ssBackward;
        LockHelper m_lhBackward;

        ISearchSession2 m_ssForwardRequired;
        LockHelper m_lhForwardRequired;

        ISearchSession2 m_ssBackwardRequired;
        LockHelper m_lhBackwardRequired;
       

        /// <summary>
        /// Set to true under m_ssTimeSliceLock once both required sessions finish; while false,
        /// Position stores the new position but starts no search.
        /// </summary>
        bool m_ssTimeSliceFinished;
        LockHelper m_ssTimeSliceLock;

        DateTime m_minTime;
        DateTime m_minTimeInit;

        DateTime m_maxTime;
        DateTime m_maxTimeInit;


        DateTime m_curReplayPos;
        /// <summary>
        /// Bounds of the known mark range that Position tests against; UpdateRange widens them as
        /// results arrive, and HopBufferSorted may reset them when a slice is published.
        /// </summary>
        TLMark m_lastEvent, m_firstEvent;

        bool m_searchAlarms = false;

        static MarkTypes s_hopFilter = MarkTypes.No;
        /// <summary>
        /// While set, Position skips both the 30-second distance test and the one-minute age test,
        /// so the next position starts a search.
        /// </summary>
        bool m_ssTimeSliceUpdateFilters;

        static int count = 0;

        public static MarkTypes HopFilter { set { s_hopFilter = value; } }

        /// <summary>
        /// устанавливает типы событий в настоящее время отображаемых и доступен для поиска
        /// если параметр searchAlarms = true, то в текущем времени отображения есть события тревог
        /// </summary>
        public bool SearchAlarms
        {
            set
            {
                if (m_searchAlarms != value)
                {
                    m_searchAlarms = value;
                    m_ssTimeSliceUpdateFilters = true;
                    // Re-assigning the current position lets Position restart the search with the
                    // new filters. If a slice is still running, Position returns early and the
                    // pending flag makes the first position after it finishes search.
                    Position = m_posUtc;
                }
            }
        }
        public static PlaybackController PlaybackController
        {
            set
            {
                if (s_playbackController != null)
                {
                    // The handler is removed from the old controller first, so that controller
                    // stops delivering playback times once replaced; null detaches without
                    // attaching anything.
                    s_playbackController.PlaybackTime -= new PlaybackTimeEventHandler(s_playbackController_PlaybackTimeAll);
                }
                s_playbackController = value;
                if (value != null)
                {
                    value.PlaybackTime += new PlaybackTimeEventHandler(s_playbackController_PlaybackTimeAll);
                }
            }
        }

        private DateTime m_posUtc;
        private ulong m_posMSec2000Utc;

        /// <summary>
        /// Устанавливает настоящее время проигрывания
        /// </summary>
        public DateTime Position
        {
            set 
            {
                m_posUtc = value;
                // Kept in the same millisecond form as the marks' Msec2000 offsets it is compared
                // with below.
                m_posMSec2000Utc = Time.getms2000(value);

                if (m_ssTimeSliceFinished == false) return;

                long posmTickDiff = 0;
                if (m_posmTickLastSearch > value.Ticks)
                    posmTickDiff = m_posmTickLastSearch - value.Ticks;
                else
                    posmTickDiff = value.Ticks - m_posmTickLastSearch;
                // 300,000,000 ticks is 30 seconds; a move closer than that to the last searched
                // position starts a new search only while a filter change is pending.
                if (posmTickDiff < 300000000 && !m_ssTimeSliceUpdateFilters) return;
   
                // The position counts as inside the known range if it lies after the first mark's
                // start and before the last mark's end, with either test waived when that
                // direction's search returned no results. For example, with a first start of 1000,
                // a last end of 9000 and a position of 5000, the check passes, and a search less
                // than a minute old is not repeated. Outside the range, or with no marks yet, the
                // search runs regardless of age.
                if (m_firstEvent != null &&
                    (m_firstEvent.StartUTCMsec2000Offset < m_posMSec2000Utc || m_lhBackward.NoResults <= 0) &&
                    (m_lastEvent.EndUTCMsec2000Offset > m_posMSec2000Utc || m_lhForward.NoResults <= 0))
                {
                    if (DateTime.Now.Ticks - m_lastSearch <= s_minuteTick && !m_ssTimeSliceUpdateFilters)
                        return;
                }

                // Both timestamps are recorded before searching, so the next distance and age
                // tests measure from this search.
                m_lastSearch = DateTime.Now.Ticks;
                m_posmTickLastSearch = value.Ticks;
                DoHopSearch(value);
            }
        }

        public Dictionary<object, TLMarkCollection> HopBufferSorted 
        {
            get
            {
                // The field must be non-null before either accessor runs, because lock on a null
                // reference throws; the setter locks the old dictionary and then replaces it.
                lock (m_hopBufferSorted)
                    return m_hopBufferSorted;
            }
            set
            {
                lock (m_hopBufferSorted)
                {
                    m_hopBufferSorted = value;
                    // Each key is cast to MarkTypes, which matches the keys that AddResult stores.
                    foreach (MarkTypes type in m_hopBufferSorted.Keys)
                    {
                        TLMarkCollection events = m_hopBufferSorted[type];
                        events.SortByStart();
                        // With more than 11 normal recordings, the range bounds become the fifth
                        // mark from each end, so Position treats the four outermost recordings on
                        // either side as outside the range; for 20 marks these are index 4 and
                        // index 15. With 11 or fewer, the bounds set by UpdateRange stay.
                        if (type == MarkTypes.NormalRecording && events.Count > 11)
                        {
                            m_firstEvent = events[4] as TLMark;
                            m_lastEvent = events[events.Count - 5] as TLMark;
                        }
                    }
                }
            }
        }

        public TLMarkCollection HopBuffer
        {
            get 
            {
                lock (m_hopBuffer) 
                    return m_hopBuffer;
            }
            set 
            {
                // As in HopBufferSorted, the lock is taken on the instance being replaced, so the
                // field must be non-null.
                lock (m_hopBuffer)  
                    m_hopBuffer = value; 
            }
        }

        private void s_playbackController_PlaybackTime(Ixdalin.VideoSDK.MediaDatabase.Time64 CurrentPlaybackTime)
        {
            // Forwards each playback time to Position, which applies the search throttling.
            Position = CurrentPlaybackTime.UTC;
        }

        private void DoHopSearch(DateTime curReplayPos)
        {
            // With no media database set, nothing is searched, although Position has already
            // recorded this search's timestamps.
            if (m_mdb == null) return;

            m_curReplayPos = curReplayPos;
            DoSliceSearch();

        }

        private void SliceSearch_ResultAvailable(SearchTypeEnum Type, SearchResult Result, SearchSession SearchSession)
        {
            // Results are routed by session reference; results from any other session are ignored,
            // and a session whose helper is no longer Running contributes nothing.
            if (SearchSession == m_ssBackward)
            {
                lock (m_lhBackward)
                {
                    if (m_lhBackward.Running)
                    {
                        m_lhBackward.NoResults++;
                        AddResult(Result);
                    }
                }
            }
            else if (SearchSession == m_ssForward)
            {
                lock (m_lhForward)
                {
                    if (m_lhForward.Running)
                    {
                        m_lhForward.NoResults++;
                        AddResult(Result);
                    }
                }
            }
        }

        private void SliceSearch_ResultAvailableRequired(SearchTypeEnum Type, SearchResult Result, SearchSession SearchSession)
        {
            if (SearchSession == m_ssBackwardRequired)
            {
                lock (m_lhBackwardRequired)
                {
                    if (m_lhBackwardRequired.Running)
                    {
                        m_lhBackwardRequired.NoResults++;
                        AddResult(Result);
                    }
                }
            }
            else if (SearchSession == m_ssForwardRequired)
            {
                lock (m_lhForwardRequired)
                {
                    if (m_lhForwardRequired.Running)
                    {
                        m_lhForwardRequired.NoResults++;
                        AddResult(Result);
                    }
                }
            }
        }

        private void SliceSearch_ProgressRequired(int Progress, SearchSession SearchSession)
        {
            // Only a completed session (100) changes state. Once neither required session is
            // Running, the slice counts as done, whatever state the non-required sessions are in.
            if (Progress == 100)
            {
                if (SearchSession == m_ssBackwardRequired)
                {
                    m_lhBackwardRequired.Running = false;
                }
                else if (SearchSession == m_ssForwardRequired)
                {
                    m_lhForwardRequired.Running = false;
                }

                if (m_lhBackwardRequired.Running == false && m_lhForwardRequired.Running == false)
                {
                    // The buffers are published before m_ssTimeSliceFinished is set, and
                    // HopSearchFinished, a static event shared by all instances, is raised last.
                    HopBuffer = m_hopBufferNew;
                    HopBufferSorted = m_hopBufferSortedNew;
                    lock (m_ssTimeSliceLock)
                        m_ssTimeSliceFinished = true;
                    if (HopSearchFinished != null)
                    {
                        HopSearchFinished();
                    }
                }
            }
        }

        private void AddResult(SearchResult Result)
        {
            // Event types without a case stay MarkTypes.No and are dropped. Contact, relay and
            // system events all map to InputAlarmRecording, and video loss and video signal both
            // map to VideoLossRecording.
            MarkTypes type = MarkTypes.No;

            switch (Result.EventType)
            {
                case EventTypeEnum.eteAudioRecorded:
                    type = MarkTypes.Audio;
                    break;
                case EventTypeEnum.eteContact:
                    type = MarkTypes.InputAlarmRecording;
                    break;
                case EventTypeEnum.eteMotion:
                    type = MarkTypes.MotionRecording;
                    break;
                case EventTypeEnum.eteNone:
                    type = MarkTypes.NoRecording;
                    break;
                case EventTypeEnum.eteProtected:
                    type = MarkTypes.Protected;
                    break;
                case EventTypeEnum.eteRelay:
                    type = MarkTypes.InputAlarmRecording;
                    break;
                case EventTypeEnum.eteSystem:
                    type = MarkTypes.InputAlarmRecording;
                    break;
                case EventTypeEnum.eteVideoLoss:
                    type = MarkTypes.VideoLossRecording;
                    break;
                case EventTypeEnum.eteVideoRecorded:
                    type = MarkTypes.NormalRecording;
                    break;
                case EventTypeEnum.eteVideoSignal:
                    type = MarkTypes.VideoLossRecording;
                    break;
                case EventTypeEnum.eteBookmark:
                    type = MarkTypes.Bookmark;
                    break;
            };

            if (type != MarkTypes.No)
            {
                TLMark ev = new TLMark(type, new TimeInterval64(Result.StartTime, Result.EndTime), Result.Text);

                // The first/last range is widened as each mark arrives, before the slice is
                // published.
                UpdateRange(ev, ref m_firstEvent, ref m_lastEvent);

                m_hopBufferNew.Add(ev);

                TLMarkCollection res = null;
                // Per-type collections are created on first use, and each mark goes into both the
                // flat buffer and its per-type buffer.
                if (!m_hopBufferSortedNew.TryGetValue(type, out res))
                {
                    res = new TLMarkCollection();
                    m_hopBufferSortedNew.Add(type, res);
                }
                res.Add(ev);
            }
        }

        /// <summary>
        /// Moves the bounds by start time only: a mark starting after last's start becomes last,
        /// one starting before first's start becomes first, and one in between or equal changes
        /// nothing. For example, with first at 100 and last at 500, a mark at 700 becomes last and
        /// one at 300 is ignored. first and last must both be null or both be set.
        /// </summary>
        private void UpdateRange(TLMark newVal, ref TLMark first, ref TLMark last)
        {
            if (first == null && last == null)
            {
                first = newVal;
                last = newVal;
                return;
            }

            if (newVal.StartUTCMsec2000Offset > last.StartUTCMsec2000Offset)
            {
                last = newVal;
                return;
            }

            if (newVal.StartUTCMsec2000Offset < first.StartUTCMsec2000Offset)
            {
                first = newVal;
                return;
            }
        }

        /// <summary>
        /// Replaces the session's filter: alarm-related types are added only when searchAlarms is
        /// true, while the recording, audio, protected, bookmark and none types are always added.
        /// Each type is added in its own try, so a rejected type does not stop the rest; the error
        /// text goes to PrintMessage, whose empty body discards it.
        /// </summary>
        private void AddEventFilter(ISearchSession ss, bool searchAlarms)
        {
            ss.ClearEventFilter();
            if (searchAlarms)
            {
                try { ss.AddEventFilter(EventTypeEnum.eteContact); }
                catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteContact"); }

                try { ss.AddEventFilter(EventTypeEnum.eteRelay); }
                catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteRelay"); }

                try { ss.AddEventFilter(EventTypeEnum.eteSystem); }
                catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteSystem"); }

                try { ss.AddEventFilter(EventTypeEnum.eteMotion); }
                catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteMotion"); }

                try { ss.AddEventFilter(EventTypeEnum.eteVideoLoss); }
                catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteVideoLoss"); }

                try { ss.AddEventFilter(EventTypeEnum.eteVideoSignal); }
                catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteVideoSignal"); }

            }
            try { ss.AddEventFilter(EventTypeEnum.eteAudioRecorded); }
            catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteAudioRecorded"); }

            try { ss.AddEventFilter(EventTypeEnum.eteNone); }
            catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteNone"); }

            try { ss.AddEventFilter(EventTypeEnum.eteProtected); }
            catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteProtected"); }

            try { ss.AddEventFilter(EventTypeEnum.eteBookmark); }
            catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteBookmark"); }

            try { ss.AddEventFilter(EventTypeEnum.eteVideoRecorded); }
            catch (Exception e) { PrintMessage(e.ToString() + ": EventTypeEnum.eteVideoRecorded"); }

        }

        private void PrintMessage(string message)
        {
        }

        /// <summary>
        /// Wall-clock DateTime.Now ticks of the last search start, used by the one-minute age test
        /// in Position.
        /// </summary>
        private long m_lastSearch;
        private int mycount = 0;

        /// <summary>
        /// Per-session state: Running gates whether results are accepted, and NoResults counts the
        /// accepted results; instances also serve as lock objects.
        /// </summary>
        private class LockHelper
        {
            public bool Running;
            public int NoResults;
        }
    }
}
