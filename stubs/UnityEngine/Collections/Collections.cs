// Stand-in for the Unity engine's Unity.Collections: the allocator labels and NativeList<T>, a
// growable list value whose copies share one store (as the native container's handle does).
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        None = 1,
        Persistent = 4
    }

    public partial struct NativeList<T> : IDisposable where T : struct
    {
        private List<T> m_Items;

        public NativeList(int initialCapacity, Allocator allocator) { m_Items = new List<T>(initialCapacity); }

        public int Length => m_Items?.Count ?? 0;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        private List<T> Items => m_Items ?? throw new ObjectDisposedException("The NativeList has not been allocated or has been deallocated.");

        public void Add(ref T value) => Items.Add(value);

        public void Clear() => Items.Clear();

        public void Dispose() => m_Items = null;
    }
}
