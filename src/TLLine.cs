/*
 * Holds a named device line's track collection, its marks and a separate collection of selected
 * slices. It also forwards change notices from its marks to one static event that every line
 * shares. Both constructors subscribe to the marks' DataChanged, and Dispose unsubscribes.
 */
using System;

namespace Ixdalin.VideoSDK.Timeline
{
    public class TLLine : ILine, IDisposable
    {
        string name;

        ITLTrackCollection tracks;
        IMarkCollection marks;
        IMarkCollection selectedSlices;

        public delegate void MarkDataChangedEvent();
        /// <summary>
        /// Static, so one event serves every TLLine and a handler cannot tell which line's marks
        /// changed.
        /// </summary>
        public static event MarkDataChangedEvent MarkDataChanged;

        //constructors
        public TLLine(string deviceName, ITLTrackCollection tracks, IMarkCollection marks)
        {
            this.name = deviceName;
            this.tracks = tracks;
            // The passed marks must be a TLMarkCollection, because the subscription below casts
            // with as and would throw on any other IMarkCollection.
            this.marks = marks;
            this.selectedSlices = new TLMarkCollection();
            (this.marks as TLMarkCollection).DataChanged += new TLMarkCollection.DataChangedEvent(TLMarks_DataChanged);
        }
        public TLLine(string deviceName, ITLTrackCollection tracks)
        {
            this.name = deviceName;
            this.tracks = tracks;
            this.marks = new TLMarkCollection();
            this.selectedSlices = new TLMarkCollection();
            (this.marks as TLMarkCollection).DataChanged += new TLMarkCollection.DataChangedEvent(TLMarks_DataChanged);
        }
        #region IDisposable Members

        /// <summary>
        /// A new delegate for the same instance and method compares equal, so this removes the
        /// handler added in the constructor.
        /// </summary>
        public void Dispose()
        {
            (this.marks as TLMarkCollection).DataChanged -= new TLMarkCollection.DataChangedEvent(TLMarks_DataChanged);
        }

        #endregion

        // properties
        public ITLTrackCollection Tracks { get { return this.tracks; } }
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        //ILine implementation
        public IMarkCollection Marks
        {
            get { return this.marks; }
        }
        public IMarkCollection SelectedSlices
        {
            // The lock is taken on whichever collection is current, so after a set, later callers
            // lock the new object.
            get { lock (this.selectedSlices) { return this.selectedSlices; } }
            set { lock (this.selectedSlices) { this.selectedSlices = value; } }
        }

        /// <summary>
        /// Called from the marks' timer callback, so it runs on a timer thread, not the caller's.
        /// </summary>
        void TLMarks_DataChanged()
        {
            if (MarkDataChanged != null)
            {
                MarkDataChanged();
            }
        }
    }
}
