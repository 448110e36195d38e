using System;

namespace Eldelin
{
    /// <summary>
    /// A calendar date without a time; 0 in Month or Day means unknown.
    /// </summary>
    public class NullDate
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }
}
