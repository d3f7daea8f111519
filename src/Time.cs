/*
 * Static helpers that convert between DateTime and whole milliseconds since offset, and that wrap
 * a DateTime in a Time64 through its UTC property.
 */
using System;
using Ixdalin.VideoSDK.MediaDatabase;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
	internal class Time
	{
		private static DateTime offset = new DateTime(2000, 1, 1, 0, 0, 0, 0);

		public static ulong getms2000(DateTime t)
		{
			// The cast drops fractions, so 1500.7 ms gives 1500.
			return (ulong)(t - offset).TotalMilliseconds;
		}

		public static DateTime getTime(ulong msSince2000)
		{
			return offset.AddMilliseconds(msSince2000);
		}

		public static Time64 getTime64(DateTime timeUTC)
		{
			Time64 time = new Time64();
			time.UTC = timeUTC;
			return time;
		}
	}
}
