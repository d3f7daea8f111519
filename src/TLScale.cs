using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Timers;
using System.Globalization;
using Microsoft.Win32;
using System.Threading;

namespace Ixdalin.VideoSDK.Timeline
{
	/// <summary>
	/// X-Axis with timestamps
	/// </summary>
	internal class TLScale : System.Windows.Forms.Control
	{
		#region helper classes

		TLArea m_tlArea;
		TLAppearance m_tlAppearance;
		TLAppearanceProvider m_tlAppearanceProvider;
		/// <summary>
		/// Lock shared by appearance updates and OnPaint, so a paint never sees a half-updated
		/// appearance provider.
		/// </summary>
		private readonly object m_updateAppearanceLock = new object();

		/// <summary>
		/// One ruler step: the distance between labelled ticks and the DateTime format string used
		/// for its labels.
		/// </summary>
		private struct TickStepData
		{
			public TimeSpan m_step;
			public string m_format;
			public TickStepData(TimeSpan step, string format)
			{
				m_step = step;
				m_format = format;
			}
		}

		//time units
		struct UnitDescription
		{
			public double factor;
			public string name;

			public UnitDescription(double a_factor, string a_name)
			{
				factor = a_factor;
				name = a_name;
			}
		}


		#endregion // helper classes


		#region attributes

		private TLScale.ScrollEvent m_scrollHandler;
		private int m_rulerTextWidthMax = 80;
		private int m_rulerHeight = 20;
		private int m_smallTickStartY = 12; // nicht alle Ziffern im ZBL des Rulers erscheinen, sondern nur jede x-te, dazwischen nur umgedrehte kleine Striche
		private int m_bigTickStartY;
		private System.ComponentModel.Container components = null;

		private System.DateTime actionStart = System.DateTime.Now;

		public TimeInterval m_time;
		private double m_timeToPixels;
		private double m_pixelsToTime;

		public DateTime m_position;
		public bool m_positionValid = false;
		private DateTime m_lastCheck = System.DateTime.Now.AddYears(-1);
		private Point m_lastPos = new Point(0, 0);
		public ArrayList m_items = new ArrayList();
		private String m_toolTipTimeFormat = "dd.MM.yyyy HH:mm:ss.fff";
		private System.Windows.Forms.ToolTip m_toolTip;
		private int m_toolTipSetOnMouseMoveX;
		private bool disposeCalled = false;
		private DragMode m_dragMode = DragMode.Off;
		private TimeInterval m_time0;
		private MouseEventArgs m_mouseDownEvent = null;
		private TLScale.ZoomFactorChangedEvent m_zoomFactorChangedHandler;
		//for mouse wheel actions
		DateTime m_lastWheelAction = DateTime.Now;
		int m_wheelDelay = 50;
		bool hasFirstIndex = false;
		int firstIndex = 0;
		int m_stepsToPerform = 0;
		MouseEventArgs m_lastMouseEvent = null;
		System.Windows.Forms.Timer m_wheelDelayTimer = null;


		//Animation
		private System.Windows.Forms.Timer m_animationTimer = new System.Windows.Forms.Timer();
		private TimeInterval m_range1;
		private TimeInterval m_range0;
		/// <summary>
		/// Factors turn seconds into each unit, largest unit first. HumanReadableString takes the
		/// first unit whose value reaches 1, so this order must stay.
		/// </summary>
		private static TLScale.UnitDescription[] m_timeSpanUnits = new TLScale.UnitDescription[]{ //units order from largest to smallest
																									new UnitDescription((double)1/60/60/24/365, "year"),
																									new UnitDescription((double)1/60/60/24/30, "months"),
																									new UnitDescription((double)1/60/60/24/7, "weeks"),
																									new UnitDescription((double)1/60/60/24, "days"),
																									new UnitDescription((double)1/60/60, "hours"),
																									new UnitDescription((double)1/60, "minutes"),
																									new UnitDescription(1, "seconds"),
																									new UnitDescription(1000, "milliseconds"),
																									new UnitDescription(1000 * 1000, "microseconds"),
																									new UnitDescription(1000 * 1000 * 1000, "nanoseconds")
																								};

		//Allowed zoom steps
		private static TLScale.TickStepData[] s_tickSteps = new TLScale.TickStepData[]{ // time steps for timestamp representation - sorted from big to small!
																											new TLScale.TickStepData(TimeSpan.FromHours(24*7), "d"), //one week, abbr. weekday name
																											new TLScale.TickStepData(TimeSpan.FromHours(24*2), "d"), //two days, abbr. weekday name
																											new TLScale.TickStepData(TimeSpan.FromHours(24), "d"), //one day, abbr. weekday name
																											new TLScale.TickStepData(TimeSpan.FromHours(12), "g"),
																											new TLScale.TickStepData(TimeSpan.FromHours(6), "g"), //general
																											new TLScale.TickStepData(TimeSpan.FromHours(3), "g"), //general
																											new TLScale.TickStepData(TimeSpan.FromHours(2), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromHours(1), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMinutes(30), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMinutes(10), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMinutes(5), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMinutes(2), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMinutes(1), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromSeconds(30), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromSeconds(10), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromSeconds(5), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromSeconds(2), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromSeconds(1), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMilliseconds(500), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMilliseconds(250), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMilliseconds(100), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMilliseconds(50), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMilliseconds(25), "T"), //long time
																											new TLScale.TickStepData(TimeSpan.FromMilliseconds(10), "T") }; //long time

