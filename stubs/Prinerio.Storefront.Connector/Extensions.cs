// Stand-in for the connector framework's sequence extensions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prinerio.Storefront.Connector.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Lazy: each chunk is read from the source only when it is reached.
        /// </summary>
        public static IEnumerable<IReadOnlyCollection<T>> ToChunks<T>(this IEnumerable<T> source, int size)
        {
            return source.Chunk(size);
        }

        public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            return source.DistinctBy(keySelector, comparer);
        }
    }
}
