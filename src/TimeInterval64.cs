/*
 * Stores an interval both as DateTime values and as milliseconds since a fixed offset. The
 * constructors order the two ends so that start is never after end.
 */
using System;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
	public class TimeInterval64 : ITimeInterval
	{
		private static DateTime offset = new DateTime(2000, 1, 1, 0, 0, 0, 0);
		private ulong msec2000Start, msec2000End;
		private DateTime m_start, m_end;

		public TimeInterval64(Time64 start, Time64 end)
		{
			Init(start.UTC, end.UTC);
		}

		public TimeInterval64(DateTime startUTC, DateTime endUTC)
		{
			Init(startUTC, endUTC);
		}

		private void Init(DateTime start, DateTime end)
		{
			// Reversed arguments are swapped: ends two and one seconds after offset give
			// msec2000Start 1000 and msec2000End 2000.
			if (start < end)
			{
				msec2000Start = getms2000(start);
				msec2000End = getms2000(end);
				m_start = start;
				m_end = end;
			}
			else
			{
				msec2000Start = getms2000(end);
				msec2000End = getms2000(start);
				m_start = end;
				m_end = start;
			}
		}

		private ulong getms2000(DateTime t)
		{
			ulong ms = 0;
			double f = (t - offset).TotalMilliseconds;
			// Times at or before offset give 0 rather than a negative value.
			if (f > 0)
			{
				ms = (ulong)f;
			}
			return ms;
		}

		public Time64 Start
		{
			get { return Time.getTime64(m_start); }
			set
			{
				// The setters do not reorder the ends, so Start can end up later than End.
				msec2000Start = getms2000(value.UTC);
				m_start = value.UTC;
			}
		}

		public Time64 End
		{
			get { return Time.getTime64(m_end); }
			set
			{
				msec2000End = getms2000(value.UTC);
				m_end = value.UTC;
			}
		}

		public ulong StartUTCMsec2000
		{
			get { return msec2000Start; }
		}

		public ulong EndUTCMsec2000
		{
			get { return msec2000End; }
		}
	}
}
