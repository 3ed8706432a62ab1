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
            TElement[] array = null;
            int num = 0;
            if (source is ICollection<TElement> collection)
            {
                num = collection.Count;
                if (num > 0)
                {
                    array = new TElement[num];
                    collection.CopyTo(array, 0);
                }
            }
            else
            {
                foreach (TElement item in source)
                {
                    if (array == null)
                    {
                        array = new TElement[4];
                    }
                    else if (array.Length == num)
                    {
                        TElement[] array2 = new TElement[checked(num * 2)];
                        Array.Copy(array, 0, array2, 0, num);
                        array = array2;
                    }
                    array[num] = item;
                    num++;
                }
            }
            Items = array;
            Count = num;
        }

        internal TElement[] ToArray()
        {
            if (Count == 0)
            {
                return new TElement[0];
            }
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