		// minimum sizes for steps
		private static TimeSpan[] s_zoomSteps = new TimeSpan[]{ TimeSpan.FromHours(24*365),
																TimeSpan.FromHours(24*30*6),
																TimeSpan.FromHours(24*31*2),
																TimeSpan.FromHours(24*31),
																TimeSpan.FromHours(24*7),
																TimeSpan.FromHours(24*2),
																TimeSpan.FromHours(24*1),
																TimeSpan.FromHours(12),
																TimeSpan.FromHours(4),
																TimeSpan.FromHours(2),
																TimeSpan.FromHours(1),
																TimeSpan.FromMinutes(30),
																TimeSpan.FromMinutes(15),
																TimeSpan.FromMinutes(5),
																TimeSpan.FromMinutes(2),
																TimeSpan.FromMinutes(1),
																TimeSpan.FromSeconds(30),
																};

		/// <summary>
		/// Range, ActualRange and SetRangeDirect ignore any interval outside this window or shorter
		/// than m_rangeLengthMin. Position treats values outside it as invalid.
		/// </summary>
		private static TimeInterval m_rangeMax = new TimeInterval(new DateTime(1999, 12, 31), new DateTime(2100, 1, 1));
		private static TimeSpan m_rangeLengthMin = TimeSpan.FromSeconds(1);

		//Animation time interval in ms.
		//	(for every asynchonous range change animation is performed for 0.5s, the given time interval defines the time
		//	granularity = number of animation steps within 0.5s)
		private static int m_animationInterval = 50;

		//triangle left from center
		private static Point[] piShape = new Point[]{new Point(0, 2), new Point(5, -8), new Point(-5, -8)};
		private bool mouseIsDown = false;
		private bool exportLicenseExpired = false;
		private bool showMenu = false;

		private bool mouseHovers = false;
		#endregion // attributes

		#region events

		/// <summary>
		/// scrolled
		/// </summary>
		public event TLScale.ScrollEvent Scroll
		{
			// Synchronized accessors lock on the instance while the handler list is changed.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add{m_scrollHandler += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove{m_scrollHandler -= value;}
		}

		/// <summary>
		/// Set the start time of an action which is used to determine whether timer value has to modified or not.
		/// </summary>
		public DateTime ActionStart
		{
			set
			{
				actionStart = value;
			}
		}

		private TLAppearanceProvider TLAppearanceProvider
		{
			get
			{
				return this.m_tlAppearanceProvider;
			}
		}
		public bool MouseIsDown
		{
			get
			{
				return mouseIsDown;
			}
		}

		#endregion // events


		#region constructor/destructor

		/// <summary>
		/// Order matters here. The appearance provider must be filled before BackColor and
		/// ForeColor read it. A valid range must be set before Position, which converts times to
		/// pixels.
		/// </summary>
		public TLScale(TLArea tlArea, 
			TLAppearance appearance)
		{
			this.m_tlAppearance = appearance;
			this.m_tlAppearanceProvider = new TLAppearanceProvider();

			UpdateAppearance(appearance);

			this.m_tlAppearance.AppearanceChanged += new TLAppearance.AppearanceChangedEvent(m_tlAppearance_AppearanceChanged);

			m_tlArea = tlArea;
			m_tlArea.MouseMove += new MouseEventHandler(this.TLArea_MouseMove);	
			
			InitializeComponent();
			Height = m_rulerHeight;

			BackColor = this.TLAppearanceProvider.ScaleBackColor;
			ForeColor = this.TLAppearanceProvider.ScaleForeColor;
			// Starts with a one-hour range from local midnight. This also sets the pixel factors
			// that toX and toTime rely on.
			SetRangeDirect(new TimeInterval(DateTime.Today, DateTime.Today + new TimeSpan(1, 0, 0)));

			SetStyle(
				ControlStyles.Opaque | 
				ControlStyles.UserMouse | 
				ControlStyles.DoubleBuffer, 
				true);
		
			BackColor = this.TLAppearanceProvider.ScaleBackColor;
			//time for mouse icon
			m_toolTip = new System.Windows.Forms.ToolTip();
			ContextMenu = new ContextMenu();
			ContextMenu.Popup += new System.EventHandler(this.ContextMenu_Popup);

			m_animationTimer.Tick += new EventHandler(m_animationTimer_Tick);

			//enable timeline to indicate the current time after creation
			Position = DateTime.Now.ToUniversalTime();
		}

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

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				disposeCalled = true;
				// A new delegate over the same target and method compares equal, so this removes
				// the handler added in the constructor.
				m_tlAppearance.AppearanceChanged -= new TLAppearance.AppearanceChangedEvent(this.m_tlAppearance_AppearanceChanged);
				m_tlArea.MouseMove -= new MouseEventHandler(this.TLArea_MouseMove);
				ContextMenu.Popup -= new System.EventHandler(this.ContextMenu_Popup);
				m_animationTimer.Tick -= new EventHandler(m_animationTimer_Tick);
				m_animationTimer.Dispose();
				m_toolTip.Dispose();

				// The retry timer is created lazily in Position, so it may not exist yet.
				if (m_setPosRetryTimer != null)
				{
					m_setPosRetryTimer.Stop();
					m_setPosRetryTimer.Elapsed -= new ElapsedEventHandler(m_setPosRetryTimer_Elapsed);
				}
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion // constructor/destructor
		#region component designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion // component designer generated code


		#region paint functions

		protected override void OnPaint(PaintEventArgs pe)
		{
			lock(m_updateAppearanceLock)
			{ 
				paintRuler(pe);
				paintPositionIndicator(pe);
			}

			base.OnPaint(pe);
		}

