using System;

namespace System.Collections.Generic
{
    internal struct Buffer<TSource>
    {
        private TSource[] items;
        private int count;

        public Buffer(IEnumerable<TSource> source)
        {
            var collection = source as ICollection<TSource>;
            if (collection != null)
            {
                this.count = collection.Count;
                this.items = new TSource[this.count];
                collection.CopyTo(this.items, 0);
                return;
            }

            this.items = new TSource[4];
            this.count = 0;
            foreach (TSource item in source)
            {
                if (this.count == this.items.Length)
                {
                    Array.Resize(ref this.items, this.count * 2);
                }
                this.items[this.count++] = item;
            }
        }

        public TSource[] ToArray()
        {
            if (this.count == this.items.Length)
            {
                return this.items;
            }

            var result = new TSource[this.count];
            Array.Copy(this.items, result, this.count);
            return result;
        }
    }
}
