/*
 * Converts between Unix seconds, System.DateTime and the message DateTime type, and between that
 * type and NullDate or NullDateTime. Unknown parts of a message date are marked by sentinels: 0
 * for month or day, and 99 for hour, minute or second when a NullDateTime lacks them. Compare
 * reads those sentinels and stops at the first unknown part, counting the two dates equal.
 */
using System;
using Eldelin.Msg.Common;

namespace Eldelin
{
    public static class DateTimeUtil
    {
        private readonly static System.DateTime __epoch = System.DateTime.UnixEpoch;

        public static Eldelin.Msg.Common.DateTime GetMessage(Int64 epochseconds)
        {
            if (epochseconds == 0) return null;
            // Zero seconds means no value and gives null. Otherwise the seconds become a TimeSpan
            // added to the epoch; for example 90061 gives 1970-01-02 01:01:01.
            return GetMessage(__epoch + new TimeSpan(0, 0, (int)epochseconds));
        }

        public static Int64 GetUnixTime(System.DateTime dt) {
            // The cast truncates toward zero, dropping fractional seconds. DateTime subtraction
            // ignores Kind, so the fields of dt are measured as if UTC.
            return (Int64)((dt - __epoch).TotalSeconds);
        }
        public static Int64 GetUnixTime(Eldelin.Msg.Common.DateTime dt)
        {
            // Goes through ToUtcDateTime, then counts whole seconds the same way as the other
            // overload.
            return (Int64)((dt.ToUtcDateTime() - __epoch).TotalSeconds);
        }
        public static Eldelin.Msg.Common.DateTime GetMessage(System.DateTime dt)
        {
            // Only calendar fields are copied, so sub-second parts and the Kind are lost.
            return new Msg.Common.DateTime {
                Year = dt.Year,
                Month = dt.Month,
                Day = dt.Day,
                Hour = dt.Hour,
                Minute = dt.Minute,
                Second = dt.Second
            };
        }

        public static Int64 UnixNow
        {
            get { return (Int64)((System.DateTime.UtcNow - __epoch).TotalSeconds); }
        }

        public static Eldelin.Msg.Common.DateTime GetMessage(NullDateTime d) {
            if (d == null) return null;
            // A missing hour, minute or second becomes 99, the value Compare treats as unknown.
            return new Msg.Common.DateTime { Day = d.Day, Hour = d.Hour == null ? 99 : d.Hour.Value, Minute = d.Minute == null ? 99 : d.Minute.Value, Second = d.Second == null ? 99 : d.Second.Value, Month = d.Month, Year = d.Year };
        }

        public static Eldelin.Msg.Common.DateTime GetMessage(NullDate d)
        {
            if (d == null) return null;
            // A date-only value gets midnight as a known time, so Compare ranks it against other
            // times instead of stopping at the hour.
            return new Msg.Common.DateTime { Day = d.Day, Hour = 0, Minute = 0, Second = 0, Month = d.Month, Year = d.Year };
        }

        public static int Compare(Eldelin.Msg.Common.DateTime t1, Eldelin.Msg.Common.DateTime t2)
        {
            // Null sorts before any date, and two nulls are equal.
            if(t1 == null && t2 == null) return(0);
            if(t1 == null && t2 != null) return(-1);
            if(t1 != null && t2 == null) return(1);

            if (t1.Year > t2.Year) return (1);
            if (t1.Year < t2.Year) return (-1);

            // A month of 0 on either side means unknown, so the result is equal. For example, 2020
            // with month 0 and 2020-07-04 compare as 0, while 2019 and 2020 already differ at the
            // year.
            if ((t1.Month == 0) && (t2.Month == 0)) return (0);
            if ((t1.Month == 0) && (t2.Month != 0)) return (0);
            if ((t1.Month != 0) && (t2.Month == 0)) return (0);

            if (t1.Month > t2.Month) return (1);
            if (t1.Month < t2.Month) return (-1);

            if ((t1.Day == 0) && (t2.Day == 0)) return (0);
            if ((t1.Day == 0) && (t2.Day != 0)) return (0);
            if ((t1.Day != 0) && (t2.Day == 0)) return (0);

            if (t1.Day > t2.Day) return (1);
            if (t1.Day < t2.Day) return (-1);

            // Time parts use 99 rather than 0 as unknown, because 0 is a real hour, minute or
            // second.
            if ((t1.Hour == 99) && (t2.Hour == 99)) return (0);
            if ((t1.Hour == 99) && (t2.Hour != 99)) return (0);
            if ((t1.Hour != 99) && (t2.Hour == 99)) return (0);

            if (t1.Hour > t2.Hour) return (1);
            if (t1.Hour < t2.Hour) return (-1);

            if ((t1.Minute == 99) && (t2.Minute == 99)) return (0);
            if ((t1.Minute == 99) && (t2.Minute != 99)) return (0);
            if ((t1.Minute != 99) && (t2.Minute == 99)) return (0);

            if (t1.Minute > t2.Minute) return (1);
            if (t1.Minute < t2.Minute) return (-1);

            if ((t1.Second == 99) && (t2.Second == 99)) return (0);
            if ((t1.Second == 99) && (t2.Second != 99)) return (0);
            if ((t1.Second != 99) && (t2.Second == 99)) return (0);

            if (t1.Second > t2.Second) return (1);
            if (t1.Second < t2.Second) return (-1);

            return (0);
        }
        public static NullDate GetNullDate(Eldelin.Msg.Common.DateTime d)
        {
            if (d == null) return null;
            return new NullDate { Day = d.Day, Month = d.Month, Year = d.Year };
        }
        public static NullDateTime GetNullDateTime(Eldelin.Msg.Common.DateTime d)
        {
            if (d == null) return null;
            // A 99 sentinel is copied as 99, not turned back into null.
            return new NullDateTime { Day = d.Day, Hour = d.Hour, Minute = d.Minute, Second = d.Second, Month = d.Month, Year = d.Year };
        }
    }
}