		/// <summary>
		/// Returns the table step just longer than t. Example: t = 6 min returns 10 min, and t = 1
		/// min returns 2 min, because an exact match still moves up one step. Above one week it
		/// returns t cut down to whole weeks, keeping the weekday format.
		/// </summary>
		private TickStepData nextGreaterTickStep(TimeSpan t)
		{
			//find next greater tick step, if first step do not fit use a special tick step
			if (t > s_tickSteps[0].m_step)
			{
				TickStepData td = s_tickSteps[0];
				td.m_step = floor(t, s_tickSteps[0].m_step);
				return td;
			}
			//find a step that fits for interval t
			for (int i = 0; i < s_tickSteps.Length - 1; i++)
				if (s_tickSteps[i + 1].m_step <= t)
					return s_tickSteps[i];

			return s_tickSteps[s_tickSteps.Length - 1];
		}

		/// <summary>
		/// paints the ruler to the scale
		/// </summary>
		/// <param name="pe"></param>
		private void paintRuler(PaintEventArgs pe)
		{
			Graphics g = pe.Graphics;

			DateTimeFormatInfo dti = CultureInfo.CurrentCulture.DateTimeFormat;

			DateTime pitch;

			//prepare to find a nice time interval for big steps

			//max number of steps = size of ruler / space one time stamp takes up
			TimeSpan tickStep = TimeSpan.FromTicks(m_time.Length.Ticks / Math.Max(1, Width / m_rulerTextWidthMax));

			TickStepData ts;
			String format;
			SizeF	szPitch;

			//find the right step
			do
			{
				//find next greater step
				ts = nextGreaterTickStep(tickStep);
				tickStep = ts.m_step;
				format = ts.m_format;

				//calculate first time stamp
				pitch = floor(m_time.begin - tickStep, tickStep);

				//calculate the space one timestamp takes up
				szPitch = g.MeasureString(pitch.ToLocalTime().ToString(format, dti) + "  ", 
					this.TLAppearanceProvider.ScaleTextFont);

				if (szPitch.Width < toX(tickStep))
					break;

				//if there is too much space reserved for stamps try even bigger step
				tickStep = TimeSpan.FromTicks(tickStep.Ticks * 2L);

		} while (true);

			//ZBL
			g.FillRectangle(m_tlAppearanceProvider.RulerBackground, 0, 0, Width, m_rulerHeight);

			//bottom line
			g.DrawLine(m_tlAppearanceProvider.RulerTickPen, 0, m_rulerHeight - 1, Width, m_rulerHeight - 1);

			int x;
			//print timestamps
			while (pitch < m_time.end)
			{
				x = toX(pitch);
				g.DrawLine(m_tlAppearanceProvider.RulerTickPen, x, m_bigTickStartY, x, m_rulerHeight); //big ticks
				g.DrawString(pitch.ToLocalTime().ToString(format, dti), this.TLAppearanceProvider.ScaleTextFont, m_tlAppearanceProvider.RulerTextBrush, x, 0);
				pitch += tickStep;
			}

			//find next greater timestep for smaller steps
			tickStep = nextGreaterTickStep(TimeSpan.FromTicks(tickStep.Ticks / 10)).m_step;
			pitch = floor(m_time.begin, tickStep);
			//small steps
			while (pitch < m_time.end)
			{
				x = toX(pitch);
				g.DrawLine(m_tlAppearanceProvider.RulerTickPen, x, m_smallTickStartY, x, m_rulerHeight);
				pitch += tickStep;
			}
		}

		/// <summary>
		/// Casting truncates toward zero, so times just left of the range also map to x = 0.
		/// </summary>
		public int toX(DateTime time)
		{
			return (int)((time - m_time.begin).Ticks * m_timeToPixels);
		}
		public int toX(TimeSpan time)
		{
			return (int)(time.Ticks * m_timeToPixels);
		}

		public DateTime toTime(int x)
		{
			return m_time.begin + TimeSpan.FromTicks((long)(x * m_pixelsToTime));
		}

		public TimeSpan toTimeSpan(int x)
		{
			return TimeSpan.FromTicks((long)(x * m_pixelsToTime));
		}

		/// <summary>
		/// Cuts down to a whole multiple of s counted in ticks from DateTime.MinValue. The result
		/// keeps no DateTimeKind.
		/// </summary>
		private static DateTime floor(DateTime t, TimeSpan s)
		{
			return new DateTime(t.Ticks / s.Ticks * s.Ticks);
		}

		private static TimeSpan floor(TimeSpan t, TimeSpan s)
		{
			return TimeSpan.FromTicks(t.Ticks / s.Ticks * s.Ticks);
		}
		#endregion // paint functions

		#region mouse events
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				//left button
				if (e.Y < m_rulerHeight)
				{//In the ruler area -> start ruler action
					mouseIsDown = true;
					m_dragMode = DragMode.Shift;
					m_mouseDownEvent = e;
					// Snapshot of the range at press time. Moves are computed from this snapshot
					// and the press point, so rounding does not build up during a drag.
					m_time0 = m_time;
				}
				else
				{
					//create a TimelineEventhandler
					TLScale.TimelineEventArgs tlEvent = new TLScale.TimelineEventArgs();
					tlEvent.m_time = toTime(e.X);
					if(m_timeClickedHandler != null)
					{
						m_timeClickedHandler(this, tlEvent);
					}

				}
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			//when entering key down focus, don't reduce focus to presenter.
			if (!this.Focused)
				this.Focus();
	
