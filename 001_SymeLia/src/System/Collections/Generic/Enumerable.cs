using System;

namespace System.Collections.Generic
{
    /// <summary>
    /// Minimal replacements for two LINQ calls. Both throw ArgumentNullException on a null source
    /// and always return a new collection.
    /// </summary>
    static class Enumerable
    {
        public static List<TSource> ToList<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            return new List<TSource>(source);
        }

        public static TSource[] ToArray<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var buffer = new Buffer<TSource>(source);
            return buffer.ToArray();
        }
    }
}
