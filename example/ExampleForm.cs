/*
 * Builds a window with one timeline panel showing three camera lines, and fills the media database
 * with recordings and events from the last thirty hours. The panel's selection, seek and
 * right-click events are printed to the console. Playback starts six hours back. A seek made on
 * the panel is passed on to the player, so the panel drives playback and the player reports its
 * time back to the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.Timeline;

namespace TimelineExample
{
    /// <summary>
    /// Host of the timeline panel: three cameras on the stand-in media database, played by the
    /// stand-in playback controller; the panel's events are printed to the console.
    /// </summary>
    public class ExampleForm : Form
    {
        /// <summary>
        /// The panel docks over the whole client area; its lines read their recordings from
        /// m_database and follow m_player's time.
        /// </summary>
        private TLPanel m_panel = new TLPanel();
        private MediaDatabaseClass m_database = new MediaDatabaseClass();
        private PlaybackControllerClass m_player = new PlaybackControllerClass();

        public ExampleForm()
        {
            Text = "Timeline example";
            ClientSize = new Size(1000, 240);
            m_panel.Dock = DockStyle.Fill;
            Controls.Add(m_panel);

            // One UTC reference time, so every recording and mark of a run lines up against the
            // others.
            DateTime now = DateTime.UtcNow;
            for (int track = 1; track <= 3; track++)
            {
                // Continuous recording with a gap of one hour, shifted a little per camera.
                DateTime gap = now.AddHours(-9 - track);
                // The first recording stops where the gap begins: for camera 1 it runs from
                // now-30h to now-10h, for camera 3 from now-30h to now-12h.
                m_database.AddRecording(track, EventTypeEnum.eteVideoRecorded, now.AddHours(-30), gap, null);
                // Recording resumes one hour after the gap starts and runs up to now, which leaves
                // a one-hour hole per camera.
                m_database.AddRecording(track, EventTypeEnum.eteVideoRecorded, gap.AddHours(1), now, null);
                // The motion event moves one hour later per camera: camera 1 at now-6h, camera 3
                // at now-4h, each lasting ten minutes.
                m_database.AddRecording(track, EventTypeEnum.eteMotion, now.AddHours(-7 + track), now.AddHours(-7 + track).AddMinutes(10), null);
                m_database.AddRecording(track, EventTypeEnum.eteMotion, now.AddHours(-3), now.AddHours(-3).AddMinutes(4), null);
            }
            // A contact alarm appears only on camera 2, and an offline span only on camera 3.
            m_database.AddRecording(2, EventTypeEnum.eteContact, now.AddHours(-4), now.AddHours(-4).AddMinutes(5), null);
            // A bookmark has equal start and end. Its text is what the panel reports for the mark
            // under the mouse.
            m_database.AddRecording(1, EventTypeEnum.eteBookmark, now.AddHours(-5.5), now.AddHours(-5.5), "Delivery at the gate");
            m_database.AddRecording(3, EventTypeEnum.eteOffline, now.AddHours(-16), now.AddHours(-14), null);

            // The panel follows this controller's playback time for its hairline.
            m_panel.PlaybackControler = m_player;
            for (int track = 1; track <= 3; track++)
            {
                TLTrackCollection tracks = new TLTrackCollection();
                tracks.Add(new TLTrack(m_database, track));
                // Each line holds a single track that reads its camera number from the shared
                // database.
                TLLine line = new TLLine("Camera " + track, tracks);
                if (track == 1)
                {
                    // Only camera 1 gets line marks: a one-hour clip mark with a text, and a
                    // two-hour accentuation that dims the rest of the row.
                    line.Marks.Add(new TLMark(MarkTypes.Clipmark, new TimeInterval64(now.AddHours(-8), now.AddHours(-7)), "Clip for the report"));
                    line.Marks.Add(new TLMark(MarkTypes.Accentuation, new TimeInterval64(now.AddHours(-6.5), now.AddHours(-4.5))));
                }
                m_panel.Lines.Add(line);
            }

            m_panel.SelectedTimeRangeChanged += new SelectedTimeRangeHandler(m_panel_SelectedTimeRangeChanged);
            m_panel.SeekPerformed += new SeekPerformedHandler(m_panel_SeekPerformed);
            m_panel.RightMouseDown += new TimelineMouseHandler(m_panel_RightMouseDown);

            // Playback starts at now-6h, which lies inside the second recording of every camera.
            Time64 start = new Time64Class();
            start.UTC = now.AddHours(-6);
            m_player.Seek(start);
            m_player.Play();
        }

        private void m_panel_SelectedTimeRangeChanged(ITimeInterval range)
        {
            Console.WriteLine("SelectedTimeRangeChanged: {0:u} - {1:u}", range.Start.UTC, range.End.UTC);
        }

        private void m_panel_SeekPerformed(Time64 position)
        {
            Console.WriteLine("SeekPerformed: {0:u}", position.UTC);
            // Handing the position to the player is what turns a double click on the panel into a
            // playback jump.
            m_player.Seek(position);
        }

        private void m_panel_RightMouseDown(ILine line, Time64 position, MarkTypes marks, string text, Point point)
        {
            // line is null when the press was not over a line.
            Console.WriteLine("RightMouseDown: {0} at {1:u}, marks {2}, text '{3}', point {4}",
                line == null ? "(no line)" : line.Name, position.UTC, marks, text, point);
        }

        /// <summary>
        /// Windows Forms requires its UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.Run(new ExampleForm());
        }
    }
}