			//show timestamp on hover, including aligned white spaces in string to ensure correct time stamp format
			if (m_toolTipSetOnMouseMoveX != e.X && e.Button == MouseButtons.None)
			{
				m_toolTipSetOnMouseMoveX = e.X;

				//management for the arrow
				int leftX = e.X - 5;
				if (leftX < 0)
					leftX = 0;
				int rightX = e.X + 5;
				if (rightX > Width)
					rightX = Width;

				//get timestamp correct & get intervall
				DateTime left = toTime(leftX);
				DateTime right = toTime(rightX);
				TimeInterval64 searchInterval = new TimeInterval64(Time.getTime64(left), Time.getTime64(right));

				//threshold: find marks in a specific time span

				TLMarkCollection markCollection = new TLMarkCollection();
				TLItemCollection colTest = this.m_tlArea.Timelines;
				for (int i = 0; i < colTest.Count; i++)
				{
					TLItem tItem = colTest[i];
					for (int j = 0; j < tItem.lines.Count; j++)
					{
						IMarkCollection tCol = tItem.lines[j].Marks;
						for (int k = 0; k < tCol.Count; k++)
						{
							//only take bookmarks and clipmarks into account
							IMark mark = tCol[k];
							if (mark.Type != MarkTypes.Bookmark && mark.Type != MarkTypes.Clipmark)
								continue;

							//start/end time in range
							if ((mark.TimeInterval.StartUTCMsec2000 >= searchInterval.StartUTCMsec2000 && mark.TimeInterval.StartUTCMsec2000 <= searchInterval.EndUTCMsec2000)
							    || (mark.TimeInterval.EndUTCMsec2000 >= searchInterval.StartUTCMsec2000 && mark.TimeInterval.EndUTCMsec2000 <= searchInterval.EndUTCMsec2000)
							    ||(mark.TimeInterval.StartUTCMsec2000 <= searchInterval.StartUTCMsec2000 && mark.TimeInterval.EndUTCMsec2000 >= searchInterval.EndUTCMsec2000))
							{
								markCollection.Add(mark);
							}
						}
					}
				}

				//add time for icon
				String timeStrIcon = toTime(e.X).ToLocalTime().ToString(m_toolTipTimeFormat);
				//add marks to tool tip
				for (int k = 0; k < markCollection.Count; k++)
				{
					timeStrIcon = timeStrIcon + "\n" + markCollection[k].Text;
				}
				this.m_toolTip.SetToolTip(this, timeStrIcon);
			}

			switch (m_dragMode)
			{
				case DragMode.Off:
					//mouse icon/pointer 
					if (e.Y < m_rulerHeight)
						Cursor = Cursors.SizeWE;
					else
						Cursor = Cursors.Hand;
					break;
				case DragMode.Shift:
					// Marks the drag as user activity, so Position does not auto-scroll for 2 s.
					ActionStart = System.DateTime.Now;
					//dragging direction
					Point mouseMove = new Point(e.X - m_mouseDownEvent.X, e.Y - m_mouseDownEvent.Y);
					// Negated, so dragging right shows earlier times.
					TimeSpan timeSpan = toTimeSpan(-mouseMove.X);
					SetRangeDirect(m_time0.Add(timeSpan));
					break;
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
				mouseIsDown = false;

			switch (m_dragMode)
			{
				case DragMode.Shift:
					// Applies the final offset once more, so the release point counts even if no
					// move event came after the last drag step.
					Point mouseMove = new Point(e.X - m_mouseDownEvent.X, e.Y - m_mouseDownEvent.Y);
					TimeSpan timeSpan = toTimeSpan(-mouseMove.X);
					SetRangeDirect(m_time0.Add(timeSpan));
					Invalidate();
					m_dragMode = DragMode.Off;
					break;
				default:
					break;
			}
			base.OnMouseUp(e);
		}

		#endregion // mouse events

		#region mouse wheel events

		//converts the given TimeSpan to a human readable string depending on its unit
		public string HumanReadableString(TimeSpan t)
		{
			double secs = t.TotalSeconds;
			foreach (UnitDescription desc in m_timeSpanUnits)
			{
				if (secs * desc.factor >= 1)
				{
					return String.Format("{0:F0} {1}", secs * desc.factor, desc.name); //F0 = number without exponential format
				}
			}

			return t.TotalSeconds.ToString();
		}


		/// <summary>
		/// Returns the highest index whose span is still longer than t, which is the shortest span
		/// above t. Example: 3 h gives index 8 (4 h). It returns 0 if no span is longer.
		/// </summary>
		private int nextGreaterZoomStepIndex(TimeSpan t)
		{
			for (int i = s_zoomSteps.Length - 1; i >= 0; i--)
			{
				if (s_zoomSteps[i] > t)
				{
					return i;
				}
			}
			return 0;
		}

		/// <summary>
		/// Returns the first index whose span is shorter than t, which is the longest span below t.
		/// Example: 3 h gives index 9 (2 h). If none is shorter, it returns the last index.
		/// </summary>
		private int nextMinorZoomStepIndex(TimeSpan t)
		{
			for (int i = 0; i < s_zoomSteps.Length; i++)
			{
				if (s_zoomSteps[i] < t)
				{
					return i;
				}
			}
			return s_zoomSteps.Length - 1;
		}

		// if the zoom factor has been changed
		public event TLScale.ZoomFactorChangedEvent ZoomFactorChanged
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add{m_zoomFactorChangedHandler += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove{m_zoomFactorChangedHandler -= value;}
		}

		//Mouse zoom with scroll wheel improved by using a delay time between two mouse events
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			//if presenter in focus (e.g. not if the mouse is hovering over the tool or another window) and scrolled.
			if (!this.MouseHovers || !this.Focused)
			{
				base.OnMouseWheel(e);
				return;
			}

			//regular zoom, somehow wasn't covered by ctrl-shift zoom.
			if (Control.ModifierKeys == (Keys.Shift | Keys.Control))
			{
				base.OnMouseWheel(e);
				return;
			}

			// Update the drawing based upon the mouse wheel scrolling.
			m_lastMouseEvent = e;
			if (e.Delta < 0)
			{
				m_stepsToPerform--; //zoom in
			}
			else
			{
				m_stepsToPerform++; //zoom out
			}

