/*
 * A value type for a half-open span of DateTime, from begin up to but not including end. Each
 * operation returns a new struct rather than changing this one. The two-date constructor orders
 * its ends, but the length constructor does not.
 */
using System;

namespace Ixdalin.VideoSDK.Timeline
{
    public struct TimeInterval
    {
        public DateTime begin;
        public DateTime end;

        public override String ToString()
        {
            // The closing "[" shows that end is excluded, matching Contains.
            return "[" + begin.ToString() + ", " + end.ToString() + "[";
        }

        public TimeInterval(DateTime b, DateTime e)
        {
            // Equal dates give an empty interval.
            if (b < e)
            {
                begin = b;
                end = e;
            }
            else
            {
                begin = e;
                end = b;
            }
        }

        public TimeInterval(DateTime b, TimeSpan length)
        {
            begin = b;
            // A negative length is not reordered and leaves end before begin.
            end = b + length;
        }

        public static TimeInterval FromCenterLength(DateTime center, TimeSpan length)
        {
            // Integer division drops an odd tick, so a length of 3 ticks gives half 1 and a span
            // of 2 ticks.
            TimeSpan half = TimeSpan.FromTicks(length.Ticks / 2);
            return new TimeInterval(center - half, center + half);
        }

        public TimeSpan Length
        {
            get { return end - begin; }
        }

        public bool Contains(DateTime t)
        {
            return begin <= t && t < end;
        }

        public DateTime Center
        {
            get { return begin + TimeSpan.FromTicks(Length.Ticks / 2); }
        }

        public TimeInterval Grow(TimeSpan t)
        {
            return new TimeInterval(begin - t, end + t);
        }

        public TimeInterval Grow(double fraction)
        {
            // With fraction 0.5, a 10 s interval grows 5 s on each side and becomes 20 s long.
            return Grow(TimeSpan.FromSeconds(Length.TotalSeconds * fraction));
        }

        public bool Intersects(TimeInterval t)
        {
            return Contains(t.begin) || t.Contains(begin);
        }

        public TimeInterval Add(TimeSpan t)
        {
            return new TimeInterval(begin + t, end + t);
        }

        public TimeInterval And(TimeInterval c)
        {
            // MSTP 642 avoid case like begin 17:00:00 end 16:00:00 end、begin is null now

            TimeInterval result = new TimeInterval();

            // Takes the later begin and the earlier end. For [1,3) and [5,7), begin is 5 and end
            // is 3, which the next line clamps to 5, giving the empty [5,5).
            result.begin = begin < c.begin ? c.begin : begin;
            result.end = end < c.end ? end : c.end;
            result.end = result.begin < result.end ? result.end : result.begin;

            return result;
        }


        public bool Includes(TimeInterval time)
        {
            return begin <= time.begin && time.end <= end;
        }

        public static TimeInterval LastDays(int n)
        {
            // Local midnight today in UTC. n=3 spans from two days ago to tomorrow's midnight, and
            // n=0 gives an empty interval at tomorrow's midnight.
            var now = DateTime.Today.ToUniversalTime();
            return new TimeInterval(now - new TimeSpan(n - 1, 0, 0, 0, 0),
                                    now + new TimeSpan(1, 0, 0, 0, 0));
        }
    }
}
