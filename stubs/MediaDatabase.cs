// Stand-in for the Video SDK's media database types (namespace Ixdalin.VideoSDK.MediaDatabase):
// not the SDK itself. Search sessions run real searches over the recordings that
// GCALib.MediaDatabaseClass holds in memory, and report on a worker thread as the SDK does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixdalin.VideoSDK.MediaDatabase
{
    public class Time64
    {
        private DateTime m_utc;

        public DateTime UTC
        {
            get { return m_utc; }
            set { m_utc = value; }
        }
    }

    public class Time64Class : Time64
    {
    }

    public enum EventTypeEnum
    {
        eteNone,
        eteVideoRecorded,
        eteMotion,
        eteAudioRecorded,
        eteContact,
        eteProtected,
        eteRelay,
        eteSystem,
        eteVideoLoss,
        eteVideoSignal,
        eteOffline,
        eteBookmark,
    }

    public enum SearchTypeEnum
    {
        SINGLE_SEARCH,
        TIMELINE_SEARCH,
    }

    public class SearchResult
    {
        public EventTypeEnum EventType;
        public Time64 StartTime;
        public Time64 EndTime;
        public string Text;
    }

    public class TimelineRowInfo
    {
        public EventTypeEnum EventType;
    }

    /// <summary>
    /// Result of a timeline search: per column one bit per row, rounded up to whole bytes.
    /// </summary>
    public class Timeline
    {
        internal EventTypeEnum[] m_rows;
        internal byte[] m_data;

        public Time64 StartTime;
        public Time64 EndTime;
        public int ColCount;

        public int RowCount
        {
            get { return m_rows.Length; }
        }

        /// <summary>
        /// Rows are counted from 1.
        /// </summary>
        public TimelineRowInfo get_TimelineInfo(int row)
        {
            TimelineRowInfo info = new TimelineRowInfo();
            info.EventType = m_rows[row - 1];
            return info;
        }

        public void GetRawData(IntPtr pointer, int byteCount)
        {
            Marshal.Copy(m_data, 0, pointer, Math.Min(byteCount, m_data.Length));
        }
    }

    public delegate void TimelineAvailableEventHandler(SearchTypeEnum Type, Timeline Result, SearchSession SearchSession);
    public delegate void ResultAvailableEventHandler(SearchTypeEnum Type, SearchResult Result, SearchSession SearchSession);
    public delegate void ProgressEventHandler(int Progress, SearchSession SearchSession);

    public interface ISearchSession
    {
        Time64 StartTimeFilter { get; set; }
        Time64 EndTimeFilter { get; set; }
        int TimelineGranularity { get; set; }
        void AddIdentifierFilter(int track);
        void AddEventFilter(EventTypeEnum type);
        void ClearEventFilter();
        void Start(int maxResults);
        void Stop();
        event TimelineAvailableEventHandler TimelineAvailable;
        event ResultAvailableEventHandler ResultAvailable;
        event ProgressEventHandler Progress;
    }

    public interface ISearchSession2 : ISearchSession
    {
        /// <summary>
        /// A backward single search reports the newest recordings first.
        /// </summary>
        bool SearchBackward { get; set; }
    }

    internal class Recording
    {
        public int Track;
        public EventTypeEnum Type;
        public DateTime Start;
        public DateTime End;
        public string Text;
    }

    public class SearchSession : ISearchSession2
    {
        /// <summary>
        /// The searches of all sessions run one after another on one worker thread.
        /// </summary>
        private static readonly BlockingCollection<WaitCallback> s_work = new BlockingCollection<WaitCallback>();

        static SearchSession()
        {
            Thread worker = new Thread(delegate()
            {
                foreach (WaitCallback work in s_work.GetConsumingEnumerable())
                    work(null);
            });
            worker.IsBackground = true;
            worker.Start();
        }

        private readonly List<Recording> m_recordings;
        private readonly SearchTypeEnum m_type;
        private readonly List<int> m_tracks = new List<int>();
        private readonly List<EventTypeEnum> m_eventTypes = new List<EventTypeEnum>();
        private readonly object m_sync = new object();
        // Start and Stop move the run number on; a worker reports only while its run is current.
        private int m_run;
        private Time64 m_startTimeFilter = new Time64Class();
        private Time64 m_endTimeFilter = new Time64Class();
        private int m_granularity = 1;
        private bool m_backward;

        public event TimelineAvailableEventHandler TimelineAvailable;
        public event ResultAvailableEventHandler ResultAvailable;
        public event ProgressEventHandler Progress;

        internal SearchSession(List<Recording> recordings, SearchTypeEnum type)
        {
            m_recordings = recordings;
            m_type = type;
        }

        public Time64 StartTimeFilter
        {
            get { return m_startTimeFilter; }
            set { m_startTimeFilter = value; }
        }

        public Time64 EndTimeFilter
        {
            get { return m_endTimeFilter; }
            set { m_endTimeFilter = value; }
        }

        /// <summary>
        /// Seconds per column of a timeline search.
        /// </summary>
        public int TimelineGranularity
        {
            get { return m_granularity; }
            set { m_granularity = value; }
        }

        public bool SearchBackward
        {
            get { return m_backward; }
            set { m_backward = value; }
        }

        public void AddIdentifierFilter(int track)
        {
            if (!m_tracks.Contains(track))
                m_tracks.Add(track);
        }

        public void AddEventFilter(EventTypeEnum type)
        {
            if (!m_eventTypes.Contains(type))
                m_eventTypes.Add(type);
        }

        public void ClearEventFilter()
        {
            m_eventTypes.Clear();
        }

        public void Stop()
        {
            lock (m_sync)
            {
                m_run++;
            }
        }

        public void Start(int maxResults)
        {
            DateTime from = m_startTimeFilter.UTC;
            DateTime to = m_endTimeFilter.UTC;
            EventTypeEnum[] types = m_eventTypes.ToArray();
            List<Recording> found = new List<Recording>();
            lock (m_recordings)
            {
                // A recording matches when it lies on a filtered track (no track filter: any
                // track), is of a filtered type and overlaps [from, to).
                foreach (Recording r in m_recordings)
                {
                    if ((m_tracks.Count == 0 || m_tracks.Contains(r.Track))
                        && Array.IndexOf(types, r.Type) >= 0
                        && r.Start < to && (r.Start >= from || r.End > from))
                    {
                        found.Add(r);
                    }
                }
            }
            found.Sort(delegate(Recording a, Recording b) { return m_backward ? b.Start.CompareTo(a.Start) : a.Start.CompareTo(b.Start); });
            if (found.Count > maxResults)
                found.RemoveRange(maxResults, found.Count - maxResults);

            int run;
            lock (m_sync)
            {
                run = ++m_run;
            }
            int granularity = Math.Max(1, m_granularity);
            s_work.Add(delegate
            {
                if (m_type == SearchTypeEnum.TIMELINE_SEARCH)
                    Report(run, BuildTimeline(found, types, from, to, granularity), null);
                else
                    foreach (Recording r in found)
                        Report(run, null, r);
                Report(run, null, null);
            });
        }

        private static Timeline BuildTimeline(List<Recording> found, EventTypeEnum[] rows, DateTime from, DateTime to, int granularity)
        {
            Timeline timeline = new Timeline();
            timeline.m_rows = rows;
            timeline.StartTime = new Time64Class();
            timeline.StartTime.UTC = from;
            timeline.EndTime = new Time64Class();
            timeline.EndTime.UTC = to;
            double seconds = Math.Max(0, (to - from).TotalSeconds);
            timeline.ColCount = Math.Max(1, (int)Math.Ceiling(seconds / granularity));
            double colSeconds = seconds / timeline.ColCount;
            int rowBytes = (rows.Length + 7) / 8;
            timeline.m_data = new byte[timeline.ColCount * rowBytes];
            foreach (Recording r in found)
            {
                int row = Array.IndexOf(rows, r.Type);
                if (row < 0 || colSeconds <= 0)
                    continue;
                // Column c covers [from + c * colSeconds, from + (c + 1) * colSeconds).
                int first = Math.Max(0, (int)Math.Floor((r.Start - from).TotalSeconds / colSeconds));
                int last = Math.Min(timeline.ColCount - 1, (int)Math.Ceiling((r.End - from).TotalSeconds / colSeconds) - 1);
                for (int col = first; col <= Math.Max(first, last) && col < timeline.ColCount; col++)
                {
                    timeline.m_data[col * rowBytes + row / 8] |= (byte)(1 << (row % 8));
                }
            }
            return timeline;
        }

        /// <summary>
        /// Reports a timeline, a single result, or (both null) the end of the search, unless the
        /// run was stopped or restarted meanwhile.
        /// </summary>
        private void Report(int run, Timeline timeline, Recording r)
        {
            lock (m_sync)
            {
                if (run != m_run)
                    return;
                if (timeline != null)
                {
                    if (TimelineAvailable != null)
                        TimelineAvailable(m_type, timeline, this);
                }
                else if (r != null)
                {
                    SearchResult result = new SearchResult();
                    result.EventType = r.Type;
                    result.StartTime = new Time64Class();
                    result.StartTime.UTC = r.Start;
                    result.EndTime = new Time64Class();
                    result.EndTime.UTC = r.End;
                    result.Text = r.Text;
                    if (ResultAvailable != null)
                        ResultAvailable(m_type, result, this);
                }
                else if (Progress != null)
                {
                    Progress(100, this);
                }
            }
        }
    }
}
