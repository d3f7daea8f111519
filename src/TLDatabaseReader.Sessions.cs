/*
 * Sets up one track's reader over a media database. It creates eleven mark collections, a hop
 * search for the same track, and a timeline search session whose results come back through
 * ssTimeline_TimelineAvailable, and it follows changes of the panel's playback controller.
 * startEventSearch builds a fresh single search from a time range and mark-type flags, and its
 * results and progress return through event handlers. Dispose stops both searches, detaches the
 * handlers from the current sessions, the panel and the controller, and then disposes the hop
 * search. Database calls are wrapped so that failures are logged instead of thrown.
 */
using System;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
    internal partial class TLDatabaseReader
    {
        /// <summary>
        /// Makes the mark collections, the timeline session and the hop search of one track, and
        /// follows the panel's playback controller.
        /// </summary>
        public TLDatabaseReader(IMediaDatabase mdb, int index)
        {
            this.mdb = mdb;
            this.index = index;

            // The collections are created before the null check on mdb, so they exist even for a
            // reader without a database.
            marksVideoRecorded = new TLMarkCollection();
            marksMotion = new TLMarkCollection();
            marksAudioRecorded = new TLMarkCollection();
            marksContact = new TLMarkCollection();
            marksNone = new TLMarkCollection();
            marksProtected = new TLMarkCollection();
            marksRelay = new TLMarkCollection();
            marksSystem = new TLMarkCollection();
            marksVideoLoss = new TLMarkCollection();
            marksVideoSignal = new TLMarkCollection();
            marksOffline = new TLMarkCollection();

            // The hop search is also created regardless of mdb, which lets Dispose call
            // m_hopSearch.Dispose without a null check.
            m_hopSearch = new TLHopSearch(mdb, index);

            if (mdb != null)
            {
                try
                {
                    ssTimeline = mdb.CreateSearchSession(SearchTypeEnum.TIMELINE_SEARCH);
                    ssTimeline.TimelineAvailable += new TimelineAvailableEventHandler(ssTimeline_TimelineAvailable);
                    AddAllTimelineEventFilterBesideAlarm();
                }
                catch (Exception e)
                {
                    // A failure here can leave ssTimeline created but without its handler or
                    // filters; construction still completes.
                    Logger.LogMessage("TLDatabaseReader", "TLDatabaseReader", e.Message, e.ToString());
                }
            }

            // The changed event only reports later switches, so the controller that is current at
            // construction is fetched through PlaybackControlRequested when that delegate is set.
            if (PlaybackControlRequested != null)
            {
                TLPanel_PlaybackControlChanged(PlaybackControlRequested());
            }
            TLPanel.PlaybackControlChanged += new TLPanel.PlaybackControlChangedEvent(TLPanel_PlaybackControlChanged);
        }

        /// <summary>
        /// Moves the PlaybackTime handler from the old controller to the new one, so at most one
        /// controller drives this reader; a null controller only unsubscribes. The static
        /// TLHopSearch.PlaybackController is then set to the same value.
        /// </summary>
        private void TLPanel_PlaybackControlChanged(PlaybackController pc)
        {
            if (m_playbackController != null)
            {
                m_playbackController.PlaybackTime -= new PlaybackTimeEventHandler(PlaybackController_PlaybackTime);
            }
            m_playbackController = pc;
            if (pc != null)
            {
                pc.PlaybackTime += new PlaybackTimeEventHandler(PlaybackController_PlaybackTime);
            }
            TLHopSearch.PlaybackController = pc;
        }

        /// <summary>
        /// Searches this track over [start, end) for the given kinds; each hit becomes a mark of
        /// the line (eventSS_ResultAvailable).
        /// </summary>
        public void startEventSearch(MarkTypes types, Time64 start, Time64 end)
        {
            // Called first, so the new session replaces whatever ess held.
            stopEventSearch();
            if (mdb == null)
            {
                return;
            }
            try
            {
                ess = mdb.CreateSearchSession(SearchTypeEnum.SINGLE_SEARCH);
                ess.StartTimeFilter = start;
                ess.EndTimeFilter = end;
                ess.AddIdentifierFilter(index);
                // Each flag is tested on its own. For example, InputAlarmRecording |
                // MotionRecording adds the contact, relay and motion filters. If types holds none
                // of these flags, no event filter is added.
                if ((types & MarkTypes.InputAlarmRecording) == MarkTypes.InputAlarmRecording)
                {
                    ess.AddEventFilter(EventTypeEnum.eteContact);
                    ess.AddEventFilter(EventTypeEnum.eteRelay);
                }
                if ((types & MarkTypes.VideoLossRecording) == MarkTypes.VideoLossRecording)
                {
                    ess.AddEventFilter(EventTypeEnum.eteVideoSignal);
                    ess.AddEventFilter(EventTypeEnum.eteSystem);
                    ess.AddEventFilter(EventTypeEnum.eteVideoLoss);
                }
                if ((types & MarkTypes.MotionRecording) == MarkTypes.MotionRecording)
                    ess.AddEventFilter(EventTypeEnum.eteMotion);
                if ((types & MarkTypes.NormalRecording) == MarkTypes.NormalRecording)
                    ess.AddEventFilter(EventTypeEnum.eteVideoRecorded);
                if ((types & MarkTypes.Audio) == MarkTypes.Audio)
                    ess.AddEventFilter(EventTypeEnum.eteAudioRecorded);
                if ((types & MarkTypes.Protected) == MarkTypes.Protected)
                    ess.AddEventFilter(EventTypeEnum.eteProtected);

                ess.ResultAvailable += new ResultAvailableEventHandler(eventSS_ResultAvailable);
                ess.Progress += new ProgressEventHandler(eventSS_Progress);
                // Reset before Start so that eventSS_Progress starts from zero for this session.
                essProgress = 0;
                ess.Start(5000);
            }
            catch (Exception e)
            {
                Logger.LogMessage("TLDatabaseReader", "startEventSearch", e.Message, e.ToString());
            }
        }

        public void Dispose()
        {
            // The searches are stopped before their handlers are detached.
            StopTLSearch();
            stopEventSearch();
            if (ssTimeline != null)
            {
                ssTimeline.TimelineAvailable -= new TimelineAvailableEventHandler(ssTimeline_TimelineAvailable);
            }
            if (ess != null)
            {
                ess.ResultAvailable -= new ResultAvailableEventHandler(eventSS_ResultAvailable);
                ess.Progress -= new ProgressEventHandler(eventSS_Progress);
            }
            // TLPanel.PlaybackControlChanged is a static event, so without this removal the panel
            // would keep this reader reachable and go on calling it.
            TLPanel.PlaybackControlChanged -= new TLPanel.PlaybackControlChangedEvent(TLPanel_PlaybackControlChanged);
            if (m_playbackController != null)
            {
                m_playbackController.PlaybackTime -= new PlaybackTimeEventHandler(PlaybackController_PlaybackTime);
            }
            m_hopSearch.Dispose();
        }
    }
}
