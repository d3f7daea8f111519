/*
 * Draws a vertical splitter bar as a panel whose colour and width come from a
 * TLAppearanceProvider, which is refreshed from the TLAppearance given to the constructor. The
 * panel subscribes to AppearanceChanged to re-read colour and width, unsubscribes on Dispose, and
 * paints a one-pixel bevel, with a shared lock keeping painting and appearance updates apart.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Ixdalin.VideoSDK.Timeline
{
    class TLSplitter : System.Windows.Forms.Panel
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        TLAppearance m_tlAppearance = null;
        TLAppearanceProvider m_tlAppearanceProvider = null;
        public TLAppearanceProvider TLAppearanceProvider { get { return m_tlAppearanceProvider; } }

        /// <summary>
        /// Held by both UpdateAppearance and OnPaint, so a paint never runs while colour and width
        /// are being replaced.
        /// </summary>
        private object m_updateAppearanceLock = new object();//член для обновления окружения

        public TLSplitter(TLAppearance appearance)
        {
            m_tlAppearance = appearance;
            m_tlAppearance.AppearanceChanged += new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);

            m_tlAppearanceProvider = new TLAppearanceProvider();
            UpdateAppearance(appearance);

            InitializeComponent();

            BackColor = TLAppearanceProvider.SplitterColor;
            // All painting happens in the paint message with double buffering, which avoids
            // flicker when the bevel is redrawn.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

            Width = TLAppearanceProvider.SplitterWidth;
            Cursor = Cursors.VSplit;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing keeps the appearance object from calling into a disposed splitter.
                m_tlAppearance.AppearanceChanged -= new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Reads the stored m_tlAppearance rather than the parameter.
        /// </summary>
        void UpdateAppearance(TLAppearance appearance)
        {
            lock (m_updateAppearanceLock)
            {
                m_tlAppearanceProvider.UpdateApperance(m_tlAppearance);
                BackColor = m_tlAppearanceProvider.SplitterColor;
                Width = m_tlAppearanceProvider.SplitterWidth;
            }
        }
        private void m_tlAppearance_AppearanceChanged(TLAppearance appearance)
        {
            UpdateAppearance(appearance);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            lock (m_updateAppearanceLock)
            {
                // Bars 2 pixels wide or narrower get only the base painting. Black lines form the
                // right and bottom edges and white lines the left and top. The white lines stop
                // one pixel short: for Width 6 and Height 100, the white top runs from x 0 to 4
                // and the white left from y 98 to 0, leaving the black corners intact.
                if (Width > 2)
                {
                    Graphics g = e.Graphics;
                    Pen whitePen = Pens.White;
                    Pen blackPen = Pens.Black;

                    g.DrawLine(blackPen, new Point(Width - 1, 0), new Point(Width - 1, Height - 1));
                    g.DrawLine(blackPen, new Point(Width - 1, Height - 1), new Point(0, Height - 1));

                    g.DrawLine(whitePen, new Point(0, Height - 1 - 1), new Point(0, 0));
                    g.DrawLine(whitePen, new Point(0, 0), new Point(Width - 1 - 1, 0));
                }
            }
            base.OnPaint(e);
        }
    }
}
