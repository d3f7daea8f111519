/*
 * Builds a TLPanel inside a shown form over an in-memory media database and gives tests ways to
 * drive and inspect it. It reads non-public fields through reflection, calls protected event
 * methods directly, pumps messages until a condition holds, and paints controls into bitmaps. Show
 * sets zoom and position, then waits for the area to take them up. RowTop and RowY turn a row
 * index into a y in the area from the scale height and the scrollbar value.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.Timeline;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.VideoSDK.Timeline.Tests
{
    /// <summary>
    /// A shown form with a TLPanel on a stand-in media database, as a host program sets it up,
    /// and the means to drive and look at it.
    /// </summary>
    internal class Host : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly TLPanel Panel = new TLPanel();
        public readonly MediaDatabaseClass Database = new MediaDatabaseClass();
        public static readonly DateTime T0 = new DateTime(2026, 3, 2, 10, 0, 0);

        public Host(int width = 800, int height = 200)
        {
            Form.ClientSize = new Size(width, height);
            Panel.Dock = DockStyle.Fill;
            Form.Controls.Add(Panel);
            Form.Show();
            // A condition that is already true makes Pump run exactly one DoEvents round, so the
            // newly shown form handles its pending messages.
            Pump(() => true);
        }

        public TLArea Area { get { return Get<TLArea>(Panel, "tlArea"); } }
        public TLCameraArea CameraArea { get { return Get<TLCameraArea>(Panel, "cArea"); } }
        public Control Splitter { get { return Get<Control>(Panel, "splitter"); } }
        public TLScale Scale { get { return Area.TimelineScale; } }

        public TLLine AddLine(string name, params int[] tracks)
        {
            TLTrackCollection collection = new TLTrackCollection();
            foreach (int track in tracks)
                collection.Add(new TLTrack(Database, track));
            TLLine line = new TLLine(name, collection);
            Panel.Lines.Add(line);
            return line;
        }

        /// <summary>
        /// Shows [T0, T0 + length) and waits until the scale has arrived there.
        /// </summary>
        public void Show(TimeSpan length)
        {
            Panel.Zoom = new TimeInterval64(T0, T0 + length);
            // The position sits in the middle, where the scale never re-centres on it.
            Scale.Position = T0 + TimeSpan.FromTicks(length.Ticks / 2);
            Pump(() => Area.Range.begin == T0 && Area.Range.end > T0);
        }

        public int X(DateTime t) { return Scale.toX(t); }

        public int RowTop(int i)
        {
            // Below the scale and a one-pixel gap, shifted up by the rows scrolled away; row i's
            // height serves for every row. With scale height 30, row height 20, scrollbar value 2
            // and i = 3: 30 + 1 + 1 × 20 = 51.
            return Scale.Height + 1 + (i - Area.TimelineScrollbar.Value) * Area.Timelines[i].m_height;
        }

        public int RowY(int i)
        {
            return RowTop(i) + Area.Timelines[i].m_height / 2;
        }

        public void Dispose()
        {
            Form.Dispose();
        }

        public static void Pump(Func<bool> done, int timeoutMs = 5000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(timeoutMs);
            do
            {
                Application.DoEvents();
                if (done())
                    return;
                Thread.Sleep(10);
            } while (DateTime.Now < until);
            // One more check after the deadline, so a condition that became true during the last
            // sleep still passes; otherwise the test fails with "timed out".
            Assert.True(done(), "timed out");
        }

        public static T Get<T>(object o, string field)
        {
            // Finds only instance fields declared on the object's runtime type; an unknown name
            // makes GetField return null and GetValue then throw.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Calls a protected event method of a control (OnMouseDown, OnPaint, ...), as the window
        /// system would.
        /// </summary>
        public static void Raise(Control c, string method, EventArgs e)
        {
            // The overload is chosen by the argument's runtime type, so a MouseEventArgs reaches
            // OnMouseDown(MouseEventArgs) and a PaintEventArgs reaches OnPaint.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        public static void Mouse(Control c, string method, MouseButtons button, int x, int y, int clicks = 1)
        {
            Raise(c, method, new MouseEventArgs(button, clicks, x, y, 0));
        }

        public static Bitmap Render(Control c)
        {
            // At least 1×1, since Bitmap rejects a zero size; the magenta background shows any
            // pixel the paint left untouched.
            Bitmap bitmap = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height));
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Magenta);
                Raise(c, "OnPaint", new PaintEventArgs(g, c.ClientRectangle));
            }
            return bitmap;
        }

        public static bool Same(Color a, Color b)
        {
            return a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public static Time64 Time(DateTime utc)
        {
            Time64 t = new Time64Class();
            t.UTC = utc;
            return t;
        }
    }
}
