/*
 * Lazily yields each item of source in order, then element, leaving source itself unchanged.
 */
namespace TaskLibrary.Channels
{
    using System.Collections.Generic;

    internal static class EnumerableEx
    {
        public static IEnumerable<T> Append<T>(this IEnumerable<T> source, T element)
        {
            foreach (var item in source)
                yield return item;

            yield return element;
        }
    }
}
