using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.Timeline.Controls;
using Xunit;

namespace Ixdalin.VideoSDK.Timeline.Tests
{
    /// <summary>
    /// What the user does in the timeline area, searches, hops, playback and the scrollbar.
    /// </summary>
    public class InteractionTests
    {
        static readonly DateTime T0 = Host.T0;

        [Fact]
        public void DragSelectsARangeAndAClickSelectsTheLine()
        {
            using (Host host = new Host())
            {
                host.Show(TimeSpan.FromHours(1));
                host.AddLine("Camera 1");
                TLLine second = host.AddLine("Camera 2");
                host.Panel.SetMarkColor(MarkTypes.Selection, Color.Purple);
                ITimeInterval raised = null;
                host.Panel.SelectedTimeRangeChanged += delegate(ITimeInterval range) { raised = range; };
                // Row 1 is the second line, so the press below also makes it the selected line.
                int y = host.RowY(1);

                // Pressing at x 400 and releasing at 200 drags right to left; the asserts expect
                // no event during the move, one on release, and a range ordered from the time at x
                // 200 to the time at x 400.
                Host.Mouse(host.Area, "OnMouseDown", MouseButtons.Left, 400, y);
                Host.Mouse(host.Area, "OnMouseMove", MouseButtons.Left, 300, y);
                Assert.Null(raised);
                Host.Mouse(host.Area, "OnMouseUp", MouseButtons.Left, 200, y);

                Assert.Same(second, host.Panel.SelectedLine);
                Assert.Equal(host.Scale.toTime(200), raised.Start.UTC);
                Assert.Equal(host.Scale.toTime(400), raised.End.UTC);
                Assert.Equal(raised.StartUTCMsec2000, host.Panel.SelectedTimeRange.StartUTCMsec2000);
                // The selection is expected on row 0 too, not only on the selected line's row:
                // purple at x 300, inside 200 to 400, and not at x 100.
                Bitmap rows = Host.Render(host.Area);
                Assert.True(Host.Same(Color.Purple, rows.GetPixel(300, host.RowY(0))));
                Assert.False(Host.Same(Color.Purple, rows.GetPixel(100, host.RowY(0))));

                // A click clears the selection and says so; a second click changes nothing.
                Host.Mouse(host.Area, "OnMouseDown", MouseButtons.Left, 100, y);
                Host.Mouse(host.Area, "OnMouseUp", MouseButtons.Left, 100, y);
                Assert.Equal(raised.Start.UTC, raised.End.UTC);
                raised = null;
                Host.Mouse(host.Area, "OnMouseDown", MouseButtons.Left, 150, y);
                Host.Mouse(host.Area, "OnMouseUp", MouseButtons.Left, 150, y);
                Assert.Null(raised);

                // Start and end are given reversed; the area is expected to store them in order.
                host.Panel.SelectedTimeRange = new TimeInterval64(T0.AddMinutes(20), T0.AddMinutes(10));
                Assert.Equal(T0.AddMinutes(10), host.Area.SelectionStart);
                Assert.Equal(T0.AddMinutes(20), host.Area.SelectionEnd);
            }
        }

        [Fact]
        public void DoubleClickSeeksAndRightClickTellsWhatIsUnderTheMouse()
        {
            using (Host host = new Host())
            {
                host.Show(TimeSpan.FromHours(1));
                TLLine line = host.AddLine("Camera 1");
                // A zero-length bookmark at minute 30; the right click two pixels to its right is
                // still expected to report it with its text.
                line.Marks.Add(new TLMark(MarkTypes.Bookmark, new TimeInterval64(T0.AddMinutes(30), T0.AddMinutes(30)), "Door opened"));
                Time64 seek = null;
                host.Panel.SeekPerformed += delegate(Time64 t) { seek = t; };
                ILine rightLine = null;
                MarkTypes rightMarks = MarkTypes.No;
                string rightText = null;
                Point rightPoint = Point.Empty;
                host.Panel.RightMouseDown += delegate(ILine l, Time64 position, MarkTypes marks, string text, Point point)
                {
                    rightLine = l;
                    rightMarks = marks;
                    rightText = text;
                    rightPoint = point;
                };
                int y = host.RowY(0);

                Host.Mouse(host.Area, "OnMouseDoubleClick", MouseButtons.Left, 250, y, 2);
                Assert.Equal(host.Scale.toTime(250), seek.UTC);

                int x = host.X(T0.AddMinutes(30)) + 2;
                Host.Mouse(host.Area, "OnMouseDown", MouseButtons.Right, x, y);
                Assert.Same(line, rightLine);
                Assert.Equal(MarkTypes.Bookmark, rightMarks);
                Assert.Equal("Door opened", rightText);
                // The point is expected in panel coordinates: the area's x plus the widths of the
                // camera-name area and the splitter, y unchanged.
                Assert.Equal(new Point(x + host.CameraArea.Width + host.Splitter.Width, y), rightPoint);

                // Forty pixels below row 0's middle is below the only line; the handler is still
                // called, with a null line.
                Host.Mouse(host.Area, "OnMouseDown", MouseButtons.Right, 100, host.RowY(0) + 40);
                Assert.Null(rightLine);
            }
        }

