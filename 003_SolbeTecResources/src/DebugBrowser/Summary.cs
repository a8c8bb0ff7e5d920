/*
 * Builds one-line text summaries for debugger displays: a type name followed by chosen property
 * values, a named collection with its child count, or a sorted tally of repeated strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;

namespace SolbeTec.Resources.DebugBrowser
{
    public static class Summary
    {
        public static string PropertiesOfObject<T>(T instance, params Func<T, object?>[] propertyGetters)
            where T : class
        {
            if (instance == null)
            {
                return "null";
            }
            string? text = "";
            foreach (Func<T, object?> propGetter in propertyGetters)
            {
                object? value = propGetter(instance);
                // Null values are skipped, and each kept value is prefixed with one space; with no
                // getters, or only null values, only the type name is returned.
                if (value != null)
                {
                    text = $"{text} {value}";
                }
            }
            return $"{instance.GetType().Name}{text}";
        }

        public static string Collection<T, U>(T instance, Func<T, string?> collectionNameGetter, Func<T, IEnumerable<U>?> childCollectionGetter)
          where T : class
        {
            if (instance == null)
            {
                return "(instance is null)";
            }
            string? name = collectionNameGetter(instance) ?? "(name is null)";
            // When the collection is not null, the child getter is called twice, once for the null
            // test and once for the count.
            string children = (childCollectionGetter(instance) != null) ? $" with {childCollectionGetter(instance)!.Count()} children" : "(collection object is null)";
            return $"{instance.GetType().Name} '{name}'{children}";
        }

        // Sorted list of each type in the list and return a summary string.
        public static string CollectionSummary(IEnumerable<string> collection)
        {
            // Each distinct string becomes "value x count", so {b, a, b} gives "b x 2" and "a x
            // 1", and the sort is on that text.
            List<string> list = (from g in collection
                                 group g by g into subList
                                 select $"{subList.Key} x {subList.Count()}").ToList();
            list.Sort();
            string result;
            // More than 10 distinct strings collapse to totals only, 2 to 10 are listed in
            // parentheses after the item count, and a single kind shows just its tally line.
            if (list.Count > 10)
            {
                result = $"{collection.Count()} items of {list.Count()} types";
            }
            else if (list.Count >= 2)
            {
                string innerText = string.Join(") (", (IEnumerable<string?>)list);
                result = $"{collection.Count()} items: ({innerText})";
            }
            else if (list.Count == 1)
            {
                result = list[0];
            }
            else
            {
                // Reached only when the input has no items.
                result = "Empty";
            }
            return result;
        }
    }
}
