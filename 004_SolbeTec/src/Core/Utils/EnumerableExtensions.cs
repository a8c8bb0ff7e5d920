using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> _items, Action<T> _action)
        {
            foreach (T item in _items)
                _action(item);
        }
    }
}
