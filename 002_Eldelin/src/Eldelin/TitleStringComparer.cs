/*
 * Compares titles in natural order: letters case-insensitively through Char.ToLower, and digit
 * runs by their numeric value, so "Track 2" sorts before "Track 10".
 */
using System;
using System.Collections.Generic;

namespace Eldelin
{
    public class TitleStringComparer : IComparer<string>
    {
        /// <summary>
        /// Reads the digit run that starts at i as a number and leaves i on the first char after
        /// it.
        /// </summary>
        private static int _ConsumeNumber(string x, ref int i)
        {
            int ret = 0;
            while (i < x.Length && Char.IsDigit(x[i]))
            {
                int digit = x[i] - '0';
                ret = ret * 10 + digit;
                ++i;
            }

            return ret;
        }

        /// <summary>
        /// The comparer holds no state, so this one instance can be shared.
        /// </summary>
        public static readonly TitleStringComparer Instance = new TitleStringComparer();

        public int Compare(string x, string y)
        {
            int i = 0, j = 0;
            char a, b;

            for (; ; )
            {
                if (i == x.Length)
                {
                    if (j == y.Length)
                        return 0;
                    // x has reached the end of string first, therefore, x is less than y
                    return -1;
                }

                if (j == y.Length)
                {
                    if (i == x.Length)
                        return 0;
                    // y has reached the end of string first, therefore, y is less than x
                    return 1;
                }

                a = Char.ToLower(x[i]);
                b = Char.ToLower(y[j]);

                bool x_isdigit = Char.IsDigit(a);
                bool y_isdigit = Char.IsDigit(b);

                if (x_isdigit && y_isdigit)
                {
                    int v = _ConsumeNumber(x, ref i);
                    int w = _ConsumeNumber(y, ref j);

                    // Equal numbers such as "01" and "1" count as the same, and both indexes
                    // already point past their digit runs.
                    if (v == w)
                        continue; // consume character

                    // For "Track 2" against "Track 10" this returns 2 - 10 = -8.
                    return v - w;
                }

                if (a != b)
                {
                    break;
                }

                ++i;
                ++j;
            }

            // After the break, the first pair of lowercased chars that differed decides the order.
            return a - b;
        }
    }
}
