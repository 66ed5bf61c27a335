/*
 * Declares a pool of T values with a fixed fill capacity; subclasses supply the count, timed
 * retrieval, adding, and refilling from a provider with a context.
 */
using CENC.Data;

namespace Oblatia.CENC.Data
{
    public abstract class DatabaseItemsPool<T, TPoolItemsProvider, TContext>
    {
        public abstract int Count { get; }
        public int FillCapcity { get; }

        public DatabaseItemsPool(int fillAmoutValue) => FillCapcity = fillAmoutValue;

        public abstract T Get(int timout = -1);
        public abstract void Add(T item);
        public abstract void Fill(TPoolItemsProvider provider, TContext context);
    }
}
