using System.Collections.Generic;

namespace Eldelin
{
    public static class EnumerableExtensions
    {
        public static string Join(this IEnumerable<string> items, string separator)
        {
            return string.Join(separator, items);
        }
    }
}
