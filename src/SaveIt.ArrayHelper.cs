/*
 * Converts between flat sequences and arrays of any rank, reading and writing elements in
 * row-major order, with the last index changing fastest. Dimensionalize and FlattenMulti recurse
 * the same way: each level copies the index prefix, appends its own index and descends until the
 * last rank, where elements are actually read or written. Flatten instead walks nested arrays
 * depth first.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace SaveIt
{
    public static class ArrayHelper
    {
        /// <summary>
        /// Fills destination from a one-dimensional source starting at offset, which is advanced by
        /// ref so a caller can keep reading after this array. Example: a 2x3 destination takes
        /// source[0..2] into [0,0]..[0,2], then source[3..5] into row 1, leaving offset at 6. The
        /// source must hold offset plus destination.Length elements.
        /// </summary>
        public static Array Dimensionalize(Array source, Array destination, int rank, ref int offset, List<int> index = null)
        {
            if (index == null)
            {
                index = new List<int>();
            }
            if (rank < destination.Rank - 1)
            {
                for (int i = 0; i < destination.GetLength(rank); i++)
                {
                    var tmp = new List<int>(index);
                    tmp.Add(i);
                    Dimensionalize(source, destination, rank + 1, ref offset, tmp);
                }
            }
            else
            {
                for (int i = 0; i < destination.GetLength(rank); i++)
                {
                    var val = source.GetValue(offset++);
                    var tmp = new List<int>(index);
                    tmp.Add(i);
                    destination.SetValue(val, tmp.ToArray());
                }
            }
            return destination;
        }


        /// <summary>
        ///     Flattens the specified Array.
        /// </summary>
        public static List<object> Flatten(Array array)
        {
            // Null elements are dropped and nested arrays are spliced in place, so {1, null, {2,
            // 3}} yields 1, 2, 3.
            var list = new List<object>();
            foreach (object item in array)
            {
                if (item != null)
                {
                    if (item is Array)
                    {
                        Array subArray = (Array) item;
                        foreach (object child in Flatten(subArray))
                        {
                            list.Add(child);
                        }
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        ///     Flattens the specified multi dimension Array.
        /// </summary>
        public static List<object> FlattenMulti(Array source, List<object> destination = null, int rank = 0, List<int> index = null)
        {
            if (index == null)
            {
                index = new List<int>();
            }
            if (destination == null)
            {
                destination = new List<object>();
            }

            // Unlike Flatten, nulls are kept and only the top array is walked, so the list length
            // always equals source.Length.
            if (rank < source.Rank - 1)
            {
                for (int i = 0; i < source.GetLength(rank); i++)
                {
                    var tmp = new List<int>(index);
                    tmp.Add(i);
                    FlattenMulti(source, destination, rank + 1, tmp);
                }
            }
            else
            {
                for (int i = 0; i < source.GetLength(rank); i++)
                {
                    var tmp = new List<int>(index);
                    tmp.Add(i);
                    var value = source.GetValue(tmp.ToArray());
                    destination.Add(value);
                }
            }
            return destination;
        }
    }
}
