/*
 * Gives LINQ's Select, Aggregate, SelectMany and Where the names Map, Reduce, FlatMap and Filter
 * as extension methods, each passing straight through to that LINQ call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartContainers {
    static class EnumerableMethods {

        public static IEnumerable<R> Map<T, R>(this IEnumerable<T> self, Func<T, R> selector) {
            return self.Select(selector);
        }

        /// <summary>
        /// Without a seed, Aggregate throws InvalidOperationException on an empty sequence; the
        /// seeded overload below returns the seed instead.
        /// </summary>
        public static T Reduce<T>(this IEnumerable<T> self, Func<T, T, T> func) {
            return self.Aggregate(func);
        }

        public static T Reduce<T>(this IEnumerable<T> self, T seed, Func<T, T, T> func) {
            return self.Aggregate(seed, func);
        }

        public static IEnumerable<R> FlatMap<T, R>(this IEnumerable<T> self, Func<T, IEnumerable<R>> func) {
            return self.SelectMany(func);
        }

        public static IEnumerable<T> Filter<T>(this IEnumerable<T> self, Func<T, bool> predicate) {
            return self.Where(predicate);
        }
    }
}
