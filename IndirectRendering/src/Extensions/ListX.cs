/*
 * Integer list helpers; the sorted ones walk both ascending lists once with two indices.
 */
using System.Collections.Generic;

namespace IndirectRendering.Extensions
{
    public static class ListX
    {
        public static bool SequenceEquals(this List<int> list, List<int> other)
        {
            if (list.Count != other.Count) return false;
            for (var i = 0; i < other.Count; i++)
                if (list[i] != other[i]) return false;
            return true;
        }

        /// <summary>
        /// Merges two ascending lists into result and writes a value found in both only once:
        /// [1,3,5] and [3,4] give [1,3,4,5]. Result is cleared first, so it must not be either
        /// input.
        /// </summary>
        public static void UnionSorted(this List<int> list, List<int> other, List<int> result)
        {
            result.Clear();
            var a = 0;
            var b = 0;
            while (a < list.Count && b < other.Count)
            {
                var va = list[a];
                var vb = other[b];
                if (va <= vb)
                {
                    result.Add(va);
                    a++;
                    if (va == vb) b++;
                }
                else
                {
                    result.Add(vb);
                    b++;
                }
            }
            while (a < list.Count) result.Add(list[a++]);
            while (b < other.Count) result.Add(other[b++]);
        }

        // Both lists ascending; each value of subset in list once (both: deduped).
        public static bool ContainsSorted(this List<int> list, List<int> subset)
        {
            // i only moves forward across subset values, so the check takes one pass: [1,2,4]
            // contains [2,4], but [3] fails when the scan stops at 4.
            var i = 0;
            for (var j = 0; j < subset.Count; j++)
            {
                var sv = subset[j];
                while (i < list.Count && list[i] < sv) i++;
                if (i == list.Count || list[i] != sv) return false;
            }
            return true;
        }
    }
}
