// Replaces the maker's ORM library QuaraNo.Orm: a unit of work over one process-wide in-memory
// store, written from its callers here, not the real library. Nothing is kept past the process.
using System.Collections.Concurrent;

namespace QuaraNo.Orm.Entities
{
    public class EntityHelper : IDisposable
    {
        static readonly ConcurrentDictionary<(Type, object), object> Store = new();

        static int lastId;

        public static EntityHelper Create() => new();

        public uint NewId() => (uint)Interlocked.Increment(ref lastId);

        public T Fetch<T>(object key) where T : class => Store.TryGetValue((typeof(T), key), out var entity) ? (T)entity : null;

        public void Save<T>(object key, T entity) => Store[(typeof(T), key)] = entity;

        public void Dispose()
        {
        }
    }
}
