using System;

namespace System.Collections.Generic
{
    internal struct Buffer<TSource>
    {
        private List<TSource> items;

        public Buffer(IEnumerable<TSource> source)
        {
            this.items = new List<TSource>(source);
        }

        public TSource[] ToArray()
        {
            return this.items.ToArray();
        }
    }
}
