/*
 * Draws a column of labels beside the timeline area, one row per timeline, starting at the
 * timeline whose index equals the scrollbar value. Each row shows the name of that timeline's
 * first line, centred vertically in the timeline's row height. The selected line is drawn in bold.
 * Moving the scrollbar or setting SelectedLine or Collapsed invalidates the panel so that OnPaint
 * redraws it. UpdateAppearance and OnPaint share one lock, so the provider's fonts and brush are
 * not refreshed in the middle of a paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Ixdalin.VideoSDK.Timeline
{
	internal class TLCameraArea : System.Windows.Forms.Panel
	{
		/// <summary> 
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private TLArea tlArea;
		private TLLine selectedLine;
		private bool collapsed;
		private TLAppearance m_tlAppearance;
		private TLAppearanceProvider m_tlAppearanceProvider = null;
		public TLAppearanceProvider TLAppearanceProvider
		{
			get
			{
				return m_tlAppearanceProvider;
			}
		}

		/// <summary>
		/// Held while TLAppearanceProvider is refreshed after an AppearanceChanged event, and for
		/// the whole of OnPaint.
		/// </summary>
		private object m_updateAppearanceLock = new object();

		public TLCameraArea(TLArea tlArea, TLAppearance appearance)
		{
			m_tlAppearance = appearance;
			m_tlAppearance.AppearanceChanged += new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);

			// The provider must exist before the next line refreshes it from the stored
			// appearance.
			m_tlAppearanceProvider = new TLAppearanceProvider();
			UpdateAppearance(appearance);

			// Für die Unterstützung des Windows Form-Designers diesen Aufruf hinzufügen.
			InitializeComponent();

			this.tlArea = tlArea;
			this.Width = 150;
			this.BackColor = appearance.CameraAreaBackColor;

			// User painting with double buffering draws the labels off-screen, which avoids
			// flicker on each invalidate.
			this.SetStyle(ControlStyles.UserPaint
				| ControlStyles.AllPaintingInWmPaint
				| ControlStyles.DoubleBuffer,
				true);

			// tlArea must already be assigned here; this handler makes the labels follow the
			// scrolled timelines.
			this.tlArea.TimelineScrollbar.ValueChanged += new EventHandler(TimelineScrollbar_ValueChanged);
		}

		/// <summary> 
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( Boolean disposing )
		{
			if ( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Komponenten-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		private void UpdateAppearance(TLAppearance appearance)
		{
			lock (m_updateAppearanceLock)
			{
				this.TLAppearanceProvider.UpdateApperance(m_tlAppearance);
			}
		}

		private void m_tlAppearance_AppearanceChanged(TLAppearance appearance)
		{
			UpdateAppearance(appearance);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			lock (m_updateAppearanceLock)
			{
				if (!collapsed)
				{
					Graphics graphics = e.Graphics;

					// Rows start one pixel below the scale. For example, with scale height 20,
					// m_height 30, font height 14 and visibleLine 2, y = 21 + 60 + (30 - 14) / 2 =
					// 89, and the box height is 15.
					int xScaleOffset = tlArea.TimelineScale.Height + 1;
					int visibleLine = 0;
					// The loop runs to the last timeline, even when rows fall below the panel.
					for (int i = tlArea.TimelineScrollbar.Value; i < tlArea.Timelines.Count; i++)
					{
						string textLine = tlArea.Timelines[i].FirstLine.Name;
						// The bold branch still centres the text using the regular font's height.
						if (tlArea.Timelines[i].FirstLine == selectedLine)
						{
							graphics.DrawString(textLine, this.TLAppearanceProvider.CameraAreaTextFontBold, this.TLAppearanceProvider.CameraAreaTextBrush, new RectangleF(0, xScaleOffset + (visibleLine * tlArea.Timelines[i].m_height) + ((tlArea.Timelines[i].m_height - this.TLAppearanceProvider.CameraAreaTextFont.Height) / 2), this.Width, this.TLAppearanceProvider.CameraAreaTextFont.Height + 1));
						}
						else
						{
							graphics.DrawString(textLine, this.TLAppearanceProvider.CameraAreaTextFont, this.TLAppearanceProvider.CameraAreaTextBrush, new RectangleF(0, xScaleOffset + (visibleLine * tlArea.Timelines[i].m_height) + ((tlArea.Timelines[i].m_height - this.TLAppearanceProvider.CameraAreaTextFont.Height) / 2), this.Width, this.TLAppearanceProvider.CameraAreaTextFont.Height + 1));
						}
						visibleLine++;
					}
				}
			}
			base.OnPaint(e);
		}

		private void TimelineScrollbar_ValueChanged(object sender, EventArgs e)
		{
			this.Invalidate(false);
		}

		#region Public Properties

		public TLLine SelectedLine
		{
			get { return selectedLine; }
			set
			{
				selectedLine = value;
				this.Invalidate(false);
			}
		}

		public bool Collapsed
		{
			get { return collapsed; }
			set
			{
				collapsed = value;
				this.Invalidate(false);
			}
		}

		#endregion
	}
}
