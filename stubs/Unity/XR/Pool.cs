// Stand-in for Unity's UnityEngine.Pool (not Unity): collections handed out and taken back cleared.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public struct PooledObject<T> : IDisposable where T : class
    {
        private readonly T value;
        private readonly Action<T> release;

        internal PooledObject(T value, Action<T> release)
        {
            this.value = value;
            this.release = release;
        }

        void IDisposable.Dispose() => release?.Invoke(value);
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        private static readonly Stack<TCollection> pool = new Stack<TCollection>();

        public static TCollection Get()
        {
            return pool.Count > 0 ? pool.Pop() : new TCollection();
        }

        public static PooledObject<TCollection> Get(out TCollection value)
        {
            value = Get();
            return new PooledObject<TCollection>(value, Release);
        }

        public static void Release(TCollection toRelease)
        {
            toRelease.Clear();
            pool.Push(toRelease);
        }
    }
}
