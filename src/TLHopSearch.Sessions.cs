/*
 * Runs the hop search of one track with four single searches from m_curReplayPos, forward to
 * m_maxTime and backward to m_minTime. One pair uses the displayed kinds and a second "required"
 * pair uses s_hopFilter. DoSliceSearch lets only one round run at a time through m_ssTimeSliceLock
 * and m_ssTimeSliceFinished, resets the four LockHelper flags, builds all four sessions and starts
 * only the plain pair. SliceSearch_Progress starts the required pair once both plain sessions
 * report 100. Playback times reach every instance through the static s_playbackTime event, which
 * each instance joins in its constructor and leaves in Dispose.
 */
using System;
using System.Collections.Generic;

using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
    partial class TLHopSearch
    {
        /// <summary>
        /// Every instance's s_playbackController_PlaybackTime; fed by the static playback
        /// controller through s_playbackController_PlaybackTimeAll.
        /// </summary>
        private static event PlaybackTimeEventHandler s_playbackTime;

        /// <summary>
        /// m_ssTimeSliceFinished starts true so that the first DoSliceSearch call may begin a
        /// round. The LockHelper objects serve both as lock targets and as holders of the Running
        /// and NoResults state.
        /// </summary>
        public TLHopSearch(IMediaDatabase mdb, int trackIndex)
        {
            m_mdb = mdb;
            m_trackIndex = trackIndex;

            // A round fills the separate New buffers, so these current ones are not written while
            // a round runs.
            m_hopBuffer = new TLMarkCollection();
            m_hopBufferSorted = new Dictionary<object, TLMarkCollection>();

            m_lhForward = new LockHelper();
            m_lhBackward = new LockHelper();
            m_lhForwardRequired = new LockHelper();
            m_lhBackwardRequired = new LockHelper();
            m_ssTimeSliceLock = new LockHelper();
            m_ssTimeSliceFinished = true;

            // The slices reach from the position back to 2000 and forward to 2100.
            m_minTime = m_minTimeInit = new DateTime(2000, 1, 1);
            m_maxTime = m_maxTimeInit = new DateTime(2100, 1, 1);

            // The static event holds a reference to this instance until Dispose removes it.
            s_playbackTime += new PlaybackTimeEventHandler(s_playbackController_PlaybackTime);
        }

        /// <summary>
        /// The delegate is copied into a local so that an unsubscribe on another thread between the
        /// null check and the call cannot leave it null.
        /// </summary>
        private static void s_playbackController_PlaybackTimeAll(Time64 CurrentPlaybackTime)
        {
            PlaybackTimeEventHandler handler = s_playbackTime;
            if (handler != null)
            {
                handler(CurrentPlaybackTime);
            }
        }

        /// <summary>
        /// Searches up to s_numEvents events on each side of m_curReplayPos into new buffers: first
        /// the plain pair with the displayed kinds, then (SliceSearch_Progress) the required pair
        /// with the kinds of s_hopFilter, whose end publishes the buffers.
        /// </summary>
        private void DoSliceSearch()
        {
            // The test and the set happen under one lock, so of two concurrent calls only one sees
            // true and proceeds; the other returns at once. The flag is reset to true in the catch
            // below.
            lock (m_ssTimeSliceLock)
            {
                if (!m_ssTimeSliceFinished)
                {
                    return;
                }
                m_ssTimeSliceFinished = false;
            }

            // The old sessions are stopped and their handlers detached before new ones replace the
            // fields, so results from the old round no longer reach the handlers.
            StopSessions();
            m_hopBufferNew = new TLMarkCollection();
            m_hopBufferSortedNew = new Dictionary<object, TLMarkCollection>();
            // Each helper is locked on its own while all four are marked running with a zero
            // result count.
            foreach (LockHelper lh in new LockHelper[] { m_lhForward, m_lhBackward, m_lhForwardRequired, m_lhBackwardRequired })
            {
                lock (lh)
                {
                    lh.Running = true;
                    lh.NoResults = 0;
                }
            }

            try
            {
                // Both pairs cover the same ranges: [m_curReplayPos, m_maxTime] forward and
                // [m_minTime, m_curReplayPos] backward. The required pair is only built here; it
                // is started later, in SliceSearch_Progress.
                m_ssForward = NewSliceSession(m_curReplayPos, m_maxTime, false, false);
                m_ssBackward = NewSliceSession(m_minTime, m_curReplayPos, true, false);
                m_ssForwardRequired = NewSliceSession(m_curReplayPos, m_maxTime, false, true);
                m_ssBackwardRequired = NewSliceSession(m_minTime, m_curReplayPos, true, true);
                m_ssTimeSliceUpdateFilters = false;

                m_ssForward.Start(s_numEvents);
                m_ssBackward.Start(s_numEvents);
            }
            catch (Exception e)
            {
                // On failure the round is marked finished so that a later call can start again;
                // sessions created before the failure stay in their fields.
                Logger.LogMessage("TLHopSearch", "DoSliceSearch", e.Message, e.ToString());
                lock (m_ssTimeSliceLock)
                {
                    m_ssTimeSliceFinished = true;
                }
            }
        }

        /// <summary>
        /// backward sets the search direction and required picks both the filter and the handler
        /// pair. For example, (m_minTime, m_curReplayPos, true, true) gives a backward session with
        /// the s_hopFilter kinds that reports to the Required handlers.
        /// </summary>
        private ISearchSession2 NewSliceSession(DateTime from, DateTime to, bool backward, bool required)
        {
            ISearchSession2 ss = m_mdb.CreateSearchSession(SearchTypeEnum.SINGLE_SEARCH);
            ss.StartTimeFilter = Time.getTime64(from);
            ss.EndTimeFilter = Time.getTime64(to);
            ss.AddIdentifierFilter(m_trackIndex);
            ss.SearchBackward = backward;
            if (required)
            {
                AddHopFilter(ss);
                ss.ResultAvailable += new ResultAvailableEventHandler(SliceSearch_ResultAvailableRequired);
                ss.Progress += new ProgressEventHandler(SliceSearch_ProgressRequired);
            }
            else
            {
                AddEventFilter(ss, m_searchAlarms);
                ss.ResultAvailable += new ResultAvailableEventHandler(SliceSearch_ResultAvailable);
                ss.Progress += new ProgressEventHandler(SliceSearch_Progress);
            }
            return ss;
        }

        /// <summary>
        /// The event kinds that AddResult turns into the marks of s_hopFilter.
        /// </summary>
        private void AddHopFilter(ISearchSession ss)
        {
            // The filters are cleared first so that the session reflects only the current
            // s_hopFilter. Unlike startEventSearch, here InputAlarmRecording also brings in system
            // events, VideoLossRecording brings only video loss and signal, and NoRecording and
            // Bookmark have filters.
            ss.ClearEventFilter();
            if ((s_hopFilter & MarkTypes.Audio) == MarkTypes.Audio)
                ss.AddEventFilter(EventTypeEnum.eteAudioRecorded);
            if ((s_hopFilter & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
            {
                ss.AddEventFilter(EventTypeEnum.eteContact);
                ss.AddEventFilter(EventTypeEnum.eteRelay);
                ss.AddEventFilter(EventTypeEnum.eteSystem);
            }
            if ((s_hopFilter & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
                ss.AddEventFilter(EventTypeEnum.eteMotion);
            if ((s_hopFilter & MarkTypes.NoRecording) == MarkTypes.NoRecording)
                ss.AddEventFilter(EventTypeEnum.eteNone);
            if ((s_hopFilter & MarkTypes.Protected) == MarkTypes.Protected)
                ss.AddEventFilter(EventTypeEnum.eteProtected);
            if ((s_hopFilter & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
            {
                ss.AddEventFilter(EventTypeEnum.eteVideoLoss);
                ss.AddEventFilter(EventTypeEnum.eteVideoSignal);
            }
            if ((s_hopFilter & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
                ss.AddEventFilter(EventTypeEnum.eteVideoRecorded);
            if ((s_hopFilter & MarkTypes.Bookmark) == MarkTypes.Bookmark)
                ss.AddEventFilter(EventTypeEnum.eteBookmark);
        }

        private void SliceSearch_Progress(int Progress, SearchSession SearchSession)
        {
            // Only completion counts; intermediate progress values are ignored.
            if (Progress != 100)
            {
                return;
            }
            lock (m_ssTimeSliceLock)
            {
                // Finds which plain session finished. A call from any other session, such as one
                // from an earlier round, returns here.
                if (SearchSession == m_ssBackward)
                {
                    m_lhBackward.Running = false;
                }
                else if (SearchSession == m_ssForward)
                {
                    m_lhForward.Running = false;
                }
                else
                {
                    return;
                }
                // The flags are cleared and read under the same lock, so the callback that clears
                // the second flag is the one that starts the required pair.
                if (m_lhBackward.Running || m_lhForward.Running)
                {
                    return;
                }
            }

            try
            {
                // Started outside the lock.
                m_ssForwardRequired.Start(s_numEvents);
                m_ssBackwardRequired.Start(s_numEvents);
            }
            catch (Exception e)
            {
                Logger.LogMessage("TLHopSearch", "SliceSearch_Progress", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Each pair is detached from its own handler pair; null fields, as before the first round,
        /// are skipped. The stopped sessions stay in their fields.
        /// </summary>
        private void StopSessions()
        {
            foreach (ISearchSession2 ss in new ISearchSession2[] { m_ssForward, m_ssBackward })
            {
                if (ss != null)
                {
                    ss.Stop();
                    ss.ResultAvailable -= new ResultAvailableEventHandler(SliceSearch_ResultAvailable);
                    ss.Progress -= new ProgressEventHandler(SliceSearch_Progress);
                }
            }
            foreach (ISearchSession2 ss in new ISearchSession2[] { m_ssForwardRequired, m_ssBackwardRequired })
            {
                if (ss != null)
                {
                    ss.Stop();
                    ss.ResultAvailable -= new ResultAvailableEventHandler(SliceSearch_ResultAvailableRequired);
                    ss.Progress -= new ProgressEventHandler(SliceSearch_ProgressRequired);
                }
            }
        }

        public void Dispose()
        {
            StopSessions();
            // Without this removal the static event would keep this instance alive and keep
            // calling it.
            s_playbackTime -= new PlaybackTimeEventHandler(s_playbackController_PlaybackTime);
        }
    }
}
