using System;
using System.Linq;

namespace Gem.Core
{
    /// <summary>
    /// Ordering helpers for ThreadSafeList.
    /// </summary>
    public static class Extensions
    {
        public static ThreadSafeList<TSource> MineOrderByDescending<TSource, TKey>(this ThreadSafeList<TSource> source, Func<TSource, TKey> keySelector)
        {
            // OrderByDescending returns an ordered sequence, not a ThreadSafeList, so its items
            // are copied into a new list.
            var ordered = new ThreadSafeList<TSource>();
            foreach (var item in source.OrderByDescending(keySelector))
            {
                ordered.Add(item);
            }
            return ordered;
 
        }
        /// <summary>
        /// Plain Enumerable.OrderBy exposed for ThreadSafeList.
        /// </summary>
        public static IOrderedEnumerable<TSource> OrderBy<TSource, TKey>(
this ThreadSafeList<TSource> source, Func<TSource, TKey> keySelector)
        {
            return Enumerable.OrderBy(source, keySelector);
        }
    }
}
