using System;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// A typed, annotated time interval. Alarm-recording types are widened on both sides by a
    /// shared pre-event margin.
    /// </summary>
    public class TLMark : IMark
    {
        ITimeInterval interval;
        MarkTypes type;
        string text;
       
        // MS950 15886 Cable Manager Playback - memory goes up fast when open archive;
        ulong m_startUTCMsec2000Offset;
        ulong m_endUTCMsec2000Offset;

        /// <summary>
        /// One margin for all marks. Each mark copies it into m_preEventOffset when it is made and
        /// when it reads its widened bounds after the margin changed.
        /// </summary>
        static ulong s_preEventOffset;
        ulong m_preEventOffset;

        private bool m_startOffseNotInit = true;
        private bool m_endOffseNotInit = true;
        public TLMark(MarkTypes type, ITimeInterval interval)
        {
            this.Init(type, interval, null);
        }
        public TLMark(MarkTypes type, ITimeInterval interval, string additionInfo)
        {
            this.Init(type, interval, additionInfo);
        }
        private void Init(MarkTypes type, ITimeInterval interval, string additionInfo)
        {
            this.interval = interval;
            this.type = type;
            this.text = additionInfo;
            TakePreEventOffset();
        }
        public ITimeInterval TimeInterval
        {
            get { return interval; }
            set { interval = value; }
        }
        public MarkTypes Type
        {
            get { return type; }
            set { type = value; }
        }
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// Each mark takes a changed margin on the next read of its widened bounds.
        /// </summary>
        internal static ulong PreEventOffset 
        {
            set
            {
                s_preEventOffset = value;
            }
        }

        /// <summary>
        /// Alarm types take the new margin and drop their cached bounds.
        /// </summary>
        void TakePreEventOffset()
        {
            if (this.type == MarkTypes.MotionRecording ||
                this.type == MarkTypes.VideoLossRecording ||
                this.type == MarkTypes.InputAlarmRecording)
            {
                m_preEventOffset = s_preEventOffset;
                m_startOffseNotInit = true;
                m_endOffseNotInit = true;
            }
            else
            {
                m_preEventOffset = 0;
            }
        }

        /// <summary>
        /// Cached on first read. Start 10000 ms with margin 3000 gives 7000; end 20000 gives 23000.
        /// </summary>
        public ulong StartUTCMsec2000Offset
        {
            get
            {
                if (m_preEventOffset != s_preEventOffset)
                    TakePreEventOffset();
                if (m_startOffseNotInit == true)
                {
                    m_startOffseNotInit = false;
                    m_startUTCMsec2000Offset = this.TimeInterval.StartUTCMsec2000 - m_preEventOffset;
                }
                return m_startUTCMsec2000Offset;
            }
        }
        public ulong EndUTCMsec2000Offset
        {
            get 
            {
                if (m_preEventOffset != s_preEventOffset)
                    TakePreEventOffset();
                if (m_endOffseNotInit == true)
                {
                    m_endOffseNotInit = false;
                    m_endUTCMsec2000Offset = this.TimeInterval.EndUTCMsec2000 + m_preEventOffset;
                }
                return m_endUTCMsec2000Offset;
            }
        }

    }
}
