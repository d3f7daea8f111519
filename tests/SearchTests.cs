/*
 * Fills an in-memory media database with rows for two tracks, then checks the marks that the
 * searches of track 1 build from them. Track 2 rows are added only to show that they never reach
 * track 1's results. The searches finish asynchronously, so each check first calls Host.Pump until
 * a condition on the results holds. TLHopSearch keeps its filter and its finished event in static
 * members, so that test sets them and then restores them in finally.
 */
using System;
using System.Collections.Generic;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using Xunit;

namespace Ixdalin.VideoSDK.Timeline.Tests
{
    /// <summary>
    /// The track's timeline search, the hop search and the marks they make.
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// Every time in these tests is an offset from this shared reference instant.
        /// </summary>
        static readonly DateTime T0 = Host.T0;

        [Fact]
        public void TimelineSearchTurnsTheRowsIntoSections()
        {
            MediaDatabaseClass db = new MediaDatabaseClass();
            db.AddRecording(1, EventTypeEnum.eteVideoRecorded, T0.AddMinutes(-40), T0.AddMinutes(5), null);
            db.AddRecording(1, EventTypeEnum.eteVideoRecorded, T0.AddMinutes(12), T0.AddHours(3), null);
            db.AddRecording(1, EventTypeEnum.eteMotion, T0.AddMinutes(2), T0.AddMinutes(4), null);
            db.AddRecording(1, EventTypeEnum.eteOffline, T0.AddMinutes(6), T0.AddMinutes(10), null);
            // This motion row belongs to track 2, so the motion marks asserted below hold only the
            // track 1 row at +2 to +4 minutes.
            db.AddRecording(2, EventTypeEnum.eteMotion, T0.AddMinutes(14), T0.AddMinutes(16), null);
            TLDatabaseReader reader = new TLTrack(db, 1).DatabaseReader;
            try
            {
                // 20 minutes are shown, so [T0 - 20 min, T0 + 40 min) is searched, alarms included,
                // at 1 s a column.
                TimeInterval shown = new TimeInterval(T0, T0.AddMinutes(20));
                // The reader starts empty, so the wait below ends only when this search has
                // delivered both recorded sections.
                reader.StartTLSearch(shown, shown, 1000);
                Host.Pump(() => reader.MarksVideoRecorded.Count == 2);

                // Sections are clipped to the searched range: the row from -40 to +5 starts at
                // -20, and the row from +12 to +3 h ends at +40.
                Assert.Equal(new[] { T0.AddMinutes(-20), T0.AddMinutes(5), T0.AddMinutes(12), T0.AddMinutes(40) }, Sections(reader.MarksVideoRecorded));
                Assert.Equal(new[] { T0.AddMinutes(2), T0.AddMinutes(4) }, Sections(reader.MarksMotion));
                Assert.Equal(new[] { T0.AddMinutes(6), T0.AddMinutes(10) }, Sections(reader.MarksOffline));
                Assert.Equal(0, reader.MarksContact.Count);
                Assert.True(reader.rangeIncluded(shown));

                // Two hours shown: six are searched, without alarms.
                shown = new TimeInterval(T0, T0.AddHours(2));
                reader.StartTLSearch(shown, shown, 1000);
                // Alarms are left out at this range, so the motion marks dropping to zero shows
                // that the new search has finished.
                Host.Pump(() => reader.MarksMotion.Count == 0);
                // The six searched hours reach past +3 h, so the second recording now keeps its
                // own end.
                Assert.Equal(T0.AddHours(3), reader.MarksVideoRecorded[1].TimeInterval.End.UTC);
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// Flattens marks into start and end pairs in collection order, so n marks give 2n times
        /// that compare as one array.
        /// </summary>
        private static List<DateTime> Sections(TLMarkCollection marks)
        {
            List<DateTime> times = new List<DateTime>();
            for (int i = 0; i < marks.Count; i++)
            {
                times.Add(marks[i].TimeInterval.Start.UTC);
                times.Add(marks[i].TimeInterval.End.UTC);
            }
            return times;
        }

        [Fact]
        public void HopSearchBuffersTheEventsOnBothSidesOfThePosition()
        {
            MediaDatabaseClass db = new MediaDatabaseClass();
            db.AddRecording(1, EventTypeEnum.eteBookmark, T0.AddMinutes(-20), T0.AddMinutes(-20), "Before");
            db.AddRecording(1, EventTypeEnum.eteBookmark, T0.AddMinutes(25), T0.AddMinutes(25), "After");
            db.AddRecording(1, EventTypeEnum.eteMotion, T0.AddMinutes(-50), T0.AddMinutes(-49), null);
            db.AddRecording(1, EventTypeEnum.eteMotion, T0.AddMinutes(50), T0.AddMinutes(51), null);
            db.AddRecording(2, EventTypeEnum.eteMotion, T0.AddMinutes(55), T0.AddMinutes(56), null);
            // The filter is static and is reset to MarkTypes.No in finally, so it does not carry
            // into other tests.
            TLHopSearch.HopFilter = MarkTypes.MotionRecording;
            TLHopSearch hop = new TLHopSearch(db, 1);
            int finished = 0;
            // The event is static, so the handler counts every finished search and is removed in
            // finally.
            TLHopSearch.HopSearchFinishedEvent handler = delegate { finished++; };
            TLHopSearch.HopSearchFinished += handler;
            try
            {
                hop.Position = T0;
                Host.Pump(() => finished == 1);
                // The two bookmarks plus the two track 1 motion rows; the track 2 row at +55 is
                // not buffered.
                Assert.Equal(4, hop.HopBuffer.Count);
                Dictionary<object, TLMarkCollection> sorted = hop.HopBufferSorted;
                // Events on both sides of the position are kept, each kind under its own MarkTypes
                // key.
                Assert.Equal(new[] { T0.AddMinutes(-50), T0.AddMinutes(-49), T0.AddMinutes(50), T0.AddMinutes(51) }, Sections(sorted[MarkTypes.MotionRecording]));
                Assert.Equal("Before", sorted[MarkTypes.Bookmark][0].Text);
                Assert.Equal("After", sorted[MarkTypes.Bookmark][1].Text);

                hop.Position = T0.AddSeconds(20);
                // A 20 s move starts no new search within 300 ms, and the same sorted dictionary
                // instance is returned.
                System.Threading.Thread.Sleep(300);
                Assert.Equal(1, finished);
                Assert.Same(sorted, hop.HopBufferSorted);

                // Alarms switched on search again at once, the position unmoved.
                hop.SearchAlarms = true;
                Host.Pump(() => finished == 2);
                // The search with alarms adds two entries to the earlier four.
                Assert.Equal(6, hop.HopBuffer.Count);
            }
            finally
            {
                TLHopSearch.HopSearchFinished -= handler;
                TLHopSearch.HopFilter = MarkTypes.No;
                hop.Dispose();
            }
        }

        [Fact]
        public void MarksKeepTheirTextAndAlarmsTakeThePreEventOffset()
        {
            using (Host host = new Host())
            {
                try
                {
                    // The offset is in seconds: 5 widens a motion mark by 5000 ms at each end.
                    host.Panel.PreEventOffset = 5;
                    TimeInterval64 interval = new TimeInterval64(T0.AddMinutes(1), T0.AddMinutes(2));
                    TLMark motion = new TLMark(MarkTypes.MotionRecording, interval);
                    TLMark bookmark = new TLMark(MarkTypes.Bookmark, interval, "Gate");
                    Assert.Equal(interval.StartUTCMsec2000 - 5000, motion.StartUTCMsec2000Offset);
                    Assert.Equal(interval.EndUTCMsec2000 + 5000, motion.EndUTCMsec2000Offset);
                    // Bookmarks are not widened.
                    Assert.Equal(interval.StartUTCMsec2000, bookmark.StartUTCMsec2000Offset);
                    Assert.Equal("Gate", bookmark.Text);

                    host.Panel.PreEventOffset = 2;
                    // The offset is read when the property is used, so a mark made earlier follows
                    // the new value of 2 s.
                    Assert.Equal(interval.EndUTCMsec2000 + 2000, motion.EndUTCMsec2000Offset);
                    // A mark nothing holds any more is collected.
                    Assert.Contains(MadeMarks(), mark => !mark.IsAlive);
                }
                finally
                {
                    // Restores the offset even when an assertion has failed.
                    host.Panel.PreEventOffset = 0;
                }
            }
        }

        /// <summary>
        /// NoInlining keeps the marks in this method's own frame, so no local of the caller still
        /// holds them when they are collected.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<WeakReference> MadeMarks()
        {
            List<WeakReference> marks = new List<WeakReference>();
            for (int i = 0; i < 100; i++)
                marks.Add(new WeakReference(new TLMark(MarkTypes.MotionRecording, new TimeInterval64(T0, T0))));
            GC.Collect();
            // Objects freed by finalizers are only reclaimed by the second Collect.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return marks;
        }
    }
}