			if (m_stepsToPerform != 0)
			{
				//start timer
				if (m_wheelDelayTimer == null)
				{
					m_wheelDelayTimer = new System.Windows.Forms.Timer();
					m_wheelDelayTimer.Interval = m_wheelDelay;
					m_wheelDelayTimer.Tick +=new EventHandler(m_wheelDelayTimer_Tick);
					m_wheelDelayTimer.Start();

					///Begin first zoom step. To prevent stuttering, only zoom when steps are in the same direction. Steps (e.g. browsing through video) can happen as fast as several clicks per seconds, but should be unified. If the user scrolls direction change, we should apply immediately.
					if (m_stepsToPerform == -1 || m_stepsToPerform == +1)
					{
						//curb "first click" being applied twice, do not stop timer
						m_lastMouseEvent = null;
						this.ExecuteOnMouseWheel(e);
					}
					return;
				}
				else //timer exists
				{
					// Reset the timer
					m_wheelDelayTimer.Stop();
					m_wheelDelayTimer.Start();
				}
			}

			base.OnMouseWheel(e);
		}

		private void m_wheelDelayTimer_Tick(object sender, EventArgs e)
		{
			// The timer is single-use: it is removed here and a new one is made for the next
			// burst.
			m_wheelDelayTimer.Tick -= new EventHandler(m_wheelDelayTimer_Tick);
			m_wheelDelayTimer.Dispose();
			m_wheelDelayTimer = null;
			// Execute the code to apply mouse wheel changes for real.
			if (m_lastMouseEvent != null)
			{
				this.ExecuteOnMouseWheel(m_lastMouseEvent);
			}
		}

		//scrolling will jump through a set of default steps instead of incrementing by arbitrary steps.
		protected void ExecuteOnMouseWheel(MouseEventArgs e)
		{
			if (m_stepsToPerform == 0)
				return;

			//
			// Update the drawing based upon the mouse wheel scrolling.
			//
			// if presenter in focus (e.g. not if the mouse is hovering over the tool or another window) and scrolled.
			if (this.MouseHovers && this.Focused && (Control.ModifierKeys != (Keys.Shift | Keys.Control)))
			{
				// if zoom origin = mouse cursor
				int zoomFocus = e.X;

				// if zoom origin = presenter, e.g. center zoom display, "snap in". Get old mouse position, get new, one beneath its predecessor and move to that point after the zoom has been applied. We don't want an infinitly large zone around the current position to "snap", so make it a finite radius around.
				const int zoomRadius = 16; //half jalveVex Presenter default width
				int presenterPosition = toX(Position);
				if (zoomFocus >= presenterPosition - zoomRadius && zoomFocus < presenterPosition + zoomRadius) //watch inequalities, edge case precision
					zoomFocus = presenterPosition;

				DateTime posMouse = toTime(zoomFocus);

				//zoom multiple steps
				if (m_stepsToPerform < 0)
				{
					//zoom in

					//else we will skip an entire step until the zoom factor really rolls around to the next size if we always zoom to "the next right" size - which is diametrical to "scroll down = zoom in"
					if (!(this.hasFirstIndex))
					{
						this.firstIndex = nextGreaterZoomStepIndex(Range.Length);
						this.hasFirstIndex = true;
						//if we have been here before, increase by 1: fix if same - index size as first zoom step - skipping "one more step" until recognizing the transition to the next rougher step size.
						if (this.firstIndex < (s_zoomSteps.Length - 1))
							this.firstIndex++;
					}
					this.firstIndex += m_stepsToPerform;
					if (this.firstIndex <= 0)
					{
						this.firstIndex = 0;
					}
				}
				else
				{
					//zoom out

					if (!(this.hasFirstIndex))
					{
						//give nearest index better to less deep zoom index, bug fix for skipping a zoom step
						this.firstIndex = nextMinorZoomStepIndex(Range.Length);
						this.hasFirstIndex = true;
						//if we have been here before, decrease by 1: fix if same - index size as last zoom step
						if (this.firstIndex > 0)
							this.firstIndex--;
					}
					this.firstIndex += m_stepsToPerform;
					if (this.firstIndex > s_zoomSteps.Length - 1)
					{
						this.firstIndex = s_zoomSteps.Length - 1;
					}
				}

				this.m_stepsToPerform = 0;
				this.m_lastMouseEvent = null;
				// Splits the new span so the time under zoomFocus keeps its x. Example: width 800,
				// x 200, span 1 h gives 900 s to the left and 2700 s to the right.
				double zoomFocusRatio = (double)zoomFocus / Width; //Ratio of timebar that is supposed to be left out, relative to screen width.
				double timeDiffLeft = (s_zoomSteps[this.firstIndex].TotalSeconds * zoomFocusRatio);
				double timeDiffRight = (s_zoomSteps[this.firstIndex].TotalSeconds * (1.0 - zoomFocusRatio));
				this.Zoom(posMouse.AddSeconds(-1 * timeDiffLeft), posMouse.AddSeconds(timeDiffRight));

				// After a zoom, the tooltip shows the new visible length.
				m_toolTip.SetToolTip(this, HumanReadableString(Range.Length));
			}
		}

		//keyboard zooming (+ and -) centers zoomed area into timeline center

		public void ZoomIn()
		{
			// Key zoom is centred on the position indicator, not on the middle of the view.
			DateTime posCenter = Position;

			if (!(this.hasFirstIndex))
			{
				//give nearest index better to less deep zoom index, bug fix for skipping a zoom step
				this.firstIndex = nextMinorZoomStepIndex(Range.Length);
				this.hasFirstIndex = true;
				//if we have been here before, decrease by 1: fix if same - index size as last zoom step
				if (this.firstIndex > 0)
					this.firstIndex--;
			}
			//move by 1 zoom step based on the shared index
			if (this.firstIndex < (s_zoomSteps.Length - 1))
				if (s_zoomSteps[firstIndex + 1].TotalSeconds >= 30) //do not zoom deeper than 30 seconds
				this.firstIndex++;
			double timeDiff = (s_zoomSteps[this.firstIndex].TotalSeconds / 2);
			this.Zoom(posCenter.AddSeconds(-1 * timeDiff), posCenter.AddSeconds(timeDiff));
			m_toolTip.SetToolTip(this, HumanReadableString(Range.Length));
		}

