// Stand-in for the Video SDK's GCALib (namespace Ixdalin.VideoSDK.GCALib): not the SDK itself.
// An in-memory media database, a playback controller that plays along the clock, and a
// diagnostic log that writes to standard error.
using System;
using System.Collections.Generic;
using System.Threading;
using Ixdalin.VideoSDK.MediaDatabase;

namespace Ixdalin.VideoSDK.GCALib
{
    public interface IMediaDatabase
    {
        SearchSession CreateSearchSession(SearchTypeEnum type);
    }

    /// <summary>
    /// Holds the recordings (track, event type, start, end, text) that its search sessions search.
    /// </summary>
    public class MediaDatabaseClass : IMediaDatabase
    {
        private readonly List<Recording> m_recordings = new List<Recording>();

        public void AddRecording(int track, EventTypeEnum type, DateTime startUTC, DateTime endUTC, string text)
        {
            Recording r = new Recording();
            r.Track = track;
            r.Type = type;
            r.Start = startUTC;
            r.End = endUTC;
            r.Text = text;
            lock (m_recordings)
            {
                m_recordings.Add(r);
            }
        }

        public SearchSession CreateSearchSession(SearchTypeEnum type)
        {
            return new SearchSession(m_recordings, type);
        }
    }

    public delegate void PlaybackTimeEventHandler(Time64 CurrentPlaybackTime);

    public interface PlaybackController
    {
        event PlaybackTimeEventHandler PlaybackTime;
    }

    /// <summary>
    /// Stands in for the player: holds a playback time that Seek sets and that, once Play was
    /// called, advances with the clock and is raised through PlaybackTime on a timer thread.
    /// </summary>
    public class PlaybackControllerClass : PlaybackController
    {
        private readonly object m_sync = new object();
        private DateTime m_time;
        private DateTime m_clockAtTime = DateTime.UtcNow;
        private bool m_playing;
        private Timer m_timer;

        public event PlaybackTimeEventHandler PlaybackTime;

        public void Seek(Time64 time)
        {
            lock (m_sync)
            {
                m_time = time.UTC;
                m_clockAtTime = DateTime.UtcNow;
            }
            RaisePlaybackTime(null);
        }

        public void Play()
        {
            lock (m_sync)
            {
                m_time = CurrentTime();
                m_clockAtTime = DateTime.UtcNow;
                m_playing = true;
                if (m_timer == null)
                    m_timer = new Timer(RaisePlaybackTime, null, 0, 200);
            }
        }

        private DateTime CurrentTime()
        {
            return m_playing ? m_time + (DateTime.UtcNow - m_clockAtTime) : m_time;
        }

        private void RaisePlaybackTime(object state)
        {
            Time64 time = new Time64Class();
            lock (m_sync)
            {
                time.UTC = CurrentTime();
            }
            PlaybackTimeEventHandler handler = PlaybackTime;
            if (handler != null)
                handler(time);
        }
    }

    public enum EventTypes
    {
        trace,
    }

    public class DiagnosticLog
    {
        public void LogMessage(string className, string functionName, string type, EventTypes eventType, string message)
        {
            Console.Error.WriteLine("{0} [{1}] {2}.{3}: {4}", eventType, type, className, functionName, message);
        }
    }
}
