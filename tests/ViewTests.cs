/*
 * Builds a Host around the timeline panel, then checks its controls: the camera name area, the
 * timeline area, the scale ruler and the splitter. Most tests render a control to a bitmap and
 * compare pixel colours at points mapped from times and rows through host.X, host.RowY and
 * host.RowTop. Mouse input is sent by calling the controls' protected handlers by name through
 * Host.Mouse. Private fields are read through Host.Get. The splitter test also moves the real
 * screen cursor. Other tests redirect Console.Error and restore it afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using Xunit;

namespace Ixdalin.VideoSDK.Timeline.Tests
{
    /// <summary>
    /// Rows, marks, appearance, scale, zoom, splitter and layout of the panel.
    /// </summary>
    public class ViewTests
    {
        /// <summary>
        /// Shared reference instant from Host.
        /// </summary>
        static readonly DateTime T0 = Host.T0;

        [Fact]
        public void RowsShowTheRecordingsOfTheirTracksAndGoWithTheirLine()
        {
            using (Host host = new Host())
            {
                host.Database.AddRecording(1, EventTypeEnum.eteVideoRecorded, T0.AddMinutes(-30), T0.AddMinutes(20), null);
                // Track 1 has a gap from +20 to +40 minutes, while track 2 below covers the whole
                // hour.
                host.Database.AddRecording(1, EventTypeEnum.eteVideoRecorded, T0.AddMinutes(40), T0.AddHours(2), null);
                host.Database.AddRecording(2, EventTypeEnum.eteVideoRecorded, T0.AddMinutes(-30), T0.AddHours(2), null);
                host.Show(TimeSpan.FromHours(1));
                TLLine first = host.AddLine("Camera 1", 1);
                host.AddLine("Camera 2", 2);
                TLDatabaseReader reader = (first.Tracks[0] as TLTrack).DatabaseReader;
                // Rendering before both sections arrive would show the gap colour everywhere.
                Host.Pump(() => reader.MarksVideoRecorded.Count == 2);

                Bitmap rows = Host.Render(host.Area);
                // Default appearance: recorded time in MediumSeaGreen, time without recording in
                // LightGray.
                Color recorded = Color.MediumSeaGreen, none = Color.LightGray;
                Assert.True(Host.Same(recorded, rows.GetPixel(host.X(T0.AddMinutes(10)), host.RowY(0))));
                // +28 minutes lies in track 1's gap, yet the same x on row 1 is green because
                // track 2 is recording then.
                Assert.True(Host.Same(none, rows.GetPixel(host.X(T0.AddMinutes(28)), host.RowY(0))));
                Assert.True(Host.Same(recorded, rows.GetPixel(host.X(T0.AddMinutes(50)), host.RowY(0))));
                Assert.True(Host.Same(recorded, rows.GetPixel(host.X(T0.AddMinutes(28)), host.RowY(1))));

                // The track data paints only as TimelineSearchFilter allows.
                host.Panel.TimelineSearchFilter = MarkTypes.MotionRecording;
                // With only motion allowed, the recorded section at +10 falls back to the gap
                // colour.
                Assert.True(Host.Same(none, Host.Render(host.Area).GetPixel(host.X(T0.AddMinutes(10)), host.RowY(0))));

                // A selection reaching past the shown range widens the next search to take it in.
                host.Panel.SelectedTimeRange = new TimeInterval64(T0.AddHours(-3), T0.AddMinutes(10));
                host.Panel.Zoom = new TimeInterval64(T0, T0.AddMinutes(30));
                // The selection starts at -3 h, before the 30 minutes being zoomed to, so the
                // reader's range begins there.
                Host.Pump(() => reader.Range.begin == T0.AddHours(-3));

                // The second row's y is taken before the first line is removed.
                int secondRowY = host.RowY(1);
                host.Panel.Lines.Remove(first);
                Assert.Equal(1, host.Area.Timelines.Count);
                Assert.Equal("Camera 2", host.Area.Timelines[0].FirstLine.Name);
                // The remaining line moves up into row 0, so the old second row shows empty white
                // background.
                Assert.True(Host.Same(Color.White, Host.Render(host.Area).GetPixel(host.X(T0.AddMinutes(28)), secondRowY)));
            }
        }

        [Fact]
        public void LineMarksPaintAsFilterAllowsAndRepaintWhenTheyChange()
        {
            using (Host host = new Host())
            {
                host.Show(TimeSpan.FromHours(1));
                TLLine line = host.AddLine("Camera 1");
                bool invalidated = false;
                // Adding marks must invalidate the area; the flag shows that a repaint was
                // requested.
                host.Area.Invalidated += delegate { invalidated = true; };
                line.Marks.Add(new TLMark(MarkTypes.MotionRecording, new TimeInterval64(T0.AddMinutes(10), T0.AddMinutes(20))));
                line.Marks.Add(new TLMark(MarkTypes.Bookmark, new TimeInterval64(T0.AddMinutes(40), T0.AddMinutes(40))));
                Host.Pump(() => invalidated);

                Bitmap rows = Host.Render(host.Area);
                // A motion span fills the row's middle in orange, while a zero-length bookmark is
                // checked in blue just under the row top.
                Assert.True(Host.Same(Color.Orange, rows.GetPixel(host.X(T0.AddMinutes(15)), host.RowY(0))));
                Assert.True(Host.Same(Color.Blue, rows.GetPixel(host.X(T0.AddMinutes(40)), host.RowTop(0) + 1)));

                // Filter passes bookmarks only, so the motion span at +15 paints the no-recording
                // gray.
                host.Panel.Filter = MarkTypes.Bookmark;
                rows = Host.Render(host.Area);
                Assert.True(Host.Same(Color.LightGray, rows.GetPixel(host.X(T0.AddMinutes(15)), host.RowY(0))));
                Assert.True(Host.Same(Color.Blue, rows.GetPixel(host.X(T0.AddMinutes(40)), host.RowTop(0) + 1)));

                // Marks of one kind removed while another thread adds marks: no added mark is lost.
                System.Threading.Thread adder = new System.Threading.Thread(delegate()
                {
                    // The other thread adds 20000 bookmarks while this thread keeps removing
                    // motion marks from the same collection.
                    for (int i = 0; i < 20000; i++)
                        line.Marks.Add(new TLMark(MarkTypes.Bookmark, new TimeInterval64(T0, T0)));
                });
                adder.Start();
                while (adder.IsAlive)
                    line.Marks.Remove(MarkTypes.MotionRecording);
                // 20001 is the first bookmark plus the 20000 added; only the motion mark is gone.
                Assert.Equal(20001, line.Marks.Count);
            }
        }

        [Fact]
        public void AppearanceSettingsReachWhatTheControlsDrawWith()
        {
            using (Host host = new Host())
            {
                host.AddLine("Camera 1");
                // Combined flags set each listed kind, here both the no-recording and the
                // selection brush.
                host.Panel.SetMarkColor(MarkTypes.NoRecording | MarkTypes.Selection, Color.Purple);
                TLAppearanceProvider drawn = host.Area.TLAppearanceProvider;
                Assert.Equal(Color.Purple, ((SolidBrush)drawn.MarkBrushNoRecording).Color);
                Assert.Equal(Color.Purple, ((SolidBrush)drawn.SelectionBrush).Color);
                // Kinds not listed keep their default colours.
                Assert.Equal(Color.Orange, ((SolidBrush)drawn.MarkBrushMotionRecording).Color);
                // An empty line paints its no-recording colour, so purple shows at x 100.
                Assert.True(Host.Same(Color.Purple, Host.Render(host.Area).GetPixel(100, host.RowY(0))));

                // Row height is item height plus twice the margin: 16 + 2 × 2 by default, then 10
                // + 2 × 4 for Small and Big.
                Assert.Equal(16 + 2 * 2, host.Area.Timelines[0].m_height);
                host.Panel.TimlineItemHeight = Dimension.Small;
                host.Panel.TimlineItemMargin = Dimension.Big;
                Assert.Equal(10 + 2 * 4, host.Area.Timelines[0].m_height);

                host.Panel.SplitterWidth = 9;
                Assert.Equal(9, host.Splitter.Width);
                // The area starts right after the camera area and the splitter.
                Assert.Equal(host.CameraArea.Width + 9, host.Area.Left);

                Font font = new Font(FontFamily.GenericSerif, 14);
                host.Panel.CameraAreaTextFont = font;
                // The same Font instance is passed on, and a bold variant is made from it.
                Assert.Same(font, host.CameraArea.TLAppearanceProvider.CameraAreaTextFont);
                Assert.True(host.CameraArea.TLAppearanceProvider.CameraAreaTextFontBold.Bold);

                host.Panel.HairlineColor = Color.Cyan;
                // The provider's brush member is named HarilineBrush.
                Assert.Equal(Color.Cyan, ((SolidBrush)host.Area.TLAppearanceProvider.HarilineBrush).Color);
            }
        }

        [Fact]
        public void ZoomStepsKeepThirtySecondsAndCentreOnThePosition()
        {
            using (Host host = new Host())
            {
                host.Show(TimeSpan.FromHours(1));
                DateTime position = host.Scale.Position;

                host.Panel.SetZoom(ZoomSteps._15_min);
                ITimeInterval zoom = host.Panel.Zoom;
                Assert.Equal(TimeSpan.FromMinutes(15), zoom.End.UTC - zoom.Start.UTC);
                // A step is centred on the position, so a 15 minute step starts 7.5 minutes before
                // it.
                Assert.Equal(position, zoom.Start.UTC.AddMinutes(7.5));

                host.Panel.Zoom = new TimeInterval64(T0, T0.AddSeconds(10));
                zoom = host.Panel.Zoom;
                Assert.Equal(T0.AddSeconds(-10), zoom.Start.UTC);
                // A zoom under 30 s is widened to 30 s around its centre T0 + 5 s, giving -10 s to
                // +20 s.
                Assert.Equal(T0.AddSeconds(20), zoom.End.UTC);

                host.Panel.SetZoom(ZoomSteps._1_h);
                host.Panel.ZoomIn();
                // ZoomIn halves the one hour step; ZoomOut doubles it back around the same
                // position.
                Assert.Equal(TimeSpan.FromMinutes(30), host.Scale.Range.Length);
                host.Panel.ZoomOut();
                Assert.Equal(TimeSpan.FromHours(1), host.Scale.Range.Length);
                Assert.Equal(position, host.Scale.Range.Center);

                // The range animates to its target.
                Host.Pump(() => host.Area.Range.Length == TimeSpan.FromHours(1));

                // A factor zoom under 8 s is refused, and no listener hears of it.
                bool told = false;
                host.Scale.ZoomFactorChanged += delegate { told = true; };
                // A factor of 1000 would shrink the hour to 3.6 s, below the 8 s floor.
                host.Scale.Zoom(1000d);
                Assert.Equal(TimeSpan.FromHours(1), host.Scale.Range.Length);
                Assert.False(told);
            }
        }

        [Fact]
        public void DraggingTheRulerShiftsTheRangeAndTheTooltipNamesBookmarks()
        {
            using (Host host = new Host())
            {
                host.Show(TimeSpan.FromHours(1));
                TLLine line = host.AddLine("Camera 1");
                line.Marks.Add(new TLMark(MarkTypes.Bookmark, new TimeInterval64(T0.AddMinutes(30), T0.AddMinutes(30)), "Door opened"));
                TLScale scale = host.Scale;
                // The time span of 100 pixels at the current scale.
                TimeSpan hundredPixels = scale.toTimeSpan(100);

                Host.Mouse(scale, "OnMouseDown", MouseButtons.Left, 400, 5);
                Host.Mouse(scale, "OnMouseMove", MouseButtons.Left, 350, 5);
                // Dragging left by 100 px in two 50 px steps moves the start later by about 100 px
                // of time; each step is truncated, so the start may fall up to 2 px short.
                Host.Mouse(scale, "OnMouseUp", MouseButtons.Left, 300, 5);
                // Each step is cut to whole pixels.
                Assert.InRange(host.Area.Range.begin, T0 + hundredPixels - scale.toTimeSpan(2), T0 + hundredPixels);

                int x = host.X(T0.AddMinutes(30));
                Host.Mouse(scale, "OnMouseMove", MouseButtons.None, x, 5);
                // The ruler's tooltip is private and is read through Host.Get.
                string tip = Host.Get<ToolTip>(scale, "m_toolTip").GetToolTip(scale);
                Assert.StartsWith(scale.toTime(x).ToString("dd.MM.yyyy HH:mm"), tip);
                // The tip gives the hovered time, then a new line and the text of the bookmark
                // under the pointer.
                Assert.EndsWith("\nDoor opened", tip);
            }
        }

        [Fact]
        public void CollapsedViewHidesRowsAndNames()
        {
            using (Host host = new Host())
            {
                host.AddLine("Camera 1");
                int y = host.RowY(0);
                Bitmap names = Host.Render(host.CameraArea);
                host.Panel.CollapsedView = true;
                // Collapsed rows paint the white background where the line's gap colour was.
                Assert.True(Host.Same(Color.White, Host.Render(host.Area).GetPixel(100, y)));
                Bitmap collapsedNames = Host.Render(host.CameraArea);
                bool text = false, collapsedText = false;
                // Black pixels in the first 60 columns at the row's y mark drawn name text.
                for (int x = 0; x < 60; x++)
                {
                    text |= Host.Same(Color.Black, names.GetPixel(x, y));
                    collapsedText |= Host.Same(Color.Black, collapsedNames.GetPixel(x, y));
                }
                Assert.True(text);
                Assert.False(collapsedText);
            }
        }

        [Fact]
        public void SplitterDragsResizeTheCameraAreaAndMouseUpReachesThePanel()
        {
            using (Host host = new Host())
            {
                Control splitter = host.Splitter;
                int width = host.CameraArea.Width;
                MouseEventArgs up = null;
                host.Panel.MouseUp += delegate(object sender, MouseEventArgs e) { up = e; };

                Point screen = host.Panel.PointToScreen(new Point(splitter.Left + 1, 50));
                // The real cursor is moved along with each synthetic event, so both describe the
                // same 40 px drag.
                Cursor.Position = screen;
                Host.Mouse(splitter, "OnMouseDown", MouseButtons.Left, 1, 50);
                Cursor.Position = new Point(screen.X + 40, screen.Y);
                Host.Mouse(splitter, "OnMouseMove", MouseButtons.Left, 41, 50);
                Assert.Equal(width + 40, host.CameraArea.Width);
                // A left drag resizes the camera area at once, and the area follows the new width
                // plus the splitter.
                Assert.Equal(width + 40 + splitter.Width, host.Area.Left);
                Host.Mouse(splitter, "OnMouseUp", MouseButtons.Left, 1, 50);
                // The splitter's mouse up reaches the panel in panel coordinates: the splitter
                // starts at the camera area's width, so event x 1 becomes that width + 1.
                Assert.Equal(host.CameraArea.Width + 1, up.X);

                // A right drag only moves a preview until the button is released.
                width = host.CameraArea.Width;
                screen = Cursor.Position;
                Host.Mouse(splitter, "OnMouseDown", MouseButtons.Right, 1, 50);
                Cursor.Position = new Point(screen.X - 30, screen.Y);
                Host.Mouse(splitter, "OnMouseMove", MouseButtons.Right, -29, 50);
                // During a right drag the camera area keeps its width.
                Assert.Equal(width, host.CameraArea.Width);
                Host.Mouse(splitter, "OnMouseUp", MouseButtons.Right, -29, 50);
                // Releasing the right button applies the 30 px move.
                Assert.Equal(width - 30, host.CameraArea.Width);

                Host.Mouse(host.Area, "OnMouseUp", MouseButtons.Middle, 10, 20);
                // The area sits after the camera area and the splitter, so its x 10 reaches the
                // panel offset by both widths.
                Assert.Equal(host.CameraArea.Width + splitter.Width + 10, up.X);
                Host.Mouse(host.CameraArea, "OnMouseUp", MouseButtons.Middle, 10, 20);
                // The camera area starts at panel x 0, so x is passed on unchanged.
                Assert.Equal(10, up.X);
            }
        }

        [Fact]
        public void SuspendedLayoutHoldsTheChildrenAndThePainting()
        {
            using (Host host = new Host())
            {
                host.Panel.SuspendLayout();
                host.Form.Width += 100;
                // While layout is suspended, widening the form does not resize the scale to the
                // area's width.
                Assert.NotEqual(host.Area.Width, host.Scale.Width);
                // The suspended area renders magenta where its white background would be.
                Assert.True(Host.Same(Color.Magenta, Host.Render(host.Area).GetPixel(10, 50)));

                host.Panel.ResumeLayout(true);
                Assert.Equal(host.Area.Width, host.Scale.Width);
                // ResumeLayout(true) lays out the children again and restores normal painting.
                Assert.True(Host.Same(Color.White, Host.Render(host.Area).GetPixel(10, 50)));
            }
        }

        [Fact]
        public void FailingDatabaseCallsAreLogged()
        {
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // Error output is captured so the logged failure can be checked, and the original
            // writer is restored in finally.
            Console.SetError(log);
            TLTrack track = null;
            try
            {
                // The failing session is logged and not thrown, so the constructor returns a
                // track.
                track = new TLTrack(new FailingDatabase(), 1);
            }
            finally
            {
                Console.SetError(error);
                track.DatabaseReader.Dispose();
            }
            // The log names the reader class and carries the exception message.
            Assert.Contains("TLDatabaseReader", log.ToString());
            Assert.Contains("no database here", log.ToString());
        }

        /// <summary>
        /// Its only member throws on every search session request.
        /// </summary>
        private class FailingDatabase : IMediaDatabase
        {
            public SearchSession CreateSearchSession(SearchTypeEnum type)
            {
                throw new InvalidOperationException("no database here");
            }
        }

        [Fact]
        public void ImageSetDrawsFrameIOfTheStrip()
        {
            // A strip of three 10 × 10 frames side by side: red, lime and blue.
            Bitmap strip = new Bitmap(30, 10);
            using (Graphics g = Graphics.FromImage(strip))
            {
                g.FillRectangle(Brushes.Red, 0, 0, 10, 10);
                g.FillRectangle(Brushes.Lime, 10, 0, 10, 10);
                g.FillRectangle(Brushes.Blue, 20, 0, 10, 10);
            }
            ImageSet set = new ImageSet();
            set.RawImageSet = strip;
            // Three frames in a 30 px wide strip give frames of 10 × 10.
            set.ImageCount = 3;
            Bitmap target = new Bitmap(10, 10);
            using (Graphics g = Graphics.FromImage(target))
            {
                // Index 1 selects the middle frame, so the target becomes lime.
                set.Draw(g, 1);
            }
            Assert.Equal(new Size(10, 10), set.ImageSize);
            Assert.True(Host.Same(Color.Lime, target.GetPixel(5, 5)));

            ImageSet missing = new ImageSet();
            missing.ResourceName = "no.such.image.png";
            // A resource name that matches nothing leaves the set empty.
            Assert.True(missing.IsEmpty);
        }
    }
}