        [Fact]
        public void EventSearchAddsMarksAndTheProgressBarFollows()
        {
            using (Host host = new Host())
            {
                // Of these five, the motion at two hours lies outside the dragged range of minutes
                // 5 to 55 and the video recording is not a searched kind, which leaves the three
                // that the expected marks match, in start order.
                host.Database.AddRecording(1, EventTypeEnum.eteMotion, T0.AddMinutes(10), T0.AddMinutes(12), null);
                host.Database.AddRecording(1, EventTypeEnum.eteRelay, T0.AddMinutes(20), T0.AddMinutes(21), null);
                host.Database.AddRecording(1, EventTypeEnum.eteVideoSignal, T0.AddMinutes(25), T0.AddMinutes(26), null);
                host.Database.AddRecording(1, EventTypeEnum.eteMotion, T0.AddHours(2), T0.AddHours(2.1), null);
                host.Database.AddRecording(1, EventTypeEnum.eteVideoRecorded, T0, T0.AddHours(1), null);
                host.Show(TimeSpan.FromHours(1));
                TLLine line = host.AddLine("Camera 1", 1);
                TLDatabaseReader reader = (line.Tracks[0] as TLTrack).DatabaseReader;
                // Probe points on the bottom row, where the progress bar is drawn, two pixels in
                // from the right and left edges.
                int right = host.Area.Width - 2, left = 2, bar = host.Area.Height - 2;

                // The range is dragged from right to left.
                Host.Mouse(host.Area, "OnMouseDown", MouseButtons.Left, host.X(T0.AddMinutes(55)), host.RowY(0));
                Host.Mouse(host.Area, "OnMouseUp", MouseButtons.Left, host.X(T0.AddMinutes(5)), host.RowY(0));
                host.Panel.StartSearch(MarkTypes.MotionRecording | MarkTypes.InputAlarmRecording | MarkTypes.VideoLossRecording, true);
                Host.Pump(() => reader.Progress == 100 && Host.Same(Color.LimeGreen, Host.Render(host.Area).GetPixel(right, bar)));
                List<MarkTypes> found = new List<MarkTypes>();
                foreach (IMark mark in line.Marks)
                    found.Add(mark.Type);
                Assert.Equal(new List<MarkTypes> { MarkTypes.MotionRecording, MarkTypes.InputAlarmRecording, MarkTypes.VideoLossRecording }, found);

                host.Panel.StopSearch();
                // Stopping the search empties the bar, so its left end is no longer green.
                Assert.False(Host.Same(Color.LimeGreen, Host.Render(host.Area).GetPixel(left, bar)));

                host.Panel.StartSearch(MarkTypes.MotionRecording, false);
                // With false, 25 percent already colours the right end but not the left.
                host.Panel.SetSearchProgress(25, false);
                Bitmap rows = Host.Render(host.Area);
                Assert.True(Host.Same(Color.LimeGreen, rows.GetPixel(right, bar)));
                Assert.False(Host.Same(Color.LimeGreen, rows.GetPixel(left, bar)));
                // The asserts expect 180 to fill the bar to its left end and -3 to leave that end
                // uncoloured.
                host.Panel.SetSearchProgress(180, true);
                Assert.True(Host.Same(Color.LimeGreen, Host.Render(host.Area).GetPixel(left, bar)));
                host.Panel.SetSearchProgress(-3, true);
                Assert.False(Host.Same(Color.LimeGreen, Host.Render(host.Area).GetPixel(left, bar)));
            }
        }

