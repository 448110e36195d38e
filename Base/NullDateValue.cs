using System;
using System.Globalization;

namespace Base
{
    /// <summary>
    /// A date that may lack its day, or its month and day, e.g. a release known only by year. The
    /// default value holds no date.
    /// </summary>
    public struct NullDateValue
    {
        private readonly int _year;
        private readonly int _month;
        private readonly int _day;

        /// <summary>
        /// Month and day are optional (null = unknown); a day needs a month.
        /// </summary>
        public NullDateValue(int year, int? month = null, int? day = null)
        {
            if (year <= 0)
                throw new ArgumentOutOfRangeException("year");
            if (day != null && month == null)
                throw new ArgumentException("a day needs a month", "day");
            _year = year;
            _month = month ?? 0;
            _day = day ?? 0;
        }

        public bool HasValue
        {
            get { return _year != 0; }
        }

        /// <summary>
        /// Missing parts become 1 (January, the 1st). Throws ArgumentException when the parts do
        /// not make a real date (e.g. month 13 or 31 February), InvalidOperationException when
        /// there is no date.
        /// </summary>
        public DateTime ToDateTime()
        {
            if (!HasValue)
                throw new InvalidOperationException("NullDateValue has no value");
            return new DateTime(_year, _month == 0 ? 1 : _month, _day == 0 ? 1 : _day);
        }

        /// <summary>
        /// "yyyy", "yyyy-MM" or "yyyy-MM-dd", as much as is known; "" when there is no date.
        /// </summary>
        public string ToTagString()
        {
            if (!HasValue)
                return "";
            var s = _year.ToString("0000", CultureInfo.InvariantCulture);
            if (_month != 0)
                s += "-" + _month.ToString("00", CultureInfo.InvariantCulture);
            if (_day != 0)
                s += "-" + _day.ToString("00", CultureInfo.InvariantCulture);
            return s;
        }
    }
}
