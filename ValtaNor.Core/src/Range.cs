/*
 * Tests whether a value lies between two bounds, both inclusive.
 */
using System;

namespace ValtaNor.Core
{
    /// <summary>
    /// A closed interval [Min, Max].
    /// </summary>
    public class Range<T> where T : IComparable<T>
    {
        public T Min { get; }
        public T Max { get; }

        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public bool ContainsValue(T value)
        {
            // Range(1, 5) contains 1 and 5 but not 6; with Min above Max, no value matches.
            return Min.CompareTo(value) <= 0 && value.CompareTo(Max) <= 0;
        }
    }
}