        [Fact]
        public void HopsReachTheNextAndPreviousMarkOfTheSelectedLine()
        {
            using (Host host = new Host())
            {
                // The finally puts HopFilter back to No even when an assert fails.
                try
                {
                    host.Database.AddRecording(1, EventTypeEnum.eteMotion, T0.AddMinutes(10), T0.AddMinutes(12), null);
                    host.Database.AddRecording(1, EventTypeEnum.eteMotion, T0.AddMinutes(40), T0.AddMinutes(42), null);
                    // A bookmark at minute 35, between the two motions, is reachable only when
                    // Bookmark is in the hop mask.
                    host.Database.AddRecording(1, EventTypeEnum.eteBookmark, T0.AddMinutes(35), T0.AddMinutes(35), "Gate");
                    host.Show(TimeSpan.FromHours(1));
                    // With no pre-event offset the asserted seek times are the marks' own start
                    // times.
                    host.Panel.PreEventOffset = 0;
                    host.Panel.HopFilter = MarkTypes.MotionRecording;
                    TLLine line = host.AddLine("Camera 1", 1);
                    PlaybackControllerClass player = new PlaybackControllerClass();
                    host.Panel.PlaybackControler = player;
                    player.Seek(Host.Time(T0.AddMinutes(30)));
                    TLDatabaseReader reader = (line.Tracks[0] as TLTrack).DatabaseReader;
                    Host.Pump(() => host.Scale.Position == T0.AddMinutes(30) && reader.HopBufferSorted.ContainsKey(MarkTypes.MotionRecording));
                    List<DateTime> seeks = new List<DateTime>();
                    host.Panel.SeekPerformed += delegate(Time64 t) { seeks.Add(t.UTC); };

                    host.Panel.SeekNextMark(MarkTypes.MotionRecording);
                    Assert.Empty(seeks);

                    host.Panel.SelectedLine = line;
                    // From minute 30 the next motion starts at 40, and the scale position moves
                    // there with the seek.
                    host.Panel.SeekNextMark(MarkTypes.MotionRecording);
                    Assert.Equal(new[] { T0.AddMinutes(40) }, seeks);
                    Assert.Equal(T0.AddMinutes(40), host.Scale.Position);
                    // Back from 40 with Bookmark in the mask stops at the bookmark at 35; with
                    // motion alone, back from 35 passes it and reaches the motion at 10.
                    host.Panel.SeekPreviousMark(MarkTypes.MotionRecording | MarkTypes.Bookmark);
                    Assert.Equal(T0.AddMinutes(35), seeks[1]);
                    host.Panel.SeekPreviousMark(MarkTypes.MotionRecording);
                    Assert.Equal(T0.AddMinutes(10), seeks[2]);

                    // While a time range is selected, the hop is expected not to seek.
                    host.Panel.SelectedTimeRange = new TimeInterval64(T0, T0.AddMinutes(5));
                    host.Panel.SeekNextMark(MarkTypes.MotionRecording);
                    Assert.Equal(3, seeks.Count);
                }
                finally
                {
                    host.Panel.HopFilter = MarkTypes.No;
                }
            }
        }

        [Fact]
        public void PlaybackMovesTheHairlineAndIsAnnounced()
        {
            using (Host host = new Host())
            {
                host.Show(TimeSpan.FromHours(1));
                host.AddLine("Camera 1");
                PlaybackController announced = null;
                // The event is static, subscribed through the type, so the handler is removed
                // right after the one assignment it is meant to catch.
                TLPanel.PlaybackControlChangedEvent handler = delegate(PlaybackController pc) { announced = pc; };
                TLPanel.PlaybackControlChanged += handler;
                PlaybackControllerClass player = new PlaybackControllerClass();
                try
                {
                    host.Panel.PlaybackControler = player;
                }
                finally
                {
                    TLPanel.PlaybackControlChanged -= handler;
                }
                Assert.Same(player, announced);

                player.Seek(Host.Time(T0.AddMinutes(20)));
                Host.Pump(() => host.Scale.Position == T0.AddMinutes(20));
                Bitmap rows = Host.Render(host.Area);
                Assert.True(Host.Same(Color.Red, rows.GetPixel(host.X(T0.AddMinutes(20)), host.RowY(0))));
                Assert.False(Host.Same(Color.Red, rows.GetPixel(host.X(T0.AddMinutes(30)), host.RowY(0))));
            }
        }

