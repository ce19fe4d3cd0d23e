// Stands in for Unity.Collections: native containers (over managed arrays and lists here; Dispose frees
// nothing) and the fixed-size strings the game's components carry.
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    public struct NativeArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        internal NativeArray(T[] items) { _items = items; }

        public int Length => _items.Length;
        /// <summary>
        /// Indexing only reads in this stub; Unity's NativeArray indexer also has a setter.
        /// </summary>
        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public struct NativeList<T>
    {
        private readonly List<T> _items;

        public bool IsCreated => _items != null;
        public int Length => _items.Count;
        public T this[int index] => _items[index];
    }

    public struct FixedString128Bytes
    {
        private string _value;

        public override string ToString() => _value ?? "";
        public static implicit operator FixedString128Bytes(string value) => new() { _value = value };
    }

    public struct FixedString512Bytes
    {
        public string Value { get; private set; }

        public override string ToString() => Value ?? "";
        public static implicit operator FixedString512Bytes(string value) => new() { Value = value };
    }
}