		public void ZoomOut()
		{
			DateTime posCenter = Position;


			if (!(this.hasFirstIndex))
			{
				//give nearest index better to less deep zoom index, bug fix for skipping a zoom step
				this.firstIndex = nextGreaterZoomStepIndex(Range.Length);
				this.hasFirstIndex = true;
				//if we have been here before, increase by 1: fix if same - index size as first zoom step
				if (this.firstIndex < (s_zoomSteps.Length - 1))
					this.firstIndex++;
			}
			//decrease by 1 zoom step based on the shared index
			if (this.firstIndex > 0)
				this.firstIndex--;
			double timeDiff = (s_zoomSteps[this.firstIndex].TotalSeconds / 2);
			this.Zoom(posCenter.AddSeconds(-1 * timeDiff), posCenter.AddSeconds(timeDiff));
			m_toolTip.SetToolTip(this, HumanReadableString(Range.Length));
		}

		/// <summary>
		/// zoom the tl for a specific factor on a specific time point
		/// </summary>
		/// <param name="z"></param>
		/// <param name="t"></param>
		public void Zoom(double z, DateTime t)
		{
			ActionStart = System.DateTime.Now;

			//if the factor is 0 change nothing
			if(z == 0)
				return;

			TimeInterval timeInterval = Range;
			// Both edges are scaled by their distance from t, so t keeps its place on screen.
			TimeInterval zoomTimeInterval = new TimeInterval(
				t + TimeSpan.FromSeconds((timeInterval.begin - t).TotalSeconds / z),
				t + TimeSpan.FromSeconds((timeInterval.end - t).TotalSeconds / z));

			// zoom out/in limits
			if (zoomTimeInterval.Length.TotalSeconds >= 8)
			{
				Range = zoomTimeInterval;
			}
			else
				return;

			if(m_zoomFactorChangedHandler != null)
			{
				m_zoomFactorChangedHandler(zoomTimeInterval.begin, zoomTimeInterval.end);
			}
		}

		/// <summary>
		/// zoom the tl for a specific start and end time
		/// </summary>
		/// <param name="startTime"></param>
		/// <param name="endTime"></param>
		public void Zoom(DateTime startTime, DateTime endTime)
		{
			ActionStart = System.DateTime.Now;
			Range = new TimeInterval(startTime, endTime);

			if (m_zoomFactorChangedHandler != null)
			{
				m_zoomFactorChangedHandler(startTime, endTime);
			}
		}
		public void Zoom(double factor)
		{
			Zoom(factor, m_time.Center);
		}
		/// <summary>
		/// Centres the span on Position. Clearing hasFirstIndex makes the next wheel or key zoom
		/// pick its index again from the new length.
		/// </summary>
		public void Zoom(TimeSpan span)
		{
			//reset saved zoom step - else we will skip an entire step until the zoom factor really rolls around.

			double timeDiff = (span.TotalSeconds / 2);
			this.Zoom(Position.AddSeconds(-1 * timeDiff), Position.AddSeconds(timeDiff));
			this.hasFirstIndex = false;
		}

		//Access/set zoom factor directly without animation.
		public TimeInterval ActualRange
		{
			get
			{
				return m_time;
			}
			// Sets the visible range at once, without animation. The animation timer calls it on
			// every step.
			set
			{
				//falscher Range?
				if (!m_rangeMax.Includes(value) || value.Length < m_rangeLengthMin)
				{
					return;
				}
				//Zeitabschnitt verschieben?
				if (new TimeInterval(m_time.begin - m_time.Length, m_time.end).Contains(value.begin)
					&& value.Length.Equals(m_time.Length))
				{
					if (!disposeCalled)
					{
						// Rounds the shift to whole pixels and moves m_time by exactly that
						// amount, so the drawing and the time mapping stay aligned.
						int pixels = toX(value.begin - m_time.begin);
						m_time = m_time.Add(toTimeSpan(pixels));
						RECT clientRect = new RECT(ClientRectangle);
						// Scroll the window in a soft way.
						Api.ScrollWindowEx(Handle, -pixels, 0, clientRect, clientRect, 0, null, Api.SW_INVALIDATE);
						if (m_scrollHandler != null)
						{
							m_scrollHandler(pixels);
						}
					}
					return;
				}

				int width = Width;
				//on minimize
				if (width == 0)
					width = 100;

				//neuer Zeitbereich
				
				m_timeToPixels = width / (double)(value.Length.Ticks);
				m_pixelsToTime = 1 / m_timeToPixels;

				m_time.begin = value.begin;
				// The end is taken from the pixel width, so it can differ from value.end by
				// rounding.
				m_time.end = toTime(width);              

				Invalidate();
			}
		}

		/// <summary>
		/// setzt den Range direkt,
		/// ohne Animation wie bei Range
		/// </summary>
		/// <param name="value"></param>
		public void SetRangeDirect(TimeInterval value)
		{
			// Ignored while RangeChanged handlers run, so a handler cannot start a nested range
			// change.
			if(m_inRangeChangedEvent) return;

			//falscher Range?
			if (!m_rangeMax.Includes(value) || value.Length < m_rangeLengthMin)
			{
				return;
			}

			// Sets the animation target too, so Range reads back the same interval.
			m_range1 = value;
			ActualRange = m_range1;
			OnRangeChanged();

			if (m_zoomFactorChangedHandler != null)
			{
				m_zoomFactorChangedHandler(value.begin, value.end);
			}
		}

