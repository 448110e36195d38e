using System.Collections.Generic;

namespace Eldelin.Broker.Library
{
    public static class CollectionExtensions
    {
        public static void AddAll<T>(this ICollection<T> set, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                set.Add(item);
            }
        }
    }
}
