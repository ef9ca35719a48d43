/*
 * Lazily filters a sequence down to the first element seen for each key, using the given comparer
 * or the key type's default when it is null.
 */
using System;
using System.Collections.Generic;

namespace MoreLinq {
    internal static class MoreEnumerable {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
                this IEnumerable<TSource> source,
                Func<TSource, TKey> keySelector)
        {
            return DistinctBy<TSource, TKey>(source, keySelector, null);
        }
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            IEqualityComparer<TKey> comparer)
        {
            // The arguments are checked here, outside the iterator, so a null fails at the call
            // rather than at the first enumeration.
            if (source == null) throw new ArgumentNullException("source");
            if (keySelector == null) throw new ArgumentNullException("keySelector");

            return DistinctByImpl(source, keySelector, comparer);
        }

        private static IEnumerable<TSource> DistinctByImpl
            <TSource, TKey>(
            IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            IEqualityComparer<TKey> comparer)
        {
            var knownKeys = new HashSet<TKey>(comparer);
            foreach (var element in source)
            {
                // Add returns false for a key already seen, so later duplicates are skipped.
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
            }
        }
    }
}