		/// <summary>
		/// Gibt den Wert fuer die aktuellen Zeitgrenzen an,
		/// in denen die Zeitskala an den Zeitachsen liegt
		/// </summary>
		/// <value>Gibt die aktuellen Zeitgrenzen an</value>
		public TimeInterval Range
		{
			// Reads the animation target, which can differ from the interval drawn during
			// animation (ActualRange).
			get
			{
				return m_range1;
			}
			set
			{
				if(m_inRangeChangedEvent) return;

				//falscher Range?
				if (!m_rangeMax.Includes(value) || value.Length < m_rangeLengthMin)
				{
					return;
				}

				// Animation runs from the interval drawn now toward m_range1. A new value during a
				// running animation only moves the target, and the animation goes on from where it
				// is.
				m_range1 = value;
				m_range0 = m_time;
				if (!m_animationTimer.Enabled)
				{
					m_animationTimer.Interval = m_animationInterval;
					m_animationTimer.Start();
				}

				OnRangeChanged();
			}
		}

		public void EnsureVisible(DateTime time)
		{
			if (!Range.Contains(time))
			{
				Range = TimeInterval.FromCenterLength(time, Range.Length);
			}
		}
		private EventHandler m_rangeChangedHandler;
		public event System.EventHandler RangeChanged
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add{m_rangeChangedHandler += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove{m_rangeChangedHandler -= value;}
		}

		/// <summary>
		/// paints the position indecator to the scale
		/// </summary>
		/// <param name="pe"></param>
		private void paintPositionIndicator(PaintEventArgs pe)
		{
			// Not drawn when Position was set outside rangeMax, or when it lies outside the
			// visible range.
			if (!m_positionValid)
			{
				return;
			}
			if (m_position < m_time.begin || m_position > m_time.end)
			{
				return;
			}

			Graphics g = pe.Graphics;
			int pos = toX(m_position);

			GraphicsState state = g.Save();

			//move the triangle on the timeline by the current time point
			g.TranslateTransform(pos, m_rulerHeight);

			//draws the current position indicator (triangle head) 
			g.FillPolygon(this.TLAppearanceProvider.HarilineBrush, piShape, FillMode.Alternate);
			g.Restore(state);
		}

		private void TLArea_MouseMove(object sender, MouseEventArgs e)
		{
			//more than a second since last check
			if (System.DateTime.Now.AddSeconds(-1) > m_lastCheck)
			{
				m_lastCheck = System.DateTime.Now;
				m_lastPos = new Point(e.X, e.Y);
			}
			//larger than X or Y threshold, (useless movement filtering)
			if ((Math.Abs(Math.Abs(e.X) - Math.Abs(m_lastPos.X)) > 20) || (Math.Abs(Math.Abs(e.Y) - Math.Abs(m_lastPos.Y)) > 20))
			{
				//save actual start time for AnimationTimer
				ActionStart = System.DateTime.Now;
			}
		}

		/// <summary>
		/// Gibt den Wert fuer die aktuelle Position des Positionszeigers an
		/// </summary>
		/// <value>Gibt die Position des Positionszeigers an</value>
		public DateTime Position
		{
			get
			{
				return m_position;
			}
			set
			{
				// Only times inside rangeMax are accepted. Others park the indicator at
				// rangeMax.begin and hide it.
				if (m_rangeMax.Contains(value))
				{
					// An unchanged value returns early. For this reason the retry below adds 1 ms.
					if (m_position == value)
					{
						return;
					}

					if (m_dragMode != DragMode.Shift)
					{
						TimeSpan actionDiff = DateTime.Now - actionStart;
						//no scrolling during action
						if (actionDiff.TotalSeconds > 2.0)
						{
							bool old = m_time.Contains(m_position);
							if (old)
							{
								if (!Range.Contains(value))
								{
									TimeSpan halfTime = TimeSpan.FromSeconds(m_time.Length.TotalSeconds / 2);
									Range = new TimeInterval(value - halfTime, value + halfTime);
								}
							}
							{
								// The view is also centred when the position leaves the middle 80
								// %. Example: for a 1 h view, that means within 6 min of either
								// edge.
								double diffCount = m_time.Length.TotalSeconds * 0.1;
								TimeInterval newTime = new TimeInterval(m_time.begin.AddSeconds(diffCount), m_time.end.AddSeconds(-1 * diffCount));
								if (!newTime.Contains(value))
								{
									TimeSpan halfTime = TimeSpan.FromSeconds(m_time.Length.TotalSeconds / 2);
									Range = new TimeInterval(value - halfTime, value + halfTime);

									if (m_zoomFactorChangedHandler != null)
									{
										m_zoomFactorChangedHandler(value - halfTime, value + halfTime);
									}
								}
							}
						}
						else
						{
							//repeat setting the new position, when action ends
							if (m_setPosRetryTimer == null)
							{
								m_setPosRetryTimer = new System.Timers.Timer();
								m_setPosRetryTimer.AutoReset = false;
								//the intervall has to be higher than the resize wait intervall
								m_setPosRetryTimer.Interval = 2100;
								m_setPosRetryTimer.Elapsed+= new ElapsedEventHandler(m_setPosRetryTimer_Elapsed);
							}
							m_setPosRetryTimer.Start();
						}
					}

					// The old spot is invalidated before the change and the new spot after it, so
					// both get repainted.
					InvalidateIndicator();
					m_position = value;
					m_positionValid = true;
					InvalidateIndicator();
				}
				else
				{
					InvalidateIndicator();
					m_position = m_rangeMax.begin;
					m_positionValid = false;
					InvalidateIndicator();
				}
			}
		}