        [Fact]
        public void TheScrollbarMovesRowsAndNamesTogether()
        {
            using (Host host = new Host(800, 100))
            {
                for (int i = 1; i <= 6; i++)
                    host.AddLine("Camera " + i);
                TLScrollBar scrollbar = host.Area.TimelineScrollbar;
                Assert.True(scrollbar.Visible);
                // With Value as the first visible row, as Host.RowTop uses it, a maximum of 3 over
                // six lines means three rows fit in 100 pixels.
                Assert.Equal(3, scrollbar.Maximum);
                int top = host.RowTop(0), height = host.Area.Timelines[0].m_height;
                Bitmap names = Host.Render(host.CameraArea);

                // After scrolling by two, row 2 sits at row 0's old top and each pixel of the
                // names there equals the pixel two row heights lower before; the area is painted
                // first, so m_top reflects the latest paint.
                scrollbar.Value = 2;
                Bitmap scrolled = Host.Render(host.CameraArea);
                Host.Render(host.Area);
                Assert.Equal(top, host.Area.Timelines[2].m_top);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < host.CameraArea.Width; x++)
                        Assert.Equal(names.GetPixel(x, top + 2 * height + y), scrolled.GetPixel(x, top + y));

                // The down arrow, the track below the thumb and a drag of the thumb.
                scrollbar.Value = 0;
                // Three pixels from the bottom is the down arrow, one step; 20 pixels up is track
                // below the thumb, a jump to the Maximum of 3; dragging the thumb 12 pixels down
                // from y 20 moves it two steps.
                Host.Mouse(scrollbar, "OnMouseDown", MouseButtons.Left, 5, scrollbar.Height - 3);
                Host.Mouse(scrollbar, "OnMouseUp", MouseButtons.Left, 5, scrollbar.Height - 3);
                Assert.Equal(1, scrollbar.Value);
                scrollbar.Value = 0;
                Host.Mouse(scrollbar, "OnMouseDown", MouseButtons.Left, 5, scrollbar.Height - 20);
                Assert.Equal(3, scrollbar.Value);
                scrollbar.Value = 0;
                Host.Mouse(scrollbar, "OnMouseDown", MouseButtons.Left, 5, 20);
                Host.Mouse(scrollbar, "OnMouseMove", MouseButtons.Left, 5, 20 + 12);
                Host.Mouse(scrollbar, "OnMouseUp", MouseButtons.Left, 5, 20 + 12);
                Assert.Equal(2, scrollbar.Value);
            }
        }

        [Fact]
        public void TheScrollbarDrawsTheBitmapsAndColourItIsGiven()
        {
            using (Host host = new Host(800, 100))
            {
                for (int i = 1; i <= 6; i++)
                    host.AddLine("Camera " + i);
                TLScrollBar scrollbar = host.Area.TimelineScrollbar;
                // The arrow bitmap holds two 16×16 states side by side, olive on the left and navy
                // on the right; the asserts expect the left one drawn normally and the right one
                // while pressed.
                Bitmap thumb = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(thumb))
                    g.Clear(Color.Purple);
                Bitmap arrow = new Bitmap(32, 16);
                using (Graphics g = Graphics.FromImage(arrow))
                {
                    g.FillRectangle(Brushes.Olive, 0, 0, 16, 16);
                    g.FillRectangle(Brushes.Navy, 16, 0, 16, 16);
                }
                host.Panel.SetScrollbarElement(ScrollbarElements.Thumb, thumb);
                host.Panel.SetScrollbarElement(ScrollbarElements.ArrowUp, arrow);
                host.Panel.ScrollbarBackColor = Color.Teal;

                Bitmap drawn = Host.Render(scrollbar);
                // Down the column at x 8: the up arrow (olive) at y 8, the thumb (purple) at 28,
                // bare track in the back colour (teal) at 50; the down arrow is not drawn from the
                // olive bitmap, since only ArrowUp was set.
                Assert.True(Host.Same(Color.Purple, drawn.GetPixel(8, 28)));
                Assert.True(Host.Same(Color.Teal, drawn.GetPixel(8, 50)));
                Assert.True(Host.Same(Color.Olive, drawn.GetPixel(8, 8)));
                Assert.False(Host.Same(Color.Olive, drawn.GetPixel(8, scrollbar.Height - 8)));

                Host.Mouse(scrollbar, "OnMouseDown", MouseButtons.Left, 8, 8);
                Assert.True(Host.Same(Color.Navy, Host.Render(scrollbar).GetPixel(8, 8)));
            }
        }
    }
}
