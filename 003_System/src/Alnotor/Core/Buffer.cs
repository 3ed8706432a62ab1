/*
 * Copies a sequence into an array plus a count in one pass, and can later hand back an array of
 * exactly Count elements.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Core
{
    internal struct Buffer<TElement>
    {
        internal TElement[] Items;
        internal int Count;

        internal Buffer(IEnumerable<TElement> source)
        {
            TElement[] items = null;
            int count = 0;
            // A collection is copied in one step using its known count; an empty collection leaves
            // Items null.
            if (source is ICollection<TElement> collection)
            {
                count = collection.Count;
                if (count > 0)
                {
                    items = new TElement[count];
                    collection.CopyTo(items, 0);
                }
            }
            else
            {
                foreach (TElement item in source)
                {
                    if (items == null)
                    {
                        // Other sequences grow by doubling from four: five items give arrays of
                        // length 4 then 8, with Count 5. The checked multiply throws
                        // OverflowException if doubling overflows int.
                        items = new TElement[4];
                    }
                    else if (items.Length == count)
                    {
                        TElement[] grown = new TElement[checked(count * 2)];
                        Array.Copy(items, 0, grown, 0, count);
                        items = grown;
                    }
                    items[count] = item;
                    count++;
                }
            }
            Items = items;
            Count = count;
        }

        internal TElement[] ToArray()
        {
            if (Count == 0)
            {
                return new TElement[0];
            }
            // When the array is exactly full it is returned as is, not copied, so the caller and
            // Items share it.
            if (Items.Length == Count)
            {
                return Items;
            }
            TElement[] array = new TElement[Count];
            Array.Copy(Items, 0, array, 0, Count);
            return array;
        }
    }
}