		private delegate void m_setPosRetryTimer_ElapsedDelegate(object sender, ElapsedEventArgs e); 

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a pool thread. The work is moved to the UI thread
		/// with BeginInvoke.
		/// </summary>
		public void m_setPosRetryTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new m_setPosRetryTimer_ElapsedDelegate(m_setPosRetryTimer_ElapsedSync), sender, e);
				return;
			}
			m_setPosRetryTimer_ElapsedSync(sender, e);
		}


		private void m_setPosRetryTimer_ElapsedSync(object sender, ElapsedEventArgs e)
		{
			// Adds 1 ms so the equal-value check in Position does not skip the retried update.
			Position = m_position.AddMilliseconds(1.0);
		}

		private System.Timers.Timer m_setPosRetryTimer;

		/// <summary>
		/// invalidates the position indicator
		/// </summary>
		private void InvalidateIndicator()
		{
			//area for spits
			int x = toX(m_position);

			Invalidate(new Rectangle(x -8, 0, 16, Height));
		}


		/// <summary>
		/// changes the size of the scale for normal use
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			// Sets the same range again, so the pixels-per-time factors match the new width.
			Zoom(Range.begin, Range.end);
			m_time.end = toTime(Width);
			
			base.OnSizeChanged(e);
		}

		/// <summary>
		/// Scroll to a specific timestamp
		/// </summary>
		/// <param name="t"></param>
		private void ScrollTo(DateTime t)
		{
			if (t == m_time.begin)
			{
				return;
			}
			// Positive pixels mean the new begin is earlier and the content moves right.
			int pixels = toX(m_time.begin - t);
			if (pixels == 0)
			{
				return;
			}
			m_time.begin = t;
			m_time.end = toTime(Width);
			RECT clientRect = new RECT(ClientRectangle);
			Api.ScrollWindowEx(Handle, pixels, 0, clientRect, clientRect, 0, null, Api.SW_INVALIDATE);
			if (m_scrollHandler != null)
			{
				m_scrollHandler(pixels);
			}
		}


		#endregion // events

		#region Event Handling

		private void m_animationTimer_Tick(object sender, EventArgs e)
		{
			// Each tick moves both edges half of the remaining distance. An edge snaps to the
			// target once it is closer than 0.5 % of the target length.
			const double acceleration = 0.5;
			const double finalApproachRatio = 0.005;

			double beginPixelDiff = (m_range1.begin - m_range0.begin).TotalSeconds;
			double endPixelDiff = (m_range1.end - m_range0.end).TotalSeconds;

			// Example: a 1 h target snaps within 18 s. A 600 s gap goes 300, 150, 75, 37.5, 18.75,
			// then snaps after about 6 ticks of 50 ms.
			double finalApproachMax = m_range1.Length.TotalSeconds * finalApproachRatio;

			const int ARRIVED = 2;
			int arrived = 0;

			if (Math.Abs(beginPixelDiff) < finalApproachMax)
			{
				m_range0.begin = m_range1.begin;
				++arrived;
			}
			else
			{
				m_range0.begin = m_range0.begin + TimeSpan.FromSeconds(beginPixelDiff * acceleration);
			}
			if (Math.Abs(endPixelDiff) < finalApproachMax)
			{
				m_range0.end = m_range1.end;
				++arrived;
			}
			else
			{
				m_range0.end = m_range0.end + TimeSpan.FromSeconds(endPixelDiff * acceleration);
			}
			// The timer stops only when both edges have arrived. The exact target is applied at
			// the end.
			if (arrived == ARRIVED)
			{
				ActualRange = m_range1;
				m_animationTimer.Stop();
			}
			else
			{
				ActualRange = m_range0;
			}
		}

		protected virtual void OnRangeChanged()
		{
			if (m_rangeChangedHandler != null)
			{
				// While handlers run, Range and SetRangeDirect ignore new values. The flag is not
				// reset if a handler throws.
				m_inRangeChangedEvent = true;
				m_rangeChangedHandler(this, EventArgs.Empty);
				m_inRangeChangedEvent = false;
			}
		}

		#endregion // events
		private bool m_inRangeChangedEvent = false;
		public delegate void ScrollEvent(int x);
		public delegate void ZoomFactorChangedEvent(DateTime start, DateTime stop);


		enum DragMode
		{
			Off,        //Verschiebemodus noch nicht aktiv.
			Shift,      //der Verschiebemodus des sichtbaren Range ist aktiv, es muss mit shift verschoben werden.
		}

		enum SubSteps
		{
			//precendce Monat - Woche - Tag - Stunde
			Month,
			Week,
			Day,
			Hour
		}

		//timeline event stuff
		internal class TimelineEventArgs : EventArgs
		{
			public DateTime m_time;

			public TimelineEventArgs()
			{
			}
		}

		public delegate void TimelineEventHandler(object sender, TimelineEventArgs e);
        public bool MouseHovers
        {
            get
            {
                return this.mouseHovers;
            }
        }

		//occurrence for timeline events
		private TimelineEventHandler m_timeClickedHandler;
		//register and un-register for time stamps
		public event TimelineEventHandler TimeClicked
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add{m_timeClickedHandler += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove{m_timeClickedHandler -= value;}
		}

		public bool ExportLicenseExpired
		{
			set
			{
				this.exportLicenseExpired = value;
			}
		}

		public bool ShowMenu
		{
			get
			{
				return this.showMenu;
			}
			set
			{
				this.showMenu = value;
			}
		}

		private void ContextMenu_Popup(object sender, System.EventArgs e)
		{
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			this.mouseHovers = true;
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			this.mouseHovers = false;
			base.OnMouseLeave(e);
		}
	}
}
