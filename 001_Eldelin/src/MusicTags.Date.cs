using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Base;

namespace Eldelin
{
    public partial class MusicTags
    {
        // "2004", "2004-05", "2004-05-17" (also with '/' or '.'), a time after it ignored
        private static readonly Regex _ymd_regex = new Regex(@"^(\d{4})(?:[-/.](\d{1,2})(?:[-/.](\d{1,2}))?)?(?:[T\s]\d.*)?$");
        // "05/17/2004", "17.05.04": day and month in the order of the current culture's short date
        private static readonly Regex _short_date_regex = new Regex(@"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{4}|\d{2})(?:[T\s]\d.*)?$");
        private static readonly Regex _date_token_regex = new Regex(@"\d+|\p{L}+");

        /// <summary>
        /// Parses a year ("2004"), a year and month ("2004-05", "May 2004") or a full date
        /// ("2004-05-17", "17 May 2004", "May 17th, 2004", the current culture's short date);
        /// a time after the date is ignored, and a month or day of 0 counts as unknown. Anything
        /// else, or a part out of range, gives a value without a date.
        /// </summary>
        private static NullDateValue _TryParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return default(NullDateValue);
            s = s.Trim();

            // exactly what ToCleanTags writes: the current culture's short date, in its own calendar
            var culture = CultureInfo.CurrentCulture;
            var pattern = culture.DateTimeFormat.ShortDatePattern;
            DateTime date;
            if (DateTime.TryParseExact(s, pattern, culture, DateTimeStyles.None, out date) && date.ToString(pattern, culture) == s)
                return _MakeDate(date.Year, date.Month, date.Day);

            var m = _ymd_regex.Match(s);
            if (m.Success)
                return _MakeDate(int.Parse(m.Groups[1].Value), _GroupInt(m.Groups[2]), _GroupInt(m.Groups[3]));

            m = _short_date_regex.Match(s);
            if (m.Success)
            {
                int a = int.Parse(m.Groups[1].Value);
                int b = int.Parse(m.Groups[2].Value);
                int year = culture.Calendar.ToFourDigitYear(int.Parse(m.Groups[3].Value));
                bool dayfirst = pattern.IndexOf('d') >= 0 && pattern.IndexOf('d') < pattern.IndexOf('M');
                int month = dayfirst ? b : a;
                int day = dayfirst ? a : b;
                if (month > 12 && day <= 12)
                {
                    int t = month;
                    month = day;
                    day = t;
                }
                return _MakeDate(year, month, day);
            }

            return _TryParseDateWithMonthName(s);
        }

        private static NullDateValue _TryParseDateWithMonthName(string s)
        {
            var tokens = new List<string>();
            foreach (Match t in _date_token_regex.Matches(s.ToLowerInvariant()))
            {
                if (t.Value != "st" && t.Value != "nd" && t.Value != "rd" && t.Value != "th" && t.Value != "of")
                    tokens.Add(t.Value);
            }

            int monthat = -1;
            int month = 0;
            int year = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                int index = Array.IndexOf(FullMonths, tokens[i]);
                if (index < 0)
                    index = Array.IndexOf(AbbrMonths, tokens[i]);
                if (index >= 0 && monthat < 0)
                {
                    monthat = i;
                    month = index + 1;
                }
                else if (year == 0 && tokens[i].Length == 4 && char.IsDigit(tokens[i][0]))
                {
                    year = int.Parse(tokens[i]);
                }
            }
            if (monthat < 0 || year == 0)
                return default(NullDateValue);

            // the day sits next to the month: "17 May 2004", "May 17, 2004", "2004 May 17"
            int? day = _DayToken(tokens, monthat - 1) ?? _DayToken(tokens, monthat + 1);
            return _MakeDate(year, month, day);
        }

        private static int? _DayToken(List<string> tokens, int i)
        {
            if (i < 0 || i >= tokens.Count || tokens[i].Length > 2 || !char.IsDigit(tokens[i][0]))
                return null;
            return int.Parse(tokens[i]);
        }

        private static int? _GroupInt(Group g)
        {
            return g.Success ? int.Parse(g.Value) : (int?)null;
        }

        private static NullDateValue _MakeDate(int year, int? month, int? day)
        {
            if (month == 0)
                month = day = null;
            if (day == 0)
                day = null;
            if (year < 1 || year > 9999 || month < 1 || month > 12)
                return default(NullDateValue);
            if (day != null && (month == null || day < 1 || day > DateTime.DaysInMonth(year, month.Value)))
                return default(NullDateValue);
            return new NullDateValue(year, month, day);
        }
    }
}
